using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolvoZo.Betta.Report;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Goldfish.Client;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// Issue 13: the rules under the client's data views that need no WPF type. (The grid's
    /// Leq and Lavg sums run over GoldfishMeasurement, which holds WPF images, so they are not
    /// run here; the integrator equality their Lavg sum rests on is.)
    /// </summary>
    public class ClientViewsTests
    {
        private class Row
        {
            public TimeSpan Duration { get; set; }
        }

        [Fact]
        public void TimeSpanSum_AddsTheDurationsOfTheRows()
        {
            var rows = new List<Row>
            {
                new Row { Duration = TimeSpan.FromSeconds(90) },
                new Row { Duration = TimeSpan.FromHours(1) },
                new Row { Duration = TimeSpan.FromSeconds(30) },
            };
            var sum = new TimeSpanSumFunction { SourceField = "Duration" };
            Assert.Equal(TimeSpan.FromSeconds(3720), sum.Compute(rows));
            Assert.Equal(TimeSpan.Zero, new List<Row>().Sum<Row, TimeSpan>(x => x.Duration));
        }

        [Fact]
        public void LavgSum_IntegratorsReadForTwoMeasurementsAreTheSameWhenMeasuredAlike()
        {
            // Each measurement reads its own integrator from its rows' parameter data; the Lavg
            // sum of a list combines them only when they are the same (integ != integrator).
            string hc = Integrator.OSHA_HC.ToDBParamData();
            Integrator first = Integrator.GetIntegratorByTypeString("Lavg_OSHAHC", new List<Integrator> { Integrator.FromDBParamData(hc) });
            Integrator second = Integrator.GetIntegratorByTypeString("Lavg_OSHAHC", new List<Integrator> { Integrator.FromDBParamData(hc) });
            Assert.NotNull(first);
            Assert.False(first != second);

            var otherThreshold = new Integrator(Integrator.OSHA_HC) { threshold = 85 };
            Assert.True(first != Integrator.FromDBParamData(otherThreshold.ToDBParamData()));
            Assert.True(first != null);
            Assert.False((Integrator)null != null);
        }

        [Fact]
        public void ReportWizard_TheReportFilesParametersAndDataSources_ReadTheDataRegisteredUnderTheReportsId()
        {
            string dir = Path.Combine(Path.GetTempPath(), "views-reports-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string file = Path.Combine(dir, "Noise.trdx");
                File.WriteAllText(file,
                    "<Report Name=\"Noise\" xmlns=\"http://example/reporting\"><DataSources>" +
                    "<ObjectDataSource Name=\"ds\" DataSource=\"Goldfish.Tests.NoiseReportData, Goldfish.Tests\" DataMember=\"Rows\"/></DataSources>" +
                    "<ReportParameters><ReportParameter Name=\"AlwaysShowNotes\" Type=\"Boolean\" Visible=\"True\" Text=\"Notes\">" +
                    "<Value><String>False</String></Value></ReportParameter></ReportParameters></Report>");

                // the wizard filters its list by the data classes a report reads
                Assert.Equal(new[] { "NoiseReportData" }, ReportGenerator.GetDataSources(file));

                // the wizard's second step edits the visible parameters; Generate hands them on
                var generator = new ReportGenerator(file, null);
                Assert.True(generator.Parameters["AlwaysShowNotes"].Visible);
                Assert.Equal(false, generator.Parameters["AlwaysShowNotes"].Value);
                generator.Parameters["AlwaysShowNotes"].Value = true;
                Telerik.Reporting.Report report = generator.Generate();
                Assert.Equal(true, report.ReportParameters["AlwaysShowNotes"].Value);

                // a generator registers its data under a new ID and points the report at it
                int id = ReportDataManager.CreateId();
                ReportDataManager.Add(id, new NoiseReportData { Rows = new List<string> { "LAeq 85.2 dB" } });
                ReportGenerator.SetDataSourceReportId(report, id);
                Assert.Contains("LAeq 85.2 dB", report.ReportText());

                // a file that is no report definition is left out of the wizard's list
                string other = Path.Combine(dir, "Other.trdx");
                File.WriteAllText(other, "<Book/>");
                Assert.Throws<UnsupportedVersionException>(() => ReportGenerator.GetDataSources(other));
                Assert.Empty(ReportGenerator.GetDataSources(Path.Combine(dir, "Missing.trdx")));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }

    /// <summary>Report data of the report wizard test: rows read back by the report ID.</summary>
    public class NoiseReportData : ReportData
    {
        public NoiseReportData()
        {
        }

        public NoiseReportData(int reportId)
        {
            Rows = ReportDataManager.Get<NoiseReportData>(reportId).Rows;
        }

        public List<string> Rows { get; set; }
    }
}
