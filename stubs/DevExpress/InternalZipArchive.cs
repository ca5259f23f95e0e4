// STAND-IN for DevExpress.Utils.Zip.InternalZipArchive, which no registry here serves. It hands
// on to System.IO.Compression: each added file becomes an entry under its file name, and Dispose
// writes the archive.
using System;
using System.IO;
using System.IO.Compression;

namespace DevExpress.Utils.Zip
{
    public class InternalZipArchive : IDisposable
    {
        private readonly ZipArchive archive;

        public InternalZipArchive(string archivePath)
        {
            archive = ZipFile.Open(archivePath, ZipArchiveMode.Create);
        }

        public void Add(string filePath)
        {
            archive.CreateEntryFromFile(filePath, Path.GetFileName(filePath));
        }

        public void Dispose()
        {
            archive.Dispose();
        }
    }
}
