using System;
using System.Collections.Generic;
using System.Linq;

using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Extra;
using SolvoZo.Goldfish;
using SolvoZo.Goldfish.Data.ImportExport;

namespace SolvoZo.Betta.Instrument {
	partial class RC110 {
		/// <summary>
		/// Turns the file the reader sent (its "LG" listing) into the doseBadge measurements: for
		/// each record a measurement (number, start, badge and reader, the badge's last factory
		/// calibration) followed by the time histories of its one-minute channels (channel 1,
		/// the second channel, peak) and their pause and overload markers, as dBLink files are read.
		/// </summary>
		private IList<Measurement> ReaderFileTodBMeasurements(GoldfishCore core, string fileName) {
			ReaderDownloadHelper helper = new ReaderDownloadHelper();
			List<Measurement> result = new List<Measurement>();
			int num = 1;
			foreach (Dictionary<string, string> record in helper.parseReaderFile(fileName)) {
				DateTime start = DateTime.Parse(record["Measurement"], Converter.INTERNAL_CULTURE);
				Integrator integrator = GetIntegratorObject(helper.getDictValue(record, "Settings"));

				List<Measurement> timeHistory = new List<Measurement>();
				if (helper.getDictValue(record, "60 Second Time History Data") != "") {
					DoseBadgeDataHelper.TimeHistory(helper.getTimeHistoryChannel1(record, integrator), timeHistory, null, integrator, Integrator.ISO_LAEQ);
					if (helper.getDictValue(record, "60 Second Thre Data") != "" || helper.getDictValue(record, "60 Second Dual Data") != "") {
						DoseBadgeDataHelper.TimeHistory(helper.getTimeHistoryChannel2(record, integrator), timeHistory, null, integrator, integrator);
					}
					if (helper.getDictValue(record, "60 Second Peak Data") != "") {
						DoseBadgeDataHelper.TimeHistory(helper.GetPeak(record), timeHistory, "LCPeak", null, null);
					}
				}
				timeHistory = RemoveDuplicateMarkers(timeHistory);

				DateTime end = timeHistory.OfType<TimeHistoryMeasurement>().Select(x => x.End).DefaultIfEmpty(start).Max();
				BasicMeasurement m = new BasicMeasurement();
				m.TypeName = "Measurement";
				m.Add(new BasicValue("Name", helper.getDictValue(record, "#")));
				// The download window lists and the core stores measurements by their sequence
				// number: the records are numbered from 1 in the reader's order, as dBLink's are.
				m.Add(new BasicValue("SequenceNum", num++));
				m.Add(new BasicValue("StartTime", start));
				m.Add(new BasicValue("EndTime", end));
				m.Add(new BasicValue("Type", "doseBadge"));
				m.Add(new BasicValue("Instrument", helper.getDictValue(record, "dBSerial")));
				m.Add(new BasicValue("Instrument2", helper.getDictValue(record, "ReaderSerial")));
				DateTime recalDue;
				if (DateTime.TryParse(helper.getDictValue(record, "dBRecal"), Converter.INTERNAL_CULTURE, System.Globalization.DateTimeStyles.None, out recalDue)) {
					m.Add(new BasicValue("LastFactoryCal", recalDue.AddYears(-1).Date));
				}
				m.ParameterData = "NoOL;DLFinalised";
				result.Add(m);
				result.AddRange(timeHistory);
			}
			return result;
		}
	}
}
