// Replacement of the maker's LogLib library, written for this project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LogLib
{
    /// <summary>
    /// Reads log files written by the shipped log4net layout, whose records start with a date.
    /// Files are opened with FileShare.ReadWrite, since log4net keeps writing to them.
    /// </summary>
    public static class LogLibTools
    {
        /// <summary>
        /// The dates of the first and last dated records; null with an error when the file can't
        /// be read or holds no dated record.
        /// </summary>
        public static Tuple<DateTime, DateTime> GetLogFileDateRange(string file, out string error)
        {
            List<LogRecord> records = readFile(file, out error);
            if (records == null)
                return null;
            var dates = records.Where(r => r.LogDate != null).Select(r => r.LogDate.DateTime).ToList();
            if (dates.Count == 0)
            {
                error = string.Format("No dated record in {0}", file);
                return null;
            }
            return Tuple.Create(dates.First(), dates.Last());
        }

        /// <summary>
        /// The records dated from start up to, not including, end.
        /// </summary>
        public static LogRecordCollection CreateLogRecordCollection(string file, DateTime start, DateTime end, out string error)
        {
            List<LogRecord> records = readFile(file, out error);
            return records == null ? null : inRange(records, start, end);
        }

        /// <summary>
        /// The records of the stream dated from min up to, not including, max, and the undated
        /// ones before the first date.
        /// </summary>
        public static LogRecordCollection CreateLogRecordCollection(Stream stream, DateTime min, DateTime max, ref string error)
        {
            return inRange(read(stream), min, max);
        }

        public static DateTime? FindLastDate(Stream stream)
        {
            LogRecord last = read(stream).LastOrDefault(r => r.LogDate != null);
            return last == null ? (DateTime?)null : last.LogDate.DateTime;
        }

        /// <summary>
        /// The GetSessionNumber of a log file name: the N of a rolled file "name.log.N", null for
        /// the current file.
        /// </summary>
        public static int? GetSessionNumber(this string logFileName)
        {
            int number;
            string extension = Path.GetExtension(logFileName).TrimStart('.');
            return int.TryParse(extension, out number) ? number : (int?)null;
        }

        private static LogRecordCollection inRange(List<LogRecord> records, DateTime min, DateTime max)
        {
            return new LogRecordCollection(records
                .Where(r => r.LogDate == null || (r.LogDate.DateTime >= min && r.LogDate.DateTime < max))
                .Select(r => new VirtualLogRecord(r)).ToList());
        }

        private static List<LogRecord> readFile(string file, out string error)
        {
            error = null;
            try
            {
                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    return read(stream);
            }
            catch (Exception ex)
            {
                error = string.Format("Can't read {0}: {1}", file, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Splits the text into records: each dated line starts one, and undated lines belong to
        /// the record before them. Empty lines are left out.
        /// </summary>
        private static List<LogRecord> read(Stream stream)
        {
            var records = new List<LogRecord>();
            var current = new List<string>();
            using (var reader = new StreamReader(stream))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0)
                        continue;
                    if (LogDate.Parse(line) != null && current.Count > 0)
                    {
                        records.Add(new LogRecord(string.Join("\r\n", current)));
                        current.Clear();
                    }
                    current.Add(line);
                }
            }
            if (current.Count > 0)
                records.Add(new LogRecord(string.Join("\r\n", current)));
            return records;
        }
    }
}
