/*
 * Talks to a remote LogTransferServer over a duplex WCF channel. Requests, cancellations and time
 * sync go out through the proxy, and the chunks the server sends back arrive here as callbacks and
 * are handed straight to the LogCacheManager.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;
using Solrovia.Diagnostics;
using Solrovia.Emcs.MessageBus;
using Solrovia.Utilities;
using WcfLib;

namespace Solrovia.LogManagement
{
  /// <summary>
  /// Callbacks are handled one at a time, so the cache receives chunks one after another rather
  /// than in parallel.
  /// </summary>
  [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Single)]
  public class LogTransferClient: ILogTransferDirect, ILogTransferCallback
  {
    private readonly LogCacheManager logCacheManager;
    private readonly WcfClient<ILogTransferDirect> wcfLogTransferDirect;

    public LogTransferClient(LogCacheManager logCacheManager, string hostName, int serverPort)
    {
      this.logCacheManager = logCacheManager;
      // This object is registered as the callback target, which is how TransferLogChunk gets
      // called.
      wcfLogTransferDirect = new WcfDuplexClient<ILogTransferDirect, ILogTransferCallback>(hostName, serverPort, this);
    }

    public void RequestLog(LogRequest logRequest)
    {
      wcfLogTransferDirect.ServerProxy.RequestLog(logRequest);
    }

    public void CancelTransfer(LogRequest logRequest)
    {
      wcfLogTransferDirect.ServerProxy.CancelTransfer(logRequest);
    }

    public DateTime Sync()
    {
      // Returns the server's clock, which LogTransferServer gives in UTC.
      return wcfLogTransferDirect.ServerProxy.Sync();
    }

    public void TransferLogChunk(BaseLogicalAddress baseLogicalAddress, DateTime seedTime, int requestId, int chunk, bool last, GZipCompressor.Packet packet)
    {
      logCacheManager.TransferLogChunk(baseLogicalAddress, seedTime, requestId, chunk, last, packet);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (!disposing)
        return;

      if (wcfLogTransferDirect != null)
        wcfLogTransferDirect.Dispose();
    }

    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    ~LogTransferClient()
    {
      // Finalizer calls Dispose. Do not change this code.
      // Put cleanup code in Dispose(Boolean disposing).
      Dispose(false);
      DebuggingAsserter<LogTransferClient>.DisplayAlertIfDebuggee(this);
    }
  }
}
