/*
 * Offers the same ILogManager calls in-process by handing them to a LogManagerServer built without
 * a WCF host, and disposes that server along with itself.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Solrovia.Diagnostics;
using Solrovia.Emcs.MessageBus;
using Solrovia.Server.Configuration;
using log4net.Core;

namespace Solrovia.LogManagement
{
  public class LogManagerClientLocal : ILogManager
  {
    private readonly ILogManager logManagerServer;

    public LogManagerClientLocal()
    {
      logManagerServer = new LogManagerServer();
    }

    public Level GetLevel(BaseLogicalAddress address)
    {
      // Here and in SetLevel the address argument is replaced by the current component's address;
      // the server ignores the address for levels anyway and works on the log4net config file.
      return logManagerServer.GetLevel(ComponentIdentification.Current.Address());
    }

    public void SetLevel(BaseLogicalAddress address, Level level)
    {
      logManagerServer.SetLevel(ComponentIdentification.Current.Address(), level);
    }

    public LogFile[] GetLogFiles(BaseLogicalAddress address)
    {
      // Unlike the level calls, file listing keeps the caller's address, because the server uses
      // it to pick which log file names are returned.
      return logManagerServer.GetLogFiles(address);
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

      if (logManagerServer != null) logManagerServer.Dispose();
    }

    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    ~LogManagerClientLocal()
    {
      // Finalizer calls Dispose. Do not change this code.
      // Put cleanup code in Dispose(Boolean disposing).
      Dispose(false);
      DebuggingAsserter<LogManagerClientLocal>.DisplayAlertIfDebuggee(this);
    }
  }
}
