using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NAudio.Wave;

namespace SolvoZo.Betta.GFData
{
	/// <summary>
	/// An audio file of the instrument: RIFF/WAVE with the standard "fmt " and "data" chunks and
	/// the instrument's own chunks beside them (calibration "cal", sequence "seq", recording "rec",
	/// event names "et1".."et5" ...; read by ChunkReader). It plays as an NAudio WaveStream over the data
	/// chunk. The other files of the instrument derive from it and share its reading of chunks.
	/// </summary>
	public class GFWaveStream : WaveStream
	{
		public delegate void ProgressDelegate(int progress);

		private const int BUFFER_SIZE = 64 * 1024;

		private Stream stream;
		private WaveFormat waveFormat;
		private long dataStart;
		private long dataLength;
		private long position;
		private readonly List<KeyValuePair<string, byte[]>> rawChunks = new List<KeyValuePair<string, byte[]>>();

		/// <summary>
		/// The instrument's chunks by name ("cal", "seq" ...): an instance of the chunk's class,
		/// or its bytes where no class holds it.
		/// </summary>
		public Dictionary<string, object> Chunks { get; private set; }

		public string FileName { get; private set; }

		/// <summary>
		/// Form type after "RIFF" that this kind of file carries.
		/// </summary>
		protected virtual string FormType { get { return "WAVE"; } }

		public GFWaveStream()
		{
			Chunks = new Dictionary<string, object>();
		}

		public GFWaveStream(string fileName, FileAccess access) : this()
		{
			FileName = fileName;
			Open(new FileStream(fileName, FileMode.Open, access, FileShare.Read));
		}

		/// <summary>
		/// Reads the header chunks of the file; the stream stays open for the audio and is disposed
		/// with this object.
		/// </summary>
		public void Open(Stream input)
		{
			stream = input;
			FileStream fs = input as FileStream;
			if (FileName == null && fs != null)
				FileName = fs.Name;
			Chunks.Clear();
			rawChunks.Clear();
			dataLength = 0;
			dataStart = 0;

			BinaryReader reader = new BinaryReader(input);
			uint riffSize = ReadRiffHeader(reader, FormType);
			long end = Math.Min(input.Length, (long)riffSize + 8);
			bool foundData = false;
			while (input.Position + 8 <= end)
			{
				string id = ReadId(reader);
				uint size = reader.ReadUInt32();
				if (id == "data")
				{
					foundData = true;
					dataStart = input.Position;
					dataLength = Math.Min(size, input.Length - dataStart);
					input.Position = dataStart + dataLength + (dataLength & 1);
					continue;
				}
				if (size > end - input.Position)
					throw new IOException("Invalid file format, incorrect chunk sizes");
				byte[] data = reader.ReadBytes((int)size);
				if ((size & 1) == 1 && input.Position < end)
					reader.ReadByte();
				if (id == "fmt ")
				{
					using (BinaryReader fmt = new BinaryReader(new MemoryStream(data)))
						waveFormat = WaveFormat.FromFormatChunk(fmt, (int)size);
				}
				else
				{
					rawChunks.Add(new KeyValuePair<string, byte[]>(id, data));
					Chunks[ChunkReader.Key(id)] = ChunkReader.Read(id, data);
				}
			}
			if (waveFormat == null && FormType == "WAVE")
				throw new IOException("Invalid file format, no fmt chunk");
			if (!foundData && FormType == "WAVE")
				throw new IOException("Invalid file format, no data chunk");
			Position = 0;
		}

		/// <summary>
		/// Checks "RIFF" and the form type and returns the RIFF size (the file length less 8).
		/// </summary>
		private static uint ReadRiffHeader(BinaryReader reader, string formType)
		{
			string riff;
			try
			{
				riff = ReadId(reader);
			}
			catch (EndOfStreamException)
			{
				riff = null;
			}
			if (riff != "RIFF")
				throw new IOException("Invalid file format, no riff chunk");
			uint size = reader.ReadUInt32();
			if (ReadId(reader) != formType)
				throw new IOException("Invalid file format, no file format header");
			return size;
		}

		private static string ReadId(BinaryReader reader)
		{
			byte[] id = reader.ReadBytes(4);
			if (id.Length < 4)
				throw new EndOfStreamException();
			return Encoding.ASCII.GetString(id);
		}

		private static void WriteId(BinaryWriter writer, string id)
		{
			writer.Write(Encoding.ASCII.GetBytes(id));
		}

		/// <summary>
		/// Writes a chunk with its header, padded to an even length as RIFF requires.
		/// </summary>
		private static void WriteChunk(BinaryWriter writer, string id, byte[] data)
		{
			WriteId(writer, id);
			writer.Write((uint)data.Length);
			writer.Write(data);
			if ((data.Length & 1) == 1)
				writer.Write((byte)0);
		}

		public CalAChunk Calibration
		{
			get { object chunk; return Chunks.TryGetValue("cal", out chunk) ? chunk as CalAChunk : null; }
		}

