/*
 * Holds the data that an Ln report binds to: run times, duration, name, instrument, table title,
 * octave and third-octave columns and graph points. ThirdLnReportData stores each value in an
 * internal static field and exposes it through a read-only instance property, so every instance
 * reports the same values and code in the same assembly must set the fields before the report
 * reads them. OctaveBandColumn and ThirdOctaveBandColumn each describe one Ln row of band levels,
 * and GraphDataObject holds one named value tagged with its Ln group.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvoZo.AnalysisModules {
	public class ThirdLnReportData {
		/// <summary>
		/// Static, so a new report run overwrites these values for all instances.
		/// </summary>
		internal static DateTime startTime;
		public DateTime StartTime {
			get { return startTime; }
		}
		internal static DateTime endTime;
		public DateTime EndTime {
			get { return endTime; }
		}
		internal static TimeSpan duration;
		public TimeSpan Duration {
			get { return duration; }
		}
		/// <summary>
		/// Name and tableTitle stay null until assembly code assigns them.
		/// </summary>
		internal static string name;
		public string Name {
			get { return name; }
		}
		internal static string tableTitle;
		internal static string instrument;
		public string Instrument {
			get { return instrument; }
		}
		public string TableTitle {
			get { return tableTitle; }
		}
		/// <summary>
		/// An IOrderedEnumerable is evaluated lazily; each enumeration repeats the ordering over
		/// whatever source it was built on.
		/// </summary>
		internal static IOrderedEnumerable<OctaveBandColumn> standardColumns;
		
		/// <summary>
		/// Exposed as a method rather than a property; returns the shared standardColumns field as
		/// it was set.
		/// </summary>
		public IOrderedEnumerable<OctaveBandColumn> StandardColumns() {
			var bands = SolvoZo.Betta.Data.Calculation.OctaveHelper.GetOctaveBands(); 
			return standardColumns;
		}

		internal static IOrderedEnumerable<ThirdOctaveBandColumn> standardColumnsThirds;
		public IOrderedEnumerable<ThirdOctaveBandColumn> StandardColumnsThirds {
			get { return standardColumnsThirds; }
		}
		/// <summary>
		/// Graph points for the report, shared statically like the other fields and null until
		/// assigned.
		/// </summary>
		internal static List<GraphDataObject> graphData;
		public List<GraphDataObject> GraphData {
			get { return graphData; }
		}
	}

	/// <summary>
	/// One table row: the Ln name plus one level per octave band, fixed after construction.
	/// </summary>
	public class OctaveBandColumn {
		public string name { get; private set; }
		public float lValue { get; private set; }
		public float band315 { get; private set; }
		public float band63 { get; private set; }
		public float band125 { get; private set; }
		public float band250 { get; private set; }
		public float band500 { get; private set; }
		public float band1k { get; private set; }
		public float band2k { get; private set; }
		public float band4k { get; private set; }
		public float band8k { get; private set; }
		public float band16k { get; private set; }

		public OctaveBandColumn(string name, float band315, float band63, float band125, float band250, float band500, float band1k, float band2k, float band4k, float band8k, float band16k) {
			this.name = name;
			lValue = (float)Convert.ToDouble(name.TrimStart('L'));
			this.band315 = band315;
			this.band63 = band63;
			this.band125 = band125;
			this.band250 = band250;
			this.band500 = band500;
			this.band1k = band1k;
			this.band2k = band2k;
			this.band4k = band4k;
			this.band8k = band8k;
			this.band16k = band16k;
		}
	}

	/// <summary>
	/// Same layout as OctaveBandColumn with 36 third-octave band values; the constructor assigns
	/// its parameters positionally, so callers must pass the bands in the declared order.
	/// </summary>
	public class ThirdOctaveBandColumn {
		public string name { get; private set; }
		public float lValue { get; private set; }
		public float band6pt3 { get; private set; }
		public float band8 { get; private set; }
		public float band10 { get; private set; }
		public float band12pt5 { get; private set; }
		public float band16 { get; private set; }
		public float band20 { get; private set; }
		public float band25 { get; private set; }
		public float band31pt5 { get; private set; }
		public float band40 { get; private set; }
		public float band50 { get; private set; }
		public float band63 { get; private set; }
		public float band80 { get; private set; }
		public float band100 { get; private set; }
		public float band125 { get; private set; }
		public float band160 { get; private set; }
		public float band200 { get; private set; }
		public float band250 { get; private set; }
		public float band315 { get; private set; }
		public float band400 { get; private set; }
		public float band500 { get; private set; }
		public float band630 { get; private set; }
		public float band800 { get; private set; }
		public float band1k { get; private set; }
		public float band1pt25k { get; private set; }
		public float band1pt6k { get; private set; }
		public float band2k { get; private set; }
		public float band2pt5k { get; private set; }
		public float band3pt15k { get; private set; }
		public float band4k { get; private set; }
		public float band5k { get; private set; }
		public float band6pt3k { get; private set; }
		public float band8k { get; private set; }
		public float band10k { get; private set; }
		public float band12pt5k { get; private set; }
		public float band16k { get; private set; }
		public float band20k { get; private set; }

		public ThirdOctaveBandColumn(string name, 
			float band6pt3, float band8, float band10, float band12pt5, 
			float band16, float band20, float band25, float band31pt5, 
			float band40, float band50, float band63, float band80, 
			float band100, float band125, float band160, float band200, 
			float band250, float band315, float band400, float band500, 
			float band630, float band800, 
			float band1k, float band1pt25k, float band1pt6k, float band2k, 
			float band2pt5k, float band3pt15k, 
			float band4k, float band5k, float band6pt3k, 
			float band8k, float band10k, float band12pt5k, 
			float band16k, float band20k) {
			this.name = name;
			lValue = (float)Convert.ToDouble(name.TrimStart('L'));
			this.band6pt3 = band6pt3;
			this.band8 = band8;
			this.band10 = band10;
			this.band12pt5 = band12pt5;
			this.band16 = band16;
			this.band20 = band20;
			this.band25 = band25;
			this.band31pt5 = band31pt5;
			this.band40 = band40;
			this.band50 = band50;
			this.band63 = band63;
			this.band80 = band80;
			this.band100 = band100;
			this.band125 = band125;
			this.band160 = band160;
			this.band200 = band200;
			this.band250 = band250;
			this.band315 = band315;
			this.band400 = band400;
			this.band500 = band500;
			this.band630 = band630;
			this.band800 = band800;
			this.band1k = band1k;
			this.band1pt25k = band1pt25k;
			this.band1pt6k = band1pt6k;
			this.band2k = band2k;
			this.band2pt5k = band2pt5k;
			this.band3pt15k = band3pt15k;
			this.band4k = band4k;
			this.band5k = band5k;
			this.band6pt3k = band6pt3k;
			this.band8k = band8k;
			this.band10k = band10k;
			this.band12pt5k = band12pt5k;
			this.band16k = band16k;
			this.band20k = band20k;
		}
	}

	/// <summary>
	/// One graph point: a labelled value grouped by lnGroup, set once in the constructor.
	/// </summary>
	public class GraphDataObject {
		public string name { get; private set; }
		public float value { get; private set; }
		public string lnGroup { get; private set; }
		public GraphDataObject(string name, float value, string lnGroup) {
			this.name = name;
			this.value = value;
			this.lnGroup = lnGroup;
		}
	}
}
