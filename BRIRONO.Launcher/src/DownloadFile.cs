/*
 * Holds one update entry: its archive URL, local archive and extracted paths, and expected MD5
 * hashes.
 */
namespace BRIRONO.Launcher
{
    public class DownloadFile
    {
        public string Url { get; set; }

        public string ZipFileName { get; set; }

        public string UnZipFileName { get; set; }

        public string FileName { get; set; }

        public string ZipMD5 { get; set; }

        public string UnZipMD5 { get; set; }
    }
}
