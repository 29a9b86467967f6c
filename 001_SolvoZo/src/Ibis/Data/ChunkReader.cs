using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SolvoZo.Ibis.Data
{
	/// <summary>
	/// Reads and writes the records (chunks) of the badge's settings and data files, laid out as the
	/// Betta instruments' records are (see SolvoZo.Betta.GFData.ChunkReader): a four-character ASCII
	/// name, a little-endian UInt32 size of the data, then the data. The name is the three-character
	/// key ("in1", "pk2", "wnd" ...) followed by a version letter ('a'). No code of the first commit
	/// shows the badge's byte layout: the one here is our own plain choice. A record's data is its
	/// struct's fields in declared order, byte adjacent (Pack = 1, little-endian); the records are
	/// value types, so a caller that changes one puts the changed copy back under its key.
	/// </summary>
	public static class ChunkReader
	{
		/// <summary>Badge timestamps are seconds since 1970-01-01 (badge local time).</summary>
		public static readonly DateTime Epoch = new DateTime(1970, 1, 1);

		private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>
		{
			{ "in1a", typeof(IntAChunk) }, { "in2a", typeof(IntAChunk) }, { "in3a", typeof(IntAChunk) }, { "in4a", typeof(IntAChunk) },
			{ "pk1a", typeof(PeakAChunk) }, { "pk2a", typeof(PeakAChunk) },
			{ "octa", typeof(OctAChunk) }, { "wnda", typeof(WndAChunk) }, { "tima", typeof(TimAChunk) },
			{ "ptma", typeof(PtmAChunk) }, { "gena", typeof(GenAChunk) }, { "cala", typeof(CalAChunk) },
			{ "otpa", typeof(OtpAChunk) }, { "ofta", typeof(OftAChunk) }, { "usra", typeof(UsrAChunk) },
			{ "thma", typeof(ThmAChunk) }, { "ovda", typeof(OvdAChunk) }, { "ovdb", typeof(OvdBChunk) },
			{ "oina", typeof(OinAChunk) }, { "opka", typeof(OpkAChunk) }, { "oota", typeof(OotAChunk) },
		};

		/// <summary>The key of a record name: "in1a" gives "in1".</summary>
		public static string Key(string name)
		{
			return name.Substring(0, 3);
		}

		/// <summary>
		/// The typed record for a known name; the data bytes themselves for any other name, so a
		/// stream keeps and writes back records it does not know.
		/// </summary>
		public static object Read(string name, byte[] data)
		{
			Type type;
			if (!types.TryGetValue(name, out type))
				return data;
			if (typeof(IChunkData).IsAssignableFrom(type))
			{
				IChunkData chunk = (IChunkData)Activator.CreateInstance(type);
				chunk.Parse(data);
				return chunk;
			}
			int size = Marshal.SizeOf(type);
			if (data.Length < size)
				throw new System.IO.IOException("Invalid file format, " + name + " chunk too short");
			IntPtr buffer = Marshal.AllocHGlobal(size);
			try
			{
				Marshal.Copy(data, 0, buffer, size);
				return Marshal.PtrToStructure(buffer, type);
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
		}

		/// <summary>The data bytes of a record.</summary>
		public static byte[] ToBytes(object chunk)
		{
			IChunkData own = chunk as IChunkData;
			if (own != null)
				return own.ToBytes();
			int size = Marshal.SizeOf(chunk.GetType());
			byte[] data = new byte[size];
			IntPtr buffer = Marshal.AllocHGlobal(size);
			try
			{
				Marshal.StructureToPtr(chunk, buffer, false);
				Marshal.Copy(buffer, data, 0, size);
			}
			finally
			{
				Marshal.FreeHGlobal(buffer);
			}
			return data;
		}
	}

	/// <summary>A record that reads and writes its own data (one that no fixed struct layout holds).</summary>
	public interface IChunkData
	{
		void Parse(byte[] data);
		byte[] ToBytes();
	}
}
