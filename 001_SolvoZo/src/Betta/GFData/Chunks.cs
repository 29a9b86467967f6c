using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace SolvoZo.Betta.GFData
{
	/// <summary>
	/// Reads and writes the chunks of the instrument's RIFF files (wave, time history, settings).
	/// A chunk id is four ASCII characters: a three-character name and a version letter, e.g.
	/// "cala" is version A of the "cal" chunk and "id a" version A of the "id " chunk. A chunk is
	/// read into the class of this namespace named after it ("cal" + "a" -> CalAChunk; trailing
	/// digits of the name are dropped, so "et1a" -> ETAChunk), a packed class whose size must match
	/// the chunk's; chunks with no such class are kept as their raw bytes. Callers look chunks up
	/// by name ("cal", "et1"), so a later version of a chunk replaces an earlier one.
	/// </summary>
	public static class ChunkIO
	{
		/// <summary>
		/// The name under which a chunk is looked up: the id without its version letter, without
		/// trailing spaces ("id a" -> "id", "cala" -> "cal").
		/// </summary>
		public static string NameOf(string id)
		{
			return id.Substring(0, 3).TrimEnd(' ');
		}

		/// <summary>
		/// The class that holds the chunk with this id, or null.
		/// </summary>
		public static Type TypeOf(string id)
		{
			string name = new string(id.Substring(0, 3).TrimEnd(' ').TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9').ToArray());
			Type type = typeof(ChunkIO).Assembly.GetType(typeof(ChunkIO).Namespace + "." + name + id[3] + "Chunk", false, true);
			return type != null && type.IsClass && !type.IsAbstract ? type : null;
		}

		/// <summary>
		/// The four-character id under which a chunk object is written: the name and the version
		/// letter of its class ("cal", CalAChunk -> "cala").
		/// </summary>
		public static string IdOf(string name, object chunk)
		{
			string typeName = chunk.GetType().Name;
			char version = char.ToLowerInvariant(typeName[typeName.Length - "Chunk".Length - 1]);
			return name.PadRight(3).Substring(0, 3) + version;
		}

		public static string ReadId(BinaryReader reader)
		{
			byte[] id = reader.ReadBytes(4);
			if (id.Length < 4)
				throw new EndOfStreamException();
			return Encoding.ASCII.GetString(id);
		}

		public static void WriteId(BinaryWriter writer, string id)
		{
			writer.Write(Encoding.ASCII.GetBytes(id.PadRight(4).Substring(0, 4)));
		}

		/// <summary>
		/// Turns the data of a chunk into its class, or keeps the bytes where no class of that
		/// size holds it.
		/// </summary>
		public static object FromBytes(string id, byte[] data)
		{
			Type type = TypeOf(id);
			if (type == null || Marshal.SizeOf(type) != data.Length)
				return data;
			IntPtr ptr = Marshal.AllocHGlobal(data.Length);
			try
			{
				Marshal.Copy(data, 0, ptr, data.Length);
				return Marshal.PtrToStructure(ptr, type);
			}
			finally
			{
				Marshal.FreeHGlobal(ptr);
			}
		}

		/// <summary>
		/// The data of a chunk: the bytes of a packed chunk class, or the raw bytes kept.
		/// </summary>
		public static byte[] ToBytes(object chunk)
		{
			byte[] raw = chunk as byte[];
			if (raw != null)
				return raw;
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

		/// <summary>
		/// Writes a chunk with its header, padded to an even length as RIFF requires.
		/// </summary>
		public static void WriteChunk(BinaryWriter writer, string id, byte[] data)
		{
			WriteId(writer, id);
			writer.Write((uint)data.Length);
			writer.Write(data);
			if ((data.Length & 1) == 1)
				writer.Write((byte)0);
		}

		internal static DateTime FromUnixTime(uint seconds)
		{
			return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).ToLocalTime();
		}

		internal static uint ToUnixTime(DateTime time)
		{
			return (uint)(time.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
		}
	}

	/// <summary>
	/// Calibration of the instrument when the file was recorded: calibrator gain (linear), the
	/// microphone sensitivity (dB) and the expected calibration level (dB), with the dates of the
	/// last factory and user calibrations.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class CalAChunk
	{
		public float calGain = 1;
		public float micSensitivity;
		public float expectedCalLevel;
		private uint lastFactoryCalibration;
		private uint lastUserCalibration;

		public DateTime LastFactoryCalibration
		{
			get { return ChunkIO.FromUnixTime(lastFactoryCalibration); }
			set { lastFactoryCalibration = ChunkIO.ToUnixTime(value); }
		}

		public DateTime LastUserCalibration
		{
			get { return ChunkIO.FromUnixTime(lastUserCalibration); }
			set { lastUserCalibration = ChunkIO.ToUnixTime(value); }
		}
	}

	/// <summary>
	/// Where a file stands in its measurement: sequence number and the file's number within it,
	/// the start time, the duration in seconds and the status the instrument left the file in.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class SeqAChunk
	{
		public const uint FILE_STATUS_OK = 0x01;
		public const uint FILE_STATUS_ABORTED = 0x02;

		public uint sequenceNumber;
		public uint subNumber;
		private uint startTime;
		public float duration;
		public uint fileStatus;

		public DateTime StartTime
		{
			get { return ChunkIO.FromUnixTime(startTime); }
			set { startTime = ChunkIO.ToUnixTime(value); }
		}

		/// <summary>
		/// The instrument closed the file normally.
		/// </summary>
		public bool FileOK { get { return (fileStatus & FILE_STATUS_OK) != 0; } }

		/// <summary>
		/// The measurement was stopped before the file was complete.
		/// </summary>
		public bool FileAborted { get { return (fileStatus & FILE_STATUS_ABORTED) != 0; } }
	}
}
