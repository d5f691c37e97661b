/*
 * Fetches log ranges from components into a local cache directory, one file per request, and
 * tracks a group of such requests so a viewer can be launched on the results. RequestLog registers
 * a ComponentLogRequest and asks a local or remote transfer client for the range. Chunks then
 * arrive through TransferLogChunk and are appended, shifted by the component's clock offset when
 * needed. The file is marked read-only on the last chunk, so read-only means complete, and file
 * listing, cleanup and viewer launch all rely on that flag. Most work on the shared request
 * dictionary and cache files is queued on one processor, while PendingGroupRequestManager adds a
 * timeout, progress and cancel handling over a group of request ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using LogLib;
using Solrovia.ComponentState;
using Solrovia.Diagnostics;
using Solrovia.Emcs.MessageBus;
using Solrovia.Emcs.MessageBus.Interfaces;
using Solrovia.Server.Configuration;
using Solrovia.Threading;
using Solrovia.Threading.Processor;
using Solrovia.Utilities;
using WcfLib;

namespace Solrovia.LogManagement
{
	public class LogCacheManager : IDisposable
	{
		private static readonly SolroviaLogger log = SolroviaLogger.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Shared by every instance and only increased, so ids start at 1 and RequestLog can use 0
		/// to report failure.
		/// </summary>
		private static int uniqueRequestId;

		/// <summary>
		/// Orders cached files by session seed time, then by request id, so within one session a
		/// later request sorts after an earlier one; CleanupCache relies on the last element being
		/// the newest.
		/// </summary>
		public class CachedLogFileInfoComparer : IComparer<CachedLogFileInfo>
		{
			#region IComparer<CachedLogFileInfo> Members

			[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1725:ParameterNamesShouldMatchBaseDeclaration", MessageId = "0#")]
			[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1725:ParameterNamesShouldMatchBaseDeclaration", MessageId = "1#")]
			public int Compare(CachedLogFileInfo info1, CachedLogFileInfo info2)
			{
				int sessionResult = Comparer<DateTime>.Default.Compare(info1.SessionSeedTime, info2.SessionSeedTime);

				if (sessionResult != 0) return sessionResult;

				return Comparer<int>.Default.Compare(info1.RequestId, info2.RequestId);
			}

			#endregion
		}

		/// <summary>
		/// Tracks one requested range for one component: its address, the transfer client serving
		/// it and the clock offset applied to its records. Lock serializes chunk writes for this
		/// request.
		/// </summary>
		private class ComponentLogRequest
		{
			public enum RequestState
			{
				None,
				Started,
				Complete,
				Cancelled
			}

			private RequestState state;

			public ComponentLogRequest(BaseLogicalAddress address, LogRequest logRequest, ILogTransferDirect logTransferClient, int timeDelta)
			{
				Address = address;
				LogTransferClient = logTransferClient;
				LogRequest = logRequest;
				Lock = new object();
				State = RequestState.Started;
				TimeDelta = timeDelta;
			}

			public BaseLogicalAddress Address { get; private set; }

			public LogRequest LogRequest { get; private set; }
			public ILogTransferDirect LogTransferClient { get; private set; }

			public int TimeDelta { get; private set; }

			/// <summary>
			/// Setting Complete or Cancelled disposes and drops the transfer client, so a null
			/// client means the request has finished; cancelRequestTransfer checks for this.
			/// </summary>
			public RequestState State
			{
				get
				{
					return state;
				}
				set
				{
					state = value;

					if (state == RequestState.Cancelled || state == RequestState.Complete)
						deleteLogTransferClient();
				}
			}

			public object Lock { get; private set; }

			public override string ToString()
			{
				return string.Format(@"Address={0} {1}", Address, LogRequest);
			}

			private void deleteLogTransferClient()
			{
				if (LogTransferClient != null)
				{
					LogTransferClient.Dispose();
					LogTransferClient = null;
				}
			}
		}

		/// <summary>
		/// Watches one group of requests at a time. It keeps progress as seconds of log covered per
		/// request and cancels unfinished requests after the timeout or on the operator's cancel.
		/// Once the group ends, it launches the viewer on the group's completed files. Starting a
		/// new group discards the previous one.
		/// </summary>
		private class PendingGroupRequestManager : IDisposable
		{
			[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "pendingRequestTimer")]
			public void Dispose()
			{
				CancelPendingGroup();
			}

			private readonly IDictionary<int, ComponentLogRequest> logRequests;
			private readonly Func<bool, CachedLogFileInfo[]> getLogFilesInfo;
			private readonly DateTime sessionSeedTime;
			private readonly Action<CachedLogFileInfo[]> launchViewerFunc;
			private readonly Action<int> cancelRequestTransferFunc;
			/// <summary>
			/// Ids of the current group; empty when no group is pending.
			/// </summary>
			private int[] pendingRequestIds;
			private int currentTimeRange;
			private DateTime currentTimeFrom;
			/// <summary>
			/// Per request, how many seconds past currentTimeFrom have been received. Example: a
			/// 10:00–10:30 range gives currentTimeRange 1800; a chunk ending at 10:12 stores 720,
			/// and a finished request stores 1800, so a group of three sums to 5400 when done.
			/// </summary>
			private readonly IDictionary<int, int> requestTransferredSizes;
			private const int PENDING_REQUEST_GROUP_TIMEOUT = 3 * 60 * 1000; // Three minutes
			private IProgressMessage progressMessage;
			private readonly object sync = new object();
			private bool launchViewerWhenComplete;
			private Timer pendingRequestTimer;

			public PendingGroupRequestManager(
				IDictionary<int, ComponentLogRequest> logRequests,
				Func<bool, CachedLogFileInfo[]> getLogFilesInfo,
				DateTime sessionSeedTime,
				Action<CachedLogFileInfo[]> launchViewerFunc,
				Action<int> cancelRequestTransferFunc)
			{
				pendingRequestIds = new int[0];
				requestTransferredSizes = new Dictionary<int, int>();
				this.logRequests = logRequests;
				this.getLogFilesInfo = getLogFilesInfo;
				this.sessionSeedTime = sessionSeedTime;
				this.launchViewerFunc = launchViewerFunc;
				this.cancelRequestTransferFunc = cancelRequestTransferFunc;
			}

			public void StartRequest(int[] requestIds, DateTime timeFrom, DateTime timeTo, IProgressMessage newProgressMessage, bool newLaunchViewerWhenComplete)
			{
				// The lock is re-entrant, so calling CancelPendingGroup, which takes the same
				// lock, works here; it closes any earlier progress and timer before the new
				// group's state is set.
				lock (sync)
				{
					CancelPendingGroup();
					progressMessage = newProgressMessage;
					launchViewerWhenComplete = newLaunchViewerWhenComplete;
					pendingRequestIds = requestIds;
					// Truncated to whole seconds; this is the value each request reaches when it
					// completes.
					currentTimeRange = (int)(timeTo - timeFrom).TotalSeconds;
					currentTimeFrom = timeFrom;

					foreach (int requestId in pendingRequestIds)
						requestTransferredSizes[requestId] = 0;

					// Fires once after the timeout; Timeout.Infinite as the period prevents
					// repeats.
					pendingRequestTimer = new Timer(pendingRequestTimerCallback, null, PENDING_REQUEST_GROUP_TIMEOUT, Timeout.Infinite);
				}
			}

			public void NotifyChunkTransferred(int requestId, DateTime lastTimeInChunk)
			{
				lock (sync)
				{
					// Ids not in the current group are ignored, so chunks for an old or unmonitored
					// request don't move the progress.
					if (requestTransferredSizes.ContainsKey(requestId))
					{
						requestTransferredSizes[requestId] = (int)(lastTimeInChunk - currentTimeFrom).TotalSeconds;

						// A cancel is noticed only when a chunk or completion arrives.
						if (progressMessage != null && progressMessage.Canceled)
							handleCancelButton();

						if (progressMessage != null)
							progressMessage.Pulse(calculateProgressMessageCurrentPosition);
					}
				}
			}

			public void NotifyRequestComplete(int completeRequestId)
			{
				lock (sync)
				{
					try
					{
						// Counted against the shared request map, whose State the caller set to
						// Complete before this call.
						int completeRequests = pendingRequestIds
							.Count(requestId => logRequests[requestId].State == ComponentLogRequest.RequestState.Complete);

						if (requestTransferredSizes.ContainsKey(completeRequestId))
							requestTransferredSizes[completeRequestId] = currentTimeRange;

						if (progressMessage != null)
						{
							if (progressMessage.Canceled)
								handleCancelButton();

							// handleCancelButton ends in CancelPendingGroup, which nulls
							// progressMessage, hence the second check.
							if (progressMessage != null)
								progressMessage.Pulse(calculateProgressMessageCurrentPosition);
						}

						// The group ends here only when every request in it has completed;
						// otherwise the timer or a cancel ends it.
						if (completeRequests == pendingRequestIds.Length)
							cleanupAndOptionallyLaunchViewer();
					}
					catch (Exception ex)
					{
						log.Error(@"Failed to process request complete", ex);
					}
				}
			}

			public void CancelPendingGroup()
			{
				lock (sync)
				{
					killTimer();

					if (progressMessage != null)
					{
						progressMessage.CloseProgress();
						progressMessage = null;
					}

					launchViewerWhenComplete = false;
					pendingRequestIds = new int[0];
					requestTransferredSizes.Clear();
				}
			}

			private void cleanupAndOptionallyLaunchViewer()
			{
				// Must run before CancelPendingGroup, which empties pendingRequestIds and clears
				// launchViewerWhenComplete, both read by the filter.
				var newFileInfos = prepareForLaunchingViewer();
				CancelPendingGroup();

				if (newFileInfos != null)
					launchViewerFunc(newFileInfos);
			}

			/// <summary>
			/// Runs on a thread-pool thread when the timeout elapses: unfinished requests are
			/// cancelled and the viewer is launched on whatever files already completed.
			/// </summary>
			private void pendingRequestTimerCallback(object state)
			{
				log.Warn(@"Not all logs received; cancelling transfer of incomplete ones.");
				cancelAllRequests();
				cleanupAndOptionallyLaunchViewer();
			}

			private void handleCancelButton()
			{
				log.Debug(@"Operator has cancelled log transfer.");
				cancelAllRequests();
				// Cleared before cleanup so no viewer is launched after a cancel.
				launchViewerWhenComplete = false;
				cleanupAndOptionallyLaunchViewer();
			}

			private int calculateProgressMessageCurrentPosition()
			{
				return requestTransferredSizes.Values.Sum();
			}

			private void cancelAllRequests()
			{
				lock (sync)
				{
					foreach (int requestId in pendingRequestIds)
					{
						// Finished or already cancelled requests are left alone.
						if (logRequests[requestId].State != ComponentLogRequest.RequestState.Complete &&
							logRequests[requestId].State != ComponentLogRequest.RequestState.Cancelled)
						{
							cancelRequestTransferFunc(requestId);
						}
					}
				}
			}

			private CachedLogFileInfo[] prepareForLaunchingViewer()
			{
				// Read-only files only, meaning requests that received their last chunk; the
				// filter then keeps this session's files from this group.
				CachedLogFileInfo[] allLogFiles = getLogFilesInfo(true);

				CachedLogFileInfo[] newFileInfos = allLogFiles
					.Where(fi => sessionSeedTime == fi.SessionSeedTime && pendingRequestIds.Contains(fi.RequestId))
					.ToArray();

				// Null tells the caller not to launch: either nothing completed, or the group was
				// not meant to launch the viewer.
				if (!newFileInfos.Any() || !launchViewerWhenComplete)
					newFileInfos = null;

				return newFileInfos;
			}

			private void killTimer()
			{
				if (pendingRequestTimer != null)
					Disposer.DisposeAndSetToNull(ref pendingRequestTimer);
			}
		}

		private int uniqueLogMasterId;
		private const string LOGMASTER_PATH = "LogMaster{0}.dat";
		/// <summary>
		/// Session identity: the current time cut to whole seconds by formatting and parsing, e.g.
		/// 14:03:27.845 becomes 14:03:27. It is stored in each request and compared with the seed
		/// of incoming chunks and of cached files, to tell this session's files from older ones.
		/// </summary>
		private readonly DateTime sessionSeedTime = DateTime.ParseExact(DateTime.Now.ToString(CachedLogFileInfo.DATE_TIME_FORMAT), CachedLogFileInfo.DATE_TIME_FORMAT, null);
		private readonly ComponentStateLogger componentStateLogger;
		private readonly IDictionary<int, ComponentLogRequest> componentLogRequests = new Dictionary<int, ComponentLogRequest>();
		private readonly object uniqueLogMasterIdSync = new object();
		private readonly SyncContextProcessor processor;
		private readonly PendingGroupRequestManager pendingGroupRequestManager;

		public LogCacheManager(ComponentStateLogger componentStateLogger)
		{
			this.componentStateLogger = componentStateLogger;

			processor = new SyncContextProcessor(@"LogCacheManager");
			processor.StartProcessing();

			// The manager shares the request dictionary and calls back into this class to list
			// files, launch the viewer and cancel transfers.
			pendingGroupRequestManager =
				new PendingGroupRequestManager(
					componentLogRequests,
					GetLogFilesInfo,
					sessionSeedTime,
					launchViewerInternal,
					cancelRequestTransfer);
		}

		public int RequestLog(IEmcsComponent component, DateTime start, DateTime end)
		{
			// Taken on the caller's thread; the request itself is built inside the processor
			// delegate.
			int requestId = Interlocked.Increment(ref uniqueRequestId);

			processor.Send(() =>
				{
					try
					{
						var logRequest = new LogRequest(
							WcfSection.Current.Server.Address,
							sessionSeedTime,
							requestId,
							start, end);

						log.Debug(string.Format(@"RequestLog: {0} {1}", 
							component.Identification,
							logRequest));

						ILogTransferDirect logTransferProxy;
						int timeDelta = 0;
						
						// The own component uses an in-process client and others go over the
						// network. The clock offset is measured only when the host is another
						// machine, so same-machine components keep 0.
						if (component.Identification != ComponentIdentification.Current.Address())
						{
							logTransferProxy = new LogTransferClient(
								this, component.Host, component.Port);

							if (!NetUtil.IsThisMachine(component.Host))
							{
								try
								{
									timeDelta = ComponentStateTools.GetComponentTimeDelta(logTransferProxy.Sync, component.Identification);
								}
								catch
								{
									// Not registered yet, so the outer catch's cancel can't dispose it.
									logTransferProxy.Dispose();
									throw;
								}
							}
						}
						else
						{
							logTransferProxy = new LogTransferClientLocal(this, componentStateLogger);
						}

						// Registered before buildLogFilePath, which looks the request up by id and
						// would throw otherwise.
						componentLogRequests[requestId] =
							new ComponentLogRequest(
								component.Identification,
								logRequest,
								logTransferProxy,
								timeDelta);

						// crate file so that we can know request is processing
						// needed for downloads that come back empty
						string logFilePath = buildLogFilePath(requestId);

						// A leftover file with this name is removed first; DeleteFile clears the
						// read-only flag, so even a completed file can go.
						if (File.Exists(logFilePath))
							DeleteFile(logFilePath);

						try
						{
							File.Create(logFilePath).Dispose();
						}
						catch (Exception ex)
						{
							log.Error(EventId.LogCacheFileCreateError, $"Error creating cached log file {logFilePath}", ex);
						}

						logTransferProxy.RequestLog(logRequest);
					}
					catch (Exception ex)
					{
						// requestId is captured by the delegate, so setting it to 0 here changes
						// the value returned below once the delegate has run.
						cancelRequestTransfer(requestId);
						requestId = 0;
						log.Error(@"Error requesting log", ex);
					}
				});

			return requestId;
		}

		public void CancelComponentTransfers(BaseLogicalAddress baseLogicalAddress)
		{
			processor.Send(() =>
				{
					// Cancels every request for the component, then deletes all of its cached
					// files from this session, complete or not.
					int[] requestKeys =
						componentLogRequests.Keys.Where(key => componentLogRequests[key].Address == baseLogicalAddress).ToArray();

					foreach (int requestKey in requestKeys)
						cancelRequestTransfer(requestKey);

					var cachedLogFilesInfo = getAllLogFilesInCache();
				
					var incompleteLogFiles = cachedLogFilesInfo.Where(f => f.Address == baseLogicalAddress && f.SessionSeedTime == sessionSeedTime);

					foreach (var incompleteLogFile in incompleteLogFiles)
						DeleteFile(incompleteLogFile.ToFilePath());
				});
		}

		public void TransferLogChunk(BaseLogicalAddress baseLogicalAddress, DateTime seedTime, int requestId, int chunk, bool last, GZipCompressor.Packet packet)
		{
			// Posted, so chunks are handled one after another on the processor thread without
			// blocking the transfer caller.
			processor.Post(() =>
				{
					try
					{
						log.Debug(string.Format(@"Received log chunk: {0} requestId={1} chunk={2} last={3}", baseLogicalAddress, requestId, chunk, last));

						// Chunks carrying another seed, such as replies to requests from an
						// earlier instance of this class, are dropped.
						if (seedTime != sessionSeedTime)
						{
							log.InfoFormat(EventId.LogCacheSessionInactive, @"Component={0} SeedTime={1} - session no longer active", baseLogicalAddress, seedTime);
							return;
						}

						if (!componentLogRequests.ContainsKey(requestId))
						{
							log.InfoFormat(EventId.LogCacheInvalidRequest, @"Component={0} Invalid requestId={1}", baseLogicalAddress, requestId);
							return;
						}

						var request = componentLogRequests[requestId];

						// A chunk still in flight when its request was cancelled is dropped, so the
						// file that the cancel deleted is not written again.
						if (request.State == ComponentLogRequest.RequestState.Cancelled)
							return;

						// A repeated last chunk is only logged; its data is still appended below.
						if (request.State == ComponentLogRequest.RequestState.Complete && last)
							log.WarnFormat(EventId.LogCacheRepeatedTransferComplete, @"Component={0} RequestId={1} repetitive Transfer Complete", baseLogicalAddress, requestId);

						lock (request.Lock)
						{
							string logFilePath = buildLogFilePath(requestId);
							byte[] data = GZipCompressor.Decompress(packet);
							if (data.Any())
							{
								DateTime? lastTime = null;
								// Offsets of 3 or less either way are ignored and the text is appended
								// as received. An offset of 5 or -5, for example, sends each record
								// through parsing, adds the delta to its date and rewrites it.
								if (Math.Abs(request.TimeDelta) <= 3) // No need to fiddle with time
								{
									string buffer = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);

									using (var writer = new StreamWriter(logFilePath, true))
									{
										writer.WriteLine(buffer);
									}

									// Get last time for progress meter.
									var timeStream = new MemoryStream(data);
									lastTime = LogLibTools.FindLastDate(timeStream);
								}
								else // Time delta exists, and we don't want to get ahead of ourselves, so do it slowly.
								{
									var memStrm = new MemoryStream(data);

									string errorMessage = null;

									LogRecordCollection recordCollection =
										LogLibTools.CreateLogRecordCollection(memStrm, DateTime.MinValue, DateTime.MaxValue, ref errorMessage);

									using (var writer = new StreamWriter(logFilePath, true))
									{
										foreach (VirtualLogRecord record in recordCollection)
										{
											if (record.LogRecord.LogDate != null)
											{
												record.LogRecord.LogDate.AddDelta(request.TimeDelta);
												// The last dated record's shifted time drives
												// progress; records without a date are written
												// unchanged.
												lastTime = record.LogRecord.LogDate.DateTime;
											}
											writer.WriteLine(record.LogRecord.ToString());
										}
									}
								}
								// A chunk with no dated record leaves progress untouched.
								if (lastTime.HasValue)
									pendingGroupRequestManager.NotifyChunkTransferred(requestId, lastTime.Value);
							}

							if (last)
							{
								// Read-only marks the file as complete; GetLogFilesInfo(true),
								// cleanup and viewer launch select files by this flag.
								if (File.Exists(logFilePath))
								{
									FileAttributes cachedLogFileAttributes = File.GetAttributes(logFilePath);
									File.SetAttributes(logFilePath, cachedLogFileAttributes | FileAttributes.ReadOnly);
								}
								
								// Setting Complete disposes the transfer client before the group
								// manager counts completed requests.
								request.State = ComponentLogRequest.RequestState.Complete;
								pendingGroupRequestManager.NotifyRequestComplete(requestId);
							}
						}
					}
					catch (Exception ex)
					{
						log.Error(string.Format(@"Failed to process received log chunk: {0} requestId={1} chunk={2} last={3}", baseLogicalAddress, requestId, chunk, last), ex);
					}
				});
		}

		public void CleanupCache()
		{
			processor.Send(() =>
				{
					try
					{
						// Delete any file in the cache from our current session with zero length - not interested in uselessly empty contents
						var allLogFiles = GetLogFilesInfo(true).ToList();
						// Walks backwards so RemoveAt does not shift entries not yet visited.
						for (int i = allLogFiles.Count - 1; i >= 0; i--)
						{
							string filePath = allLogFiles[i].ToFilePath();
							var thisFile = new FileInfo(filePath);
							
							if (thisFile.Length == 0)
							{
								DeleteFile(filePath);
								allLogFiles.RemoveAt(i);
							}
						}

						// Completed files for the same component and time range are grouped, and
						// each group keeps only its newest file.
						var groupings = from clf in allLogFiles
							group clf by clf.Address.ToString() + @" " + clf.Start + @" " + clf.End;

						var deletableFiles = new List<string>();

						foreach (var group in groupings)
						{
							var groupArray = group.ToArray();
							// Example: requests 4, 7 and 9 for one component and range in the same
							// session sort as 4, 7, 9, so 4 and 7 are deleted and 9 is kept.
							Array.Sort(groupArray, new CachedLogFileInfoComparer());

							// Can delete so long as not the final of any group (as it contains the most up to date log info in range)
							for (int i = 0; i < groupArray.Length - 1; i++)
								deletableFiles.Add(groupArray[i].ToFilePath());
						}

						foreach (string deletableFile in deletableFiles)
						{
							DeleteFile(deletableFile);
						}

						// Unfinished files from other sessions can no longer receive chunks,
						// because such chunks are dropped by seed, so they are deleted. This
						// session's unfinished files may still be filling and stay.
						allLogFiles = GetLogFilesInfo(false).ToList();
						foreach (var logFile in allLogFiles)
						{
							if (logFile.SessionSeedTime != sessionSeedTime)
								DeleteFile(logFile.ToFilePath());
						}
					}
					catch (Exception ex)
					{
						log.Error(@"Error purging log file cache", ex);
					}
				});
		}

		public CachedLogFileInfo[] GetLogFilesInfo(bool readonlyOnly)
		{
			IList<CachedLogFileInfo> logFilesInfo = new List<CachedLogFileInfo>();

			processor.Send(() =>
				{
					// Every file directly in the log directory is checked. readonlyOnly picks
					// either read-only or writable files, not both, and names that fail to parse
					// are skipped.
					IEnumerable<string> logFiles = Directory.EnumerateFiles(SolroviaLogger.GetLogPath());

					foreach (string logFilePath in logFiles)
					{
						bool isReadOnly = File.Exists(logFilePath) &&
						                  (File.GetAttributes(logFilePath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly;

						if (readonlyOnly == isReadOnly)
						{
							bool convertedOK;
							CachedLogFileInfo cachedLogFileInfo = CachedLogFileInfo.CreateFromFilePath(logFilePath, out convertedOK);

							if (convertedOK)
								logFilesInfo.Add(cachedLogFileInfo);
						}
					}
				});

			// Filled inside the processor delegate, so the result relies on Send having run it
			// before this returns.
			return logFilesInfo.ToArray();
		}

		public void DeleteFileGroup(CachedLogFileInfo[] cachedLogFileInfos)
		{
			// Posted: deletion happens later on the processor thread, after this returns.
			processor.Post(() =>
				{
					foreach (CachedLogFileInfo fileInfo in cachedLogFileInfos)
					{
						DeleteFile(fileInfo.ToFilePath());
					}
				});
		}

		public void LaunchViewer(CachedLogFileInfo[] cachedLogFileInfos)
		{
			processor.Post(() =>
				{
					// Any pending group is dropped first so its timeout or completion can't also
					// launch a viewer.
					pendingGroupRequestManager.CancelPendingGroup();
					launchViewerInternal(cachedLogFileInfos); 
				});
		}

		/// <summary>
		/// Static and not queued on the processor. Writes componentsState into a temporary text
		/// file and zips it with the given cached files and screen files into a timestamped archive
		/// in the log directory. The text file is then removed.
		/// </summary>
		public static string PackageGroup(CachedLogFileInfo[] cachedLogFileInfos, string[] componentsState, string[] screenFiles, IProgressMessage progressMessage)
		{
			string resultFilePath = Path.Combine(SolroviaLogger.GetLogPath(), String.Format(@"DiagInfo-{0:yy-MM-dd_HH-mm-ss}.zip", DateTime.Now));

			string componentsStateFilePath = Path.Combine(SolroviaLogger.GetLogPath(), @"SystemInfo.txt");
			DeleteFile(componentsStateFilePath);
			using (var writer = new StreamWriter(componentsStateFilePath, false))
			{
				foreach (string line in componentsState)
					writer.WriteLine(line);
			}
			
			IList<string> filePaths = cachedLogFileInfos.Select(fi => fi.ToFilePath()).ToList();
			filePaths.Add(componentsStateFilePath);
			foreach (string file in screenFiles)
			{
				filePaths.Add(file);
			}

			CompressionTools.CreateZipArchive(resultFilePath, filePaths.ToArray(), progressMessage);
			DeleteFile(componentsStateFilePath);

			return resultFilePath;
		}

		/// <summary>
		/// Called directly, not through the processor; the manager guards its own state with a
		/// lock. Each id must be a key in the request map, since NotifyRequestComplete and
		/// cancelAllRequests index it directly.
		/// </summary>
		public void MonitorRequestGroup(int[] requestIds, DateTime timeFrom, DateTime timeTo, IProgressMessage progressMessage, bool launchViewerWhenComplete)
		{
			pendingGroupRequestManager.StartRequest(requestIds, timeFrom, timeTo, progressMessage, launchViewerWhenComplete);
		}

		public void DeleteExpiredFiles(DateTime expiryThreshold)
		{
			processor.Post(() =>
			{
				try
				{
					// Covers completed and unfinished files across sessions; the query is lazy and
					// runs in the foreach below. A file expires by creation time: with a threshold
					// 30 days back, a file created 31 days ago is deleted.
					var cachedLogFiles = getAllLogFilesInCache().Select(lf => lf.ToFilePath());
					var expiredLogFiles = cachedLogFiles.Where(lf => (new FileInfo(lf)).CreationTime < expiryThreshold);

					foreach (var expiredLog in expiredLogFiles)
					{
						log.InfoFormat(@"Deleting log file {0} from cache", expiredLog);
						DeleteFile(expiredLog);
					}
				}
				catch (Exception ex)
				{
					log.Error(@"Error deleting expired files from cache", ex);
				}
			});
		}

		public static void DeleteFile(string logFilePath)
		{
			try
			{
				// A missing file lands in the empty catch. Read-only is cleared first because
				// File.Delete does not remove read-only files. Other errors are logged and not
				// rethrown.
				FileAttributes logFileAttributes = File.GetAttributes(logFilePath);

				if ((logFileAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
					File.SetAttributes(logFilePath, logFileAttributes & ~FileAttributes.ReadOnly);

				File.Delete(logFilePath);
			}
			catch (FileNotFoundException)
			{
			}
			catch (Exception ex)
			{
				log.Error(string.Format(@"Failed to delete file={0} from cache", logFilePath), ex);
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					// Formatting the name with '*' gives a wildcard pattern matching every
					// numbered viewer list file; errors here are ignored so disposal goes on.
					var logMasterFiles = Directory.EnumerateFiles(SolroviaLogger.GetLogPath(), string.Format(LOGMASTER_PATH, '*'),
					                                              SearchOption.TopDirectoryOnly);

					foreach (string logMasterFile in logMasterFiles)
						DeleteFile(logMasterFile);
				}
				catch
				{
				}

				// The processor stops before the group manager is disposed; disposing the manager
				// closes any progress and timer.
				if (processor != null)
				{
					processor.StopProcessing();
					processor.Dispose();
				}

				if (pendingGroupRequestManager != null)
					pendingGroupRequestManager.Dispose();
			}
		}

		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
		~LogCacheManager()
		{
			// Only the debugger alert runs here; managed cleanup happens in Dispose.
			Dispose(false);
			DebuggingAsserter<LogCacheManager>.DisplayAlertIfDebuggee(this);
		}

		/// <summary>
		/// Reached from LaunchViewer on the processor thread and from the group manager, including
		/// its timer thread. Writes one line per file, its path followed by the address in
		/// brackets, into a fresh list file. It then starts the viewer process with that file as
		/// its argument; failures are only logged.
		/// </summary>
		private void launchViewerInternal(CachedLogFileInfo[] cachedLogFileInfos)
		{
			log.Debug(@"Launching log viewer");

			try
			{
				string tempLogFilePath = getLogMasterTempFilePath();
				DeleteFile(tempLogFilePath);

				using (var writer = new StreamWriter(tempLogFilePath, false))
				{
					foreach (CachedLogFileInfo cachedLogFileInfo in cachedLogFileInfos)
					{
						string line = cachedLogFileInfo.ToFilePath() + @" [" + cachedLogFileInfo.Address.ToString() + @"]";
						writer.WriteLine(line);
					}
				}

				System.Diagnostics.Process launchedProcess = new System.Diagnostics.Process();
				launchedProcess.StartInfo.UseShellExecute = false;
				launchedProcess.StartInfo.RedirectStandardOutput = false;
				launchedProcess.StartInfo.FileName = @"LogMaster.exe";
				launchedProcess.StartInfo.Arguments = @"/quickmerge /skipchooseformnogrow """ + tempLogFilePath + @"""";
				launchedProcess.Start();
			}
			catch (Exception ex)
			{
				log.Error(@"Error launching log viewer", ex);
			}
		}

		private string getLogMasterTempFilePath()
		{
			// Each call gets a new number under the lock, so viewers launched from different
			// threads never share a list file.
			lock (uniqueLogMasterIdSync)
			{
				return Path.Combine(SolroviaLogger.GetLogPath(), string.Format(LOGMASTER_PATH, ++uniqueLogMasterId));
			}
		}

		/// <summary>
		/// The path follows from the request's address and range, this session's seed and the id;
		/// the id must already be registered.
		/// </summary>
		private string buildLogFilePath(int requestId)
		{
			var request = componentLogRequests[requestId];

			var cachedLogFileInfo = new CachedLogFileInfo(request.Address, sessionSeedTime,
			                                              request.LogRequest.Start, request.LogRequest.End, requestId);

			return cachedLogFileInfo.ToFilePath();
		}

		private CachedLogFileInfo[] getAllLogFilesInCache()
		{
			var allReadonlyFiles = GetLogFilesInfo(true);
			var allWriteableFiles = GetLogFilesInfo(false);

			return allReadonlyFiles.Concat(allWriteableFiles).ToArray();
		}

		private void cancelRequestTransfer(int requestId)
		{
			try
			{
				// A finished or cancelled request has no client left, so only live transfers are
				// told to stop; an unknown id throws and ends in the log.
				if (componentLogRequests[requestId].LogTransferClient != null)
				{
					log.WarnFormat(@"Cancelling request transfer for {0}", componentLogRequests[requestId]);
					componentLogRequests[requestId].LogTransferClient.CancelTransfer(componentLogRequests[requestId].LogRequest);
				}

				componentLogRequests[requestId].State = ComponentLogRequest.RequestState.Cancelled;
			}
			catch (Exception ex)
			{
				log.Error(@"Failed to cancel log transfer", ex);
			}
		}
	}
}
