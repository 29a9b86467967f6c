using System;
using System.IO;
using SolvoZo.Betta.Data.ImportExport.Zip;

namespace SolvoZo.Betta.Data.ImportExport
{
    /// <summary>
    /// A measurement package file, made by an application (ApplicationName), read and written
    /// through a zip factory.
    /// </summary>
    public class MtpXFile
    {
        private static readonly byte[] GZIP_MAGIC = { 0x1F, 0x8B };
        private static readonly byte[] ZIP_MAGIC = { 0x50, 0x4B, 0x03, 0x04 };

        /// <summary>The application named as the maker of the packages written.</summary>
        private readonly string applicationName;
        private readonly WindowsZipFactory zipFactory;

        public MtpXFile(string applicationName, WindowsZipFactory zipFactory)
        {
            this.applicationName = applicationName;
            this.zipFactory = zipFactory;
        }

        /// <summary>
        /// The kind of package in the stream, read from its start: a gzip stream is MTP, a zip
        /// archive that opens is MTPXLEGACY, text starting with '&lt;' is Xml; anything else is
        /// Unknown. The stream's position is put back.
        /// </summary>
        public static MtpInfo.Format Detect(Stream stream, WindowsZipFactory zipFactory)
        {
            long start = stream.Position;
            try
            {
                byte[] head = new byte[4];
                int read = 0, n;
                while (read < head.Length && (n = stream.Read(head, read, head.Length - read)) > 0)
                {
                    read += n;
                }
                if (StartsWith(head, read, GZIP_MAGIC))
                {
                    return MtpInfo.Format.MTP;
                }
                if (StartsWith(head, read, ZIP_MAGIC))
                {
                    stream.Position = start;
                    try
                    {
                        using (zipFactory.OpenRead(stream))
                        {
                            return MtpInfo.Format.MTPXLEGACY;
                        }
                    }
                    catch (InvalidDataException)
                    {
                        return MtpInfo.Format.Unknown;
                    }
                }
                int i = 0;
                if (read >= 3 && head[0] == 0xEF && head[1] == 0xBB && head[2] == 0xBF)
                {
                    i = 3;
                }
                stream.Position = start + i;
                int c;
                while ((c = stream.ReadByte()) >= 0 && char.IsWhiteSpace((char)c))
                {
                }
                return c == '<' ? MtpInfo.Format.Xml : MtpInfo.Format.Unknown;
            }
            finally
            {
                stream.Position = start;
            }
        }

        private static bool StartsWith(byte[] head, int length, byte[] magic)
        {
            if (length < magic.Length)
            {
                return false;
            }
            for (int i = 0; i < magic.Length; i++)
            {
                if (head[i] != magic[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
