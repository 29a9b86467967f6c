using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// Reads and writes the records (chunks) of the instrument's data and settings files. On disk
    /// every chunk is a four-character ASCII name, a little-endian UInt32 size of the data that
    /// follows, then the data. The name is the three-character key the streams index their
    /// Chunks by ("ln ", "cal", "spo" ...) followed by a version letter ('a', 'b' ...): "spoa"
    /// holds an SpOAChunk, "spob" the longer SpOBChunk. The data of a record is laid out byte
    /// adjacent (Pack = 1, little-endian) in the order its class declares its fields, and
    /// a record of a later version appends its fields to the earlier one's.
    /// A container record (ovsa, ovra, ovca) holds a run of such chunks as its data.
    /// </summary>
    public static class ChunkReader
    {
        /// <summary>
        /// Device timestamps are seconds since 1970-01-01 (instrument local time).
        /// </summary>
        public static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>
        {
            { "seqa", typeof(SeqAChunk) }, { "seqb", typeof(SeqBChunk) }, { "seqc", typeof(SeqCChunk) },
            { "cala", typeof(CalAChunk) },
            { "spoa", typeof(SpOAChunk) }, { "spob", typeof(SpOBChunk) },
            { "lnoa", typeof(LnOAChunk) }, { "lnob", typeof(LnOBChunk) },
            { "lqoa", typeof(LqOAChunk) }, { "lqob", typeof(LqOBChunk) }, { "lqoc", typeof(LqOCChunk) },
            { "pkoa", typeof(PkOAChunk) }, { "pkob", typeof(PkOBChunk) },
            { "ocoa", typeof(OcOAChunk) }, { "oc3a", typeof(Oc3AChunk) },
            { "orda", typeof(OrdAChunk) }, { "weta", typeof(WetAChunk) }, { "maoa", typeof(MaOAChunk) },
            { "snsa", typeof(SnsAChunk) }, { "taga", typeof(TagAChunk) }, { "ipia", typeof(IpiAChunk) },
            { "posa", typeof(PosAChunk) }, { "icra", typeof(IcrAChunk) },
            { "ovsa", typeof(OvsAChunk) }, { "ovra", typeof(OvrAChunk) }, { "ovca", typeof(OvcAChunk) },
            { "ln a", typeof(LnAChunk) }, { "ln2a", typeof(LnAChunk) }, { "ln3a", typeof(LnAChunk) },
            { "iuaa", typeof(IntUserA) }, { "iuba", typeof(IntUserA) }, { "it2a", typeof(IntUserA) }, { "it3a", typeof(IntUserA) },
            { "mova", typeof(MovAChunk) }, { "movb", typeof(MovBChunk) }, { "tona", typeof(TonAChunk) },
            { "reca", typeof(RecAChunk) }, { "tmra", typeof(TmrAChunk) }, { "tmrb", typeof(TmrBChunk) }, { "tmrc", typeof(TmrCChunk) }, { "tmrd", typeof(TmrDChunk) }, { "capa", typeof(CapAChunk) },
            { "Tmra", typeof(TmrAChunk) }, { "Tmrb", typeof(TmrBChunk) }, { "Tmrc", typeof(TmrCChunk) }, { "Tmrd", typeof(TmrDChunk) },
            { "tgra", typeof(TgRAChunk) }, { "tgrb", typeof(TgRBChunk) },
            { "io a", typeof(IOAChunk) }, { "io c", typeof(IOCChunk) }, { "io d", typeof(IODChunk) }, { "io e", typeof(IOEChunk) },
            { "sysa", typeof(SysAChunk) }, { "sysb", typeof(SysBChunk) }, { "sysc", typeof(SysCChunk) }, { "sysd", typeof(SysDChunk) },
            { "usra", typeof(UsrAChunk) }, { "usrb", typeof(UsrBChunk) }, { "usrc", typeof(UsrCChunk) }, { "usrd", typeof(UsrDChunk) }, { "usre", typeof(UsrEChunk) },
            { "Usra", typeof(UsrAChunk) }, { "Usrb", typeof(UsrBChunk) }, { "Usrc", typeof(UsrCChunk) }, { "Usrd", typeof(UsrDChunk) }, { "Usre", typeof(UsrEChunk) },
            { "moda", typeof(ModAChunk) }, { "modb", typeof(ModBChunk) }, { "rema", typeof(RemAChunk) }, { "remb", typeof(RemBChunk) },
            { "apca", typeof(ApcAChunk) }, { "clka", typeof(ClkAChunk) }, { "itia", typeof(ItIAChunk) },
            { "evra", typeof(EvrAChunk) }, { "evoa", typeof(EvoAChunk) }, { "etha", typeof(EthAChunk) },
            { "alma", typeof(AlmAChunk) }, { "exca", typeof(ExcAChunk) },
            { "guia", typeof(GuiAChunk) }, { "guib", typeof(GuiBChunk) }, { "guic", typeof(GuiCChunk) }, { "guid", typeof(GuiDChunk) },
            { "guie", typeof(GuiEChunk) }, { "guif", typeof(GuiFChunk) },
            { "alsa", typeof(AlsAChunk) }, { "wina", typeof(WinAChunk) }, { "dgxa", typeof(DgxAChunk) },
            { "recb", typeof(RecBChunk) }, { "calb", typeof(CalBChunk) }, { "fata", typeof(FatAChunk) }, { "o3la", typeof(O3LAChunk) },
            { "msta", typeof(MstAChunk) }, { "powa", typeof(PowAChunk) }, { "cmia", typeof(CmiAChunk) },
            { "dc a", typeof(DCAChunk) }, { "bata", typeof(BatAChunk) },
            { "id a", typeof(IdAChunk) }, { "id b", typeof(IdBChunk) }, { "id c", typeof(IdCChunk) }, { "cmda", typeof(CmdAChunk) },
        };

        static ChunkReader()
        {
            // The older triggers "at1" .. "at5", and the twelve triggers "et1" .. "etc".
            for (int i = 1; i <= 5; i++)
                types.Add("at" + i + "a", typeof(ATAChunk));
            for (int i = 1; i <= 12; i++)
            {
                types.Add("et" + i.ToString("x") + "a", typeof(ETAChunk));
                types.Add("et" + i.ToString("x") + "b", typeof(ETBChunk));
            }
            // The calendar timer: day templates and time slots.
            types.Add("cdta", typeof(CdtAChunk));
            types.Add("ctta", typeof(CttAChunk));
            // The rule list of the older triggers ("at1" .. "at5").
            types.Add("rula", typeof(RulAChunk));
            // The application record, with the firmware update count.
            types.Add("appa", typeof(AppAChunk));
        }

        /// <summary>
        /// Chunk keys match whatever trailing spaces they carry: "ln " and "ln", "id" and "id ".
        /// </summary>
        public static readonly IEqualityComparer<string> KeyComparer = new TrimmedKeyComparer();

        private class TrimmedKeyComparer : IEqualityComparer<string>
        {
            public bool Equals(string x, string y)
            {
                return string.Equals(x?.TrimEnd(' '), y?.TrimEnd(' '), StringComparison.Ordinal);
            }

            public int GetHashCode(string key)
            {
                return key.TrimEnd(' ').GetHashCode();
            }
        }

        /// <summary>
        /// The three-character key of a chunk name: "spob" gives "spo", "ln a" gives "ln ".
        /// </summary>
        public static string Key(string name)
        {
            return name.Substring(0, 3);
        }

        /// <summary>
        /// The typed record for a known chunk name; the data bytes themselves for any other name,
        /// so a stream can keep and write back chunks it does not know.
        /// </summary>
        public static object Read(string name, byte[] data)
        {
            Type type;
            if (!types.TryGetValue(name, out type))
                return data;

            // Records that are not a fixed layout (containers, raw blocks) parse their own data.
            if (typeof(IChunkData).IsAssignableFrom(type))
            {
                IChunkData chunk = (IChunkData)Activator.CreateInstance(type);
                chunk.Parse(data);
                return chunk;
            }

            return FromBytes(type, data, name);
        }

        /// <summary>
        /// Reads every chunk of a run (name, size, data ...) into a dictionary by key. A later
        /// chunk with the same key replaces an earlier one.
        /// </summary>
        public static Dictionary<string, object> ReadChunks(byte[] data)
        {
            Dictionary<string, object> chunks = new Dictionary<string, object>(KeyComparer);
            int position = 0;
            while (position < data.Length)
            {
                if (data.Length - position < 8)
                    throw new IOException("Invalid file format, truncated chunk header");

                string name = Encoding.ASCII.GetString(data, position, 4);
                uint size = BitConverter.ToUInt32(data, position + 4);
                position += 8;
                if (size > data.Length - position)
                    throw new IOException("Invalid file format, incorrect " + name + " chunk size");

                byte[] chunkData = new byte[size];
                Array.Copy(data, position, chunkData, 0, (int)size);
                position += (int)size;

                chunks[Key(name)] = Read(name, chunkData);
            }
            return chunks;
        }

        public static T FromBytes<T>(byte[] data)
        {
            return (T)FromBytes(typeof(T), data, typeof(T).Name);
        }

        private static object FromBytes(Type type, byte[] data, string name)
        {
            // The size must match exactly; a longer or shorter record is rejected, not truncated
            // or padded.
            int size = Marshal.SizeOf(type);
            if (size != data.Length)
                throw new IOException("Invalid file format, incorrect " + name + " chunk size (exp.: " + size + ", read: " + data.Length + ")");

            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(data, 0, ptr, size);
                return Marshal.PtrToStructure(ptr, type);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// The data of a fixed-layout record, as it is written back into a settings file.
        /// </summary>
        public static byte[] ToBytes(object chunk)
        {
            if (chunk is IChunkBytes)
                return ((IChunkBytes)chunk).ToBytes();
            int size = Marshal.SizeOf(chunk.GetType());
            byte[] data = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(chunk, ptr, false);
                Marshal.Copy(ptr, data, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return data;
        }
    }

    /// <summary>
    /// A record whose data is not one fixed layout: it reads and writes its own bytes.
    /// </summary>
    public interface IChunkData
    {
        void Parse(byte[] data);
    }

    /// <summary>
    /// A record that is not one fixed layout and is written back: it gives its own bytes.
    /// </summary>
    public interface IChunkBytes
    {
        byte[] ToBytes();
    }
}
