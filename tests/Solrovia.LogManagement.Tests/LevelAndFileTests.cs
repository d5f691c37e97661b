/*
 * Tests reading and setting the log level through a local client and through a remote client that
 * talks over loopback to a hosted container, listing log files from both, and turning malformed
 * log4net configs into typed LogException causes. The level tests put Info back in a finally
 * block, because every test expects Info at the start. LogShows from TestSupport polls the real
 * log file, so a passing check proves log4net applied the level and not just that GetLevel reports
 * it.
 */
using System;
using System.IO;
using System.Linq;
using log4net.Core;
using Solrovia.Diagnostics;
using Solrovia.Server.Configuration;
using Xunit;
using static Solrovia.LogManagement.Tests.TestSupport;

namespace Solrovia.LogManagement.Tests
{
    public class LevelAndFileTests
    {
        [Fact]
        public void LocalClientSetsLevelThatLog4NetApplies()
        {
            using (var client = new LogManagerClientLocal())
            {
                // The test expects the configured default to be Info; a test that fails to restore
                // it would break this line in later tests.
                Assert.Equal(Level.Info, client.GetLevel(Self));
                try
                {
                    client.SetLevel(Self, Level.Warn);
                    Assert.Equal(Level.Warn, client.GetLevel(Self));
                    // With false, LogShows succeeds once a freshly written Info mark is missing
                    // from the file, retrying for up to WaitUntil's 15 seconds.
                    Assert.True(LogShows(Log.Info, false));
                    Assert.True(LogShows(Log.Warn, true));
                }
                finally
                {
                    // Restored in finally so a failed assert cannot leave Warn behind for later
                    // tests.
                    client.SetLevel(Self, Level.Info);
                }
                // Checks that the restore reached log4net's output, not just the value GetLevel
                // returns.
                Assert.True(LogShows(Log.Info, true));
            }
        }

        [Fact]
        public void RemoteClientReadsAndSetsLevel()
        {
            // The container serves on the configured WCF port with a stub state manager, and the
            // client dials that same port on loopback.
            using (new LogManagerContainer(new StateManager()))
            using (var client = new LogManagerClient("127.0.0.1", WcfSection.Current.Server.Port))
            {
                Assert.Equal(Level.Info, client.GetLevel(Self));
                try
                {
                    client.SetLevel(Self, Level.Error);
                    Assert.Equal(Level.Error, client.GetLevel(Self));
                }
                finally
                {
                    client.SetLevel(Self, Level.Info);
                }
                Assert.Equal(Level.Info, client.GetLevel(Self));
            }
            // Runs after the container is disposed, confirming that the level set remotely and
            // then restored is what log4net still applies.
            Assert.True(LogShows(Log.Info, true));
        }

        [Fact]
        public void LogFilesAreListedLocallyAndRemotely()
        {
            // A unique mark lets LogSince search only the lines written after this point.
            string mark = Guid.NewGuid().ToString("N");
            Log.Info(mark);
            string folder = SolroviaLogger.GetLogPath();
            // Both extra files are seeded beside the live log; Single() below fails if either one
            // is returned as a LogFile.
            string cacheFile = new CachedLogFileInfo(Self, DateTime.Now, DateTime.Now, DateTime.Now, 99).ToFilePath();
            string undated = Path.Combine(folder, ComponentIdentification.String() + ".log.9");
            File.WriteAllText(cacheFile, "2020-01-01 10:00:00,000 [1] INFO  x - cached\r\n");
            File.WriteAllText(undated, "no date here\r\n");
            try
            {
                LogFile[] local;
                using (var client = new LogManagerClientLocal())
                    local = client.GetLogFiles(Self);
                LogFile current = local.Single();
                Assert.Equal(LogFilePath, current.FileName);
                // The live file carries no session number.
                Assert.Null(current.SessionNumber);
                Assert.True(current.Start <= current.End && current.End <= DateTime.Now);
                // Skipping the undated file leaves a log line that names its full path.
                Assert.Contains("No dated record in " + undated, LogSince(mark));

                using (new LogManagerContainer(new StateManager()))
                using (var client = new LogManagerClient("127.0.0.1", WcfSection.Current.Server.Port))
                {
                    LogFile remote = client.GetLogFiles(Self).Single();
                    // The remote listing leaves FileName null, but its Start time must match the
                    // local one.
                    Assert.Null(remote.FileName);
                    Assert.Equal(current.Start, remote.Start);
                }
            }
            finally
            {
                File.Delete(cacheFile);
                File.Delete(undated);
            }
        }

        [Fact]
        public void ConfigErrorsThrowAndAreLogged()
        {
            string path = Path.GetTempFileName();
            string mark = Guid.NewGuid().ToString("N");
            Log.Info(mark);
            // Wraps the given appenders in a log4net element, writes them to the temp file and
            // returns the cause; Assert.Throws fails the test if GetLevel does not throw a
            // LogException.
            Func<string, LogException.Cause> causeOf = appenders =>
            {
                File.WriteAllText(path, "<log4net>" + appenders + "</log4net>");
                return Assert.Throws<LogException>(() => new Log4NetConfigFileManager(path).GetLevel()).ErrorCause;
            };
            // Builds a RollingFileAppender whose LevelRangeFilter gets only the given params.
            Func<string, string> fileAppender = filterParams =>
                "<appender name='F' type='log4net.Appender.RollingFileAppender'><filter type='log4net.Filter.LevelRangeFilter'>" + filterParams + "</filter></appender>";
            try
            {
                // LevelMax alone, with no LevelMin, is rejected.
                Assert.Equal(LogException.Cause.NoMinLevelSpecifiedInFilter, causeOf(fileAppender("<param name='LevelMax' value='FATAL' />")));
                // Two file appenders whose minimums are INFO and DEBUG disagree, so no single
                // level can be reported.
                Assert.Equal(LogException.Cause.LogLevelsDifferInConfig,
                    causeOf(fileAppender("<param name='LevelMin' value='INFO' />") + fileAppender("<param name='LevelMin' value='DEBUG' />")));
                // A console appender with no level filter gives nothing to read a level from.
                Assert.Equal(LogException.Cause.CantGetLevel, causeOf("<appender name='C' type='log4net.Appender.ConsoleAppender' />"));
                // Lowercase 'warn' is rejected, so level names must match case here.
                Assert.Equal(LogException.Cause.UnknownLevelValue, causeOf(fileAppender("<param name='LevelMin' value='warn' />")));
                // The failure is also logged as the event id in brackets followed by the cause
                // name.
                Assert.Contains("[" + EventId.Log4NetUnknownLevelValue + "] " + LogException.Cause.UnknownLevelValue, LogSince(mark));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
