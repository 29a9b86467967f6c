/*
 * Wraps one integrator of a measurement so a report can bind to it. Settings are read straight
 * from the integrator. Level, dose and exposure values are looked up on the measurement by name,
 * many with the integrator's type suffix appended, and come back as NaN when the measurement has
 * no such value. IntegratorItem is a plain name/value text pair used for the rows of integrator
 * lists.
 */
using Telerik.Reporting.Drawing;

using SolvoZo.Goldfish.Data;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;

using SolvoZo.Localisation;

namespace SolvoZo.Goldfish.Report
{
	public class IntegratorData
	{
		private GoldfishMeasurement measurement;
		private Integrator integrator;
		private int number;

		public IntegratorData(GoldfishMeasurement measurement, int number, Integrator integrator)
		{
			this.measurement = measurement;
			this.number = number;
			this.integrator = integrator;
		}

		public string Name
		{
			get { return integrator.FriendlyName; }
		}
		public float CriterionLevel
		{
			get { return integrator.criterionLevel; }
		}
		public int CriterionTime
		{
			get { return integrator.CriterionTimeHours; }
		}
		public float Threshold
		{
			get { return integrator.threshold; }
		}
		public string ExchangeRate
		{
			get { return integrator.ExchangeRateFriendlyName; }
		}
		public string TimeWeighting
		{
            // The enum member's name serves as the localisation key, so the label follows the
            // current language.
            get { return StringManager.GetString(integrator.timeWeighting.ToString()); }
		}
	
		public float LAeq
		{
			get { return GetDetailsValue(integrator.LeqTypeString); }
		}

		public float LCeq
		{
			get { return GetDetailsValue(integrator.LeqTypeString); }
		}

		public float Lavg
		{
			get { return GetDetailsValue(integrator.LeqTypeString); }
		}

        public float CMinusA
        {
            get { return GetDetailsValue("C-A"); }
        }

		public float LEPd
		{
			get { return GetDetailsValue("LEPd"); }
		}

		/// <summary>
		/// The key is "TWA" plus the integrator's suffix. It only finds a value the measurement
		/// stores under that suffixed name; otherwise the result is NaN.
		/// </summary>
		public float TWA
		{
			get { return GetDetailsValue("TWA" + integrator.AppendTypeString); }
		}

		public float LAE
		{
			get { return GetDetailsValue("LAE"); }
		}
		public float LCE
		{
			get { return GetDetailsValue("LCE"); }
		}

		public float Dose
		{
			get { return GetDetailsValue("Dose" + integrator.AppendTypeString); }
		}

		public float EstDose
		{
            get { return GetDetailsValue("EstDose" + integrator.AppendTypeString); }
		}

		public float Exposure
		{
			get { return GetDetailsValue("Exposure" + integrator.AppendTypeString); }
		}
		public float EstExposure
		{
			get { return GetDetailsValue("EstExposure" + integrator.AppendTypeString); }
		}

		/// <summary>
		/// Returns NaN rather than 0, so a report can tell a missing value from a real zero
		/// reading.
		/// </summary>
		private float GetDetailsValue(string name)
		{
			AcousticValue value = measurement.GetValue(name);
			if (value != null)
			{
				return ValueHelper.ToSingle(value);
			}
			return float.NaN;
		}
	}


	public class IntegratorItem
	{
		public string Name { get; set; }
		public string Value { get; set; }

		public IntegratorItem()
		{
		}
	}
}
