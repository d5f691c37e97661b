// Replacement of the maker's WcfLib library, written for this project.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Description;

namespace WcfLib
{
    /// <summary>
    /// Counts the calls that the WcfHosts serve, per contract.
    /// </summary>
    public static class WcfStat
    {
        /// <summary>
        /// Calls older than this are forgotten.
        /// </summary>
        private const int KEPT_SECONDS = 60;

        private static readonly ConcurrentDictionary<ContractDescription, ConcurrentQueue<DateTime>> calls =
            new ConcurrentDictionary<ContractDescription, ConcurrentQueue<DateTime>>();

        public class CallInfo
        {
            public int TotalCalls { get; set; }
        }

        internal static void Count(ContractDescription contract)
        {
            DateTime now = DateTime.UtcNow;
            var times = calls.GetOrAdd(contract, c => new ConcurrentQueue<DateTime>());
            times.Enqueue(now);
            DateTime oldest;
            while (times.TryPeek(out oldest) && oldest < now.AddSeconds(-KEPT_SECONDS))
                times.TryDequeue(out oldest);
        }

        /// <summary>
        /// Per contract, the calls served in the last seconds.
        /// </summary>
        public static IEnumerable<KeyValuePair<ContractDescription, CallInfo>> GetStatInfo(int seconds)
        {
            DateTime since = DateTime.UtcNow.AddSeconds(-seconds);
            return calls.Select(kvp => new KeyValuePair<ContractDescription, CallInfo>(
                kvp.Key, new CallInfo { TotalCalls = kvp.Value.Count(t => t >= since) })).ToList();
        }
    }
}
