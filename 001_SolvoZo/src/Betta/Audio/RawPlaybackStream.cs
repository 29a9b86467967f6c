using System;
using System.IO;
using NAudio.Wave;

namespace SolvoZo.Betta.Audio
{
	/// <summary>
	/// Plays raw samples with no header (e.g. audio sent by an instrument): PCM at 8, 16 or 24
	/// bits, IEEE float at 32 bits.
	/// </summary>
	public class RawPlaybackStream : NAudio.Wave.WaveStream
	{
		private readonly Stream data;
		private readonly WaveFormat format;

		public RawPlaybackStream(Stream data, int sampleRate, int bitsPerSample, int channels)
		{
			this.data = data;
			format = bitsPerSample == 32
				? WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, channels)
				: new WaveFormat(sampleRate, bitsPerSample, channels);
		}

		public override WaveFormat WaveFormat { get { return format; } }

		public override long Length { get { return data.Length; } }

		public override long Position
		{
			get { return data.Position; }
			set { data.Position = value; }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return data.Read(buffer, offset, count);
		}
	}
}
