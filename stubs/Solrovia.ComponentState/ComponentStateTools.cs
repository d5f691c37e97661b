// Replacement of the maker's Solrovia.ComponentState library, written for this project.
using System;
using Solrovia.Emcs.MessageBus;

namespace Solrovia.ComponentState
{
    public static class ComponentStateTools
    {
        /// <summary>
        /// Seconds that this machine's clock is ahead of the component's. sync returns the
        /// component's time in UTC; it is compared with the middle of the call.
        /// </summary>
        public static int GetComponentTimeDelta(Func<DateTime> sync, BaseLogicalAddress address)
        {
            DateTime before = DateTime.UtcNow;
            DateTime remote = sync();
            DateTime middle = before + TimeSpan.FromTicks((DateTime.UtcNow - before).Ticks / 2);
            return (int)Math.Round((middle - remote).TotalSeconds);
        }
    }
}
