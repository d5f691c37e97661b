/*
 * Reports this component's logging level and its log files, either as a WCF service hosted on a
 * given host and port or as a plain object when built without arguments. Levels are read and
 * written through a fresh Log4NetConfigFileManager on each call, so no level is held here. Log
 * files are listed by name, measured for their date range and size, and returned sorted by end
 * time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Solrovia.Diagnostics;
using Solrovia.Emcs.MessageBus;
using Solrovia.Server.Configuration;
using WcfLib;
using LogLib;
using log4net.Core;

namespace Solrovia.LogManagement
{
  /// <summary>
  /// One shared instance serves every WCF call, and calls may run in parallel; the members here
  /// keep no mutable state of their own.
  /// </summary>
  [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
                   ConcurrencyMode = ConcurrencyMode.Multiple,
                   IncludeExceptionDetailInFaults = true)]
  public class LogManagerServer: ILogManager
  {
    private static readonly SolroviaLogger log = SolroviaLogger.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    public LogManagerServer(string hostName, int port)
    {
      wcfHostLogManager = new WcfHost<ILogManager>(hostName, port, this, false, true);
    }

    public LogManagerServer()
    {
    }

    public virtual Level GetLevel(BaseLogicalAddress address)
    {
      return GetLevel();
    }

    public virtual void SetLevel(BaseLogicalAddress address, Level level)
    {
      SetLevel(level);
    }

    public virtual LogFile[] GetLogFiles(BaseLogicalAddress address)
    {
      string[] logFileNames = SolroviaLogger.GetLogFileNames(address, ComponentIdentification.String());

      IList<LogFile> files = new List<LogFile>();
      foreach (string logFileName in logFileNames)
      {
        string err;
        var range = LogLibTools.GetLogFileDateRange(logFileName, out err);
        // A file whose date range cannot be read is logged and left out rather than failing the
        // call, so the result can be shorter than the name list, or empty.
        if (string.IsNullOrEmpty(err))
          files.Add(new LogFile(logFileName.GetSessionNumber(), range.Item1, range.Item2,
                                new FileInfo(logFileName).Length,
                                logFileName));
        else
          log.Error(err);
      }

      var logFiles = files.ToArray();
      // Ascending by end time: files ending 12:00, 09:00 and 10:00 come back as 09:00, 10:00,
      // 12:00. LogSender walks them in this order.
      Array.Sort(logFiles, new RangeComparer());
      return logFiles;
    }

    #region Implementation

    private readonly IWcfHost wcfHostLogManager;

    public static Level GetLevel()
    {
      var config = new Log4NetConfigFileManager();
      return config.GetLevel();
    }

    public static void SetLevel(Level level)
    {
      var config = new Log4NetConfigFileManager();
      config.SetLevel(level);
    }

    #endregion

    #region Sorting

    private class RangeComparer : IComparer<LogFile>
    {
      public int Compare(LogFile logFile1, LogFile logFile2)
      {
        return DateTime.Compare(logFile1.End, logFile2.End);
      }
    }

    #endregion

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

      if (wcfHostLogManager != null) wcfHostLogManager.Dispose();
    }

    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    ~LogManagerServer()
    {
      // Finalizer calls Dispose. Do not change this code.
      Dispose(false);
      DebuggingAsserter<LogManagerServer>.DisplayAlertIfDebuggee(this);
    }

    #endregion
  }
}
