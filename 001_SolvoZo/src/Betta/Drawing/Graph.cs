using System;
using System.Collections.Generic;
using System.Linq;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;

namespace SolvoZo.Betta.Drawing
{
	/// <summary>
	/// The time-history chart: the line widths of its series, the value of a series over a span
	/// (selection, marker), which samples of a block fall in a span, and the zoom steps of the
	/// mouse wheel.
	/// </summary>
	public partial class Graph
	{
		public const int LineWidthTimeHistory = 1;
		public const int LineWidthOverall = 2;

		/// <summary>
		/// Zoom change for one notch (120) of the mouse wheel.
		/// </summary>
		private const double ZOOM_STEP = 1.25;

		/// <summary>
		/// The value of a series over start .. end, worked out as its recalculation says: the
		/// energetic average (Leq) of the levels, their maximum, arithmetic mean, root mean square
		/// or sum (time values). Samples equal to emptyValue (or NaN) stand for no data and are left
		/// out; null when no sample is left. calculated is set when the value is worked out from more
		/// than one sample.
		/// </summary>
		public static float? GetRecalculatedValue(TimeHistorySeries series, DateTime start, DateTime end, float emptyValue, ref bool calculated)
		{
			List<float> values = new List<float>();
			AddSamples(series, start, end, emptyValue, values);
			return Recalculate(series, values, ref calculated);
		}

		private static void AddSamples(TimeHistorySeries series, DateTime start, DateTime end, float emptyValue, List<float> values)
		{
			foreach (TimeHistoryBlock block in series.FindBlocks(start, end))
			{
				int first = 0, count = 0;
				GetDrawingParameters(block, start, end, ref first, ref count);
				for (int i = first; i < first + count; i++)
				{
					float v = block.Values[i];
					if (!float.IsNaN(v) && v != emptyValue)
						values.Add(v);
				}
			}
		}

		private static float? Recalculate(TimeHistorySeries series, List<float> values, ref bool calculated)
		{
			if (values.Count == 0)
				return null;
			if (values.Count > 1)
				calculated = true;

			switch (series.SupportedRecalculation)
			{
				case GraphRecalculationType.Max:
					return values.Max();
				case GraphRecalculationType.linear:
					return values.Average();
				case GraphRecalculationType.RootMs:
					return (float)Math.Sqrt(values.Average(v => (double)v * v));
				case GraphRecalculationType.Time:
					return values.Sum();
				case GraphRecalculationType.Automatic:
					if (series.Label != null && series.Label.Contains("Max"))
						return values.Max();
					if (series.Label != null && series.Label.Contains("Min"))
						return values.Min();
					return (float)CalcHelper.Leq(values);
				default:
					return (float)CalcHelper.Leq(values);
			}
		}

		/// <summary>
		/// The samples of a block that fall in start .. end (a sample counts when its time is not
		/// before start and before end): the index of the first and how many.
		/// </summary>
		public static void GetDrawingParameters(TimeHistoryBlock block, DateTime start, DateTime end, ref int startIndex, ref int count)
		{
			double from = (start - block.StartTime).TotalSeconds * block.SampleRate;
			double to = (end - block.StartTime).TotalSeconds * block.SampleRate;
			int first = (int)Math.Max(0, Math.Ceiling(from - 1e-9));
			int last = (int)Math.Min(block.Values.Count, Math.Ceiling(to - 1e-9));
			startIndex = Math.Min(first, block.Values.Count);
			count = Math.Max(0, last - startIndex);
		}

		/// <summary>
		/// The zoom after a turn of the mouse wheel (delta in 120ths of a notch, positive to zoom
		/// in): a step of ZOOM_STEP a notch, kept between 1 (all the data in view) and maxZoom.
		/// </summary>
		public static double GetNewZoomLevel(double zoom, double maxZoom, double dataLength, int delta)
		{
			if (dataLength <= 0)
				return zoom;
			double newZoom = zoom * Math.Pow(ZOOM_STEP, delta / 120.0);
			return Math.Max(1, Math.Min(Math.Max(1, maxZoom), newZoom));
		}

