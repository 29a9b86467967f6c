using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using SolvoZo.Betta.Data;

namespace SolvoZo.Betta.Drawing
{
	/// <summary>
	/// The time-history chart drawn into a bitmap: its series (levels against time), markers and
	/// annotations, with the view (the span of time shown) moved by Shift, Pan, Zoom and Centre in
	/// the way of the snippet graph. Levels run from MinimumLevel to MaximumLevel (dB) as
	/// AxisScaling says.
	/// </summary>
	public partial class Graph : IDisposable
	{
		public enum AxisScalingMode
		{
			/// <summary>From the lowest to the highest level in view, to whole 10 dB.</summary>
			Automatic,
			/// <summary>As Automatic, but never narrower than the levels set in MinimumLevel and MaximumLevel.</summary>
			Combined,
			/// <summary>Only the levels set in MinimumLevel and MaximumLevel.</summary>
			Override,
			/// <summary>From the levels in view, with only the lowest and highest level labelled.</summary>
			OnlyShowMaxMin,
		}

		public const float REFERENCE_SAMPLE_RATE = 1f;

		private const int LEFT_OFFSET = 45;
		private const int RIGHT_OFFSET = 10;
		private const int TOP_OFFSET = 5;
		private const int BOTTOM_OFFSET = 25;
		private const int MARKER_TOPAREA_HEIGHT = 10;
		private const int LEGEND_HEIGHT = 18;

		private static readonly Color[] PALETTE =
		{
			Color.FromArgb(0, 92, 170), Color.FromArgb(214, 39, 40), Color.FromArgb(44, 160, 44), Color.FromArgb(255, 127, 14),
			Color.FromArgb(148, 103, 189), Color.FromArgb(140, 86, 75), Color.FromArgb(227, 119, 194), Color.FromArgb(23, 190, 207),
		};

		private int paletteIndex;
		private DateTime previousStartTime;
		private DateTime previousEndTime;
		private DateTime viewStartTime;
		private DateTime viewEndTime;

		[DllImport("gdi32.dll")]
		private static extern bool DeleteObject(IntPtr hObject);

		public Graph() : this(800, 400)
		{
		}

		public Graph(int width, int height)
		{
			Width = width;
			Height = height;
			Series = new ObservableCollection<SeriesBase>();
			Markers = new List<Marker>();
			Annotations = new List<Annotation>();
			ShowGrid = true;
			ShowXAxis = true;
			ShowYAxis = true;
			ShowUserMarkers = true;
			ShowAudioMarkers = true;
			ShowTriggerMarkers = true;
			ShowEventMarkers = true;
			ShowFlightMarkers = true;
			MinimumLevel = 30;
			MaximumLevel = 130;
			DataEmptyValue = 0f;
		}

		public int Width { get; set; }

		public int Height { get; set; }

		public ObservableCollection<SeriesBase> Series { get; private set; }

		/// <summary>
		/// Orders the series by label (in SortedSeries); null keeps the order they were added in.
		/// </summary>
		public IComparer<string> SeriesComparer { get; set; }

		public IEnumerable<SeriesBase> SortedSeries
		{
			get { return SeriesComparer == null ? Series.ToList() : Series.OrderBy(s => s.Label, SeriesComparer).ToList(); }
		}

		public List<Marker> Markers { get; set; }

		public List<Annotation> Annotations { get; set; }

		public bool ShowGrid { get; set; }
		public bool ShowGridStrips { get; set; }
		public bool ShowLegend { get; set; }
		public bool ShowXAxis { get; set; }
		public bool ShowYAxis { get; set; }
		public bool ShowElapsedTime { get; set; }
		public bool ShowMarkerTops { get; set; }
		public bool ShowUserMarkers { get; set; }
		public bool ShowAudioMarkers { get; set; }
		public bool ShowTriggerMarkers { get; set; }
		public bool ShowEventMarkers { get; set; }
		public bool ShowFlightMarkers { get; set; }

		/// <summary>
		/// Draw blocks whose gap is shorter than a sample as one line.
		/// </summary>
		public bool LinkCloseBlocks { get; set; }

		public AxisScalingMode AxisScaling { get; set; }

		public float MinimumLevel { get; set; }

		public float MaximumLevel { get; set; }

		/// <summary>
		/// The level that stands for no data in the series.
		/// </summary>
		public float DataEmptyValue { get; set; }

		/// <summary>
		/// Set by the last drawing when more samples than pixels were shown, so the line shows
		/// approximated values.
		/// </summary>
		public bool IsApproximating { get; private set; }

		#region Areas

