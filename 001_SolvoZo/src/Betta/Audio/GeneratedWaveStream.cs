using System;
using System.IO;
using System.Text;

namespace SolvoZo.Betta.Audio
{
	/// <summary>
	/// The speaker calibration's test signal: a 1 kHz sine (where A weighting is flat) at full
	/// scale, 16-bit mono 44.1 kHz, one second long and repeated without end; the player's volume
	/// scales it.
	/// </summary>
	public class GeneratedWaveStream : WaveStream
	{
		private const int SAMPLE_RATE = 44100;
		private const double FREQUENCY = 1000;

		public GeneratedWaveStream()
		{
			MemoryStream wave = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(wave);
			int dataLength = SAMPLE_RATE * 2;
			writer.Write(Encoding.ASCII.GetBytes("RIFF"));
			writer.Write(36 + dataLength);
			writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
			writer.Write(16);
			writer.Write((ushort)AudioFormat.PCM);
			writer.Write((ushort)1);
			writer.Write(SAMPLE_RATE);
			writer.Write(SAMPLE_RATE * 2);
			writer.Write((ushort)2);
			writer.Write((ushort)16);
			writer.Write(Encoding.ASCII.GetBytes("data"));
			writer.Write(dataLength);
			for (int i = 0; i < SAMPLE_RATE; i++)
			{
				writer.Write((short)(short.MaxValue * Math.Sin(2 * Math.PI * FREQUENCY * i / SAMPLE_RATE)));
			}
			writer.Flush();
			wave.Position = 0;
			Open(wave);
		}

		/// <summary>Reads on from the start again at the end, so the signal plays until stopped.</summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			int read = base.Read(buffer, offset, count);
			if (read == 0 && count > 0)
			{
				Position = 0;
				read = base.Read(buffer, offset, count);
			}
			return read;
		}
	}
}
