using System;
using System.Collections.Generic;
using System.Linq;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;

namespace SolvoZo.Betta.PeriodicCalculation
{
	/// <summary>
	/// Works out the calculations (Leq, Max, Min, Ln, LE, taktmax) of time histories period by
	/// period over the time of a set of measurements, leaving out or keeping the marked data as the
	/// marker usage says. The time histories come from the core; the results of the last
	/// calculation are in Results, one a period.
	/// </summary>
	public class Engine
	{
		private readonly Core core;

		public Engine(Core core)
		{
			this.core = core;
		}

		/// <summary>
		/// The periods of the last calculation, in time order; null before the first.
		/// </summary>
		public Result[] Results { get; private set; }

		/// <param name="start">Start of the time to calculate over.</param>
		/// <param name="calcStart">Start of the first whole repeated period (Periodic); the time
		/// before it is a period of its own.</param>
		/// <param name="end">End of the time.</param>
		/// <param name="repeatPeriod">Length of the repeated periods.</param>
		/// <param name="fixedPeriods">Times of day at which Fixed periods start (nulls unused);
		/// Single takes the first.</param>
		/// <param name="markers">The marker groups a Custom calculation keeps.</param>
		public void Calculate(DateTime start, DateTime calcStart, DateTime end, PeriodType periodType, TimeSpan repeatPeriod,
			IList<TimeSpan?> fixedPeriods, MarkerUsage markerUsage, bool excludeUnmarked, IList<MarkerGroup> markers,
			IList<Calculation> calculations, IList<MeasurementBase> measurements)
		{
			List<Tuple<DateTime, DateTime>> periods = GetPeriods(start, calcStart, end, periodType, repeatPeriod, fixedPeriods);
			List<Result> results = periods.Select(p => new Result(p.Item1, p.Item2)).ToList();

			List<Marker> measurementMarkers = new List<Marker>();
			if (markerUsage == MarkerUsage.Default || markerUsage == MarkerUsage.Automatic)
			{
				foreach (MeasurementBase measurement in measurements)
				{
					List<Marker> list = measurement.GetTHAudioMarkers(core);
					if (list != null)
						measurementMarkers.AddRange(list);
				}
			}

			foreach (Calculation calculation in calculations)
			{
				List<Tuple<DateTime, float>> samples = new List<Tuple<DateTime, float>>();
				double sampleRate = 1;
				foreach (MeasurementBase measurement in measurements)
				{
					double rate;
					IList<Tuple<DateTime, IList<float>>> blocks = GetTimeHistory(measurement, DataTypeOf(calculation), out rate);
					if (blocks == null)
						continue;
					if (rate > 0)
						sampleRate = rate;
					foreach (Tuple<DateTime, IList<float>> block in blocks)
						for (int i = 0; i < block.Item2.Count; i++)
							samples.Add(Tuple.Create(block.Item1.AddSeconds(i / (rate > 0 ? rate : 1)), block.Item2[i]));
				}
				samples = samples.Where(s => !float.IsNaN(s.Item2) && Keep(s.Item1, markerUsage, excludeUnmarked, markers, measurementMarkers)).ToList();

				foreach (Result result in results)
				{
					List<Tuple<DateTime, float>> inPeriod = samples.Where(s => s.Item1 >= result.StartTime && s.Item1 < result.EndTime).ToList();
					bool warning;
					result.SetValue(calculation, Calculate(calculation, inPeriod, sampleRate, out warning));
					if (warning)
						result.LnAccuracyWarning = true;
				}
			}

			Results = results.ToArray();
		}

		/// <summary>
		/// The time history of a data type. A band, named as the band lists name it ("1 kHz", or
		/// "1 kHz3" for a third-octave band), is read from the measurement's octave or
		/// third-octave time history; any other type is the core's time history of that name.
		/// </summary>
		private IList<Tuple<DateTime, IList<float>>> GetTimeHistory(MeasurementBase measurement, string type, out double rate)
		{
			bool third = OctaveHelper.GetThirdOctaveBands().Any(b => b.FullName3 == type);
			if (!third && !OctaveHelper.GetOctaveBands().Any(b => b.FullName == type))
				return core.GetTimeHistory(measurement, type, out rate, null);
			string parameterData;
			IList<Tuple<DateTime, byte[]>> blocks = third
				? core.GetThirdOctaveTimeHistory(measurement, out rate, out parameterData)
				: core.GetOctaveTimeHistory(measurement, out rate, out parameterData);
			int band = third
				? Array.FindIndex(OctaveHelper.GetThirdOctaveBands(parameterData), b => b.FullName3 == type)
				: Array.FindIndex(OctaveHelper.GetOctaveBands(parameterData), b => b.FullName == type);
			if (blocks == null || band < 0)
				return null;
			return blocks.Select(b => Tuple.Create(b.Item1, OctaveTHHelper.ReadLevels(band, b.Item2, parameterData))).ToList();
		}

