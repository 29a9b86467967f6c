using System;

namespace SolvoZo.Ibis.Data
{
	/// <summary>
	/// Time weighting of the sound level (stored in the instrument's settings).
	/// </summary>
	public enum SPLTimeWeighting : byte
	{
		Fast = 0,
		Slow = 1,
	}

	/// <summary>
	/// Storage interval of the time history (stored in the instrument's settings).
	/// </summary>
	public enum TimeHistoryRate : byte
	{
		Disabled = 0,
		OneSecond = 1,
		OneMinute = 2,
	}

	/// <summary>
	/// Flags stored with each sample of a time history.
	/// </summary>
	[Flags]
	public enum TimeHistoryFlag : byte
	{
		None = 0,
		/// <summary>The input overloaded during the sample.</summary>
		Overload = 0x01,
		/// <summary>The instrument was tampered with (e.g. the microphone covered) during the sample.</summary>
		Tamper = 0x02,
	}

	/// <summary>
	/// What a scheduled task of the instrument does.
	/// </summary>
	public enum ScheduledTaskType : byte
	{
		Disabled = 0,
		Start = 1,
		Stop = 2,
		Pause = 3,
		Resume = 4,
	}

	/// <summary>
	/// Layout of a page of the display (wand).
	/// </summary>
	public enum PageTemplate : byte
	{
		Disabled = 0,
		/// <summary>One value on one row.</summary>
		Row1 = 1,
		BigNumber = Row1,
		/// <summary>A row of two values above one value.</summary>
		Row1Left2Column1 = 2,
		NumbersOnly = Row1Left2Column1,
		/// <summary>A title row, then two values beside one.</summary>
		Row2Left2Column1 = 3,
		NumbersAndTitle = Row2Left2Column1,
	}

	/// <summary>
	/// The title shown on a page of the display: the number of the integrator it shows.
	/// </summary>
	public enum PageTitleType : byte
	{
		None = 0,
		_1 = 1,
		_2 = 2,
		_3 = 3,
		_4 = 4,
	}

	/// <summary>
	/// A value shown on a page of the display.
	/// </summary>
	public enum PageValueType : byte
	{
		None = 0,
		LAeq,
		LCeq,
		LAmax,
		LCmax,
		LApeak,
		LCpeak,
		LZpeak,
		LAlast,
		LEdB,
		Lex8h,
		LexTc,
		LexTd,
		Dose,
		Dose50,
		Dose100,
		Dose200,
		Doseact,
		Exposure,
		EstExposure,
		EstDose,
		TimeToExceedance,
	}
}
