/*
 * Periodically writes the state reported by a component state manager to the log. The constructor
 * starts a thread-pool timer from the configured collection frequency, and each tick calls
 * LogSnapshot. LogSnapshot logs a summary at Info and, when Debug is enabled, a detailed view at
 * Debug, one log entry per string produced by StateItem.ToPlainStrings. Disposing stops the timer.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Threading;
using log4net.Core;
using Solrovia.ComponentState;
using Solrovia.Diagnostics;
using Solrovia.Emcs.MessageBus;
using Solrovia.Management;
using Solrovia.Server.Configuration;

namespace Solrovia.LogManagement
{
    public class ComponentStateLogger : IDisposable
    {
        private static readonly SolroviaLogger log = SolroviaLogger.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType, null);

        private readonly IComponentStateManager stateManager;
        /// <summary>
        /// Null when the collection frequency is zero; holding it in a field also keeps the timer
        /// from being garbage-collected while the logger lives.
        /// </summary>
        private readonly Timer snapInfoTimer;

        /// <summary>
        /// Constructs a component state logger.
        /// </summary>
        /// <param name="stateManager">Component state manager used to obtain the state information for logging purposes.</param>
        public ComponentStateLogger(IComponentStateManager stateManager)
        {
            this.stateManager = stateManager;
            int interval = DiagnosticsSection.Current.CollectFrequency;
            if (interval != 0)
            {
                log.InfoFormat("Will be collecting state info every {0} minutes", interval);
                // The frequency is in minutes and the first snapshot is taken at once (due time
                // 0); for example, a frequency of 5 gives a period of 5 × 60000 = 300000 ms.
                snapInfoTimer = new Timer(timerCallback, null, 0, 60000 * interval);
            }
        }

        /// <summary>
        /// Logs current state into log file.
        /// </summary>
        public void LogSnapshot()
        {
            try
            {
                // log summary info
                logState(ComponentStateItem.Mode.Summary, Level.Info, EventId.StateSummaryInfo);

                // log detailed info in debug mode
                if (log.IsDebugEnabled)
                    logState(ComponentStateItem.Mode.Detailed, Level.Debug, EventId.StateDetailedInfo);
            }
            catch (Exception x)
            {
                // Every exception is caught and logged here because this runs on a timer thread,
                // where an unhandled exception would end the process.
                log.Error("Failed to log state snapshot", x);
            }
        }

        private void timerCallback(object state)
        {
            LogSnapshot();
        }

        private void logState(ComponentStateItem.Mode mode, Level level, EventId eventId)
        {
            System.Diagnostics.Debug.Assert(level == Level.Debug || level == Level.Info);

            ComponentStateItem stateItem = stateManager.GetState(mode, default(BaseLogicalAddress), null);
            var strings = new System.Collections.Generic.List<string>();
            StateItem.ToPlainStrings(stateItem, strings, 0);

            foreach (var s in strings)
            {
                // Only Debug and Info are handled; any other level would write nothing.
                if (level == Level.Debug)
                    log.Debug(eventId, s);
                else if (level == Level.Info)
                    log.Info(eventId, s);
            }
        }

        #region IDisposable implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // When called from the finalizer nothing is released; the timer is disposed only
            // through Dispose().
            if (!disposing)
                return;

            if (snapInfoTimer != null)
                snapInfoTimer.Dispose();
        }

        [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly")]
        ~ComponentStateLogger()
        {
            Dispose(false);
            DebuggingAsserter<ComponentStateLogger>.DisplayAlertIfDebuggee(this);
        }

        #endregion
    }
}