		public int DrawAreaLeft { get { return ShowYAxis ? LEFT_OFFSET : RIGHT_OFFSET; } }
		public int DrawAreaTop { get { return TOP_OFFSET; } }
		public int DrawAreaWidth { get { return Math.Max(1, Width - DrawAreaLeft - RIGHT_OFFSET); } }
		public int DrawAreaHeight { get { return Math.Max(1, Height - TOP_OFFSET - (ShowXAxis ? BOTTOM_OFFSET : 0) - (ShowLegend ? LEGEND_HEIGHT : 0)); } }
		public int MarkerTopHeight { get { return ShowMarkerTops ? MARKER_TOPAREA_HEIGHT : 0; } }
		public int GraphAreaLeft { get { return DrawAreaLeft; } }
		public int GraphAreaTop { get { return DrawAreaTop + MarkerTopHeight; } }
		public int GraphAreaWidth { get { return DrawAreaWidth; } }
		public int GraphAreaHeight { get { return Math.Max(1, DrawAreaHeight - MarkerTopHeight); } }
		public int GraphAreaRight { get { return GraphAreaLeft + GraphAreaWidth; } }
		public int GraphAreaBottom { get { return GraphAreaTop + GraphAreaHeight; } }

		#endregion

		#region View

		public DateTime DataStartTime
		{
			get
			{
				DateTime start = DateTime.MaxValue;
				foreach (SeriesBase s in Series)
				{
					TimeHistorySeries th = s as TimeHistorySeries;
					OverallSeries os = s as OverallSeries;
					if (th != null && th.Blocks.Count > 0 && th.Blocks[0].StartTime < start)
						start = th.Blocks[0].StartTime;
					if (os != null)
						foreach (OverallBlock b in os.Blocks)
							if (b.StartTime < start)
								start = b.StartTime;
				}
				return start == DateTime.MaxValue ? default(DateTime) : start;
			}
		}

		public DateTime DataEndTime
		{
			get
			{
				DateTime end = DateTime.MinValue;
				foreach (SeriesBase s in Series)
				{
					TimeHistorySeries th = s as TimeHistorySeries;
					OverallSeries os = s as OverallSeries;
					if (th != null)
						foreach (TimeHistoryBlock b in th.Blocks)
							if (b.EndTime > end)
								end = b.EndTime;
					if (os != null)
						foreach (OverallBlock b in os.Blocks)
							if (b.EndTime > end)
								end = b.EndTime;
				}
				return end == DateTime.MinValue ? default(DateTime) : end;
			}
		}

		public double DataLength { get { return DataEndTime.Subtract(DataStartTime).TotalSeconds; } }

		/// <summary>
		/// Start of the view; the whole data until the view is set.
		/// </summary>
		public DateTime ViewStartTime
		{
			get { return viewStartTime == default(DateTime) ? DataStartTime : viewStartTime; }
		}

		public DateTime ViewEndTime
		{
			get { return viewEndTime == default(DateTime) ? DataEndTime : viewEndTime; }
		}

		public double ViewWidth { get { return ViewEndTime.Subtract(ViewStartTime).TotalSeconds; } }

		/// <summary>
		/// Seconds of data on one pixel.
		/// </summary>
		public double SamplesPerPixel { get { return ViewWidth * REFERENCE_SAMPLE_RATE / GraphAreaWidth; } }

		/// <summary>
		/// Seconds between two labels of the time axis.
		/// </summary>
		public double XAxisInterval
		{
			get
			{
				double[] steps = { 1, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600, 7200, 10800, 21600, 43200, 86400 };
				double wanted = ViewWidth / Math.Max(1, GraphAreaWidth / 100);
				foreach (double step in steps)
					if (step >= wanted)
						return step;
				return Math.Ceiling(wanted / 86400) * 86400;
			}
		}

		public void Shift(DateTime start, DateTime end, bool space)
		{
			if (space)
			{
				double seconds = (end - start).TotalSeconds * 0.1;
				start = start.AddSeconds(-seconds);
				end = end.AddSeconds(seconds);
			}
			if (start > DataEndTime || end < DataStartTime || end <= start)
				return;
			previousStartTime = ViewStartTime;
			previousEndTime = ViewEndTime;
			viewStartTime = start;
			viewEndTime = end;
		}

		public void ShiftPrevious()
		{
			Shift(previousStartTime, previousEndTime, false);
		}

		public void Centre(DateTime time)
		{
			if (time < DataStartTime || time > DataEndTime)
				return;
			Shift(time.AddSeconds(-ViewWidth / 2), time.AddSeconds(ViewWidth / 2), false);
		}

		public void ZoomAndCentre(double zoom, DateTime time)
		{
			Centre(time);
			Zoom = zoom;
		}

