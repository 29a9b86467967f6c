using System;

// How the chart series draw their data. The screens and reports name some values differently
// (none, None, NoApproximation); such names are one member each, with the same value.
namespace SolvoZo.Betta.Drawing
{
	/// <summary>
	/// How the samples that fall on one point of the chart are reduced to the value drawn.
	/// </summary>
	public enum GraphApproximationType
	{
		/// <summary>Every sample is drawn.</summary>
		None = 0,
		none = None,
		NoApproximation = None,
		/// <summary>Energetic (logarithmic) average of the samples.</summary>
		Average = 1,
		avg = Average,
		logarithmic = Average,
		/// <summary>Arithmetic average of the samples.</summary>
		linear = 2,
		/// <summary>Highest sample.</summary>
		Max = 3,
		max = Max,
		Maximum = Max,
		/// <summary>Samples smoothed by a first-order low-pass filter.</summary>
		LowPass = 4,
		/// <summary>Root mean square of the samples.</summary>
		RootMs = 5,
		/// <summary>Samples drawn as they are, with breaks where the data has gaps.</summary>
		Discontinuous = 6,
	}

	/// <summary>
	/// How a series' values are recalculated when the chart's step changes.
	/// </summary>
	public enum GraphRecalculationType
	{
		None = 0,
		none = None,
		NoRecalculation = None,
		/// <summary>Chosen from the data's kind (levels averaged energetically, peaks by maximum).</summary>
		Automatic = 1,
		/// <summary>Energetic (logarithmic) average.</summary>
		Lave = 2,
		logarithmic = Lave,
		/// <summary>Arithmetic average.</summary>
		linear = 3,
		Max = 4,
		/// <summary>Equivalent level of the peaks.</summary>
		PeakLeq = 5,
		RootMs = 6,
		/// <summary>Sum of the durations (time values).</summary>
		Time = 7,
	}

	/// <summary>
	/// How a series is drawn.
	/// </summary>
	public enum GraphLineStyle
	{
		Line = 0,
		Solid = Line,
		Graphed = Line,
		Step = 1,
		Bar = 2,
		Marker = 3,
		Tick = 4,
		CurveFit = 5,
		Horizontal = 6,
		Vertical = 7,
		NoInterpolationAverage = 8,
	}
}