		/// <summary>
		/// The values of the series over a marker, one for each series that a marker shows: every
		/// time history (its value over the marker, see GetRecalculatedValue; worked out from the
		/// series of the same label in extraRecalculationData when that holds one) and the overall
		/// series of Ln, takt-max and LAE values (the value of the overall period the marker lies
		/// in). An entry is null where there is no value. incomplete is set when a value is missing
		/// or an overall value had to be taken from one of several periods the marker spans;
		/// overallIncrease when an overall value is of a longer period than the marker. Series whose
		/// label holds a comma (moving averages such as "LAeq,15min", corrections) are left out, as
		/// the marker lists leave out their columns, so value i belongs to value column i.
		/// </summary>
		public static IList<AcousticValue> GetMarkerSummaryValues(Marker marker, IEnumerable<SeriesBase> series, float emptyValue, out bool incomplete, out bool overallIncrease, Dictionary<string, TimeHistorySeries> extraRecalculationData)
		{
			incomplete = false;
			overallIncrease = false;
			DateTime start = marker.Start;
			DateTime end = marker.End > marker.Start ? marker.End : marker.Start.AddSeconds(1);
			List<AcousticValue> values = new List<AcousticValue>();
			foreach (SeriesBase s in series)
			{
				if (s.Label != null && s.Label.Contains(","))
					continue;
				TimeHistorySeries th = s as TimeHistorySeries;
				OverallSeries os = s as OverallSeries;
				float? value = null;
				if (th != null)
				{
					TimeHistorySeries source;
					if (extraRecalculationData == null || s.Label == null || !extraRecalculationData.TryGetValue(s.Label, out source))
						source = th;
					bool calculated = false;
					value = GetRecalculatedValue(source, start, end, emptyValue, ref calculated);
				}
				else if (os != null)
				{
					if (!(CalcHelper.IsLnType(s.Label) || CalcHelper.IsTaktMaxType(s.Label) || s.Label == "LAE"))
						continue;
					List<OverallBlock> blocks = os.Blocks.Where(b => b.StartTime < end && b.EndTime > start).ToList();
					if (blocks.Count > 0)
					{
						OverallBlock block = blocks.OrderByDescending(b => (Min(b.EndTime, end) - Max(b.StartTime, start)).Ticks).First();
						value = block.Value;
						if (blocks.Count > 1)
							incomplete = true;
						if (block.StartTime < start || block.EndTime > end)
							overallIncrease = true;
					}
				}
				else
				{
					continue;
				}

				if (value.HasValue)
					values.Add(new AcousticValue(s.Label, value.Value, SolvoZo.Squid.Languages.Language.dB));
				else
				{
					values.Add(null);
					incomplete = true;
				}
			}
			return values;
		}

		/// <summary>
		/// The values of the series over a group of markers taken together, one for each series as
		/// GetMarkerSummaryValues gives them: a time history over the samples of all the markers'
		/// spans, an overall value from the period that covers most of them. With combineOverlaps,
		/// time covered by several markers counts once. An entry is NaN where there is no value.
		/// incomplete and overallIncrease are set (never cleared) as GetMarkerSummaryValues sets
		/// them; totalSeconds is the time the markers cover.
		/// </summary>
		public static IList<AcousticValue> GetMarkerGroupSummaryValues(List<Marker> markers, IEnumerable<SeriesBase> series, bool combineOverlaps, float emptyValue, ref bool incomplete, ref bool overallIncrease, Dictionary<string, TimeHistorySeries> extraRecalculationData, ref double totalSeconds)
		{
			List<Tuple<DateTime, DateTime>> spans = new List<Tuple<DateTime, DateTime>>();
			foreach (Marker m in markers.OrderBy(m => m.Start))
			{
				DateTime end = m.End > m.Start ? m.End : m.Start.AddSeconds(1);
				Tuple<DateTime, DateTime> last = spans.Count > 0 ? spans[spans.Count - 1] : null;
				if (combineOverlaps && last != null && m.Start < last.Item2)
					spans[spans.Count - 1] = Tuple.Create(last.Item1, Max(last.Item2, end));
				else
					spans.Add(Tuple.Create(m.Start, end));
			}
			totalSeconds = spans.Sum(s => (s.Item2 - s.Item1).TotalSeconds);

			List<AcousticValue> values = new List<AcousticValue>();
			foreach (SeriesBase s in series)
			{
				if (s.Label != null && s.Label.Contains(","))
					continue;
				TimeHistorySeries th = s as TimeHistorySeries;
				OverallSeries os = s as OverallSeries;
				float? value = null;
				if (th != null)
				{
					TimeHistorySeries source;
					if (extraRecalculationData == null || s.Label == null || !extraRecalculationData.TryGetValue(s.Label, out source))
						source = th;
					List<float> samples = new List<float>();
					foreach (Tuple<DateTime, DateTime> span in spans)
						AddSamples(source, span.Item1, span.Item2, emptyValue, samples);
					bool calculated = false;
					value = Recalculate(source, samples, ref calculated);
				}
				else if (os != null)
				{
					if (!(CalcHelper.IsLnType(s.Label) || CalcHelper.IsTaktMaxType(s.Label) || s.Label == "LAE"))
						continue;
					List<OverallBlock> blocks = os.Blocks.Where(b => spans.Any(sp => b.StartTime < sp.Item2 && b.EndTime > sp.Item1)).ToList();
					if (blocks.Count > 0)
					{
						OverallBlock block = blocks.OrderByDescending(b => spans.Sum(sp => Math.Max(0, (Min(b.EndTime, sp.Item2) - Max(b.StartTime, sp.Item1)).Ticks))).First();
						value = block.Value;
						if (blocks.Count > 1)
							incomplete = true;
						if (spans.Any(sp => block.StartTime < sp.Item1 || block.EndTime > sp.Item2))
							overallIncrease = true;
					}
				}
				else
				{
					continue;
				}

				if (!value.HasValue)
					incomplete = true;
				values.Add(new AcousticValue(s.Label, value ?? float.NaN, SolvoZo.Squid.Languages.Language.dB));
			}
			return values;
		}

		private static DateTime Min(DateTime a, DateTime b)
		{
			return a < b ? a : b;
		}

		private static DateTime Max(DateTime a, DateTime b)
		{
			return a > b ? a : b;
		}
	}
}
