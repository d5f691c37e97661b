// Replacement of the maker's LogLib library, written for this project.
using System.Collections;
using System.Collections.Generic;

namespace LogLib
{
    public class LogRecordCollection : IEnumerable<VirtualLogRecord>
    {
        private readonly List<VirtualLogRecord> records;

        public LogRecordCollection(List<VirtualLogRecord> records)
        {
            this.records = records;
        }

        public IEnumerator<VirtualLogRecord> GetEnumerator()
        {
            return records.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
