using System.IO;
using System.IO.Compression;

namespace SolvoZo.Betta.Data.ImportExport.Zip
{
    /// <summary>
    /// Opens zip archives for the measurement package files with the zip support of the .NET
    /// Framework (System.IO.Compression).
    /// </summary>
    public class WindowsZipFactory
    {
        /// <summary>
        /// The zip archive in the stream, for reading; the stream stays open. Throws
        /// InvalidDataException if the stream holds no zip archive.
        /// </summary>
        public ZipArchive OpenRead(Stream stream)
        {
            return new ZipArchive(stream, ZipArchiveMode.Read, true);
        }

        /// <summary>
        /// A new zip archive written to the stream; the stream stays open.
        /// </summary>
        public ZipArchive Create(Stream stream)
        {
            return new ZipArchive(stream, ZipArchiveMode.Create, true);
        }
    }
}
