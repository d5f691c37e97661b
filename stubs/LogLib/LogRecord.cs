// Replacement of the maker's LogLib library, written for this project.
using System;
using System.Globalization;

namespace LogLib
{
    /// <summary>
    /// The date at the start of a log line, in the layout's "yyyy-MM-dd HH:mm:ss,fff" form.
    /// </summary>
    public class LogDate
    {
        public const string FORMAT = "yyyy-MM-dd HH:mm:ss,fff";

        public LogDate(DateTime dateTime)
        {
            DateTime = dateTime;
        }

        public DateTime DateTime { get; private set; }

        public void AddDelta(int seconds)
        {
            DateTime = DateTime.AddSeconds(seconds);
        }

        /// <summary>
        /// Null when the line does not start with a date.
        /// </summary>
        public static LogDate Parse(string line)
        {
            DateTime date;
            if (line.Length >= FORMAT.Length &&
                DateTime.TryParseExact(line.Substring(0, FORMAT.Length), FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return new LogDate(date);
            return null;
        }

        public override string ToString()
        {
            return DateTime.ToString(FORMAT, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// One log record: a dated line and the undated lines that follow it. The date stays a
    /// LogDate, so shifting it changes the text.
    /// </summary>
    public class LogRecord
    {
        private readonly string textAfterDate;

        public LogRecord(string text)
        {
            LogDate = LogDate.Parse(text);
            textAfterDate = LogDate == null ? text : text.Substring(LogDate.FORMAT.Length);
        }

        public LogDate LogDate { get; private set; }

        public override string ToString()
        {
            return LogDate == null ? textAfterDate : LogDate + textAfterDate;
        }
    }

    public class VirtualLogRecord
    {
        public VirtualLogRecord(LogRecord logRecord)
        {
            LogRecord = logRecord;
        }

        public LogRecord LogRecord { get; private set; }
    }
}
