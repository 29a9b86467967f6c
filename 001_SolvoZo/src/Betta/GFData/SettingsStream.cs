using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// An instrument's settings block ("setting" on its drive, or the bytes read over a
    /// connection): "RIFF", the size of the rest, "SET ", then the settings records as
    /// ChunkReader lays them out. Chunks holds each record by its key, the name without its
    /// version letter ("cal" for "cala", "ln " for "ln a", "id" for "id a"); a record that no
    /// class holds is kept as its bytes. The settings screens change the records in place (or put
    /// changed ones back under their key) and Flush writes them all back, in their order, to the
    /// stream the block came from.
    /// </summary>
    public class SettingsStream : Stream
    {
        private const int HEADER_SIZE = 12;

        private readonly Stream stream;
        private readonly List<Tuple<string, string>> order = new List<Tuple<string, string>>();

        public SettingsStream(Stream stream)
        {
            this.stream = stream;
            this.Chunks = new Dictionary<string, object>(ChunkReader.KeyComparer);
            Read();
        }

        public SettingsStream(string fileName, FileAccess access)
            : this(new FileStream(fileName, FileMode.Open, access, access == FileAccess.Read ? FileShare.ReadWrite : FileShare.Read))
        {
        }

        /// <summary>The settings records by key.</summary>
        public Dictionary<string, object> Chunks { get; private set; }

        /// <summary>Who the instrument is: its "id" record.</summary>
        public IdAChunk Instrument
        {
            get
            {
                object id;
                return Chunks.TryGetValue("id", out id) ? id as IdAChunk : null;
            }
        }

        /// <summary>
        /// Gives the instrument a command through its settings file (on its drive): the
        /// instruction goes into the file's "cmd" record (instruction, response), which the
        /// instrument acts on.
        /// </summary>
        public static void Command(string settingsFile, uint instruction)
        {
            using (SettingsStream settings = new SettingsStream(settingsFile, FileAccess.ReadWrite))
            {
                settings.Chunks["cmd"] = new CmdAChunk() { instruction = instruction };
                settings.Flush();
            }
        }

        public static void Command(string settingsFile, CmdInstruction instruction)
        {
            Command(settingsFile, (uint)instruction);
        }

        /// <summary>
        /// Gives the instrument a command (see Command) and reads back its answer, the response
        /// of the "cmd" record (a resource state for the status commands); 0 when there is none.
        /// </summary>
        public static uint CommandResponse(string settingsFile, uint instruction)
        {
            Command(settingsFile, instruction);
            using (SettingsStream settings = new SettingsStream(settingsFile, FileAccess.Read))
            {
                object cmd;
                return settings.Chunks.TryGetValue("cmd", out cmd) && cmd is CmdAChunk ? ((CmdAChunk)cmd).response : 0u;
            }
        }

        public static ResourceState CommandResponse(string settingsFile, CmdInstruction instruction)
        {
            return (ResourceState)CommandResponse(settingsFile, (uint)instruction);
        }

        /// <summary>The key of a record name: trailing NULs and the version letter taken off.</summary>
        public static string Key(string name)
        {
            string trimmed = name.TrimEnd('\0');
            return trimmed.Substring(0, trimmed.Length - 1);
        }

        private void Read()
        {
            stream.Position = 0;
            BinaryReader reader = new BinaryReader(stream);
            byte[] header = reader.ReadBytes(HEADER_SIZE);
            if (header.Length < HEADER_SIZE || Encoding.ASCII.GetString(header, 0, 4) != "RIFF")
            {
                throw new IOException("Invalid file format, no riff chunk");
            }
            if (Encoding.ASCII.GetString(header, 8, 4) != "SET ")
            {
                throw new IOException("Invalid file format, no file format header");
            }
            long end = Math.Min(stream.Length, BitConverter.ToUInt32(header, 4) + 8L);
            while (stream.Position + 8 <= end)
            {
                string name = Encoding.ASCII.GetString(reader.ReadBytes(4));
                uint size = reader.ReadUInt32();
                if (size > end - stream.Position)
                {
                    throw new IOException("Invalid file format, incorrect " + name + " chunk size");
                }
                byte[] data = reader.ReadBytes((int)size);
                string key = Key(name);
                Chunks[key] = ChunkReader.Read(name, data);
                order.Add(Tuple.Create(name, key));
                // Records are word aligned, as in RIFF.
                if (size % 2 == 1 && stream.Position < end)
                {
                    reader.ReadByte();
                }
            }
        }

        /// <summary>
        /// Writes every record back to the underlying stream: the ones that were read, in their
        /// order, then any added under a new key (by the name of their class).
        /// </summary>
        public override void Flush()
        {
            MemoryStream block = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(block);
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(0u);
            writer.Write(Encoding.ASCII.GetBytes("SET "));
            HashSet<string> written = new HashSet<string>(ChunkReader.KeyComparer);
            foreach (Tuple<string, string> chunk in order)
            {
                if (Chunks.ContainsKey(chunk.Item2) && written.Add(chunk.Item2))
                {
                    WriteChunk(writer, chunk.Item1, Chunks[chunk.Item2]);
                }
            }
            foreach (KeyValuePair<string, object> chunk in Chunks)
            {
                if (written.Add(chunk.Key))
                {
                    WriteChunk(writer, NameOf(chunk.Key, chunk.Value), chunk.Value);
                }
            }
            writer.Flush();
            byte[] data = block.ToArray();
            BitConverter.GetBytes((uint)(data.Length - 8)).CopyTo(data, 4);

            stream.Position = 0;
            stream.Write(data, 0, data.Length);
            if (stream.Length != data.Length)
            {
                stream.SetLength(data.Length);
            }
            stream.Flush();
        }

        private static void WriteChunk(BinaryWriter writer, string name, object chunk)
        {
            byte[] data = chunk as byte[] ?? ChunkReader.ToBytes(chunk);
            writer.Write(Encoding.ASCII.GetBytes(name));
            writer.Write((uint)data.Length);
            writer.Write(data);
            if (data.Length % 2 == 1)
            {
                writer.Write((byte)0);
            }
        }

        /// <summary>The name of a record added under a new key: the key, padded, and the version letter of its class ("CalAChunk" -> 'a').</summary>
        private static string NameOf(string key, object chunk)
        {
            string type = chunk.GetType().Name;
            char version = type.EndsWith("Chunk") && type.Length > 5 ? char.ToLowerInvariant(type[type.Length - 6]) : 'a';
            return (key.PadRight(3) + version).Substring(0, 4);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                stream.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Stream: the block's bytes as they stand in the underlying stream

        public override bool CanRead
        {
            get { return stream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return stream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return stream.CanWrite; }
        }

        public override long Length
        {
            get { return stream.Length; }
        }

        public override long Position
        {
            get { return stream.Position; }
            set { stream.Position = value; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return stream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return stream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            stream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            stream.Write(buffer, offset, count);
        }

        #endregion
    }

    /// <summary>
    /// "cmd a": a command to the instrument and its answer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class CmdAChunk
    {
        public uint instruction;
        public uint response;
    }

    /// <summary>
    /// "id a": the instrument's serial number, board revision and firmware version.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IdAChunk
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string serial;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 8)]
        public string boardRevision;
        protected ushort firmwareVersionMajor;
        protected ushort firmwareVersionMinor;
        protected ushort firmwareVersionBuild;

        public Version FirmwareVersion
        {
            get { return new Version(firmwareVersionMajor, firmwareVersionMinor, firmwareVersionBuild); }
        }
    }

    /// <summary>
    /// "id b": adds the processor id (16 bytes, shown as 32 upper-case hex digits).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IdBChunk : IdAChunk
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        private byte[] cpuId = new byte[16];

        public string CpuId
        {
            get { return BitConverter.ToString(cpuId).Replace("-", ""); }
        }
    }

    /// <summary>
    /// "id c": adds the builds of the SHARC and backup firmware, and the oldest program version
    /// the instrument works with.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class IdCChunk : IdBChunk
    {
        private ushort sharcFirmwareVersionBuild;
        private ushort backupFirmwareVersionBuild;
        public ushort minimumNoiseToolsVersion;

        public Version SharcFirmwareVersion
        {
            get { return new Version(firmwareVersionMajor, firmwareVersionMinor, sharcFirmwareVersionBuild); }
        }

        public Version BackupFirmwareVersion
        {
            get { return new Version(firmwareVersionMajor, firmwareVersionMinor, backupFirmwareVersionBuild); }
        }
    }
}
