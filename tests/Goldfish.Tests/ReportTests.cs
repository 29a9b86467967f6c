using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.Report;
using SolvoZo.Goldfish;
using SolvoZo.Goldfish.Report;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// A report definition loaded and bound to the data a generator keeps under a report id, and the
    /// marker group values the measurement report and marker list show.
    /// </summary>
    public class ReportTests
    {
        private static readonly DateTime T0 = new DateTime(2024, 5, 1, 10, 0, 0);

        /// <summary>
        /// The smallest definition both entry points accept: one object data source, one visible
        /// parameter and a table bound to the source. GetDataSources returns the source type's
        /// short name.
        /// </summary>
        private const string Definition = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Report Name=""Defenders"">
  <DataSources>
    <ObjectDataSource Name=""defenders"" DataSource=""SolvoZo.Goldfish.Report.GroupDefenderReportData, AnalyzerPlus"" DataMember=""SuitableDefenderList"" />
  </DataSources>
  <ReportParameters>
    <ReportParameter Name=""Title"" Text=""Title"" Visible=""True"" />
  </ReportParameters>
  <Items>
    <DetailSection Name=""detail"">
      <Items>
        <Table Name=""table"" DataSource=""defenders"" />
      </Items>
    </DetailSection>
  </Items>
</Report>";

        [Fact]
        public void LoadedReport_ShowsTheDataKeptUnderItsReportId()
        {
            // A unique temp name per run keeps runs apart. The finally block deletes the file
            // whichever assert fails.
            string file = Path.Combine(Path.GetTempPath(), "report-" + Guid.NewGuid().ToString("N") + ".trdx");
            File.WriteAllText(file, Definition);
            try
            {
                Assert.Equal(new[] { "GroupDefenderReportData" }, ReportGenerator.GetDataSources(file));

                Telerik.Reporting.Report report = ReportGenerator.LoadReportFromFile(file);
                Assert.True(report.ReportParameters["Title"].Visible);

                // Another entry is added first, so the report shows "Muff 30" only if it is bound
                // to its own id. Binding to whichever data came first would show "Other".
                int other = ReportDataManager.CreateId();
                ReportDataManager.Add(other, new GroupDefenderReportData { SuitableDefenders = new List<HearingDefender> { new HearingDefender { Name = "Other" } } });
                int reportId = ReportDataManager.CreateId();
                ReportDataManager.Add(reportId, new GroupDefenderReportData { SuitableDefenders = new List<HearingDefender> { new HearingDefender { Name = "Muff 30" } } });
                ReportGenerator.SetDataSourceReportId(report, reportId);

                List<string> text = report.ReportText().ToList();
                Assert.Contains(text, line => line.Contains("Name: Muff 30"));
                Assert.DoesNotContain(text, line => line.Contains("Name: Other"));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void ReportFile_ThatIsNoDefinitionOrMissing_IsRefused()
        {
            string file = Path.Combine(Path.GetTempPath(), "report-" + Guid.NewGuid().ToString("N") + ".trdx");
            try
            {
                File.WriteAllText(file, "<Book />");
                // Well-formed XML that is not a Report and text that is not XML are both refused
                // with UnsupportedVersionException.
                Assert.Throws<UnsupportedVersionException>(() => ReportGenerator.GetDataSources(file));
                File.WriteAllText(file, "not xml");
                Assert.Throws<UnsupportedVersionException>(() => ReportGenerator.LoadReportFromFile(file));
            }
            finally
            {
                File.Delete(file);
            }
            // Once the file is deleted, any IOException subtype, such as FileNotFoundException, is
            // accepted.
            Assert.ThrowsAny<IOException>(() => ReportGenerator.GetDataSources(file));
        }

        [Fact]
        public void CoverText_OfTheReportWizard_HasItsPlaceholdersReplaced()
        {
            // The report wizard's page 3 fills each cover page text so (the page itself needs WPF).
            var coverText = (Func<string, string>)(text => (string)typeof(GoldfishCore).Assembly
                .GetType("SolvoZo.Goldfish.Client.Reports.ReportsPage3")
                .GetMethod("CoverText", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { text, "Report - Group Summary", "Group Summary", "The group's values" }));

            // CoverText takes the text, then title, name and description: {ReportTitle} maps to
            // the second argument and {ReportName} to the third.
            Assert.Equal("Group Summary", coverText("{ReportName}"));
            Assert.Equal("Report - Group Summary", coverText("{ReportTitle}"));
            Assert.Equal("The group's values", coverText("{ReportDescription}"));
            Assert.Equal(DateTime.Now.ToString("dddd dd MMMM yyyy"), coverText("{TextDate}"));
            Assert.Equal("Northwind Acoustics NoiseTools", coverText("{NoiseTools}"));
            Assert.Equal("Northwind Acoustics SoundSuite", coverText("{AnalyzerPlus}"));
            Assert.Equal(DateTime.Now.ToShortDateString() + " Group Summary", coverText("{ShortDate} {ReportName}"));
            // Null text comes back as null, not as an empty string.
            Assert.Null(coverText(null));
        }

        private static List<SeriesBase> Series()
        {
            var series = new TimeHistorySeries("LAeq", GraphLineStyle.Line, Graph.LineWidthTimeHistory, Color.Black,
                GraphApproximationType.NoApproximation, GraphRecalculationType.Lave, null);
            // 1 s samples: 70 dB for 10 s, then 80 dB for 10 s.
            series.AddBlock(T0, 1, Enumerable.Repeat(70f, 10).Concat(Enumerable.Repeat(80f, 10)).ToList());
            return new List<SeriesBase> { series };
        }

        private static Marker Marker(int fromSecond, int toSecond)
        {
            // Markers are given in seconds after T0, the first sample of Series.
            return new Marker { Start = T0.AddSeconds(fromSecond), End = T0.AddSeconds(toSecond) };
        }

        [Fact]
        public void MarkerGroupValues_AreTheLeqOverAllTheMarkersTogether()
        {
            bool incomplete = false, overallIncrease = false;
            double seconds = 0;
            IList<AcousticValue> values = Graph.GetMarkerGroupSummaryValues(new List<Marker> { Marker(0, 2), Marker(10, 12) }, Series(),
                false, 0f, ref incomplete, ref overallIncrease, null, ref seconds);

            // 70, 70, 80, 80 dB: 10 log10((2 * 10^7 + 2 * 10^8) / 4) = 77.40 dB
            Assert.Equal(77.40f, ValueHelper.ToSingle(values.Single()), 2);
            // Marker(0, 2) takes the samples at 0 and 1 s, so its end is exclusive. Two markers of
            // two samples each give 4 s.
            Assert.Equal(4, seconds);
            Assert.False(incomplete);
        }

        [Fact]
        public void MarkerGroupValues_CountOverlapsOnceOnlyWhenCombined()
        {
            bool incomplete = false, overallIncrease = false;
            double combined = 0, separate = 0;
            var overlapping = new List<Marker> { Marker(0, 4), Marker(2, 6) };
            // The third argument joins overlapping markers first. 0–4 and 2–6 overlap in 2–4, so
            // joined they cover 0–6 = 6 s, and taken apart 4 + 4 = 8 s.
            Graph.GetMarkerGroupSummaryValues(overlapping, Series(), true, 0f, ref incomplete, ref overallIncrease, null, ref combined);
            Graph.GetMarkerGroupSummaryValues(overlapping, Series(), false, 0f, ref incomplete, ref overallIncrease, null, ref separate);
            Assert.Equal(6, combined);
            Assert.Equal(8, separate);

            // No markers: no value (NaN, shown as 0) and the result is marked incomplete.
            double none = 0;
            IList<AcousticValue> empty = Graph.GetMarkerGroupSummaryValues(new List<Marker>(), Series(), false, 0f, ref incomplete, ref overallIncrease, null, ref none);
            Assert.True(float.IsNaN(ValueHelper.ToSingle(empty.Single())));
            Assert.True(incomplete);
        }
    }
}
