using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using SolvoZo.AnalysisModules;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Report;
using SolvoZo.Goldfish;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Report;
using SolvoZo.GUILibrary.Resources;
using Telerik.Reporting;
using Telerik.Reporting.Processing;
using Xunit;
using static Goldfish.Tests.GoldfishCoreDataTests;

namespace Goldfish.Tests
{
    /// <summary>
    /// The report jobs as the report wizard joins them: the reports ReportsPage1 lists from
    /// the settings database, a measurement's quick report and a group's report made by their
    /// generators from the shipped definitions and rendered to PDF, and the Ln module's report data.
    /// </summary>
    [Collection(GoldfishCoreTests.COLLECTION)]
    public class ReportJobTests
    {
        /// <summary>
        /// Fixed start time, so each stored measurement has the same times on every run.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2024, 3, 5, 8, 0, 0);

        /// <summary>ReportsPage1's query: the file names of a category's reports, without extension.</summary>
        private static List<string> ReportList(GoldfishCore core, int category)
        {
            var names = new List<string>();
            DBConnection connection = core.SettingsDatabase;
            connection.Open();
            DBCommand command = new DBCommand("SELECT ID, Name, Description, Details, Filename FROM Report WHERE Category = @Category");
            command.AddParameter("@Category", category);
            DBReader reader = connection.ExecuteReader(command);
            while (reader.Read())
            {
                // Filename is relative to REPORTS_DIR. Only column 4 is read; the other selected
                // columns go unused here.
                string file = Path.Combine(ReportGenerator.REPORTS_DIR, reader.GetString(4));
                // Each listed file must load as a definition with at least one data source. A
                // missing or foreign file throws here rather than reaching the name list.
                Assert.NotEmpty(ReportGenerator.GetDataSources(file));
                names.Add(Path.GetFileNameWithoutExtension(file));
            }
            reader.Close();
            connection.Close();
            return names;
        }

        private static string Pdf(Telerik.Reporting.Report report)
        {
            RenderingResult result = new ReportProcessor().RenderReport("PDF", new InstanceReportSource { ReportDocument = report }, null);
            // Code page 28591 (ISO-8859-1) turns every byte into exactly one char, so the binary
            // PDF decodes without loss. Its string literals, such as (Run 1), can then be searched
            // as text.
            return Encoding.GetEncoding(28591).GetString(result.DocumentBytes);
        }

