/*
 * Serves log requests on a background loop. RequestLog queues a request with its callback, and the
 * loop takes them one at a time, reads the matching log records and sends them through the
 * callback as numbered GZip-compressed chunks of up to 100 lines, the final one flagged last.
 * CancelTransfer marks still-queued copies as deleted and also leaves a cancel entry that a
 * running transfer checks before each record. Start must run before Stop or Dispose, since only
 * the loop started by Start sets the event that Stop waits on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LogLib;
using Solrovia.Diagnostics;
using Solrovia.Emcs.MessageBus;
using Solrovia.Server.Configuration;
using Solrovia.Utilities;
using WcfLib;

namespace Solrovia.LogManagement
{
  /// <summary>
  /// Part of the refactoring effort; LogSender has to be separated from log4net FileAppender
  /// so that log file can be rolled over when they reach the size limit or at the predefined hour.
  /// Additionally cancelling requests.
  /// </summary>
  public class LogSender: IDisposable
  {
    private static readonly SolroviaLogger log = SolroviaLogger.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private readonly ManualResetEvent stopped = new ManualResetEvent(false);
    private readonly ConcurrentQueue<Tuple<LogRequest, ILogTransferCallback>> workingQueue = new ConcurrentQueue<Tuple<LogRequest, ILogTransferCallback>>();
    private readonly ConcurrentBag<LogRequest> cancelledRequests = new ConcurrentBag<LogRequest>();
    private readonly ILogManager logManagerServer;
    private readonly ComponentStateLogger componentStateLogger;

    private bool stopPending;
    /// <summary>
    /// Milliseconds the worker sleeps whenever the queue is empty.
    /// </summary>
    private  const  int IDLE_DELAY = 1000;
    private const int LOG_LINES_PER_CHUNK = 100;

    /// <summary>
    /// Passed to WcfStat and also scales the call threshold so that it matches the measured
    /// interval.
    /// </summary>
    private const int WCF_OPERATIONS_MEASURED_INTERVAL = 2;

    private const int CHUNK_TRANSFER_DELAY = 50;

    public LogSender(ILogManager logManagerServer, ComponentStateLogger componentStateLogger)
    {
      this.logManagerServer = logManagerServer;
      this.componentStateLogger = componentStateLogger;
    }
    
    public void Start()
    {
      stopped.Reset();
      Task.Factory.StartNew(() => worker());
    }

    public void Stop()
    {
      stopPending = true;
      stopped.WaitOne();
    }

    public void RequestLog(LogRequest logRequest, ILogTransferCallback callback)
    {
      log.Debug(() => string.Format("Received logging request: {0}", logRequest));
      workingQueue.Enqueue(new Tuple<LogRequest, ILogTransferCallback>(logRequest, callback));
    }

    public void CancelTransfer(LogRequest logRequest)
    {
      log.Debug(() => string.Format("Received cancelling request: {0}", logRequest));

      // Marking the request for deletion (if not started preocessing yet);
      foreach (var request in workingQueue.Select(t => t.Item1).ToArray())
      {
        if (request.Equals(logRequest))
        {
          request.Deleted = true;
          var tmp = new LogRequest(request);
          log.Debug(() => string.Format("Deleted request: {0}", tmp));
        }
      }

      // Added even when a queued copy was marked, so a request already being sent is stopped
      // between records.
      cancelledRequests.Add(logRequest);
    }

    // ReSharper disable once ConditionIsAlwaysTrueOrFalse
    private async void worker()
    {
      while (true)
      {
        if (stopPending)
        {
          break;
        }
        
        Tuple<LogRequest, ILogTransferCallback> request;
        // Deleted requests are dropped here without any callback, so their requester receives no
        // chunk.
        if (workingQueue.TryDequeue(out request) && !request.Item1.Deleted)
          handleSingleRequest(request.Item1, request.Item2);
        // The loop only sleeps when nothing is left, so queued requests follow each other at once,
        // and a stop is noticed within about a second when idle.
        if (workingQueue.IsEmpty)
          await Task.Delay(IDLE_DELAY);
      }
      stopped.Set();
    }

    /// <summary>
    /// Being async void, this returns to the worker at its first await (the throttling delay), and
    /// the rest of the transfer continues on its own. Any exception is logged, and no further chunk
    /// is sent.
    /// </summary>
    private async void handleSingleRequest(LogRequest logRequest, ILogTransferCallback callback)
    {
      try
      {
        componentStateLogger.LogSnapshot();
        var logRecordCollection = createLogRecordCollection(logRequest.Start, logRequest.End);
        int lineCount = 0;
        int chunkCount = 0;
        var bld = new StringBuilder();
        var otherCancels = new List<LogRequest>();
        foreach (var logRecord in logRecordCollection)
        {
          bool cancelled = false;
          LogRequest cancelledRequest;
          // Drains the whole bag on each record and stops if any entry equals this request; the
          // other entries go back for the transfers they name. A cancelled transfer never sends a
          // chunk marked last.
          while (cancelledRequests.TryTake(out cancelledRequest))
          {
            if (cancelledRequest.Equals(logRequest))
              cancelled = true;
            else
              otherCancels.Add(cancelledRequest);
          }
          foreach (var otherCancel in otherCancels)
            cancelledRequests.Add(otherCancel);
          otherCancels.Clear();
          if (cancelled)
          {
            log.InfoFormat("Cancelled request: {0}", logRequest);
            return;
          }

          bld.Append(logRecord.LogRecord);
          bld.Append("\r\n");

          // Chunk ready for transfer?
          if (++lineCount == LOG_LINES_PER_CHUNK)
          {
            var statInfo = WcfStat.GetStatInfo(WCF_OPERATIONS_MEASURED_INTERVAL);
            // Operations whose names start with ILog are left out of the count. With a threshold
            // of 50, the chunk waits 50 ms once more than 100 other calls were counted.
            int totalCalls = statInfo.Where(kvp => !kvp.Key.Name.StartsWith("ILog")).Sum(i => i.Value.TotalCalls);
            if (totalCalls > DiagnosticsSection.Current.WcfOperationsThreshold * WCF_OPERATIONS_MEASURED_INTERVAL)
            {
              log.Debug(() => string.Format("Delay transferring the next log chunk due to the big number of calls ({0})", totalCalls));
              await Task.Delay(CHUNK_TRANSFER_DELAY);
            }

            var packet = compress(bld);
            // Chunk numbering starts up at 1
            int chunkCountTmp = ++chunkCount;
            log.Debug(() => string.Format("{0} - transferring chunk={1} (not last)", logRequest, chunkCountTmp));
            callback.TransferLogChunk(ComponentIdentification.Current.Address(), logRequest.SeedTime, logRequest.RequestId, chunkCount, false, packet);
            lineCount = 0;
            bld.Clear();
          }
        }

        // Flush the remainder of log records
        var packetLast = compress(bld);

        // Always sent, even when empty. 250 records give chunks 1 and 2 with 100 lines each and
        // chunk 3 with 50 lines marked last; 200 records give an empty third chunk; no records
        // give a single empty chunk 1.
        int chunkCountLast = ++chunkCount;
        log.Debug(() => string.Format("{0} - transferring chunk={1} (last)", logRequest, chunkCountLast));
        callback.TransferLogChunk(ComponentIdentification.Current.Address(), logRequest.SeedTime, logRequest.RequestId, chunkCount, true, packetLast);
      }
      catch (Exception ex)
      {
        log.Error(EventId.ca662aa1580d4b45828e9c001074f9ec, string.Format("Failed to handle log request: {0}", logRequest), ex);
      }
    }

    private static Solrovia.Utilities.GZipCompressor.Packet compress(StringBuilder bld)
    {
      string s = bld.ToString();
      // UTF-8, as the cache decodes it, so non-ASCII characters arrive unchanged.
      byte[] data = Encoding.UTF8.GetBytes(s);
      return GZipCompressor.Compress(data);
    }

    private IEnumerable<VirtualLogRecord> createLogRecordCollection(DateTime start, DateTime end)
    {
      var logFiles = logManagerServer.GetLogFiles(ComponentIdentification.Current.Address());
      foreach (LogFile logFile in logFiles)
      {
        string error;
        var range = LogLibTools.GetLogFileDateRange(logFile.FileName, out error);
        // Files arrive sorted by end time. The loop stops at the first file starting at or after
        // the requested end, treating every later file as later still, and skips files ending at
        // or before the start.
        if (range.Item1 >= end)
          break;
        if (range.Item2 <= start)
          continue;
        // Records are yielded lazily, so each file's records are requested only when the transfer
        // reaches that file; a file reporting an error is logged and skipped.
        var logRecordCollection = LogLibTools.CreateLogRecordCollection(logFile.FileName, start, end, out error);
        if (string.IsNullOrEmpty(error))
        {
          foreach (var logRecord in logRecordCollection)
            yield return logRecord;
        }
        else
          log.Error(error);
      }
    }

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

      // Waits for the worker to leave its loop before the event it sets is disposed.
      Stop();
      stopped.Dispose();
    }

    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
    ~LogSender()
    {
      // Finalizer calls Dispose. Do not change this code.
      // Put cleanup code in Dispose(Boolean disposing).
      Dispose(false);
      DebuggingAsserter<LogSender>.DisplayAlertIfDebuggee(this);
    }

    #endregion
  }
}
