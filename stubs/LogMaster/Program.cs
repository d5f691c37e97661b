// Stand-in for the outside log viewer (LogMaster.exe), written for this project: it only reads the
// list file it is given and prints each listed path with its record count.
using System;
using System.IO;
using System.Linq;
using LogLib;

namespace LogMaster
{
    public static class Program
    {
        /// <summary>
        /// Arguments: /quickmerge /skipchooseformnogrow listFile, where each line of the list file is
        /// "path [address]".
        /// </summary>
        public static int Main(string[] args)
        {
            string listFile = args.LastOrDefault();
            if (listFile == null || !File.Exists(listFile))
            {
                Console.Error.WriteLine("usage: LogMaster /quickmerge /skipchooseformnogrow <list file>");
                return 1;
            }
            foreach (string line in File.ReadAllLines(listFile).Where(l => l.Length > 0))
            {
                int bracket = line.LastIndexOf(" [", StringComparison.Ordinal);
                string path = bracket < 0 ? line : line.Substring(0, bracket);
                string error;
                LogRecordCollection records = LogLibTools.CreateLogRecordCollection(path, DateTime.MinValue, DateTime.MaxValue, out error);
                Console.WriteLine(error ?? string.Format("{0}: {1} records", path, records.Count()));
            }
            return 0;
        }
    }
}
