using System;

namespace SolvoZo.Betta.GFData
{
	/// <summary>
	/// The state bits that the instrument stores with each sample of a time history (one 32-bit
	/// word a sample). GFWaveStream.CheckFlag tests them.
	/// </summary>
	[Flags]
	public enum FileReadingFlag : uint
	{
		None = 0,
		HardwareOverload = 0x0001,
		Overload = 0x0002,
		PauseState = 0x0004,
		ADCError = 0x0008,
		BuffersOverwritte = 0x0010,
		Event1 = 0x0020,
		Event2 = 0x0040,
		Event3 = 0x0080,
		Event4 = 0x0100,
		Event5 = 0x0200,
		HarmStartStop = 0x0400,
		ClippedSample = 0x0800,
	}
}
