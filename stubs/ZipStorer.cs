// Stand-in for ZipStorer, which no package registry here serves. Only the members that
// UpgradeManage.UnzipFile and WebInstallerFrm.UnzipFile call; the work is handed to
// System.IO.Compression's ZipArchive.
using System.Collections.Generic;

namespace System.IO.Compression
{
    public class ZipStorer : IDisposable
    {
        public struct ZipFileEntry
        {
            public string FilenameInZip;
            internal ZipArchiveEntry Entry;
        }

        private readonly ZipArchive mArchive;

        private ZipStorer(Stream stream)
        {
            mArchive = new ZipArchive(stream, ZipArchiveMode.Read);
        }

        public static ZipStorer Open(string filename, FileAccess access)
        {
            return new ZipStorer(new FileStream(filename, FileMode.Open, access));
        }

        public List<ZipFileEntry> ReadCentralDir()
        {
            var entries = new List<ZipFileEntry>();
            foreach (ZipArchiveEntry entry in mArchive.Entries)
            {
                entries.Add(new ZipFileEntry { FilenameInZip = entry.FullName, Entry = entry });
            }
            return entries;
        }

        /// <summary>
        /// Writes the entry to filename, creating its folder; a folder entry only creates the folder.
        /// </summary>
        public void ExtractFile(ZipFileEntry zfe, string filename)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filename));
            if (zfe.Entry.Name.Length == 0)
            {
                return;
            }
            using (Stream input = zfe.Entry.Open())
            using (FileStream output = File.Create(filename))
            {
                input.CopyTo(output);
            }
        }

        public void Dispose()
        {
            mArchive.Dispose();
        }
    }
}
