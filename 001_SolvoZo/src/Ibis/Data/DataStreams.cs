using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

// The badge's measurement files. No code of the first commit shows their byte layout: the form
// types, records and fields below (Pack = 1, little-endian, times as seconds since 1970, levels
// as float dB) are our own plain choice, holding what TELDAVIK reads from them.
namespace SolvoZo.Ibis.Data
{
	/// <summary>
	/// The overall results of one measurement ("OVR" and mid-shift files), form type "OVR ": the
	/// channel settings it was measured with (in1 .. in4, pk1, pk2, oct), its general data "ovd",
	/// the integrators' results "oin", the peaks "opk" and, with octaves, "oot".
	/// </summary>
	public class OverallStream : IBWaveStream
	{
		public OverallStream(Stream stream)
			: base(stream, "OVR ")
		{
		}
	}

	/// <summary>
	/// The time history of one channel of one measurement ("TH1" .. "TH4", peaks, octaves), form
	/// type "TH  ": its "thm" record (measurement number and times) and its samples in "thd",
	/// each a level (UInt16, hundredths of a dB) and its flags (byte); an octave time history holds
	/// eight such samples (63 Hz .. 8 kHz) per storage interval.
	/// </summary>
	public class TimeHistoryStream : IBWaveStream
	{
		private const int SAMPLE_SIZE = 3;

		public TimeHistoryStream(Stream stream)
			: base(stream, "TH  ")
		{
		}

		/// <summary>A stream without its "thm" record, or whose end is before its start, can't be placed.</summary>
		public bool IsMeasurementInvalid
		{
			get
			{
				object thm;
				return !Chunks.TryGetValue("thm", out thm) || !(thm is ThmAChunk) || ((ThmAChunk)thm).EndTime < ((ThmAChunk)thm).StartTime;
			}
		}

		/// <summary>The measurement this time history belongs to; 0 without a "thm" record.</summary>
		public int MeasurementNumber
		{
			get
			{
				object thm;
				return Chunks.TryGetValue("thm", out thm) && thm is ThmAChunk ? ((ThmAChunk)thm).MeasurementNumber : 0;
			}
		}

		/// <summary>Adds the stream's samples to levels (dB) and their flags to flags.</summary>
		public void ReadLevels(ref List<float> levels, ref List<TimeHistoryFlag> flags)
		{
			object thd;
			byte[] data = Chunks.TryGetValue("thd", out thd) ? thd as byte[] : null;
			if (data == null)
				return;
			for (int at = 0; at + SAMPLE_SIZE <= data.Length; at += SAMPLE_SIZE)
			{
				levels.Add(BitConverter.ToUInt16(data, at) / 100f);
				flags.Add((TimeHistoryFlag)data[at + 2]);
			}
		}

		/// <summary>
		/// The whole files of a multi-block download: a block that starts with "RIFF" begins a file,
		/// any other block continues the file before it (a leading block without a file is dropped).
		/// </summary>
		public static List<byte[]> MergeBlocks(byte[][] blocks)
		{
			List<byte[]> files = new List<byte[]>();
			MemoryStream current = null;
			foreach (byte[] block in blocks ?? new byte[0][])
			{
				if (block.Length >= 4 && block[0] == 'R' && block[1] == 'I' && block[2] == 'F' && block[3] == 'F')
				{
					if (current != null)
						files.Add(current.ToArray());
					current = new MemoryStream();
				}
				if (current != null)
					current.Write(block, 0, block.Length);
			}
			if (current != null)
				files.Add(current.ToArray());
			return files;
		}
	}

	/// <summary>Whether a pause record starts or ends a pause.</summary>
	public enum PauseFlag : byte
	{
		Pause = 0,
		Resume = 1,
	}

	/// <summary>One record of the "PAUSE" file.</summary>
	public class PauseRecordData
	{
		public int MeasurementNumber { get; set; }
		public DateTime Time { get; set; }
		public PauseFlag PauseType { get; set; }
	}

	/// <summary>
	/// The "PAUSE" file: a run of nine-byte records, each a measurement number (Int32), a time
	/// (UInt32 seconds since 1970) and a PauseFlag.
	/// </summary>
	public static class PauseStream
	{
		public static PauseRecordData ReadRecord(BinaryReader reader)
		{
			PauseRecordData record = new PauseRecordData();
			record.MeasurementNumber = reader.ReadInt32();
			record.Time = ChunkReader.Epoch.AddSeconds(reader.ReadUInt32());
			record.PauseType = (PauseFlag)reader.ReadByte();
			return record;
		}
	}

	/// <summary>One record of the "CAL" file: a calibration of the badge.</summary>
	public class CalibrationRecordData
	{
		public DateTime Time { get; set; }
		public float Level { get; set; }
		public float Offset { get; set; }
	}

