using System;

namespace SolvoZo.Betta.PeriodicCalculation
{
	/// <summary>
	/// The value a periodic calculation works out over each period.
	/// </summary>
	public enum CalculationType
	{
		/// <summary>Equivalent continuous level.</summary>
		Leq,
		Max,
		Min,
		/// <summary>Statistical level: the level exceeded for the calculation's Ln percent of the time.</summary>
		Ln,
		Ln01 = Ln,
		/// <summary>Sound exposure level.</summary>
		LE = Ln + 1,
		/// <summary>Taktmaximal level: the mean of the maxima of successive intervals (TaktMaxTime).</summary>
		TaktMax,
	}

	/// <summary>
	/// How the time of the measurements is divided into periods.
	/// </summary>
	public enum PeriodType
	{
		/// <summary>One period over the whole time.</summary>
		None,
		/// <summary>Repeated periods of one length, aligned to whole periods after midnight.</summary>
		Periodic,
		Normal = Periodic,
		/// <summary>Periods between fixed times of day.</summary>
		Fixed,
		/// <summary>Periods of a day from one fixed time of day.</summary>
		Single,
	}

	/// <summary>
	/// Which markers the calculation takes into account.
	/// </summary>
	public enum MarkerUsage
	{
		/// <summary>Markers play no part.</summary>
		NONE,
		/// <summary>The markers that exclude data by default.</summary>
		Default,
		/// <summary>Markers chosen from their kinds automatically.</summary>
		Automatic,
		/// <summary>The markers the user picked.</summary>
		Custom,
	}
}