		/// <summary>
		/// Zooms keeping the given time at the same place of the view.
		/// </summary>
		public void ZoomPoint(double zoom, DateTime time)
		{
			if (zoom < 1)
				zoom = 1;
			double newWidth = DataLength / zoom;
			double before = (time - ViewStartTime).TotalSeconds;
			double after = (ViewEndTime - time).TotalSeconds;
			if (before <= 0 || after <= 0)
				before = after = 1;
			DateTime start = time.AddSeconds(-newWidth * before / (before + after));
			DateTime end = start.AddSeconds(newWidth);
			if (start < DataStartTime)
			{
				start = DataStartTime;
				end = start.AddSeconds(newWidth);
			}
			if (end > DataEndTime)
			{
				end = DataEndTime;
				start = end.AddSeconds(-newWidth) < DataStartTime ? DataStartTime : end.AddSeconds(-newWidth);
			}
			Shift(start, end, false);
		}

		/// <summary>
		/// Start of the view in seconds from the start of the data.
		/// </summary>
		public double Pan
		{
			get { return ViewStartTime.Subtract(DataStartTime).TotalSeconds; }
			set
			{
				if (value < 0 || DataStartTime == default(DateTime))
					return;
				double width = ViewWidth;
				DateTime start = DataStartTime.AddSeconds(value);
				DateTime end = start.AddSeconds(width);
				if (end > DataEndTime)
				{
					end = DataEndTime;
					start = end.AddSeconds(-width);
				}
				Shift(start, end, false);
			}
		}

		/// <summary>
		/// 1 shows all the data; larger values show a part of it.
		/// </summary>
		public double Zoom
		{
			get { return ViewWidth > 0 ? DataLength / ViewWidth : 1; }
			set { ZoomPoint(value, ViewStartTime.AddSeconds(ViewWidth / 2)); }
		}

		public double MaxZoom { get { return DataLength / REFERENCE_SAMPLE_RATE; } }

		public DateTime PositionToTime(DateTime refTime, int position)
		{
			return refTime.AddSeconds(position * SamplesPerPixel);
		}

		public int TimeToPosition(DateTime refTime, DateTime time)
		{
			return Convert.ToInt32(time.Subtract(refTime).TotalSeconds / SamplesPerPixel);
		}

		#endregion

		public Color GetNextPalletteColour()
		{
			return PALETTE[paletteIndex++ % PALETTE.Length];
		}

		/// <summary>
		/// Adds a plain time history (levels from start at storageRate samples a second).
		/// </summary>
		public void AddSeries(string label, DateTime start, IList<float> data, double storageRate)
		{
			TimeHistorySeries series = new TimeHistorySeries(label, GraphLineStyle.Line, LineWidthTimeHistory, GetNextPalletteColour(),
				GraphApproximationType.Average, GraphRecalculationType.Lave);
			series.AddBlock(start, storageRate, data);
			Series.Add(series);
		}

		public void Clear()
		{
			Series.Clear();
			Markers = new List<Marker>();
			Annotations = new List<Annotation>();
			viewStartTime = viewEndTime = previousStartTime = previousEndTime = default(DateTime);
			paletteIndex = 0;
		}

		/// <summary>
		/// The value of a series at a time as the chart shows it: the sample at that time, or, when
		/// one pixel holds several samples, the value recalculated over the pixel (approximated,
		/// with fastTime the end of that span). isApproximate is set when the series itself holds
		/// approximated values.
		/// </summary>
		public float? GetApproximateValue(SeriesBase series, DateTime time, out DateTime fastTime, out bool isApproximate, out bool approximated, ref bool calculated)
		{
			fastTime = DateTime.MinValue;
			isApproximate = false;
			approximated = false;
			OverallSeries overall = series as OverallSeries;
			if (overall != null)
			{
				OverallBlock block = overall.Blocks.FirstOrDefault(b => b.StartTime <= time && b.EndTime >= time);
				return block == null ? (float?)null : block.Value;
			}
			TimeHistorySeries th = series as TimeHistorySeries;
			if (th == null)
				return null;
			isApproximate = th.SupportedApproximations == GraphApproximationType.LowPass;
			TimeHistoryBlock found = th.FindBlocks(time, time).FirstOrDefault();
			if (found == null || !found.HasData)
				return null;
			double samplesPerPixel = SamplesPerPixel * found.SampleRate;
			if (samplesPerPixel > 1)
			{
				DateTime end = time.AddSeconds(SamplesPerPixel);
				bool recalculated = false;
				float? value = GetRecalculatedValue(th, time, end, DataEmptyValue, ref recalculated);
				if (recalculated)
				{
					approximated = true;
					fastTime = end;
					calculated = true;
				}
				return value;
			}
			int index = (int)Math.Floor((time - found.StartTime).TotalSeconds * found.SampleRate);
			index = Math.Max(0, Math.Min(found.Values.Count - 1, index));
			float sample = found.Values[index];
			return float.IsNaN(sample) || sample == DataEmptyValue ? (float?)null : sample;
		}

		public void Dispose()
		{
		}
	}
}
