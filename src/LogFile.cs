/*
 * Describes one log file: its session number, date range, size and path. All but the path are sent
 * over WCF, so a deserialized copy has a null FileName and only local code can read the file.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Solrovia.LogManagement
{
  /// <summary>
  /// Contains info about a current or closed log file
  /// </summary>
  [DataContract]
  public class LogFile
  {
    /// <summary>
    /// Compact timestamp format used by LogRequest.ToString.
    /// </summary>
    public const string DATE_TIME_FORMAT_FOR_LOGGING = "yy-MM-dd HH-mm-ss";

    public LogFile(int? sessionNumber, DateTime start, DateTime end, long size, string fileName)
    {
      SessionNumber = sessionNumber;
      Start = start;
      End = end;
      Size = size;
      FileName = fileName;
    }

    [DataMember]
    public int? SessionNumber { get; private set; }

    /// <summary>
    /// Log file date/time of creatiion/last update
    /// </summary>
    [DataMember]
    public DateTime Start { get; private set; }

    /// <summary>
    /// Log file date/time of creatiion/last update
    /// </summary>
    [DataMember]
    public DateTime End { get; private set; }

    /// <summary>
    /// Full path (not serialized)
    /// </summary>
    // ReSharper disable MemberCanBePrivate.Global
    public string FileName { get; private set; }
    // ReSharper restore MemberCanBePrivate.Global

    /// <summary>
    /// Log file size in bytes
    /// </summary>
    [DataMember]
    public long Size { get; private set; }

    /// <summary>
    /// Built once from the culture current when the class is first initialized, so later culture
    /// changes do not affect ToString.
    /// </summary>
    private static readonly string dateTimeFormat = CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern + " " +
                                                    CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern;

    public override string ToString()
    {
      string sessionNumber = SessionNumber.HasValue ? SessionNumber + " " : "";
      return string.Format("{0}{1}-{2}, size={3}", sessionNumber, Start.ToString(dateTimeFormat), End.ToString(dateTimeFormat), sizeToString());
    }

    private string sizeToString()
    {
      // 1024 bytes make a K and 1048576 make an M, rounded to whole units: 800 gives 800, 1800
      // gives 2K, and 5000000 gives 5M.
      if (Size < 1024)
        return Size.ToString();
      if (Size < 1048576)
        return (Size / 1024.0).ToString("0") + "K";
      return (Size / 1048576.0).ToString("0") + "M";
    }

  }
}
