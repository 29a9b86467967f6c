using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using SolvoZo.Betta.Data.Calculation;

namespace SolvoZo.Betta.PeriodicCalculation
{
	/// <summary>
	/// One value a periodic calculation works out for each period: what (CalcType) of which time
	/// history (DataType), with the Ln percentage, the taktmax interval and the weightings it
	/// applies (null: as stored).
	/// </summary>
	public class Calculation
	{
		public Calculation()
		{
		}

		public Calculation(Calculation other)
		{
			DataType = other.DataType;
			CalcType = other.CalcType;
			Ln = other.Ln;
			TimeWeighting = other.TimeWeighting;
			FrequencyWeighting = other.FrequencyWeighting;
			TaktMaxTime = other.TaktMaxTime;
			Parameters = other.Parameters;
		}

		/// <summary>
		/// The time history the value is worked out from ("LAeq", "LAF", a band ...).
		/// </summary>
		public string DataType { get; set; }

		public CalculationType CalcType { get; set; }

		/// <summary>
		/// Percentage of a statistical level (Ln), e.g. 90 for L90.
		/// </summary>
		public float Ln { get; set; }

		public TimeWeighting? TimeWeighting { get; set; }

		public FrequencyWeighting? FrequencyWeighting { get; set; }

		/// <summary>
		/// Interval of the taktmaximal level in seconds (3 or 5).
		/// </summary>
		public int TaktMaxTime { get; set; }

		/// <summary>
		/// Settings of the time history shown with the name (e.g. of a LeqT type).
		/// </summary>
		public string Parameters { get; set; }

		/// <summary>
		/// The name of the value, e.g. "Leq LAeq", "L90 LAF", "TaktMax5 LAF (A, Fast)".
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();
			switch (CalcType)
			{
				case CalculationType.Ln:
					sb.Append("L").Append(Ln.ToString("0.##", CultureInfo.InvariantCulture));
					break;
				case CalculationType.TaktMax:
					sb.Append("TaktMax").Append(TaktMaxTime);
					break;
				default:
					sb.Append(CalcType);
					break;
			}
			sb.Append(' ').Append(DataType);
			if (!string.IsNullOrEmpty(Parameters))
				sb.Append(' ').Append(Parameters);
			List<string> weightings = new List<string>();
			if (FrequencyWeighting.HasValue)
				weightings.Add(FrequencyWeighting.Value.ToString());
			if (TimeWeighting.HasValue)
				weightings.Add(TimeWeighting.Value.ToString());
			if (weightings.Count > 0)
				sb.Append(" (").Append(string.Join(", ", weightings)).Append(')');
			return sb.ToString();
		}
	}

	/// <summary>
	/// The values of one period: one for each calculation, and whether an Ln value rests on too
	/// few samples to be accurate.
	/// </summary>
	public class Result
	{
		private readonly Dictionary<Calculation, float> values = new Dictionary<Calculation, float>();

		public Result(DateTime startTime, DateTime endTime)
		{
			StartTime = startTime;
			EndTime = endTime;
		}

		public DateTime StartTime { get; private set; }

		public DateTime EndTime { get; private set; }

		public bool LnAccuracyWarning { get; set; }

		/// <summary>
		/// The warning shown in the results table ("" when there is none).
		/// </summary>
		public string WarningString
		{
			get { return LnAccuracyWarning ? SolvoZo.Squid.Languages.Language.Accuracy : ""; }
		}

		public void SetValue(Calculation calculation, float value)
		{
			values[calculation] = value;
		}

		/// <summary>
		/// The value of a calculation in this period; NaN when it has none.
		/// </summary>
		public float GetValue(Calculation calculation)
		{
			float value;
			return values.TryGetValue(calculation, out value) ? value : float.NaN;
		}
	}
}
