/*
 * Thrown by Log4NetConfigFileManager when the log4net configuration can't give a level. It carries
 * the cause and the event id the error was logged with.
 */
using System;
using Solrovia.Diagnostics;

namespace Solrovia.LogManagement
{
    public class LogException : Exception
    {
        public enum Cause
        {
            CantGetLevel,
            NoMinLevelSpecifiedInFilter,
            LogLevelsDifferInConfig,
            UnknownLevelValue
        }

        public LogException(Cause cause, EventId eventId)
            : base(string.Format("{0} ({1})", cause, eventId))
        {
            ErrorCause = cause;
            EventId = eventId;
        }

        public Cause ErrorCause { get; private set; }

        public EventId EventId { get; private set; }
    }
}
