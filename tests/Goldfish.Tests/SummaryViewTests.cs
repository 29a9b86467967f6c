using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using SolvoZo.Betta.Data;
using SolvoZo.Goldfish;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Report;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// The summary views: the shipped ones, read from summary/ beside the program as Main
    /// reads them, give every instrument family the views the measurement and group windows pick
    /// from, and a view saved as the view editor saves it comes back after them. Each runs in the
    /// core's own domain (GoldfishCoreTests), whose program folder is the tests' and whose data
    /// folder is a temporary one.
    /// </summary>
    [Collection(GoldfishCoreTests.COLLECTION)]
    public class SummaryViewTests
    {
        private static readonly string[] Families = { "NoiseAtWork", "DoseMeter", "Environmental", "NoiseNuisance" };

        /// <summary>Main's loading: every file of the pattern in the folder, deserialised.</summary>
        private static List<T> Load<T>(string folder, string pattern)
        {
            JsonSerializer serializer = new JsonSerializer();
            List<T> views = new List<T>();
            foreach (string file in Directory.GetFiles(folder, pattern))
                using (StreamReader reader = new StreamReader(file))
                    views.Add(serializer.Deserialize<T>(new JsonTextReader(reader)));
            return views;
        }

        /// <summary>MeasurementControl's list: the views of the measurement's family, sorted.</summary>
        private static List<SummaryViewInfo> ForFamily(IEnumerable<SummaryViewInfo> views, string family)
        {
            List<SummaryViewInfo> list = views.Where(v => v.InstrumentFamily.ToUpper() == family.ToUpper()).ToList();
            list.Sort();
            return list;
        }

        [Fact]
        public void ShippedViews_GiveEachFamilyItsViews_AndShowAStoredMeasurementsValues()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                List<SummaryViewInfo> views = Load<SummaryViewInfo>(GoldfishCore.INSTALL_PATH + "summary", "*.measurement.json");
                List<GroupSummaryViewInfo> groupViews = Load<GroupSummaryViewInfo>(GoldfishCore.INSTALL_PATH + "summary", "*.group.json");

                // The view editor copies its templates from the first 11 measurement and 4 group views.
                Assert.Equal(11, views.Count);
                Assert.Equal(new[] { "Environmental_Name", "NoiseAtWorkDose_Name", "NoiseAtWork_Name", "NoiseNuisance_Name" },
                    groupViews.Select(v => v.Name).OrderBy(n => n, System.StringComparer.Ordinal));
                foreach (string family in Families)
                {
                    // A measurement opens on its family's default view; a group on a view with Order under 100.
                    Assert.Single(ForFamily(views, family), v => v.IsDefault && v.TimeHistoryTypes != null);
                    Assert.Contains(groupViews, v => v.InstrumentFamily.Contains(family) && v.Order < 100);
                }

                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    BasicMeasurement record = GoldfishCoreDataTests.Download(1, new System.DateTime(2024, 3, 5, 8, 0, 0), System.TimeSpan.FromHours(1), 85.2f);
                    record.Add(new AcousticValue("LCPeak", 120.1f, "dB"));
                    GoldfishCoreDataTests.Store(core, record);
                    GoldfishMeasurement measurement = core.LoadMeasurements(GoldfishMeasurementLoadingType.All, System.TimeSpan.Zero).Single();
                    measurement.LoadDetails(core.MainDatabaseReadOnly);
                    SummaryViewInfo view = ForFamily(views, measurement.GetInstrumentFamily(core.AllInstrumentsDict)).Single(v => v.IsDefault);

                    // The summary report's panels, as the report generator hands it the window's view.
                    MeasurementBasicReportData data = new MeasurementBasicReportData { Measurement = measurement, SummaryView = view };
                    List<string> text = data.SummarySubReport.Text().ToList();
                    Assert.Contains("85.2 dB", text);
                    Assert.Contains("120.1 dB", text);
                }
            });
        }

        [Fact]
        public void CustomViews_SavedAsTheEditorSavesThem_ComeBackAfterTheShippedViews()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                // CustomSummaryViewHolder: the view as JSON in the user's summary folder, named by name and family.
                string folder = GoldfishCore.MAIN_PATH + "summary";
                Directory.CreateDirectory(folder);
                SummaryViewInfo custom = new SummaryViewInfo { Name = "Mine", InstrumentFamily = "NoiseAtWork", TimeHistoryTypes = new List<SummaryViewInfo.TimeHistoryDisplay>(),
                    Panel1 = new SummaryViewInfo.Panel { Title = "Leq", DataTypes = new List<SummaryViewInfo.Panel.OptionalDataType> { new SummaryViewInfo.Panel.OptionalDataType { Primary = "LAeq" } } } };
                File.WriteAllText(folder + Path.DirectorySeparatorChar + custom.Name + custom.InstrumentFamily + ".measurement.json", JsonConvert.SerializeObject(custom));
                GroupSummaryViewInfo customGroup = new GroupSummaryViewInfo { Name = "Ours", InstrumentFamily = new List<string> { "NoiseAtWork" },
                    Table = new List<SummaryViewInfo.Panel.OptionalDataType> { new SummaryViewInfo.Panel.OptionalDataType { Primary = "LCPeak" } } };
                File.WriteAllText(folder + Path.DirectorySeparatorChar + customGroup.Name + customGroup.InstrumentFamily + ".group.json", JsonConvert.SerializeObject(customGroup));

                // Main: the shipped views, then the user's with Order 100.
                List<SummaryViewInfo> views = Load<SummaryViewInfo>(GoldfishCore.INSTALL_PATH + "summary", "*.measurement.json");
                List<SummaryViewInfo> own = Load<SummaryViewInfo>(folder, "*.measurement.json");
                own.ForEach(v => v.Order = 100);
                List<GroupSummaryViewInfo> groupViews = Load<GroupSummaryViewInfo>(GoldfishCore.INSTALL_PATH + "summary", "*.group.json");
                List<GroupSummaryViewInfo> ownGroups = Load<GroupSummaryViewInfo>(folder, "*.group.json");
                ownGroups.ForEach(v => v.Order = 100);

                // The windows sort their lists: the custom views come last, and the group's default stays a shipped one.
                SummaryViewInfo last = ForFamily(views.Concat(own), "NoiseAtWork").Last();
                Assert.Equal("Mine", last.ToString());
                Assert.Equal("LAeq", last.Panel1.DataTypes.Single().Primary);
                List<GroupSummaryViewInfo> groupList = groupViews.Concat(ownGroups).Where(v => v.InstrumentFamily.Contains("NoiseAtWork")).ToList();
                groupList.Sort();
                Assert.Equal(new[] { "NoiseAtWork_Name", "Ours" }, groupList.Select(v => v.Name));
                Assert.Equal("LCPeak", groupList[1].Table.Single().Primary);
            });
        }
    }
}
