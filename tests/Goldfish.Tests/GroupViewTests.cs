using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Report;
using SolvoZo.Goldfish;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Report;
using SolvoZo.GUILibrary.Resources;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// What the group view and the organisation view are handed (issue 21): the comparison report of
    /// the two measurements the group view's comparison tab chose, through GroupReportGenerator as its
    /// report tab sets it up, and every measurement with its place, person and project as the organisation view
    /// sorts them. Each runs in the core's own domain (GoldfishCoreTests).
    /// </summary>
    [Collection(GoldfishCoreTests.COLLECTION)]
    public class GroupViewTests
    {
        private static readonly DateTime T0 = new DateTime(2024, 6, 3, 9, 0, 0);

        /// <summary>A downloaded record of 15 minutes with its LAeq and any further values.</summary>
        private static BasicMeasurement Download(int number, DateTime start, float laeq, params AcousticValue[] values)
        {
            BasicMeasurement record = GoldfishCoreDataTests.Download(number, start, TimeSpan.FromMinutes(15), laeq);
            foreach (AcousticValue value in values)
                record.Add(value);
            return record;
        }

        [Fact]
        public void ComparisonReport_OfTheTwoComparedMeasurements_GivesRightMinusLeft_ForTheValuesBothHave()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                // ImageManager reads the reports' logo beside the process's exe: here the images beside the tests.
                typeof(ImageManager).GetField("IMAGE_DIR", BindingFlags.NonPublic | BindingFlags.Static)
                    .SetValue(null, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "images") + Path.DirectorySeparatorChar);
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    GoldfishGroup group = new GoldfishGroup { Name = "Line 2" };
                    core.CreateGroup(group);
                    int[] ids = GoldfishCoreDataTests.Store(core,
                        Download(1, T0, 80f, new AcousticValue("LCPeak", 120f, "dB")),
                        Download(2, T0.AddHours(1), 83.5f));
                    foreach (int id in ids)
                        GoldfishCoreDataTests.Link(core, group, id);
                    List<GoldfishMeasurement> measurements = core.LoadMeasurements(group).OrderBy(m => m.StartTime).ToList();
                    group.LoadDetails(core.MainDatabaseReadOnly, measurements);
                    var table = new[] { "LAeq", "LCPeak" }.Select(v => new SummaryViewInfo.Panel.OptionalDataType { Primary = v }).ToList();

                    // As GroupControl's report tab sets up the generator, the comparison tab's two measurements chosen.
                    GroupReportGenerator generator = new GroupReportGenerator(ReportGenerator.REPORTS_DIR + "ComparisonReport.trdx", core)
                    {
                        Group = group,
                        Measurements = measurements,
                        SummaryStyle = new GroupSummaryViewInfo { Name = "Basic", Table = table, Graph = table },
                        ComparisonLeft = measurements[0],
                        ComparisonRight = measurements[1]
                    };
                    List<string> text = generator.Generate().ReportText().ToList();

                    Assert.Contains("Run 1", text);
                    Assert.Contains("Run 2", text);
                    // LAeq is in both (83.5 - 80); LCPeak, on the left only, gives no row.
                    string laeq = Assert.Single(text, line => line.Contains("Diff:"));
                    Assert.Contains("Value1: 80", laeq);
                    Assert.Contains("Value2: 83.5", laeq);
                    Assert.Contains("Diff: 3.5", laeq);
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
                    BasicMeasurement sorted = Download(1, T0, 80f);
                    sorted.Add(new BasicValue("Person", person.Id));
                    sorted.Add(new BasicValue("Place", place.Id));
                    sorted.Add(new BasicValue("Project", project.Id));
                    int[] ids = GoldfishCoreDataTests.Store(core, sorted, Download(2, T0.AddHours(1), 70f));
                    GoldfishGroup group = new GoldfishGroup { Name = "Day" };
                    core.CreateGroup(group);
                    GoldfishCoreDataTests.Link(core, group, ids[0]);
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
