/*
 * Gives the same request, cancel and sync calls without WCF. It owns a host-less LogManagerServer
 * and a started LogSender, and registers itself as the callback, so chunks of this machine's own
 * logs go straight into the LogCacheManager.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Solrovia.Diagnostics;
using Solrovia.Emcs.MessageBus;
using Solrovia.Utilities;

namespace Solrovia.LogManagement
{
  class LogTransferClientLocal: ILogTransferDirect, ILogTransferCallback
  {
    private readonly LogCacheManager logCacheManager;
    private readonly ILogManager logManagerServer;
    private readonly LogSender logSender;

    public LogTransferClientLocal(LogCacheManager logCacheManager, ComponentStateLogger componentStateLogger)
    {
      this.logCacheManager = logCacheManager;
      logManagerServer = new LogManagerServer();
      logSender = new LogSender(logManagerServer, componentStateLogger);
      // Started at once, so requests are served as soon as the object exists.
      logSender.Start();
    }

    public void RequestLog(LogRequest logRequest)
    {
      // Passing this as the callback routes the chunks back into TransferLogChunk below.
      logSender.RequestLog(logRequest, this);
    }

    public void CancelTransfer(LogRequest logRequest)
    {
      logSender.CancelTransfer(logRequest);
    }

    public DateTime Sync()
    {
      // This machine's time in UTC, as LogTransferServer gives it; there is no remote clock here.
      return DateTime.UtcNow;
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

      // The sender is stopped before the server it reads log files from is disposed.
      if (logSender != null) logSender.Dispose();
      if (logManagerServer != null) logManagerServer.Dispose();
    }

    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    ~LogTransferClientLocal()
    {
      // Finalizer calls Dispose. Do not change this code.
      // Put cleanup code in Dispose(Boolean disposing).
      Dispose(false);
      DebuggingAsserter<LogTransferClientLocal>.DisplayAlertIfDebuggee(this);
    }
  }
}
