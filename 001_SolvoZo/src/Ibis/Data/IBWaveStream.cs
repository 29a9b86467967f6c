using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SolvoZo.Ibis.Data
{
	/// <summary>
	/// A file of the badge (settings, overall results, time history): "RIFF", the size of the rest,
	/// a four-character form type, then the records as ChunkReader lays them out (our own plain
	/// choice of layout, the same framing as the Betta instruments' settings block). Chunks holds
	/// each record by its key; a record no struct holds is kept as its bytes. Callers change the
	/// records, put them back under their key, and Flush writes them all, in their order, back to
	/// the stream they came from.
	/// </summary>
	public abstract class IBWaveStream : Stream
	{
		private const int HEADER_SIZE = 12;

		private readonly Stream stream;
		private readonly string form;
		private readonly List<Tuple<string, string>> order = new List<Tuple<string, string>>();

		protected IBWaveStream(Stream stream, string form)
		{
			this.stream = stream;
			this.form = form;
			Chunks = new Dictionary<string, object>();
			Read();
		}

		/// <summary>The records by key.</summary>
		public Dictionary<string, object> Chunks { get; private set; }

		private void Read()
		{
			stream.Position = 0;
			BinaryReader reader = new BinaryReader(stream);
			byte[] header = reader.ReadBytes(HEADER_SIZE);
			if (header.Length < HEADER_SIZE || Encoding.ASCII.GetString(header, 0, 4) != "RIFF")
				throw new IOException("Invalid file format, no riff chunk");
			if (Encoding.ASCII.GetString(header, 8, 4) != form)
				throw new IOException("Invalid file format, no file format header");
			long end = Math.Min(stream.Length, BitConverter.ToUInt32(header, 4) + 8L);
			while (stream.Position + 8 <= end)
			{
				string name = Encoding.ASCII.GetString(reader.ReadBytes(4));
				uint size = reader.ReadUInt32();
				if (size > end - stream.Position)
					throw new IOException("Invalid file format, incorrect " + name + " chunk size");
				byte[] data = reader.ReadBytes((int)size);
				string key = ChunkReader.Key(name);
				Chunks[key] = ChunkReader.Read(name, data);
				order.Add(Tuple.Create(name, key));
				if (size % 2 == 1 && stream.Position < end)
					reader.ReadByte();
			}
		}

		/// <summary>Writes every record back to the underlying stream, in the order they were read.</summary>
		public override void Flush()
		{
			MemoryStream block = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(block);
			writer.Write(Encoding.ASCII.GetBytes("RIFF"));
			writer.Write(0u);
			writer.Write(Encoding.ASCII.GetBytes(form));
			foreach (Tuple<string, string> chunk in order)
			{
				object record;
				if (!Chunks.TryGetValue(chunk.Item2, out record))
					continue;
				byte[] data = record as byte[] ?? ChunkReader.ToBytes(record);
				writer.Write(Encoding.ASCII.GetBytes(chunk.Item1));
				writer.Write((uint)data.Length);
				writer.Write(data);
				if (data.Length % 2 == 1)
					writer.Write((byte)0);
			}
			writer.Flush();
			byte[] bytes = block.ToArray();
			BitConverter.GetBytes((uint)(bytes.Length - 8)).CopyTo(bytes, 4);

			stream.Position = 0;
			stream.Write(bytes, 0, bytes.Length);
			if (stream.Length != bytes.Length)
				stream.SetLength(bytes.Length);
			stream.Flush();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
				stream.Dispose();
			base.Dispose(disposing);
		}

		#region Stream: the block's bytes as they stand in the underlying stream

		public override bool CanRead { get { return stream.CanRead; } }
		public override bool CanSeek { get { return stream.CanSeek; } }
		public override bool CanWrite { get { return stream.CanWrite; } }
		public override long Length { get { return stream.Length; } }

		public override long Position
		{
			get { return stream.Position; }
			set { stream.Position = value; }
		}

		public override int Read(byte[] buffer, int offset, int count) { return stream.Read(buffer, offset, count); }
		public override long Seek(long offset, SeekOrigin origin) { return stream.Seek(offset, origin); }
		public override void SetLength(long value) { stream.SetLength(value); }
		public override void Write(byte[] buffer, int offset, int count) { stream.Write(buffer, offset, count); }

		#endregion
	}

	/// <summary>The badge's user settings ("setting"), form type "SET ".</summary>
	public class SettingsStream : IBWaveStream
	{
		public SettingsStream(Stream stream)
			: base(stream, "SET ")
		{
		}

		/// <summary>A settings file (a backup, or the badge's own), opened for reading or for reading and writing.</summary>
		public SettingsStream(string fileName, FileAccess access)
			: this(new FileStream(fileName, FileMode.Open, access, access == FileAccess.Read ? FileShare.ReadWrite : FileShare.Read))
		{
		}
	}

	/// <summary>
	/// The badge's system (factory, one-time-programmed) settings ("system"): framed as the user
	/// settings, with "OTP " as the form type (our own choice). It holds the otp and oft records.
	/// </summary>
	public class OtpSettingsStream : IBWaveStream
	{
		public OtpSettingsStream(Stream stream)
			: base(stream, "OTP ")
		{
		}
	}
}
