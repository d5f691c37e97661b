/*
 * Forwards log-level and log-file queries to a remote ILogManager over WCF. Each method passes its
 * arguments unchanged to the proxy of a client built from the given host name and port, and
 * returns the proxy's answer. Disposing the object releases that client.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Solrovia.Diagnostics;
using Solrovia.Emcs.MessageBus;
using WcfLib;
using log4net.Core;

namespace Solrovia.LogManagement
{
  public class LogManagerClient : ILogManager
  {
    private readonly IWcfClient<ILogManager> wcfLogManager;

    public LogManagerClient(string hostName, int serverPort)
    {
      wcfLogManager = new WcfClient<ILogManager>(hostName, serverPort);
    }

    public Level GetLevel(BaseLogicalAddress address)
    {
      return wcfLogManager.ServerProxy.GetLevel(address);
    }

    public void SetLevel(BaseLogicalAddress address, Level level)
    {
      wcfLogManager.ServerProxy.SetLevel(address, level);
    }

    public LogFile[] GetLogFiles(BaseLogicalAddress address)
    {
      return wcfLogManager.ServerProxy.GetLogFiles(address);
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Only an explicit Dispose releases the WCF client. The finalizer passes false, so it touches
    /// no other managed object.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      if (!disposing)
        return;

      if (wcfLogManager != null) wcfLogManager.Dispose();
    }

    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    ~LogManagerClient()
    {
      // Finalizer calls Dispose. Do not change this code.
      // Put cleanup code in Dispose(Boolean disposing).
      Dispose(false);
      DebuggingAsserter<LogManagerClient>.DisplayAlertIfDebuggee(this);
    }
  }
}
