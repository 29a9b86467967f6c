using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Drawing;
using SolvoZo.Betta.Report;
using SolvoZo.Goldfish;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Report;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// What the group view and the organisation view are handed (issue 21): a group report's data
    /// as GroupReportGenerator keeps it from what the group view's report tab sets (its measurements
    /// and the two compared ones), and every measurement with its place, person and project as the organisation view
    /// sorts them. Each runs in the core's own domain (GoldfishCoreTests).
    /// </summary>
    [Collection(GoldfishCoreTests.COLLECTION)]
    public class GroupViewTests
    {
        private static readonly DateTime T0 = new DateTime(2024, 6, 3, 9, 0, 0);

        private const string Definition = @"<?xml version=""1.0"" encoding=""utf-8""?>
<Report Name=""Group"">
  <DataSources>
    <ObjectDataSource Name=""list"" DataSource=""SolvoZo.Goldfish.Report.GroupBasicReportData, AnalyzerPlus"" DataMember=""MeasurementList"" />
    <ObjectDataSource Name=""compare"" DataSource=""SolvoZo.Goldfish.Report.ComparisonReportData, AnalyzerPlus"" DataMember=""ComparisonList"" />
  </DataSources>
  <Items>
    <DetailSection Name=""detail"">
      <Items>
        <Table Name=""measurements"" DataSource=""list"" />
        <Table Name=""comparison"" DataSource=""compare"" />
      </Items>
    </DetailSection>
  </Items>
</Report>";

        /// <summary>Stores the records as the download window does and gives their IDs, in order.</summary>
        private static int[] Store(GoldfishCore core, params BasicMeasurement[] records)
        {
            using (ManualResetEventSlim stored = new ManualResetEventSlim())
            {
                GoldfishCore.StoringCompleteHandler done = type => { if (type == "Measurement") stored.Set(); };
                core.StoringComplete += done;
                core.StoreMeasurementsNow(records);
                Assert.True(stored.Wait(30000), "the storage thread stored nothing");
                core.StoringComplete -= done;
            }
            return records.Select(r => core.CurrentDownloadIdList[(int)r.Get("SequenceNum").Value]).ToArray();
        }

        private static BasicMeasurement Download(int number, DateTime start, params AcousticValue[] values)
        {
            BasicMeasurement record = new BasicMeasurement();
            record.TypeName = "Measurement";
            record.Add(new BasicValue("Name", "Run " + number));
            record.Add(new BasicValue("StartTime", start));
            record.Add(new BasicValue("EndTime", start.AddMinutes(15)));
            record.Add(new BasicValue("Instrument", "G300001"));
            record.Add(new BasicValue("SequenceNum", number));
            record.Add(new BasicValue("Type", "Basic"));
            foreach (AcousticValue value in values)
                record.Add(value);
            return record;
        }

        private static void Link(GoldfishCore core, GoldfishGroup group, int measurementId)
        {
            DBCommand command = new DBCommand("INSERT INTO GroupLink (GroupID, Measurement) VALUES (@Group, @ID)");
            command.AddParameter("@Group", group.Id);
            command.AddParameter("@ID", measurementId);
            core.ExecuteQuery(command);
        }

        [Fact]
        public void GroupReport_ListsTheGroupsMeasurements_AndTheDifferenceOfTheTwoCompared()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    GoldfishGroup group = new GoldfishGroup { Name = "Line 2" };
                    core.CreateGroup(group);
                    int[] ids = Store(core,
                        Download(1, T0, new AcousticValue("LAeq", 80f, "dB"), new AcousticValue("LCPeak", 120f, "dB")),
                        Download(2, T0.AddHours(1), new AcousticValue("LAeq", 83.5f, "dB")));
                    foreach (int id in ids)
                        Link(core, group, id);
                    List<GoldfishMeasurement> measurements = core.LoadMeasurements(group).OrderBy(m => m.StartTime).ToList();
                    group.LoadDetails(core.MainDatabaseReadOnly, measurements);

                    string file = Path.Combine(Path.GetTempPath(), "group-" + Guid.NewGuid().ToString("N") + ".trdx");
                    File.WriteAllText(file, Definition);
                    try
                    {
                        // The data GroupReportGenerator keeps under the report id, from what GroupControl's
                        // report tab hands it (the group, its measurements, the summary view, the two compared).
                        GroupSummaryViewInfo summary = new GroupSummaryViewInfo
                        {
                            Name = "Basic",
                            Table = new[] { "LAeq", "LCPeak" }.Select(v => new SummaryViewInfo.Panel.OptionalDataType { Primary = v }).ToList(),
                            Graph = new List<SummaryViewInfo.Panel.OptionalDataType>()
                        };
                        int reportId = ReportDataManager.CreateId();
                        ReportDataManager.Add(reportId, new GroupBasicReportData
                        {
                            Group = group,
                            Measurements = measurements,
                            SummaryView = summary,
                            Series = measurements.ToDictionary(m => m, m => new List<SeriesBase>()),
                            Markers = measurements.ToDictionary(m => m, m => new List<Marker>())
                        });
                        ReportDataManager.Add(reportId, new ComparisonReportData { MeasurementLeft = measurements[0], MeasurementRight = measurements[1], SummaryView = summary });
                        Telerik.Reporting.Report report = ReportGenerator.LoadReportFromFile(file);
                        ReportGenerator.SetDataSourceReportId(report, reportId);
                        List<string> text = report.ReportText().ToList();

                        Assert.Contains(text, line => line.Contains("Run 1"));
                        Assert.Contains(text, line => line.Contains("Run 2"));
                        // LAeq is in both (right minus left: 83.5 - 80); LCPeak only on the left gives no row.
                        string laeq = Assert.Single(text, line => line.Contains("Diff:"));
                        Assert.Contains("Value1: 80", laeq);
                        Assert.Contains("Value2: 83.5", laeq);
                        Assert.Contains("Diff: 3.5", laeq);
                    }
                    finally
                    {
                        File.Delete(file);
                    }
                }
            });
        }

        [Fact]
        public void EveryMeasurement_ComesWithThePlacePersonAndProjectTheOrganisationViewListsItUnder()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    Person person = new Person { FirstNames = "Ann", LastName = "Lee" };
                    Place place = new Place { Name = "Press shop" };
                    Project project = new Project { Name = "Survey" };
                    Assert.True(core.AddPerson(person));
                    Assert.True(core.AddPlace(place));
                    Assert.True(core.AddProject(project));
                    BasicMeasurement sorted = Download(1, T0, new AcousticValue("LAeq", 80f, "dB"));
                    sorted.Add(new BasicValue("Person", person.Id));
                    sorted.Add(new BasicValue("Place", place.Id));
                    sorted.Add(new BasicValue("Project", project.Id));
                    int[] ids = Store(core, sorted, Download(2, T0.AddHours(1), new AcousticValue("LAeq", 70f, "dB")));
                    GoldfishGroup group = new GoldfishGroup { Name = "Day" };
                    core.CreateGroup(group);
                    Link(core, group, ids[0]);
                    core.Reload();

                    // As Main's ShowOrganisationTab hands them to OrganisationView.AllMeasurements.
                    List<GoldfishMeasurement> all = core.LoadMeasurements(GoldfishMeasurementLoadingType.All, TimeSpan.Zero).ToList();

                    Assert.Equal(new[] { ids[0], ids[1] }, all.Select(m => m.Id).Distinct().OrderBy(i => i));
                    GoldfishMeasurement first = all.First(m => m.Id == ids[0]);
                    // The view adds it to the very place, person and project its lists show.
                    Assert.Same(core.Places.Single(), first.Place);
                    Assert.Same(core.People.Single(), first.Person);
                    Assert.Same(core.Projects.Single(), first.Project);
                    GoldfishMeasurement second = all.First(m => m.Id == ids[1]);
                    Assert.Null(second.Place);
                    Assert.Null(second.Person);
                    Assert.Null(second.Project);
                }
            });
        }
    }
}