		/// <summary>
		/// The time history a calculation reads: its data type, with the frequency weighting letter
		/// replaced when the calculation sets one (LAeq with C weighting reads LCeq).
		/// </summary>
		private static string DataTypeOf(Calculation calculation)
		{
			string type = calculation.DataType ?? "";
			if (calculation.FrequencyWeighting.HasValue && type.Length > 2 && type[0] == 'L' && "ACZ".IndexOf(type[1]) >= 0)
			{
				FrequencyWeighting fw = calculation.FrequencyWeighting.Value;
				if (fw == FrequencyWeighting.A || fw == FrequencyWeighting.C || fw == FrequencyWeighting.Z)
					type = "L" + fw + type.Substring(2);
			}
			return type;
		}

		/// <summary>
		/// The periods: one over the whole time (None); the time before calcStart then repeated
		/// periods to the end (Periodic); periods from each fixed time of day to the next (Fixed); a
		/// period a day from the first fixed time (Single). Periods are cut to start .. end.
		/// </summary>
		public static List<Tuple<DateTime, DateTime>> GetPeriods(DateTime start, DateTime calcStart, DateTime end, PeriodType periodType,
			TimeSpan repeatPeriod, IList<TimeSpan?> fixedPeriods)
		{
			List<Tuple<DateTime, DateTime>> periods = new List<Tuple<DateTime, DateTime>>();
			if (end <= start)
				return periods;

			List<DateTime> boundaries = new List<DateTime>();
			switch (periodType)
			{
				case PeriodType.Periodic:
					if (repeatPeriod <= TimeSpan.Zero)
						goto default;
					for (DateTime t = calcStart > start ? calcStart : start; t < end; t += repeatPeriod)
						boundaries.Add(t);
					break;
				case PeriodType.Fixed:
				case PeriodType.Single:
					List<TimeSpan> times = (fixedPeriods ?? new TimeSpan?[0]).Where(t => t.HasValue).Select(t => t.Value).Distinct().OrderBy(t => t).ToList();
					if (periodType == PeriodType.Single)
						times = times.Take(1).ToList();
					if (times.Count == 0)
						goto default;
					for (DateTime day = start.Date.AddDays(-1); day <= end.Date; day = day.AddDays(1))
						foreach (TimeSpan time in times)
						{
							DateTime t = day + time;
							if (t > start && t < end)
								boundaries.Add(t);
						}
					break;
				default:
					break;
			}

			DateTime from = start;
			foreach (DateTime boundary in boundaries.Where(b => b > start && b < end))
			{
				periods.Add(Tuple.Create(from, boundary));
				from = boundary;
			}
			periods.Add(Tuple.Create(from, end));
			return periods;
		}

		private static bool Keep(DateTime time, MarkerUsage usage, bool excludeUnmarked, IList<MarkerGroup> groups, List<Marker> measurementMarkers)
		{
			switch (usage)
			{
				case MarkerUsage.Default:
				case MarkerUsage.Automatic:
					// Data under markers that exclude it is left out.
					return !measurementMarkers.Any(m => m.Exclude && m.Start <= time && time < m.End);
				case MarkerUsage.Custom:
					if (groups == null)
						return !excludeUnmarked;
					bool marked = false;
					foreach (MarkerGroup group in groups)
					{
						IEnumerable<Marker> members = group.Markers ?? (IEnumerable<Marker>)new[] { group.Group };
						if (members.Any(m => m != null && m.Start <= time && time < m.End))
						{
							if (group.Group != null && group.Group.Exclude)
								return false;
							marked = true;
						}
					}
					return marked || !excludeUnmarked;
				default:
					return true;
			}
		}

		/// <summary>
		/// The value of one calculation over the samples of a period; NaN when there are none.
		/// warning is set for an Ln resting on less than one sample.
		/// </summary>
		public static float Calculate(Calculation calculation, IList<Tuple<DateTime, float>> samples, double sampleRate, out bool warning)
		{
			warning = false;
			List<float> levels = samples.Select(s => s.Item2).ToList();
			if (levels.Count == 0)
				return float.NaN;
			switch (calculation.CalcType)
			{
				case CalculationType.Max:
					return (float)CalcHelper.Max(levels);
				case CalculationType.Min:
					return (float)CalcHelper.Min(levels);
				case CalculationType.Ln:
					double share = Math.Min(calculation.Ln, 100 - calculation.Ln) / 100.0;
					warning = levels.Count * share < 1;
					return (float)CalcHelper.Ln(levels, calculation.Ln);
				case CalculationType.LE:
					double seconds = levels.Count / (sampleRate > 0 ? sampleRate : 1);
					return (float)(CalcHelper.Leq(levels) + 10 * Math.Log10(seconds));
				case CalculationType.TaktMax:
					// The energetic mean of the maxima of successive intervals of TaktMaxTime seconds.
					int interval = calculation.TaktMaxTime > 0 ? calculation.TaktMaxTime : 5;
					DateTime first = samples[0].Item1;
					List<float> maxima = samples
						.GroupBy(s => (long)Math.Floor((s.Item1 - first).TotalSeconds / interval))
						.Select(g => g.Max(s => s.Item2)).ToList();
					return (float)CalcHelper.Leq(maxima);
				default:
					return (float)CalcHelper.Leq(levels);
			}
		}
	}
}
