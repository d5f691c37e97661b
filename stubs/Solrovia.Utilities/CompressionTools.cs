// Replacement of the maker's Solrovia.Utilities library, written for this project.
using System.IO;
using System.IO.Compression;

namespace Solrovia.Utilities
{
    public static class CompressionTools
    {
        /// <summary>
        /// Writes a zip holding each file under its own name, pulsing the progress with the number
        /// of files added so far.
        /// </summary>
        public static void CreateZipArchive(string zipPath, string[] files, IProgressMessage progressMessage)
        {
            using (ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                for (int i = 0; i < files.Length; i++)
                {
                    archive.CreateEntryFromFile(files[i], Path.GetFileName(files[i]));
                    int added = i + 1;
                    progressMessage.Pulse(() => added);
                }
            }
        }
    }
}
