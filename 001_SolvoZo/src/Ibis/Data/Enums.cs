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
}
