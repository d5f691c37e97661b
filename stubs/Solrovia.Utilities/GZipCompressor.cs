// Replacement of the maker's Solrovia.Utilities library, written for this project.
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;

namespace Solrovia.Utilities
{
    public static class GZipCompressor
    {
        /// <summary>
        /// GZip-compressed bytes, sent over WCF.
        /// </summary>
        [DataContract]
        public class Packet
        {
            [DataMember]
            public byte[] Data { get; set; }
        }

        public static Packet Compress(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                    gzip.Write(data, 0, data.Length);
                return new Packet { Data = output.ToArray() };
            }
        }

        public static byte[] Decompress(Packet packet)
        {
            using (var gzip = new GZipStream(new MemoryStream(packet.Data), CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                gzip.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
