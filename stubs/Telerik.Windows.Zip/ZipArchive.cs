// Stand-in for Telerik Zip (Telerik.Windows.Zip): reads and writes zip archives through
// System.IO.Compression.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Compression = System.IO.Compression;

namespace Telerik.Windows.Zip
{
    public enum ZipArchiveMode { Read, Create, Update }

    /// <summary>A zip archive over a stream; reading by default.</summary>
    public class ZipArchive : IDisposable
    {
        private readonly Compression.ZipArchive archive;
        private readonly List<ZipArchiveEntry> opened = new List<ZipArchiveEntry>();

        public ZipArchive(Stream stream) : this(stream, ZipArchiveMode.Read, false, null) { }

        public ZipArchive(Stream stream, ZipArchiveMode mode, bool leaveStreamOpen, Encoding entryNameEncoding)
        {
            archive = entryNameEncoding == null
                ? new Compression.ZipArchive(stream, (Compression.ZipArchiveMode)mode, leaveStreamOpen)
                : new Compression.ZipArchive(stream, (Compression.ZipArchiveMode)mode, leaveStreamOpen, entryNameEncoding);
        }

        public IEnumerable<ZipArchiveEntry> Entries
        {
            get { return archive.Entries.Select(Wrap).ToList(); }
        }

        public ZipArchiveEntry GetEntry(string entryName)
        {
            Compression.ZipArchiveEntry e = archive.GetEntry(entryName);
            return e == null ? null : Wrap(e);
        }

        public ZipArchiveEntry CreateEntry(string entryName)
        {
            return Wrap(archive.CreateEntry(entryName));
        }

        private ZipArchiveEntry Wrap(Compression.ZipArchiveEntry e)
        {
            ZipArchiveEntry entry = new ZipArchiveEntry(e);
            opened.Add(entry);
            return entry;
        }

        /// <summary>Closes what the entries opened, then writes (or closes) the archive.</summary>
        public void Dispose()
        {
            foreach (ZipArchiveEntry e in opened) e.Dispose();
            archive.Dispose();
        }
    }

    /// <summary>One file in an archive; disposing it closes the stream Open gave.</summary>
    public class ZipArchiveEntry : IDisposable
    {
        private readonly Compression.ZipArchiveEntry entry;
        private Stream stream;

        internal ZipArchiveEntry(Compression.ZipArchiveEntry entry) { this.entry = entry; }

        public string FullName { get { return entry.FullName; } }
        public string Name { get { return entry.Name; } }
        public long Length { get { return entry.Length; } }
        public long CompressedLength { get { return entry.CompressedLength; } }
        public DateTimeOffset LastWriteTime { get { return entry.LastWriteTime; } set { entry.LastWriteTime = value; } }

        public Stream Open()
        {
            if (stream != null) stream.Dispose();
            stream = entry.Open();
            return stream;
        }

        public void Delete() { entry.Delete(); }

        public void Dispose()
        {
            if (stream != null)
            {
                stream.Dispose();
                stream = null;
            }
        }
    }
}
