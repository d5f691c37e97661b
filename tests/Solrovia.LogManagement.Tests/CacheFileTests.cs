/*
 * Exercises the log cache's file handling: listing complete and unfinished files, deleting groups,
 * cleanup, packaging into a zip, the viewer's list file and expiry. Each test gets its own
 * LogManagerContainer and builds cache files with make. The assertions read what LogCacheManager
 * reports through GetLogFilesInfo, where true lists the read-only (complete) files and false lists
 * the writable (unfinished) ones. Dispose deletes every listed file and disposes the container, so
 * the next test starts with an empty cache.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Solrovia.Diagnostics;
using Solrovia.Emcs.MessageBus;
using Xunit;
using static Solrovia.LogManagement.Tests.TestSupport;

namespace Solrovia.LogManagement.Tests
{
    public class CacheFileTests : IDisposable
    {
        /// <summary>
        /// Every made file uses this address and the shared start and end. The files then differ
        /// only by seed and request id, and CachedLogFileInfo values built from the same arguments
        /// compare equal in the assertions.
        /// </summary>
        private static readonly BaseLogicalAddress other = new BaseLogicalAddress("Cached", 3);
        /// <summary>
        /// The range runs from 10:00 to 11:00 on 1 May 2020.
        /// </summary>
        private static readonly DateTime start = new DateTime(2020, 5, 1, 10, 0, 0), end = start.AddHours(1);
        private readonly LogManagerContainer container = new LogManagerContainer(new StateManager());
        /// <summary>
        /// ViewerGetsListFileThatDisposeRemoves calls Dispose itself, and xUnit calls it again
        /// after the test. This flag makes the second call return at once instead of listing and
        /// disposing a disposed container.
        /// </summary>
        private bool disposed;

        public void Dispose()
        {
            if (disposed)
                return;
            disposed = true;
            // Both lists are gathered so that complete files and unfinished files are removed,
            // read-only ones included.
            cache.DeleteFileGroup(cache.GetLogFilesInfo(true).Concat(cache.GetLogFilesInfo(false)).ToArray());
            container.Dispose();
        }

        private LogCacheManager cache
        {
            get { return container.LogCacheManager; }
        }

        /// <summary>
        /// Writes text to the path the info names and marks the file read-only when complete. The
        /// tests treat read-only as the mark of a finished file and writable as a file still
        /// filling.
        /// </summary>
        private static CachedLogFileInfo make(DateTime seed, int requestId, string text, bool complete)
        {
            var info = new CachedLogFileInfo(other, seed, start, end, requestId);
            File.WriteAllText(info.ToFilePath(), text);
            if (complete)
                File.SetAttributes(info.ToFilePath(), FileAttributes.ReadOnly);
            return info;
        }

        /// <summary>This session's seed, from a real request.</summary>
        private DateTime sessionSeed()
        {
            // Requests this process's own log over the shared range and waits for it to complete.
            // The seed the cache stamped on that file identifies the running session, so files
            // made with it count as this session's.
            int id = cache.RequestLog(new Component(Self), start, end);
            Assert.True(WaitUntil(() => cache.GetLogFilesInfo(true).Any(f => f.RequestId == id)));
            return cache.GetLogFilesInfo(true).Single(f => f.RequestId == id).SessionSeedTime;
        }

        [Fact]
        public void ListsCompleteOrUnfinishedCacheFilesOnly()
        {
            // Request ids 1 and 2 keep the two files apart though they share address, seed and
            // range.
            CachedLogFileInfo complete = make(start, 1, "x", true), unfinished = make(start, 2, "x", false);
            // The following lines add decoys to the log folder: a LogMaster list file, a DiagInfo
            // zip, a file named like a cache file for other whose middle fields are not times, and
            // this process's own log through Log.Info. The assertions expect none of them in
            // either list.
            File.WriteAllText(Path.Combine(SolroviaLogger.GetLogPath(), "LogMaster7.dat"), "x");
            File.WriteAllText(Path.Combine(SolroviaLogger.GetLogPath(), "DiagInfo-x.zip"), "x");
            string badTime = Path.Combine(SolroviaLogger.GetLogPath(), other + ".x.y.z.3.log");
            File.WriteAllText(badTime, "x");
            Log.Info("own log present");

            Assert.Equal(new[] { complete }, cache.GetLogFilesInfo(true));
            Assert.Equal(new[] { unfinished }, cache.GetLogFilesInfo(false));
            File.Delete(Path.Combine(SolroviaLogger.GetLogPath(), "DiagInfo-x.zip"));
            File.Delete(badTime);
        }

        [Fact]
        public void DeletesGroupIncludingReadOnlyAndIgnoresMissingFile()
        {
            // The group mixes a read-only and a writable file, so the delete must handle both.
            var group = new[] { make(start, 1, "x", true), make(start, 2, "x", false) };
            cache.DeleteFileGroup(group);
            Assert.Empty(cache.GetLogFilesInfo(true).Concat(cache.GetLogFilesInfo(false)));
            // The file is already gone; the test only passes if DeleteFile gives no exception for
            // a missing path.
            LogCacheManager.DeleteFile(group[0].ToFilePath());
        }

        [Fact]
        public void CleanupKeepsNewestNonEmptyFileOfEachRangeAndThisSessionsUnfinished()
        {
            DateTime seed = sessionSeed();
            // Clears the complete file sessionSeed left, so only the files made below are listed.
            cache.DeleteFileGroup(cache.GetLogFilesInfo(true));
            // Worked case, all on one range: ids 4, 7 and 9 are complete with text, 10 is complete
            // but empty, 11 is this session's empty unfinished file and 12 is unfinished from a
            // seed a day earlier. Cleanup is expected to keep 9, the highest non-empty id, and 11,
            // and to drop the rest.
            make(seed, 4, "x", true);
            make(seed, 7, "x", true);
            CachedLogFileInfo newest = make(seed, 9, "x", true);
            make(seed, 10, "", true);
            CachedLogFileInfo filling = make(seed, 11, "", false);
            make(seed.AddDays(-1), 12, "x", false);

            cache.CleanupCache();

            Assert.Equal(new[] { newest }, cache.GetLogFilesInfo(true));
            Assert.Equal(new[] { filling }, cache.GetLogFilesInfo(false));
        }

        [Fact]
        public void PackagesCachedFilesStateAndExtraFilesIntoZip()
        {
            CachedLogFileInfo cached = make(start, 1, "cached", true);
            string extra = Path.GetTempFileName();
            var progress = new Progress();

            // Packs one cached file, one state line and one extra file.
            string zip = LogCacheManager.PackageGroup(new[] { cached }, new[] { "state line" }, new[] { extra }, progress);

            Assert.Equal(SolroviaLogger.GetLogPath(), Path.GetDirectoryName(zip));
            Assert.StartsWith("DiagInfo-", Path.GetFileName(zip));
            using (ZipArchive archive = ZipFile.OpenRead(zip))
            {
                // The entries are expected in this order: the cached file, SystemInfo.txt holding
                // the state lines, then the extra file.
                Assert.Equal(new[] { Path.GetFileName(cached.ToFilePath()), "SystemInfo.txt", Path.GetFileName(extra) }, archive.Entries.Select(e => e.Name));
                using (var reader = new StreamReader(archive.GetEntry("SystemInfo.txt").Open()))
                    Assert.Equal("state line", reader.ReadToEnd().Trim());
            }
            // 3 is the number of entries packed.
            Assert.Equal(3, progress.LastPosition);
            // The SystemInfo.txt content must end up in the zip only, with no copy left in the log
            // folder.
            Assert.False(File.Exists(Path.Combine(SolroviaLogger.GetLogPath(), "SystemInfo.txt")));
            File.Delete(zip);
            File.Delete(extra);
        }

        [Fact]
        public void ViewerGetsListFileThatDisposeRemoves()
        {
            CachedLogFileInfo cached = make(start, 1, "x", true);
            cache.LaunchViewer(new[] { cached });
            cache.GetLogFilesInfo(true);

            // Exactly one list file is expected. Each of its lines is a cache file path followed
            // by " [address]".
            string list = Directory.GetFiles(SolroviaLogger.GetLogPath(), "LogMaster*.dat").Single();
            Assert.Equal(new[] { cached.ToFilePath() + " [" + other + "]" }, File.ReadAllLines(list));
            // Disposing the container is expected to remove the list file. The later xUnit call to
            // Dispose then returns through the flag.
            Dispose();
            Assert.False(File.Exists(list));
        }

        [Fact]
        public void ExpiresCacheFilesCreatedBeforeThreshold()
        {
            make(start, 1, "x", true);
            make(start, 2, "x", false);

            // A cutoff a day back is older than both fresh files, so both stay.
            cache.DeleteExpiredFiles(DateTime.Now.AddDays(-1));
            Assert.Equal(2, cache.GetLogFilesInfo(true).Length + cache.GetLogFilesInfo(false).Length);

            // A cutoff a minute ahead is newer than both, so both go, the read-only one included.
            cache.DeleteExpiredFiles(DateTime.Now.AddMinutes(1));
            Assert.Empty(cache.GetLogFilesInfo(true).Concat(cache.GetLogFilesInfo(false)));
        }
    }
}
