using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using SolvoZo.Betta.Data.Calculation;

namespace SolvoZo.Betta.Drawing
{
	/// <summary>
	/// A series of a chart: its label and how it is drawn.
	/// </summary>
	public abstract class SeriesBase
	{
		protected SeriesBase(string label, GraphLineStyle lineStyle, int lineThickness, Color colour)
		{
			Label = label;
			LineStyle = lineStyle;
			LineThickness = lineThickness;
			Colour = colour;
		}

		public string Label { get; set; }

		public GraphLineStyle LineStyle { get; set; }

		public int LineThickness { get; set; }

		public Color Colour { get; private set; }

		public void ChangeColour(Color colour)
		{
			Colour = colour;
		}
	}

	/// <summary>
	/// A run of evenly spaced samples of a time history, from StartTime at SampleRate samples a
	/// second.
	/// </summary>
	public class TimeHistoryBlock
	{
		public TimeHistoryBlock(DateTime startTime, double sampleRate, IList<float> values)
		{
			StartTime = startTime;
			SampleRate = sampleRate > 0 ? sampleRate : 1;
			Values = values ?? new List<float>();
		}

		public DateTime StartTime { get; private set; }

		public double SampleRate { get; private set; }

		public IList<float> Values { get; private set; }

		/// <summary>
		/// The end of the last sample.
		/// </summary>
		public DateTime EndTime
		{
			get { return StartTime.AddSeconds(Values.Count / SampleRate); }
		}

		public bool HasData
		{
			get { return Values.Count > 0; }
		}

		/// <summary>
		/// Set when the block's values are themselves approximations (its series is low-pass
		/// approximated), as the graph's tool tip marks them.
		/// </summary>
		public bool IsApproximating { get; internal set; }

		/// <summary>
		/// The time of sample i.
		/// </summary>
		public DateTime TimeOf(int i)
		{
			return StartTime.AddSeconds(i / SampleRate);
		}
	}

	/// <summary>
	/// A time history drawn as a line: its blocks of samples, how many samples on one point are
	/// reduced (approximation) and how values over a span are worked out (recalculation), and the
	/// integrator the levels come from (null when none).
	/// </summary>
	public class TimeHistorySeries : SeriesBase
	{
		private readonly List<TimeHistoryBlock> blocks = new List<TimeHistoryBlock>();

		public TimeHistorySeries(string label, GraphLineStyle lineStyle, int lineThickness, Color colour,
			GraphApproximationType approximation, GraphRecalculationType recalculation, Integrator integrator = null)
			: base(label, lineStyle, lineThickness, colour)
		{
			SupportedApproximations = approximation;
			SupportedRecalculation = recalculation;
			Integrator = integrator;
		}

		public GraphApproximationType SupportedApproximations { get; private set; }

		public GraphRecalculationType SupportedRecalculation { get; private set; }

		public Integrator Integrator { get; private set; }

		/// <summary>
		/// The blocks in order of start time.
		/// </summary>
		public IList<TimeHistoryBlock> Blocks
		{
			get { return blocks; }
		}

		public void AddBlock(DateTime startTime, double sampleRate, IList<float> values)
		{
			AddBlock(new TimeHistoryBlock(startTime, sampleRate, values));
		}

		public void AddBlock(TimeHistoryBlock block)
		{
			block.IsApproximating = SupportedApproximations == GraphApproximationType.LowPass;
			int i = blocks.Count;
			while (i > 0 && blocks[i - 1].StartTime > block.StartTime)
				i--;
			blocks.Insert(i, block);
		}

		/// <summary>
		/// The blocks with samples between start and end.
		/// </summary>
		public IList<TimeHistoryBlock> FindBlocks(DateTime start, DateTime end)
		{
			return blocks.Where(b => b.StartTime <= end && b.EndTime >= start).ToList();
		}

		public TimeHistoryBlock FindBlockByStartTime(DateTime startTime)
		{
			return blocks.FirstOrDefault(b => b.StartTime == startTime);
		}
	}

	/// <summary>
	/// One overall value over a span of time.
	/// </summary>
	public class OverallBlock
	{
		public OverallBlock(DateTime startTime, DateTime endTime, float value)
		{
			StartTime = startTime;
			EndTime = endTime;
			Value = value;
		}

		public DateTime StartTime { get; private set; }

		public DateTime EndTime { get; private set; }

		public float Value { get; private set; }

		public void ChangeEndTime(DateTime endTime)
		{
			EndTime = endTime;
		}
	}

	/// <summary>
	/// Overall values (one a measurement) drawn as bars or steps over the time they cover.
	/// </summary>
	public class OverallSeries : SeriesBase
	{
		private readonly List<OverallBlock> blocks = new List<OverallBlock>();

		public OverallSeries(string label, GraphLineStyle lineStyle, int lineThickness, Color colour)
			: base(label, lineStyle, lineThickness, colour)
		{
		}

		public IList<OverallBlock> Blocks
		{
			get { return blocks; }
		}

		public void AddValue(DateTime startTime, DateTime endTime, float value)
		{
			blocks.Add(new OverallBlock(startTime, endTime, value));
		}

		public OverallBlock FindBlockByStartTime(DateTime startTime)
		{
			return blocks.FirstOrDefault(b => b.StartTime == startTime);
		}
	}
}
