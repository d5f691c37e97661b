/*
 * Builds and owns the log services of one component. These are a state logger, a WCF-hosted
 * LogManagerServer with its LogTransferServer when a server port is configured, and always a
 * LogCacheManager with a LogFileExpiryManager on top. A zero port or any exception while setting
 * up WCF is only logged as a warning, leaving the WCF services null while the cache side still
 * starts. Dispose releases every part that was created.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Solrovia.ComponentState;
using Solrovia.Diagnostics;
using Solrovia.Server.Configuration;

namespace Solrovia.LogManagement
{
  public class LogManagerContainer: IDisposable
  {
    private static readonly SolroviaLogger log = SolroviaLogger.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    // ReSharper disable NotAccessedField.Local
    private readonly LogManagerServer logManagerServer;
    private readonly LogTransferServer logTransferServer;
    private readonly LogCacheManager logCacheManager;
    private readonly LogFileExpiryManager logFileExpiryManager;
    private readonly IComponentStateManager componentStateManager;
    private readonly ComponentStateLogger componentStateLogger;
    // ReSharper restore NotAccessedField.Local

    public LogManagerContainer(IComponentStateManager componentStateManager, Func<string, int, LogManagerServer> logManagerServerCreator = null)
    {
      this.componentStateManager = componentStateManager;
      // Built first because both the transfer server and the cache manager are given it.
      componentStateLogger = new ComponentStateLogger(this.componentStateManager);

      // An exception in here can leave logManagerServer created and logTransferServer null;
      // Dispose checks each one separately.
      try
      {
        // WCF config section not loaded or port not configured.
        if (WcfSection.Current.Server.Port != 0)
        {
          // Just needed for unit testing
          if (logManagerServerCreator == null)
            logManagerServer = new LogManagerServer(WcfSection.Current.Server.Address, WcfSection.Current.Server.Port);
          else
            logManagerServer = logManagerServerCreator(WcfSection.Current.Server.Address, WcfSection.Current.Server.Port);
          
          // The transfer server reads log files through this same server instance.
          logTransferServer = new LogTransferServer(logManagerServer, componentStateLogger);
        }
        else
        {
          log.Warn("WCF section is missing from config or port=0");
        }
      }
      catch (Exception ex)
      {
        log.Warn("WCF Config error", ex);
      }

      // Outside the try, so LogCacheManager is never null after construction, even when WCF setup
      // failed.
      logCacheManager = new LogCacheManager(componentStateLogger);
      // The expiry manager is built on the cache manager, so this order is required.
      logFileExpiryManager = new LogFileExpiryManager(logCacheManager);
    }

    public LogCacheManager LogCacheManager
    {
      get { return logCacheManager; }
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

      // WCF failure?
      if (logManagerServer != null) logManagerServer.Dispose();
      // The state logger is released last, after every part that was built with it.
      if (logTransferServer != null) logTransferServer.Dispose();
      if (logCacheManager != null) logCacheManager.Dispose();
      if (logFileExpiryManager != null) logFileExpiryManager.Dispose();
      if (componentStateLogger != null) componentStateLogger.Dispose();
    }

    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    ~LogManagerContainer()
    {
      // Finalizer calls Dispose. Do not change this code.
      // Put cleanup code in Dispose(Boolean disposing).
      Dispose(false);
      DebuggingAsserter<LogManagerContainer>.DisplayAlertIfDebuggee(this);
    }
  }
}
