/*
 * Exercises LogManagerContainer's start and stop. The tests cover serving both WCF contracts and
 * freeing their ports on dispose, starting without a WCF config section inside a separate
 * AppDomain, the state logger's summary and detailed output, and the expiry of this process's own
 * old log files.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using log4net.Core;
using Solrovia.Diagnostics;
using Solrovia.Server.Configuration;
using Xunit;
using static Solrovia.LogManagement.Tests.TestSupport;

namespace Solrovia.LogManagement.Tests
{
    public class ContainerTests
    {
        [Fact]
        public void ContainerServesBothContractsAndFreesPortsOnDispose()
        {
            // The base port comes from the WCF section of the test config.
            int port = WcfSection.Current.Server.Port;
            using (var container = new LogManagerContainer(new StateManager()))
            {
                // A fresh container is expected to report Info as the level for Self.
                using (var client = new LogManagerClient("127.0.0.1", port))
                    Assert.Equal(Level.Info, client.GetLevel(Self));
                // The transfer client is given the same base port as the first client.
                using (var transfer = new LogTransferClient(container.LogCacheManager, "127.0.0.1", port))
                    Assert.InRange((transfer.Sync() - DateTime.UtcNow).TotalSeconds, -5, 5);
            }
            // WcfLib serves the transfer contract on the next port.
            foreach (int used in new[] { port, port + 1 })
            {
                // Start throws a SocketException while the port is still bound, so a clean start
                // and stop shows the port was freed.
                var listener = new TcpListener(IPAddress.Loopback, used);
                listener.Start();
                listener.Stop();
            }
        }

        [Fact]
        public void WithoutWcfSectionOnlyTheCacheSideStartsAndNoTimers()
        {
            var setup = new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NoWcf.config")
            };
            // The domain reads NoWcf.config as its configuration file, so the WCF section lookup
            // inside it runs without the section.
            AppDomain domain = AppDomain.CreateDomain("NoWcf", null, setup);
            try
            {
                // startWithoutWcf is static, so the delegate carries no test instance into the
                // other domain.
                domain.DoCallBack(startWithoutWcf);
            }
            finally
            {
                // Unloads in finally, so a failed assertion does not leave the domain loaded.
                AppDomain.Unload(domain);
            }
        }

        private static void startWithoutWcf()
        {
            // A rotated own log last written 400 days ago. It is expected to survive, since no
            // expiry runs without the WCF section.
            string old = LogFilePath + ".3";
            File.WriteAllText(old, "2001-01-01 10:00:00,000 [1] INFO  x - old\r\n");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-400));
            var states = new StateManager();
            string mark = Guid.NewGuid().ToString("N");
            Log.Info(mark);
            using (var container = new LogManagerContainer(states))
            {
                Assert.NotNull(container.LogCacheManager);
                // Nothing may be listening on 18750; the connection attempt is expected to be
                // refused.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 18750).Dispose());
                // Gives any timer a chance to fire before the state manager's call count is
                // checked.
                Thread.Sleep(500);
            }
            // Zero calls means the container never queried the states.
            Assert.Equal(0, states.Calls);
            Assert.True(File.Exists(old));
            Assert.Contains("WCF section is missing from config or port=0", LogSince(mark));
            File.Delete(old);
        }

        [Fact]
        public void StateIsLoggedAtStartAndInDetailWhenDebugIsOn()
        {
            string mark = Guid.NewGuid().ToString("N");
            Log.Info(mark);
            var states = new StateManager();
            using (var stateLogger = new ComponentStateLogger(states))
            {
                // Summary lines are expected at Info level, and detailed lines are not.
                Assert.True(WaitUntil(() => LogSince(mark).Contains("[" + EventId.StateSummaryInfo + "]   Queue: 3")));
                Assert.Contains("[" + EventId.StateSummaryInfo + "] State: Summary", LogSince(mark));
                Assert.DoesNotContain("[" + EventId.StateDetailedInfo + "]", LogSince(mark));
                try
                {
                    // Switching to Debug must make debug output visible before LogSnapshot is
                    // expected to add the detailed state.
                    LogManagerServer.SetLevel(Level.Debug);
                    Assert.True(LogShows(Log.Debug, true));
                    stateLogger.LogSnapshot();
                    Assert.Contains("[" + EventId.StateDetailedInfo + "] State: Detailed", LogSince(mark));
                }
                finally
                {
                    // Restores Info even when an assertion fails, so later tests do not run with
                    // debug output on.
                    LogManagerServer.SetLevel(Level.Info);
                }
                Assert.True(LogShows(Log.Debug, false));
            }
        }

        [Fact]
        public void ExpiryDeletesOwnLogsWrittenBeforeTheCutoff()
        {
            // One file is 31 days old and one is 29 days old, so the cutoff is expected to fall
            // between them.
            string old = LogFilePath + ".5", recent = LogFilePath + ".6";
            File.WriteAllText(old, "2001-01-01 10:00:00,000 [1] INFO  x - old\r\n");
            File.WriteAllText(recent, "2001-01-01 10:00:00,000 [1] INFO  x - recent\r\n");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-31));
            File.SetLastWriteTime(recent, DateTime.Now.AddDays(-29));
            using (new LogManagerContainer(new StateManager()))
                Assert.True(WaitUntil(() => !File.Exists(old)));
            Assert.True(File.Exists(recent));
            File.Delete(recent);
        }
    }
}