        /// <summary>
        /// ImageManager reads the images (the reports' logo) beside the process's exe, here the test
        /// host's: it is pointed at those beside the tests.
        /// </summary>
        private static void ImagesBesideTests()
        {
            // IMAGE_DIR is private and static, so the value set here stays for every later use in
            // this domain.
            typeof(ImageManager).GetField("IMAGE_DIR", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images") + Path.DirectorySeparatorChar);
        }

        /// <summary>
        /// The name "Shift B" is what the group report checks look for as a whole line.
        /// </summary>
        private static GoldfishGroup StoredGroup(GoldfishCore core, params BasicMeasurement[] records)
        {
            GoldfishGroup group = new GoldfishGroup { Name = "Shift B" };
            core.CreateGroup(group);
            foreach (int id in Store(core, records))
            {
                Link(core, group, id);
            }
            return group;
        }

        [Fact]
        public void ReportList_HasTheReportsTheCodeNames_UnderTheirCategory()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    // The names the measurement view's quick reports and menus hand to ShowReport.
                    Assert.Subset(new HashSet<string>(ReportList(core, 1)), new HashSet<string> { "MeasurementSummaryReport", "TimeHistoryReport",
                        "OctaveReport", "ThirdOctaveReport", "OctaveNCReport", "OctaveNRReport", "HearingDefenderReport",
                        "HearingDefenderListReport", "HearingDefenderMarkerListReport" });
                    List<string> groupReports = ReportList(core, 2);
                    Assert.Contains("GroupSummaryReport", groupReports);
                    // The measurement summary must appear only under category 1, never under
                    // category 2.
                    Assert.DoesNotContain("MeasurementSummaryReport", groupReports);
                }
            });
        }

        [Fact]
        public void QuickReport_MeasurementSummary_RendersTheStoredMeasurementsValues()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                ImagesBesideTests();
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    // 85.25 is exact in a float, so the rendered "85.25" can be matched with no
                    // rounding.
                    GoldfishMeasurement measurement = core.LoadMeasurements(StoredGroup(core, Download(1, T0, TimeSpan.FromMinutes(30), 85.25f))).Single();
                    measurement.LoadDetails(core.MainDatabaseReadOnly);

                    var generator = new MeasurementReportGenerator(ReportGenerator.REPORTS_DIR + "MeasurementSummaryReport.trdx", core) { Measurement = measurement };
                    string pdf = Pdf(generator.Generate());

                    Assert.Contains("(Measurement Summary)", pdf);
                    Assert.Contains("(Run 1)", pdf);
                    Assert.Contains("LAeq: 85.25;", pdf);
                    Assert.True(generator.HasData);
                }
            });
        }

        [Fact]
        public void GroupReport_OfAStoredGroup_ListsItsMeasurements()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                ImagesBesideTests();
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    // 82.5 and 91.5 are exact in a float, so their rendered text can be matched as
                    // written.
                    GoldfishGroup group = StoredGroup(core, Download(1, T0, TimeSpan.FromHours(1), 82.5f), Download(2, T0.AddHours(1), TimeSpan.FromHours(1), 91.5f));
                    IList<GoldfishMeasurement> measurements = core.LoadMeasurements(group);
                    foreach (GoldfishMeasurement measurement in measurements)
                    {
                        measurement.LoadDetails(core.MainDatabaseReadOnly);
                    }
                    var table = new List<SummaryViewInfo.Panel.OptionalDataType> { new SummaryViewInfo.Panel.OptionalDataType { Primary = "LAeq" } };

                    var generator = new GroupReportGenerator(ReportGenerator.REPORTS_DIR + "GroupSummaryReport.trdx", core)
                    {
                        Group = group,
                        Measurements = measurements,
                        SummaryStyle = new GroupSummaryViewInfo { Table = table, Graph = table },
                    };
                    // The PDF is split at line feeds so each check can match a whole line. "(Shift
                    // B) ' " must be an entire line, not part of one.
                    string[] lines = Pdf(generator.Generate()).Split('\n');

                    Assert.Contains("(Shift B) ' ", lines);
                    // Rows are told apart by their opening "(Name: Run n;", so each value is
                    // checked against its own measurement.
                    Assert.Contains(lines, l => l.StartsWith("(Name: Run 1;") && l.Contains("LAeq: 82.5;"));
                    Assert.Contains(lines, l => l.StartsWith("(Name: Run 2;") && l.Contains("LAeq: 91.5;"));
                }
            });
        }

        [Fact]
        public void GroupReport_GeneratedAgain_KeepsItsData()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                ImagesBesideTests();
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    GoldfishGroup group = StoredGroup(core, Download(1, T0, TimeSpan.FromHours(1), 82.5f));
                    IList<GoldfishMeasurement> measurements = core.LoadMeasurements(group);
                    measurements[0].LoadDetails(core.MainDatabaseReadOnly);
                    var table = new List<SummaryViewInfo.Panel.OptionalDataType> { new SummaryViewInfo.Panel.OptionalDataType { Primary = "LAeq" } };
                    var generator = new GroupReportGenerator(ReportGenerator.REPORTS_DIR + "GroupSummaryReport.trdx", core)
                    {
                        Group = group,
                        Measurements = measurements,
                        SummaryStyle = new GroupSummaryViewInfo { Table = table, Graph = table },
                    };
                    // This first result is dropped; only the second generation is rendered and
                    // checked.
                    generator.Generate();

                    // As the wizard's page 3 does when it loads again: the same generator, its data kept under its id.
                    string[] lines = Pdf(generator.Generate()).Split('\n');

                    Assert.Contains("(Shift B) ' ", lines);
                    Assert.Contains(lines, l => l.StartsWith("(Name: Run 1;") && l.Contains("LAeq: 82.5;"));
                }
            });
        }

        [Fact]
        public void LnReport_ShowsTheNameTimesAndTitleOfItsData()
        {
            Type data = typeof(ThirdLnReportData);
            // ThirdLnReportData keeps these values in private static fields. They are set directly
            // and stay set for later code in the same process.
            Action<string, object> set = (field, value) => data.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);
            set("name", "Compressor");
            set("duration", TimeSpan.FromMinutes(5));
            set("instrument", "G300001");
            set("tableTitle", "1/1 Octave Bands");

            List<string> text = new OctaveLnReport().ReportText().ToList();

            Assert.Contains("Compressor", text);
            Assert.Contains("00:05:00", text);
            Assert.Contains("G300001", text);
            Assert.Contains("1/1 Octave Bands", text);
            // No text may be left as an unbound "=Fields." expression; every field shown must take
            // its value from the data.
            Assert.DoesNotContain(text, line => line.StartsWith("=Fields."));
        }
    }
}
