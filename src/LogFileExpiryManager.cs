/*
 * Deletes old log files once a day, starting at construction, when the configured expiry in days
 * is non-zero; a value of 0 disables this and creates no timer. Each run asks the cache manager to
 * drop cached files created before the cutoff. It then deletes this component's own log files last
 * written before that cutoff.
 */
using System;
using System.IO;
using Solrovia.Diagnostics;
using Solrovia.Server.Configuration;

namespace Solrovia.LogManagement
{
	public class LogFileExpiryManager: IDisposable
	{
		private static readonly SolroviaLogger log = SolroviaLogger.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private readonly LogCacheManager logCacheManager;
		private readonly int daysBeforeExpiry;
		private readonly System.Threading.Timer checkExpiryTimer;

		public LogFileExpiryManager(LogCacheManager logCacheManager)
		{
			this.logCacheManager = logCacheManager;

			daysBeforeExpiry = DiagnosticsSection.Current.LogExpiry;

			if (daysBeforeExpiry != 0)
			{
				log.InfoFormat(@"Will be deleting log files older than {0} days", daysBeforeExpiry);
				const int oneDayMilliseconds = 24 * 60 * 60 * 1000;
				checkExpiryTimer = new System.Threading.Timer(timerCallback, null, 0, oneDayMilliseconds);
			}
		}

		private void timerCallback(object state)
		{
			// Example: an expiry of 30 days, run at noon, gives a cutoff at noon 30 days earlier.
			var expiryPoint = DateTime.Now.AddDays(-daysBeforeExpiry);
			
			logCacheManager.DeleteExpiredFiles(expiryPoint);

			string logFileBasename = ComponentIdentification.String();
			var logFiles = SolroviaLogger.GetLogFileNames(logFileBasename);

			foreach (string logFile in logFiles)
			{
				try
				{
					// Each file is tried separately, so one failure doesn't stop the rest.
					if ((new FileInfo(logFile)).LastWriteTime < expiryPoint)
					{
						log.InfoFormat(@"Deleting log file {0}", logFile);
						File.Delete(logFile);
					}
				}
				catch (Exception ex)
				{
					log.Error(@"Error deleting expired log files", ex);
				}
			}
		}

		#region IDisposable

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				// Null when expiry is disabled.
				if (checkExpiryTimer != null)
					checkExpiryTimer.Dispose();
			}
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
		~LogFileExpiryManager()
		{
			Dispose(false);
			DebuggingAsserter<LogFileExpiryManager>.DisplayAlertIfDebuggee(this);
		}

		#endregion
	}
}
