/*
 * Exposes a LogSender as a WCF service. Requests and cancellations from remote clients are
 * forwarded to the sender, which is started when this object is created and reads log files
 * through the given ILogManager.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;
using Solrovia.Diagnostics;
using Solrovia.Emcs.MessageBus;
using Solrovia.Utilities;

namespace Solrovia.LogManagement
{
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
                   ConcurrencyMode = ConcurrencyMode.Multiple,
                   IncludeExceptionDetailInFaults = true)]
  public class LogTransferServer: ILogTransferDirect
  {
    private readonly LogSender logSender;
    private readonly LogTransferHost logTransferHost;

    public LogTransferServer(ILogManager logManagerServer, ComponentStateLogger componentStateLogger)
    {
      logSender = new LogSender(logManagerServer, componentStateLogger);
      logSender.Start();
      logTransferHost = new LogTransferHost(this);
    }

    public void RequestLog(LogRequest logRequest)
    {
      // The caller's duplex callback channel is taken from the current WCF operation, so this must
      // run inside a service call; chunks for the request are pushed back on it.
      logSender.RequestLog(logRequest, OperationContext.Current.GetCallbackChannel<ILogTransferCallback>());
    }

    public void CancelTransfer(LogRequest logRequest)
    {
      logSender.CancelTransfer(logRequest);
    }

    public DateTime Sync()
    {
      return DateTime.UtcNow;
    }

    #region Disposable

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
      if (!disposing)
        return;

      // The host is closed first so that no new request reaches the sender while it stops.
      if (logTransferHost != null) logTransferHost.Dispose();
      if (logSender != null) logSender.Dispose();
    }

    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    ~LogTransferServer()
    {
      // Finalizer calls Dispose. Do not change this code.
      // Put cleanup code in Dispose(Boolean disposing).
      Dispose(false);
      DebuggingAsserter<LogTransferServer>.DisplayAlertIfDebuggee(this);
    }

    #endregion
  }
}