	/// <summary>
	/// The "CAL" file: a run of twelve-byte records, each a time (UInt32 seconds since 1970), the
	/// calibrator level and the offset found (floats, dB).
	/// </summary>
	public static class CalibrationStream
	{
		public static CalibrationRecordData ReadRecord(BinaryReader reader)
		{
			CalibrationRecordData record = new CalibrationRecordData();
			record.Time = ChunkReader.Epoch.AddSeconds(reader.ReadUInt32());
			record.Level = reader.ReadSingle();
			record.Offset = reader.ReadSingle();
			return record;
		}
	}

	/// <summary>"thma": which measurement a time history belongs to, and when it ran.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct ThmAChunk
	{
		public int MeasurementNumber;
		private uint startTime;
		private uint endTime;

		public DateTime StartTime
		{
			get { return ChunkReader.Epoch.AddSeconds(startTime); }
			set { startTime = (uint)(value - ChunkReader.Epoch).TotalSeconds; }
		}

		public DateTime EndTime
		{
			get { return ChunkReader.Epoch.AddSeconds(endTime); }
			set { endTime = (uint)(value - ChunkReader.Epoch).TotalSeconds; }
		}
	}

	/// <summary>"ovda": the general data of a measurement.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class OvdAChunk
	{
		public int MeasurementNumber;
		private uint startTime;
		private uint endTime;
		private uint integrationDuration;
		private uint calibrationTime;
		private byte overload;
		private byte lowBattery;

		public DateTime StartTime { get { return ChunkReader.Epoch.AddSeconds(startTime); } }
		public DateTime EndTime { get { return ChunkReader.Epoch.AddSeconds(endTime); } }
		public TimeSpan IntegrationDuration { get { return TimeSpan.FromSeconds(integrationDuration); } }
		public DateTime CalibrationTime { get { return ChunkReader.Epoch.AddSeconds(calibrationTime); } }
		public bool Overload { get { return overload != 0; } }
		public bool LowBattery { get { return lowBattery != 0; } }
	}

	/// <summary>"ovdb": adds the calibration made before the measurement.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public class OvdBChunk : OvdAChunk
	{
		public float CalibrationLevel;
		public float CalibrationOffset;
	}

	/// <summary>The results of one integrator in "oin".</summary>
	public struct IntegratorOverallData
	{
		public const int SIZE = 20;

		public float Lavg;
		public float SplMax;
		public float SplMin;
		/// <summary>When the SPL max was, from the start of the measurement.</summary>
		public TimeSpan SplMaxTimeOffset;
		/// <summary>How long the level was above the upper limit.</summary>
		public TimeSpan UltDuration;
	}

	/// <summary>"oina": the results of the four integrators, each Lavg, SPL max, SPL min (floats), SPL max time and ULT duration (UInt32 seconds).</summary>
	public struct OinAChunk : IChunkData
	{
		public const int INTEGRATORS = 4;

		public IntegratorOverallData[] integratorData;

		public void Parse(byte[] data)
		{
			integratorData = new IntegratorOverallData[INTEGRATORS];
			for (int i = 0; i < INTEGRATORS && (i + 1) * IntegratorOverallData.SIZE <= data.Length; i++)
			{
				int at = i * IntegratorOverallData.SIZE;
				integratorData[i].Lavg = BitConverter.ToSingle(data, at);
				integratorData[i].SplMax = BitConverter.ToSingle(data, at + 4);
				integratorData[i].SplMin = BitConverter.ToSingle(data, at + 8);
				integratorData[i].SplMaxTimeOffset = TimeSpan.FromSeconds(BitConverter.ToUInt32(data, at + 12));
				integratorData[i].UltDuration = TimeSpan.FromSeconds(BitConverter.ToUInt32(data, at + 16));
			}
		}

		public byte[] ToBytes()
		{
			List<byte> data = new List<byte>();
			foreach (IntegratorOverallData integrator in integratorData ?? new IntegratorOverallData[INTEGRATORS])
			{
				data.AddRange(BitConverter.GetBytes(integrator.Lavg));
				data.AddRange(BitConverter.GetBytes(integrator.SplMax));
				data.AddRange(BitConverter.GetBytes(integrator.SplMin));
				data.AddRange(BitConverter.GetBytes((uint)integrator.SplMaxTimeOffset.TotalSeconds));
				data.AddRange(BitConverter.GetBytes((uint)integrator.UltDuration.TotalSeconds));
			}
			return data.ToArray();
		}
	}

	/// <summary>"opka": the peaks of the two peak channels.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct OpkAChunk
	{
		public float Lpeak1;
		public float Lpeak2;
	}

	/// <summary>"oota": the Leq of the octave bands 63 Hz .. 8 kHz.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct OotAChunk
	{
		public const int BANDS = 8;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = BANDS)]
		public float[] Leq;
	}

	/// <summary>"usra": who, where and what the measurement is for, as the user set them.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct UsrAChunk
	{
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string Person;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string Place;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
		public string Project;
	}
}
