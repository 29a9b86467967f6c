using System;
using NAudio.Wave;

namespace SolvoZo.Betta.Audio
{
	/// <summary>
	/// Plays an instrument's wave file through NAudio with every sample multiplied by ScaleFactor
	/// (1 leaves it as it is). Integer samples (8, 16, 24, 32-bit PCM) are clipped to their range;
	/// float samples are not. Position and length are those of the source.
	/// </summary>
	public class AmplifyPlaybackStream : NAudio.Wave.WaveStream
	{
		private readonly WaveStream source;
		private readonly WaveFormat format;

		public float ScaleFactor { get; set; }

		public AmplifyPlaybackStream(WaveStream source)
		{
			this.source = source;
			format = source.Format == AudioFormat.IeeeFloat
				? WaveFormat.CreateIeeeFloatWaveFormat(source.SampleRate, source.ChannelCount)
				: new WaveFormat(source.SampleRate, source.BitsPerSample, source.ChannelCount);
			ScaleFactor = 1;
		}

		public override WaveFormat WaveFormat { get { return format; } }

		public override long Length { get { return source.Length; } }

		public override long Position
		{
			get { return source.Position; }
			set { source.Position = value; }
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int read = source.Read(buffer, offset, count);
			if (ScaleFactor != 1)
				Scale(buffer, offset, read, WaveFormat, ScaleFactor);
			return read;
		}

		/// <summary>
		/// Multiplies the whole samples in buffer[offset .. offset + count) by factor, in place.
		/// </summary>
		public static void Scale(byte[] buffer, int offset, int count, WaveFormat format, float factor)
		{
			int bytes = format.BitsPerSample / 8;
			bool isFloat = format.Encoding == WaveFormatEncoding.IeeeFloat;
			for (int i = offset; i + bytes <= offset + count; i += bytes)
			{
				switch (bytes)
				{
					case 1:
						buffer[i] = (byte)(Clip((buffer[i] - 128) * (double)factor, sbyte.MinValue, sbyte.MaxValue) + 128);
						break;
					case 2:
						short s16 = (short)Clip(BitConverter.ToInt16(buffer, i) * (double)factor, short.MinValue, short.MaxValue);
						buffer[i] = (byte)s16;
						buffer[i + 1] = (byte)(s16 >> 8);
						break;
					case 3:
						int s24 = (buffer[i] | (buffer[i + 1] << 8) | ((sbyte)buffer[i + 2] << 16));
						s24 = (int)Clip(s24 * (double)factor, -8388608, 8388607);
						buffer[i] = (byte)s24;
						buffer[i + 1] = (byte)(s24 >> 8);
						buffer[i + 2] = (byte)(s24 >> 16);
						break;
					case 4:
						byte[] value = isFloat
							? BitConverter.GetBytes(BitConverter.ToSingle(buffer, i) * factor)
							: BitConverter.GetBytes((int)Clip(BitConverter.ToInt32(buffer, i) * (double)factor, int.MinValue, int.MaxValue));
						Buffer.BlockCopy(value, 0, buffer, i, 4);
						break;
				}
			}
		}

		private static double Clip(double value, double min, double max)
		{
			return Math.Round(Math.Max(min, Math.Min(max, value)));
		}
	}
}
