using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Solrovia.ComponentState;
using Solrovia.Diagnostics;
using Solrovia.Emcs.MessageBus;
using Solrovia.Emcs.MessageBus.Interfaces;
using Solrovia.Management;
using Solrovia.Server.Configuration;
using Solrovia.Utilities;
using Xunit;

// The tests share one log folder, one log4net file and the configured ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solrovia.LogManagement.Tests
{
    internal static class TestSupport
    {
        public static readonly SolroviaLogger Log = SolroviaLogger.GetLogger(typeof(TestSupport));

        static TestSupport()
        {
            // Windows finds LogMaster.exe in the application's folder; here it is run from that folder.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        }

        public static BaseLogicalAddress Self
        {
            get { return ComponentIdentification.Current.Address(); }
        }

        public static string LogFilePath
        {
            get { return Path.Combine(SolroviaLogger.GetLogPath(), ComponentIdentification.String() + ".log"); }
        }

        /// <summary>The component's log file as it is now; log4net holds it open.</summary>
        public static string ReadLog()
        {
            // FileShare.ReadWrite is needed because log4net has the file open for writing; without
            // it the open throws an IOException.
            using (var stream = new FileStream(LogFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }

        /// <summary>The log from the line holding mark on.</summary>
        public static string LogSince(string mark)
        {
            string text = ReadLog();
            // If the mark is absent, IndexOf gives -1 and Substring throws
            // ArgumentOutOfRangeException.
            return text.Substring(text.IndexOf(mark, StringComparison.Ordinal));
        }

        /// <summary>Writes marked lines until the log shows them, or leaves them out, as asked.</summary>
        public static bool LogShows(Action<string> write, bool shown)
        {
            return WaitUntil(() =>
            {
                // Each attempt writes a new mark, so a line left by an earlier attempt cannot
                // decide a later check.
                string mark = Guid.NewGuid().ToString("N");
                write(mark);
                return ReadLog().Contains(mark) == shown;
            });
        }

        /// <summary>
        /// Checks at once and returns true on the first success; otherwise it retries every 100 ms
        /// and returns false once a failed check comes after more than the given seconds, so the
        /// default 15 allows about 150 polls.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int seconds = 15)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }

    internal class StateManager : IComponentStateManager
    {
        /// <summary>
        /// Counted with Interlocked so that concurrent calls are not lost.
        /// </summary>
        public int Calls;

        public ComponentStateItem GetState(ComponentStateItem.Mode mode, BaseLogicalAddress address, string itemPath)
        {
            Interlocked.Increment(ref Calls);
            // Returns the mode's name as the value, with one fixed child, Queue = 3.
            var item = new ComponentStateItem("State", mode.ToString());
            item.Children.Add(new StateItem("Queue", "3"));
            return item;
        }
    }

    internal class Component : IEmcsComponent
    {
        public Component(BaseLogicalAddress identification)
        {
            Identification = identification;
        }

        public BaseLogicalAddress Identification { get; private set; }
        /// <summary>
        /// Host and Port come from the same WCF section the tests' remote client uses.
        /// </summary>
        public string Host { get { return WcfSection.Current.Server.Address; } }
        public int Port { get { return WcfSection.Current.Server.Port; } }
    }

    internal class Progress : IProgressMessage
    {
        /// <summary>
        /// Volatile, so a thread polling Closed sees the write made by CloseProgress.
        /// </summary>
        public volatile bool Closed;
        /// <summary>
        /// Stays at -1 until the first Pulse.
        /// </summary>
        public int LastPosition = -1;

        public bool Canceled { get; set; }

        public void Pulse(Func<int> currentPosition)
        {
            // Invokes the delegate on every pulse and keeps only the latest position.
            LastPosition = currentPosition();
        }

        public void CloseProgress()
        {
            Closed = true;
        }
    }
}
