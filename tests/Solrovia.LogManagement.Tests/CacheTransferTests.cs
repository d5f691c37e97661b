/*
 * Exercises getting log ranges into the cache and the sender side that produces them.
 * CacheTransferTests requests ranges of this process's own log and of another component, and
 * covers the local transfer client's clock, cancelling a component, monitoring a request group
 * through to the viewer list, and dropping stray chunks. Each instance logs a unique mark in its
 * constructor, so the received files and LogSince(mark) can be checked for this test's own lines.
 * LogSenderTests drives LogSender directly, with a one-file server and a recording callback, to
 * check chunk sizes and the hold-back while WCF hosts are busy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Solrovia.Diagnostics;
using Solrovia.Emcs.MessageBus;
using Solrovia.Utilities;
using WcfLib;
using Xunit;
using static Solrovia.LogManagement.Tests.TestSupport;

namespace Solrovia.LogManagement.Tests
{
    public class CacheTransferTests : IDisposable
    {
        private static readonly BaseLogicalAddress other = new BaseLogicalAddress("Other", 2);
        private readonly LogManagerContainer container = new LogManagerContainer(new StateManager());
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh mark.
        /// </summary>
        private readonly string mark = "transfer " + Guid.NewGuid().ToString("N");

        public CacheTransferTests()
        {
            Log.Info(mark);
        }

        public void Dispose()
        {
            cache.DeleteFileGroup(cache.GetLogFilesInfo(true).Concat(cache.GetLogFilesInfo(false)).ToArray());
            container.Dispose();
        }

        private LogCacheManager cache
        {
            get { return container.LogCacheManager; }
        }

        /// <summary>
        /// Polls until a complete file for the request id is listed and returns its path. The
        /// lambda assigns path as it checks, so the path found on the last poll is returned, and a
        /// timeout fails the assertion.
        /// </summary>
        private string completedFile(int requestId)
        {
            string path = null;
            Assert.True(WaitUntil(() => (path = cache.GetLogFilesInfo(true).Where(f => f.RequestId == requestId).Select(f => f.ToFilePath()).FirstOrDefault()) != null));
            return path;
        }

        [Fact]
        public void OwnLogRangeArrivesInReadOnlyCacheFile()
        {
            // A range from a minute before to a minute after now covers the mark logged in the
            // constructor.
            int id = cache.RequestLog(new Component(Self), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            Assert.NotEqual(0, id);
            string path = completedFile(id);
            Assert.Contains(mark, File.ReadAllText(path));
            Assert.StartsWith(Self + ".", Path.GetFileName(path));

            // A range in 2001 holds no records. The request is still expected to complete, leaving
            // a zero-length file.
            int empty = cache.RequestLog(new Component(Self), new DateTime(2001, 1, 1), new DateTime(2001, 1, 2));
            Assert.Equal(0, new FileInfo(completedFile(empty)).Length);
        }

        [Fact]
        public void OtherComponentRangeArrivesOverWcf()
        {
            int id = cache.RequestLog(new Component(other), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            string path = completedFile(id);
            Assert.Contains(mark, File.ReadAllText(path));
            Assert.StartsWith(other + ".", Path.GetFileName(path));
        }

        [Fact]
        public void LocalSyncGivesUtcAsTheServerDoes()
        {
            // The local client type is looked up by name and built through Activator with the
            // cache and a null second argument.
            var type = typeof(LogCacheManager).Assembly.GetType("Solrovia.LogManagement.LogTransferClientLocal");
            using (var local = (ILogTransferDirect)Activator.CreateInstance(type, cache, null))
            {
                DateTime now = local.Sync();
                Assert.Equal(DateTimeKind.Utc, now.Kind);
                // Allows up to 5 s between the Sync result and the test's own clock.
                Assert.InRange((DateTime.UtcNow - now).TotalSeconds, 0, 5);
            }
        }

        [Fact]
        public void CancelStopsTransfersAndDeletesTheComponentsFiles()
        {
            // The first request runs to completion only to learn the session seed of other's
            // files.
            int id = cache.RequestLog(new Component(other), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            completedFile(id);
            DateTime seed = cache.GetLogFilesInfo(true).Single(f => f.RequestId == id).SessionSeedTime;
            // Only the own request is expected to complete; the cancel is aimed at other alone.
            int cancelled = cache.RequestLog(new Component(other), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            int own = cache.RequestLog(new Component(Self), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            cache.CancelComponentTransfers(other);
            // A chunk that was on its way when the cancel came is dropped.
            cache.TransferLogChunk(other, seed, cancelled, 1, true, GZipCompressor.Compress(new byte[] { 65 }));
            // Gives the late chunk time to be handled. Then no file for other may remain, not even
            // the one completed earlier.
            Thread.Sleep(1500);
            Assert.DoesNotContain(cache.GetLogFilesInfo(true).Concat(cache.GetLogFilesInfo(false)), f => f.Address == other);
            completedFile(own);
        }

        [Fact]
        public void MonitoredGroupLaunchesViewerWhenComplete()
        {
            DateTime from = DateTime.Now.AddMinutes(-1), to = DateTime.Now.AddMinutes(1);
            // One request for this process and one for other, over the same two-minute range.
            int[] ids = { cache.RequestLog(new Component(Self), from, to), cache.RequestLog(new Component(other), from, to) };
            var progress = new Progress();
            cache.MonitorRequestGroup(ids, from, to, progress, true);

            Assert.True(WaitUntil(() => progress.Closed));
            // Each request counts the seconds of its range, so two requests over 120 s give 240.
            Assert.Equal(2 * (int)(to - from).TotalSeconds, progress.LastPosition);
            string list = Path.Combine(SolroviaLogger.GetLogPath(), "LogMaster1.dat");
            Assert.True(WaitUntil(() => File.Exists(list)));
            // Compares the sorted paths in the list file, each line cut at " [", with the sorted
            // paths of the two completed files.
            Assert.Equal(ids.Select(completedFile).OrderBy(p => p), File.ReadAllLines(list).Select(l => l.Substring(0, l.IndexOf(" [", StringComparison.Ordinal))).OrderBy(p => p));
            // Leaves time for the viewer launch to fail and log before the log is checked.
            Thread.Sleep(500);
            Assert.DoesNotContain("Error launching log viewer", LogSince(mark));
        }

        [Fact]
        public void CancelledGroupClosesProgressWithoutViewer()
        {
            DateTime from = DateTime.Now.AddMinutes(-1), to = DateTime.Now.AddMinutes(1);
            int id = cache.RequestLog(new Component(Self), from, to);
            // Canceled is set before monitoring starts, so the group is expected to close its
            // progress and write no list file.
            var progress = new Progress { Canceled = true };
            cache.MonitorRequestGroup(new[] { id }, from, to, progress, true);

            Assert.True(WaitUntil(() => progress.Closed));
            Thread.Sleep(500);
            Assert.Empty(Directory.GetFiles(SolroviaLogger.GetLogPath(), "LogMaster*.dat"));
        }

        [Fact]
        public void ChunksOfAnotherSessionOrUnknownRequestAreDropped()
        {
            int id = cache.RequestLog(new Component(Self), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            string path = completedFile(id);
            DateTime seed = cache.GetLogFilesInfo(true).Single(f => f.RequestId == id).SessionSeedTime;
            var packet = GZipCompressor.Compress(new byte[] { 65 });
            string before = File.ReadAllText(path);

            // The seed is one second before the session's, which the cache is expected to log as a
            // session-inactive event.
            cache.TransferLogChunk(Self, seed.AddSeconds(-1), id, 1, true, packet);
            // A request id that was never issued, which is expected to give the invalid-request
            // event.
            cache.TransferLogChunk(Self, seed, id + 1000, 1, true, packet);
            cache.GetLogFilesInfo(true);

            // Neither stray chunk may change the completed file.
            Assert.Equal(before, File.ReadAllText(path));
            Assert.Contains("[" + EventId.LogCacheSessionInactive + "]", LogSince(mark));
            Assert.Contains("[" + EventId.LogCacheInvalidRequest + "]", LogSince(mark));
        }
    }

    public class LogSenderTests
    {
        /// <summary>
        /// Records, for each chunk, its number, its last flag and the count of non-empty
        /// CRLF-separated lines, along with when it arrived. The lock keeps Chunks and Times in
        /// step, so Times[i] belongs to Chunks[i].
        /// </summary>
        private class Recorder : ILogTransferCallback
        {
            public readonly List<Tuple<int, bool, int>> Chunks = new List<Tuple<int, bool, int>>();
            public readonly List<DateTime> Times = new List<DateTime>();

            public void TransferLogChunk(BaseLogicalAddress address, DateTime seedTime, int requestId, int chunk, bool last, GZipCompressor.Packet packet)
            {
                string text = System.Text.Encoding.ASCII.GetString(GZipCompressor.Decompress(packet));
                lock (Chunks)
                {
                    Times.Add(DateTime.UtcNow);
                    Chunks.Add(Tuple.Create(chunk, last, text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries).Length));
                }
            }
        }

        /// <summary>
        /// A server that answers for any address with one LogFile built on path.
        /// </summary>
        private class OneFile : LogManagerServer
        {
            private readonly string path;

            public OneFile(string path)
            {
                this.path = path;
            }

            public override LogFile[] GetLogFiles(BaseLogicalAddress address)
            {
                return new[] { new LogFile(null, DateTime.MinValue, DateTime.MaxValue, 0, path) };
            }
        }

        /// <summary>
        /// A minimal contract, used only to make calls that a counting WcfHost records.
        /// </summary>
        [ServiceContract]
        public interface IPing
        {
            [OperationContract]
            int Ping(int value);
        }

        /// <summary>
        /// WcfHost hands ServiceHost a ready instance. WCF only accepts such a singleton when the
        /// service is InstanceContextMode.Single, and fails when the host opens otherwise.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        private class Pinger : IPing
        {
            public int Ping(int value)
            {
                return value;
            }
        }

        private static readonly DateTime start = new DateTime(2020, 1, 1, 10, 0, 0);

        private static string writeRecords(int count)
        {
            string path = Path.GetTempFileName();
            File.WriteAllLines(path, Enumerable.Range(0, count).Select(i => start.AddSeconds(i).ToString("yyyy-MM-dd HH:mm:ss,fff") + " [1] INFO  x - line " + i));
            return path;
        }

        [Fact]
        public void RecordsGoInChunksOfHundredLastOneFlagged()
        {
            string path = writeRecords(250);
            var queued = new Recorder();
            var sent = new Recorder();
            using (var sender = new LogSender(new OneFile(path), new ComponentStateLogger(new StateManager())))
            {
                // This request is queued and cancelled before Start, so its recorder must receive
                // nothing.
                var cancelled = new LogRequest("127.0.0.1", start, 1, start, start.AddHours(1));
                sender.RequestLog(cancelled, queued);
                // The cancel gets a LogRequest built from the first request, not the same object.
                sender.CancelTransfer(new LogRequest(cancelled));
                sender.RequestLog(new LogRequest("127.0.0.1", start, 2, start, start.AddHours(1)), sent);
                // Start comes after both requests, so the cancel is already in place before
                // anything is sent.
                sender.Start();
                Assert.True(WaitUntil(() => sent.Chunks.Count == 3));
            }
            File.Delete(path);
            Assert.Empty(queued.Chunks);
            // 250 lines give chunks of 100, 100 and 50, numbered from 1, with only the third
            // flagged last.
            Assert.Equal(new[] { Tuple.Create(1, false, 100), Tuple.Create(2, false, 100), Tuple.Create(3, true, 50) }, sent.Chunks);
        }

        [Fact]
        public void ChunksWaitWhileHostsServeManyOtherCalls()
        {
            string path = writeRecords(250);
            var sent = new Recorder();
            // The tests' threshold of 5 calls a second lets 10 other calls in 2 s pass.
            using (new WcfHost<IPing>("127.0.0.1", 18770, new Pinger(), false, true))
            using (var client = new WcfClient<IPing>("127.0.0.1", 18770))
            using (var sender = new LogSender(new OneFile(path), new ComponentStateLogger(new StateManager())))
            {
                // These 30 counted calls exceed the 10 the threshold lets pass.
                for (int i = 0; i < 30; i++)
                    client.ServerProxy.Ping(i);
                sender.RequestLog(new LogRequest("127.0.0.1", start, 3, start, start.AddHours(1)), sent);
                sender.Start();
                Assert.True(WaitUntil(() => sent.Chunks.Count == 3));
            }
            File.Delete(path);
            // Checks only that the first two chunks arrived at least 40 ms apart.
            Assert.True((sent.Times[1] - sent.Times[0]).TotalMilliseconds >= 40);
        }
    }
}
