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
    /// What the group view and the organisation view are handed: the comparison report of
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

        /// <summary>GroupControl.ExposureAdd: the item held to the shift, daily as chosen, then the list sorted, chained and set up again.</summary>
        private static void ExposureAdd(List<ExposureMeasurementItem> list, GoldfishMeasurement measurement, bool daily, int shiftSeconds)
        {
            list.Add(new ExposureMeasurementItem(measurement) { Minimum = 0, Maximum = shiftSeconds, Daily = daily });
            list.Sort();
            for (int i = 0; i < list.Count; i++)
            {
                list[i].Previous = i > 0 ? list[i - 1] : null;
                list[i].Next = i + 1 < list.Count ? list[i + 1] : null;
            }
            list.ForEach(item => item.Init());
        }

        [Fact]
        public void ExposureTotal_OfTheGroup_ForTheDailyAndTheWeeklyChoice_OverTheFirstShiftLength()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    GoldfishGroup group = new GoldfishGroup { Name = "Shift" };
                    core.CreateGroup(group);
                    int[] ids = GoldfishCoreDataTests.Store(core,
                        GoldfishCoreDataTests.Download(1, T0, TimeSpan.FromHours(6), 90f),
                        GoldfishCoreDataTests.Download(2, T0.AddHours(6), TimeSpan.FromHours(4), 80f));
                    foreach (int id in ids)
                        GoldfishCoreDataTests.Link(core, group, id);
                    List<GoldfishMeasurement> measurements = core.LoadMeasurements(group).ToList();
                    group.LoadDetails(core.MainDatabaseReadOnly, measurements);

                    // The tab's first choices: daily over 8 h (cmbPeriod's first, 28800 s); the later measurement dragged in first.
                    var daily = new List<ExposureMeasurementItem>();
                    foreach (GoldfishMeasurement measurement in measurements.OrderByDescending(m => m.StartTime))
                        ExposureAdd(daily, measurement, true, 28800);
                    // One after the other, the second cut at the shift's end: 6 h at 90 dB and 2 h at 80 dB.
                    Assert.Equal(new[] { 0.0, 21600.0 }, daily.Select(i => i.Start));
                    Assert.Equal(new[] { 21600.0, 28800.0 }, daily.Select(i => i.End));
                    // 10 lg((21600 10^9 + 7200 10^8) / 28800) = 88.89 dB
                    Assert.Equal(88.89, ExposureMeasurementItem.TotalExposure(true, daily), 2);
                    // Fractional exposure 10^((Lex - 85) / 10): Lex 88.75 gives 2.371, Lex 73.98 (2 h at 80 dB) 0.079.
                    Assert.Equal(new[] { 2.371, 0.079 }, daily.Select(i => i.FracExposure));

                    // Weekly: each day from 0, 6 h (Lex 88.75) and 4 h (Lex 76.99); 10 lg((10^8.875 + 10^7.699) / 5) = 82.04 dB.
                    var weekly = new List<ExposureMeasurementItem>();
                    foreach (GoldfishMeasurement measurement in measurements)
                        ExposureAdd(weekly, measurement, false, 28800);
                    Assert.Equal(new[] { 21600.0, 14400.0 }, weekly.Select(i => i.End - i.Start));
                    Assert.Equal(82.04, ExposureMeasurementItem.TotalExposure(false, weekly), 2);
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
