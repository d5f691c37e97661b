/*
 * Shows the library as a component uses it: starts the container, reads and sets the log level,
 * lists the log files, fetches the last minutes of its own log locally and over WCF, lets the
 * viewer open them, packages them and prints the zip's path.
 * Usage: Example.exe [DEBUG|INFO|WARN|ERROR|FATAL]
 */
using System;
using System.Linq;
using System.Threading;
using log4net.Core;
using Solrovia.ComponentState;
using Solrovia.Diagnostics;
using Solrovia.Emcs.MessageBus;
using Solrovia.Emcs.MessageBus.Interfaces;
using Solrovia.LogManagement;
using Solrovia.Management;
using Solrovia.Server.Configuration;
using Solrovia.Utilities;

namespace Example
{
    public static class Program
    {
        private static readonly SolroviaLogger log = SolroviaLogger.GetLogger(typeof(Program));

        public static void Main(string[] args)
        {
            log.Info("Example started");
            log.Warn("A warning from the example");

            using (var container = new LogManagerContainer(new StateManager()))
            using (var local = new LogManagerClientLocal())
            using (var remote = new LogManagerClient("127.0.0.1", WcfSection.Current.Server.Port))
            {
                BaseLogicalAddress self = ComponentIdentification.Current.Address();
                Console.WriteLine("Level: {0}", local.GetLevel(self));
                if (args.Length > 0)
                    local.SetLevel(self, log4net.LogManager.GetRepository().LevelMap[args[0]]);
                Console.WriteLine("Level over WCF: {0}", remote.GetLevel(self));

                foreach (LogFile file in local.GetLogFiles(self))
                    Console.WriteLine("Log file: {0} {1}", file.FileName, file);

                LogCacheManager cache = container.LogCacheManager;
                DateTime from = DateTime.Now.AddMinutes(-5), to = DateTime.Now.AddMinutes(1);
                int[] ids =
                {
                    cache.RequestLog(new Component(self), from, to),
                    cache.RequestLog(new Component(new BaseLogicalAddress("Example", 2)), from, to)
                };
                var progress = new ConsoleProgress();
                cache.MonitorRequestGroup(ids, from, to, progress, true);
                progress.Closed.WaitOne();
                // Gives the viewer time to read its list file, which disposing removes.
                Thread.Sleep(1000);

                CachedLogFileInfo[] files = cache.GetLogFilesInfo(true).Where(f => ids.Contains(f.RequestId)).ToArray();
                Console.WriteLine("Package: {0}", LogCacheManager.PackageGroup(files, new[] { "Example state: running" }, new string[0], progress));
            }
        }

        /// <summary>Answers with one summary line, and a detail line more in detailed mode.</summary>
        private class StateManager : IComponentStateManager
        {
            public ComponentStateItem GetState(ComponentStateItem.Mode mode, BaseLogicalAddress address, string itemPath)
            {
                var item = new ComponentStateItem("Example", "running");
                if (mode == ComponentStateItem.Mode.Detailed)
                    item.Children.Add(new StateItem("Started", DateTime.Now.ToString()));
                return item;
            }
        }

        /// <summary>A component served by this process's WCF host.</summary>
        private class Component : IEmcsComponent
        {
            public Component(BaseLogicalAddress identification)
            {
                Identification = identification;
            }

            public BaseLogicalAddress Identification { get; private set; }
            public string Host { get { return WcfSection.Current.Server.Address; } }
            public int Port { get { return WcfSection.Current.Server.Port; } }
        }

        private class ConsoleProgress : IProgressMessage
        {
            public readonly ManualResetEvent Closed = new ManualResetEvent(false);

            public bool Canceled { get { return false; } }

            public void Pulse(Func<int> currentPosition)
            {
                Console.WriteLine("Progress: {0}", currentPosition());
            }

            public void CloseProgress()
            {
                Console.WriteLine("Progress closed");
                Closed.Set();
            }
        }
    }
}