		public SeqAChunk Sequence
		{
			get { object chunk; return Chunks.TryGetValue("seq", out chunk) ? chunk as SeqAChunk : null; }
		}

		public override WaveFormat WaveFormat { get { return waveFormat; } }

		public int BitsPerSample { get { return waveFormat.BitsPerSample; } }

		public int SampleRate { get { return waveFormat.SampleRate; } }

		public int ByteRate { get { return waveFormat.AverageBytesPerSecond; } }

		/// <summary>
		/// Length of the audio data in bytes.
		/// </summary>
		public override long Length { get { return dataLength; } }

		public override long Position
		{
			get { return position; }
			set { position = Math.Max(0, Math.Min(value, dataLength)); }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int toRead = (int)Math.Min(count, dataLength - position);
			if (toRead <= 0)
				return 0;
			stream.Position = dataStart + position;
			int read = stream.Read(buffer, offset, toRead);
			position += read;
			return read;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && stream != null)
			{
				stream.Dispose();
				stream = null;
			}
			base.Dispose(disposing);
		}

		public static bool CheckFlag(FileReadingFlag value, FileReadingFlag flag)
		{
			return (value & flag) == flag;
		}

		/// <summary>
		/// The whole length of a file of kind T, from the start of it (e.g. the first block of a
		/// download): the RIFF size plus its 8-byte header.
		/// </summary>
		public static long GetLength<T>(Stream start) where T : GFWaveStream, new()
		{
			T kind = new T();
			using (BinaryReader reader = new BinaryReader(start))
				return (long)ReadRiffHeader(reader, kind.FormType) + 8;
		}

		/// <summary>
		/// Mends the header of a file whose recording stopped before the instrument wrote the
		/// sizes: the RIFF size becomes the file length less 8 and the data chunk reaches to the
		/// end of the file.
		/// </summary>
		public static void RestoreHeader(string fileName)
		{
			using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite))
			{
				BinaryReader reader = new BinaryReader(fs);
				BinaryWriter writer = new BinaryWriter(fs);
				if (fs.Length < 12 || ReadId(reader) != "RIFF")
					throw new IOException("Invalid file format, no riff chunk");
				writer.Write((uint)(fs.Length - 8));
				fs.Position = 12;
				while (fs.Position + 8 <= fs.Length)
				{
					string id = ReadId(reader);
					long sizePosition = fs.Position;
					uint size = reader.ReadUInt32();
					if (id == "data")
					{
						fs.Position = sizePosition;
						writer.Write((uint)(fs.Length - sizePosition - 4));
						return;
					}
					fs.Position += size + (size & 1);
				}
			}
		}

		/// <summary>
		/// Joins the audio of several files of one recording into one wave file: the header chunks
		/// (format, calibration, sequence ...) of the first file, then the audio of each file in
		/// order. Progress reports the number of files joined so far.
		/// </summary>
		public static void Combine(string outputFile, string[] files, ProgressDelegate progress)
		{
			using (FileStream output = new FileStream(outputFile, FileMode.Create, FileAccess.ReadWrite))
				Combine(output, files, progress);
		}

		public static void Combine(Stream output, IList<string> files, ProgressDelegate progress)
		{
			if (files == null || files.Count == 0)
				throw new ArgumentException("No files to combine", "files");
			BinaryWriter writer = new BinaryWriter(output);
			long riffStart = output.Position;
			long dataSizePosition = 0;
			long dataLength = 0;
			WaveFormat format = null;
			byte[] buffer = new byte[BUFFER_SIZE];
			for (int i = 0; i < files.Count; i++)
			{
				using (GFWaveStream wave = new GFWaveStream(files[i], FileAccess.Read))
				{
					if (i == 0)
					{
						format = wave.WaveFormat;
						WriteId(writer, "RIFF");
						writer.Write((uint)0);
						WriteId(writer, "WAVE");
						// Serialize writes the size of the format chunk, then the format.
						WriteId(writer, "fmt ");
						format.Serialize(writer);
						foreach (KeyValuePair<string, byte[]> chunk in wave.rawChunks)
							WriteChunk(writer, chunk.Key, chunk.Value);
						WriteId(writer, "data");
						dataSizePosition = output.Position;
						writer.Write((uint)0);
					}
					else if (!wave.WaveFormat.Equals(format))
					{
						throw new IOException("Cannot combine " + files[i] + ": its audio format differs from " + files[0]);
					}
					int read;
					while ((read = wave.Read(buffer, 0, buffer.Length)) > 0)
					{
						writer.Write(buffer, 0, read);
						dataLength += read;
					}
				}
				if (progress != null)
					progress(i + 1);
			}
			if ((dataLength & 1) == 1)
				writer.Write((byte)0);
			long end = output.Position;
			output.Position = dataSizePosition;
			writer.Write((uint)dataLength);
			output.Position = riffStart + 4;
			writer.Write((uint)(end - riffStart - 8));
			output.Position = end;
			writer.Flush();
		}
	}
}
