/*
 * Maps a log file name to and from its parts: a device address, three timestamps, a request id and
 * the extension "log". ToFilePath builds the name inside the logger's log folder, and
 * CreateFromFilePath parses such a path back into the same values. The two must therefore keep the
 * same part order and time format.
 */
using System;
using System.Diagnostics;
using System.IO;
using Solrovia.Diagnostics;
using Solrovia.Emcs.MessageBus;

namespace Solrovia.LogManagement
{
    /// <summary>
    /// Caching data about a log file.
    /// </summary>
    public struct CachedLogFileInfo
    {
        private const string LOG_FILE_EXTENSION = "log";
        /// <summary>
        /// Two-digit year, month, day, underscore, then 24-hour time with dashes; the format holds
        /// no dots, so each timestamp stays one dot-separated part of the file name.
        /// </summary>
        public const string DATE_TIME_FORMAT = "yy-MM-dd_HH-mm-ss";

        public CachedLogFileInfo(BaseLogicalAddress address, DateTime sessionSeedTime, DateTime start, DateTime end, int requestId) : this()
        {
            Address = address;
            SessionSeedTime = sessionSeedTime;
            Start = start;
            End = end;
            RequestId = requestId;
        }

        /// <summary>
        /// Create from a file path
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="success"></param>
        /// <returns></returns>
        public static CachedLogFileInfo CreateFromFilePath(string filePath, out bool success)
        {
            success = false;
            CachedLogFileInfo info = new CachedLogFileInfo();

            // get the file name
            string fileName = Path.GetFileName(filePath);
            Debug.Assert(fileName != null);
            // The name must split into exactly six dot-separated parts; a dot anywhere else,
            // including inside the address text, changes the count and parsing stops.
            string[] parts = fileName.Split('.');
            if (parts.Length != 6)
                return info;

            // try to parse the name of the log file
            BaseLogicalAddress address = BaseLogicalAddress.CreateFromString(parts[0], ref success);
            if (!success)
                return info;
            success = false;

            DateTime start;
            if (!DateTime.TryParseExact(parts[1], DATE_TIME_FORMAT, null, System.Globalization.DateTimeStyles.None, out start))
                return info;

            DateTime end;
            if (!DateTime.TryParseExact(parts[2], DATE_TIME_FORMAT, null, System.Globalization.DateTimeStyles.None, out end))
                return info;

            DateTime sessionSeedTime;
            if (!DateTime.TryParseExact(parts[3], DATE_TIME_FORMAT, null, System.Globalization.DateTimeStyles.None, out sessionSeedTime))
                return info;

            int requestId;
            if (!int.TryParse(parts[4], out requestId))
                return info;

            // The extension check ignores case, so "LOG" is accepted as well as "log".
            if (parts[5].ToUpper() != LOG_FILE_EXTENSION.ToUpper())
                return info;

            // parts[1] is Start, parts[2] End and parts[3] SessionSeedTime, the same order
            // ToFilePath writes them in.
            success = true;
            return new CachedLogFileInfo(address, sessionSeedTime, start, end, requestId);
        }

        public BaseLogicalAddress Address { get; private set; }
        public DateTime SessionSeedTime { get; private set; }

        /// <summary>
        /// Starting date of the period covered by this file
        /// </summary>
        public DateTime Start { get; private set; }

        /// <summary>
        /// End date of the period covered by this file
        /// </summary>
        public DateTime End { get; private set; }

        public int RequestId { get; private set; }

        public string ToFilePath()
        {
            string fileName = string.Format("{0}.{1}.{2}.{3}.{4}.{5}", Address, Start.ToString(DATE_TIME_FORMAT), End.ToString(DATE_TIME_FORMAT), SessionSeedTime.ToString(DATE_TIME_FORMAT), RequestId, LOG_FILE_EXTENSION);
            return Path.Combine(SolroviaLogger.GetLogPath(), fileName);
        }
    }
}
