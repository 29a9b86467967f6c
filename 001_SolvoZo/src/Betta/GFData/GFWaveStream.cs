using System;
using System.Collections.Generic;
using System.IO;
using SolvoZo.Betta.Audio;

namespace SolvoZo.Betta.GFData
{
	/// <summary>
	/// An audio file of the instrument: RIFF/WAVE with the standard "fmt " and "data" chunks and
	/// the instrument's own chunks beside them (calibration "cal", sequence "seq", recording "rec",
	/// event names "et1".."et5" ...). The instrument's other files derive from it.
	/// </summary>
	public class GFWaveStream : WaveStream
	{
		public delegate void ProgressDelegate(int progress);

		private const int BUFFER_SIZE = 64 * 1024;

		public GFWaveStream()
		{
		}

		public GFWaveStream(Stream input) : base(input)
		{
		}

		public GFWaveStream(string fileName, FileAccess access) : base(fileName, access)
		{
		}

		public CalAChunk Calibration
		{
			get { object chunk; return Chunks.TryGetValue("cal", out chunk) ? chunk as CalAChunk : null; }
		}

		public SeqAChunk Sequence
		{
			get { object chunk; return Chunks.TryGetValue("seq", out chunk) ? chunk as SeqAChunk : null; }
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
			using (BinaryReader reader = new BinaryReader(start))
				return (long)ReadRiffHeader(reader) + 8;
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
			byte[] format = null;
			byte[] buffer = new byte[BUFFER_SIZE];
			for (int i = 0; i < files.Count; i++)
			{
				using (GFWaveStream wave = new GFWaveStream(files[i], FileAccess.Read))
				{
					if (wave.FormatChunk == null)
						throw new IOException("Invalid file format, no fmt chunk in " + files[i]);
					if (i == 0)
					{
						format = wave.FormatChunk;
						WriteId(writer, "RIFF");
						writer.Write((uint)0);
						WriteId(writer, "WAVE");
						WriteChunk(writer, "fmt ", format);
						foreach (KeyValuePair<string, byte[]> chunk in wave.RawChunks)
							WriteChunk(writer, chunk.Key, chunk.Value);
						WriteId(writer, "data");
						dataSizePosition = output.Position;
						writer.Write((uint)0);
					}
					else if (Convert.ToBase64String(wave.FormatChunk) != Convert.ToBase64String(format))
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
