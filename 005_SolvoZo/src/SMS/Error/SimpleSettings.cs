using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace SolvoZo.SMS.Error
{

    /// <summary>
    /// Wrapper for reading and writing simple (programmatic) settings files, used in the bootloader/application flash space, and as MT factory settings
    /// Please retain compatibility with all tools IF CHANGING THIS (especially MSP430 tools!)
    /// Loosely RIFF based.
    /// </summary>
    public class SimpleSettings
    {
        /// <summary>
        /// Every chunk starts with a four-character ASCII name and a little-endian 32-bit size of
        /// the data that follows.
        /// </summary>
        protected struct ChunkHeader
        {
            public string chunkName;
            public UInt32 chunkSize;
        }

        /// <summary>
        /// Useful for performance of very specific instances. You could enable this for the files you know you you do not need to cache.
        /// However there may be issues on some windows systems you may not expect, so some caution is eventually needed...
        /// </summary>
        public const FileOptions FILE_FLAG_NO_BUFFERING = (FileOptions)0x20000000;

        /// <summary>
        /// Pack = 1 keeps fields byte-adjacent so the marshalled size matches the file: 16 + 8 + 3
        /// * 2 = 30 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class IdAChunk
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
            public string serial;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
            public string boardRevision;
            protected UInt16 firmwareVersionMajor;
            protected UInt16 firmwareVersionMinor;
            protected UInt16 firmwareVersionBuild;

            /// <summary>
            /// could/should be used to track bootLoader off-line updates
            /// </summary>
            public System.Version FirmwareVersion { get { return new Version(firmwareVersionMajor, firmwareVersionMinor, firmwareVersionBuild); } }
        }

        /// <summary>
        /// Fields are appended after the inherited ones, so "id b" data must be 30 + 16 = 46 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class IdBChunk : IdAChunk
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            byte[] cpuId;

            /// <summary>
            /// Each byte becomes two uppercase hex digits, so 16 bytes give a 32-character string.
            /// </summary>
            public string CpuId
            {
                get
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (byte val in cpuId)
                        sb.Append(val.ToString("X2"));
                    return sb.ToString();
                }
            }
        }

        /// <summary>
        /// Adds three 16-bit values, so "id c" data must be 46 + 6 = 52 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public class IdCChunk : IdBChunk
        {
            UInt16 sharcFirmwareVersionBuild;
            UInt16 backupFirmwareVersionBuild;
            public UInt16 minimumNoiseToolsVersion;

            /// <summary>
            /// could/should be used to track fimware and bootLoader off-line updates
            /// </summary>
            public System.Version SharcFirmwareVersion { get { return new Version(firmwareVersionMajor, firmwareVersionMinor, sharcFirmwareVersionBuild); } }

            /// <summary>
            /// could/should be used to track DSP and bootLoader off-line updates
            /// </summary>
            public System.Version BackupFirmwareVersion { get { return new Version(firmwareVersionMajor, firmwareVersionMinor, backupFirmwareVersionBuild); } }
        }

        /// <summary>
        /// Holds the last id chunk read; if the file has several, the later one wins, and it stays
        /// null if none is present.
        /// </summary>
        private IdAChunk instrumentChunk;

        /// <summary>
        /// Gets various chunk - match with known types
        /// </summary>
        public IdAChunk Instrument { get { return instrumentChunk; } set { instrumentChunk = value; } }

        /// <summary>
        /// The stream is disposed after parsing, including the stream OpenRead creates.
        /// </summary>
        public SimpleSettings(Stream stream)
        {
            ReadHeader(stream);
            stream.Dispose();
        }

        /// <summary>
        /// Reads the header and keeps track of the file position as the data is read
        /// Can ignore chunks with funky sizes as you can see
        /// </summary>
        private void ReadHeader(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);
            ChunkHeader riffHeader = ReadChunkHeader(reader);

            // Both checks throw before any chunk is read, so a wrong header leaves no partial
            // state.
            if (riffHeader.chunkName != "RIFF")
            {
                throw new IOException("Invalid file format, no riff chunk");
            }

            if (ReadString(reader, 4) != "SET ")
            {
                throw new IOException("Invalid file format, no file format header");
            }

            try
            {
                // The RIFF size excludes its own 8-byte header, so the end of the file is at
                // chunkSize + 8 from the start.
                while (stream.Position < (riffHeader.chunkSize + 8))
                {
                    ChunkHeader chunkHeader = ReadChunkHeader(reader);
                    ReadChunk(reader, chunkHeader);
                }
            }
            catch (EndOfStreamException)
            {
                //no more - that's fine, just get out
            }
        }

        /// <summary>
        /// Reads each chunk based on the name, and just flings off ones we don't recognize.
        /// </summary>
        private void ReadChunk(BinaryReader reader, ChunkHeader chunkHeader)
        {
            // Names are compared case-sensitively and include the space, so each must match
            // exactly.
            if (chunkHeader.chunkName == "id a")
            {
                instrumentChunk = ReadStruct<IdAChunk>(reader, chunkHeader);
            }
            else if (chunkHeader.chunkName == "id b")
            {
                instrumentChunk = ReadStruct<IdBChunk>(reader, chunkHeader);
            }
            else if (chunkHeader.chunkName == "id c")
            {
                instrumentChunk = ReadStruct<IdCChunk>(reader, chunkHeader);
            }
            else
            {
                //just dump unknown chunks
                try
                {
                    // A size above int.MaxValue casts to a negative count, which throws and is
                    // reported as a format error.
                    reader.ReadBytes((int)chunkHeader.chunkSize);
                }
                catch (ArgumentOutOfRangeException)
                {
                    throw new IOException("Invalid file format, incorrect chunk sizes");
                }
                catch (OutOfMemoryException)
                {
                    throw new IOException("Invalid file format, incorrect chunk sizes");
                }
            }
        }

        protected static T ReadStruct<T>(BinaryReader reader, ChunkHeader chunkHeader)
        {
            Type strucType = typeof(T);

            //validate the size
            int structSize = Marshal.SizeOf(strucType);
            // The size must match exactly; a larger or smaller id chunk is rejected, not truncated
            // or padded.
            if (structSize != chunkHeader.chunkSize)
            {
                throw new IOException("Invalid file format, incorrect " + chunkHeader.chunkName + " chunk size (exp.: " + structSize + ", read: " + chunkHeader.chunkSize + ")");
            }

            //now pull in the bytes
            byte[] readBuffer = reader.ReadBytes(structSize);

            //allocate the memory
            IntPtr ptr = Marshal.AllocHGlobal(structSize);

            //copy the struct into unmanaged memory
            Marshal.Copy(readBuffer, 0, ptr, structSize);

            //create a new struct from managed memory
            object tobject = Marshal.PtrToStructure(ptr, strucType);

            //free previously allocated memory
            Marshal.FreeHGlobal(ptr);
            
            // The unmanaged buffer is freed before returning; if PtrToStructure throws, it is not
            // freed.
            return (T)tobject;
        }

        private static string ReadString(BinaryReader reader, int length)
        {
            byte[] inputBytes = new byte[length];
            // A short read leaves trailing zero bytes, so the name fails the comparison instead of
            // throwing.
            reader.Read(inputBytes, 0, inputBytes.Length);
            return ASCIIEncoding.ASCII.GetString(inputBytes);
        }

        private static ChunkHeader ReadChunkHeader(BinaryReader reader)
        {
            return new ChunkHeader() { chunkName = ReadString(reader, 4), chunkSize = reader.ReadUInt32() };
        }

        /// <summary>
        /// Helper function to read selected settings
        /// </summary>
        public static SimpleSettings OpenRead(string fileName)
        {
            // Opened read-only with sharing for other readers, using a 2048-byte buffer and the
            // no-buffering flag.
            return new SimpleSettings(new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.Read, 0x800, SimpleSettings.FILE_FLAG_NO_BUFFERING));
        }
    }
}
