/*
 * Runs a started GoldfishCore through the storing, reading and importing that its windows do. Each
 * test runs inside GoldfishCoreTests.RunInCoreDomain with a core from StartCore, which the using
 * block disposes. Download builds an instrument-style record. Store passes records to
 * StoreMeasurementsNow, waits for the "Measurement" StoringComplete event, and maps each record's
 * SequenceNum through CurrentDownloadIdList to its new ID. Link adds the GroupLink row that puts a
 * measurement in a group. The tests then reload or query the core and compare the values against
 * the inputs or against figures worked by hand, using Value to load details before reading a named
 * value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.ImportColumns;
using SolvoZo.Goldfish;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Data.ImportExport;
using SolvoZo.Goldfish.Report;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// The data jobs of a started GoldfishCore: what the windows save through it and read
    /// back, a group's measurements moved to its copy, deleted measurements restored, the MTP 2
    /// package, the imports of the Tools menu on small files of their own, and an exposure report
    /// from stored measurements. Each runs in the core's own domain (GoldfishCoreTests).
    /// </summary>
    [Collection(GoldfishCoreTests.COLLECTION)]
    public class GoldfishCoreDataTests
    {
        /// <summary>
        /// Base start time; other records are offset from it by whole hours, so ordering by
        /// StartTime matches ordering by record number.
        /// </summary>
        private static readonly DateTime T0 = new DateTime(2024, 3, 5, 8, 0, 0);

        /// <summary>A downloaded measurement record, as an instrument hands it to the core.</summary>
        internal static BasicMeasurement Download(int number, DateTime start, TimeSpan duration, float laeq)
        {
            // Holds a name "Run n", start and end (start plus duration), a fixed instrument,
            // SequenceNum = number, Type "Basic" and LAeq in dB. Store finds each record's ID by
            // its SequenceNum, so the numbers in one Store call must differ.
            BasicMeasurement record = new BasicMeasurement();
            record.TypeName = "Measurement";
            record.Add(new BasicValue("Name", "Run " + number));
            record.Add(new BasicValue("StartTime", start));
            record.Add(new BasicValue("EndTime", start.Add(duration)));
            record.Add(new BasicValue("Instrument", "G300001"));
            record.Add(new BasicValue("SequenceNum", number));
            record.Add(new BasicValue("Type", "Basic"));
            record.Add(new AcousticValue("LAeq", laeq, "dB"));
            return record;
        }

        /// <summary>
        /// Stores the records as the download window does (StoreMeasurementsNow, then the storage
        /// thread) and gives their new IDs, in order.
        /// </summary>
        internal static int[] Store(GoldfishCore core, params BasicMeasurement[] records)
        {
            using (ManualResetEventSlim stored = new ManualResetEventSlim())
            {
                // Only the completion of type "Measurement" sets the event; completions of other
                // types are ignored.
                GoldfishCore.StoringCompleteHandler done = type => { if (type == "Measurement") stored.Set(); };
                // Subscribed before StoreMeasurementsNow, so a completion raised quickly is not
                // missed; the handler is removed afterwards so later Store calls on the same core
                // do not reach this disposed event.
                core.StoringComplete += done;
                core.StoreMeasurementsNow(records);
                Assert.True(stored.Wait(30000), "the storage thread stored nothing");
                core.StoringComplete -= done;
            }
            // IDs are looked up by each record's SequenceNum, so they come back in the order the
            // records were passed in, whatever order they were stored in.
            return records.Select(r => core.CurrentDownloadIdList[(int)r.Get("SequenceNum").Value]).ToArray();
        }

        /// <summary>Main's "add to group": a GroupLink row through the core's database.</summary>
        internal static void Link(GoldfishCore core, GoldfishGroup group, int measurementId)
        {
            // group.Id is used as it stands, so the group must already have been created through
            // CreateGroup.
            DBCommand command = new DBCommand("INSERT INTO GroupLink (GroupID, Measurement) VALUES (@Group, @ID)");
            command.AddParameter("@Group", group.Id);
            command.AddParameter("@ID", measurementId);
            core.ExecuteQuery(command);
        }

        private static float Value(GoldfishCore core, GoldfishMeasurement measurement, string name)
        {
            // Details are loaded from the read-only database on every call before the value is
            // read, and ToSingle converts whatever value type is stored.
            measurement.LoadDetails(core.MainDatabaseReadOnly);
            return ValueHelper.ToSingle(measurement.GetValue(name));
        }

        private static string Home
        {
            // Read from the AppDomain data named "home"; the files and packages the tests write go
            // there.
            get { return (string)AppDomain.CurrentDomain.GetData("home"); }
        }

        [Fact]
        public void MeasurementWithItsPersonPlaceProjectAndGroup_IsReadBackAfterTheCoreReloads()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    Person person = new Person { Identifier = "E7", FirstNames = "Ann", LastName = "Lee", JobTitle = "Fitter", Department = "Press shop" };
                    Place place = new Place { Name = "Line 3", Building = "B2", Site = "North", Location = new GpsPosition(51.5m, -0.125m) };
                    Project survey = new Project { Name = "Survey 2024" };
                    Assert.True(core.AddPerson(person));
                    Assert.True(core.AddPlace(place));
                    Assert.True(core.AddProject(survey));
                    // The child project is added after its parent, which it refers to through
                    // Parent.
                    Project stage = new Project { Name = "Stage 1", Parent = survey };
                    Assert.True(core.AddProject(stage));
                    GoldfishGroup group = new GoldfishGroup { Name = "Shift A", Notes = "early" };
                    core.CreateGroup(group);

                    BasicMeasurement record = Download(1, T0, TimeSpan.FromMinutes(30), 85.25f);
                    // The person, place and project IDs are read after the Add calls, which set
                    // them.
                    record.Add(new BasicValue("Person", person.Id));
                    record.Add(new BasicValue("Place", place.Id));
                    record.Add(new BasicValue("Project", stage.Id));
                    int id = Store(core, record)[0];
                    Link(core, group, id);

                    // Everything asserted from here on is read back through the reloaded core.
                    core.Reload();

                    Person readPerson = Assert.Single(core.People);
                    Assert.Equal(new[] { "E7", "Ann", "Lee", "Fitter", "Press shop" }, new[] { readPerson.Identifier, readPerson.FirstNames, readPerson.LastName, readPerson.JobTitle, readPerson.Department });
                    Place readPlace = Assert.Single(core.Places);
                    Assert.Equal(new[] { "Line 3", "B2", "North" }, new[] { readPlace.Name, readPlace.Building, readPlace.Site });
                    Assert.Equal(51.5m, readPlace.Location.Latitude);
                    Assert.Equal(-0.125m, readPlace.Location.Longitude);
                    Project readStage = core.Projects.Single(p => p.Name == "Stage 1");
                    Assert.Equal("Survey 2024", readStage.Parent.Name);
                    GoldfishGroup readGroup = Assert.Single(core.Groups);
                    Assert.Equal(new[] { "Shift A", "early" }, new[] { readGroup.Name, readGroup.Notes });
                    Assert.Equal(group.UniqueId, readGroup.UniqueId);

                    GoldfishMeasurement measurement = Assert.Single(core.LoadMeasurements(readGroup));
                    Assert.Equal(id, measurement.Id);
                    Assert.Equal("Run 1", measurement.Name);
                    Assert.Equal(T0, measurement.StartTime);
                    Assert.Equal(TimeSpan.FromMinutes(30), measurement.Duration);
                    Assert.Equal("G300001", measurement.Instrument);
                    // Same, not Equal: the measurement's person, place and project are the very
                    // instances held in the core's lists.
                    Assert.Same(readPerson, measurement.Person);
                    Assert.Same(readPlace, measurement.Place);
                    Assert.Same(readStage, measurement.Project);
                    // 85.25 is exact as a float (85 + 1/4), so exact equality holds after the
                    // round trip.
                    Assert.Equal(85.25f, Value(core, measurement, "LAeq"));
                }
            });
        }

        /// <summary>
        /// MeasurementControl's checks on opening a measurement (MeasurementControl.Constructor): audio for
        /// an AttendedLogfile kind, and the band value names looked for in a Broadband or
        /// Calculable kind; GroupControl looks in SlmFrequency and Nrt kinds.
        /// </summary>
        private static string ViewFinds(GoldfishCore core, int id)
        {
            // Loads the measurement and its details, then sorts value names the way the views do:
            // a name containing "Hz3" is a third-octave band, and any other name containing "Hz"
            // is an octave band. So "1KHz3" is third-octave, while "63Hz" and "1KHz" are octave.
            GoldfishMeasurement m = core.LoadMeasurement(id);
            m.LoadDetails(core.MainDatabaseReadOnly);
            bool octave = false, third = false;
            if (m.Type.HasFlag(GoldfishMeasurementType.Broadband) || m.Type.HasFlag(GoldfishMeasurementType.Calculable))
            {
                third = m.Detail.Keys.Any(k => k.Contains("Hz3"));
                octave = m.Detail.Keys.Any(k => k.Contains("Hz") && !k.Contains("Hz3"));
            }
            // A stored kind must carry SlmFrequency or Nrt exactly when band values were found, so
            // a kind with none must carry neither.
            Assert.Equal(octave || third, m.Type.HasFlag(GoldfishMeasurementType.SlmFrequency) || m.Type.HasFlag(GoldfishMeasurementType.Nrt));
            // Gives the words found in order. For example, a kind with octave values and audio
            // gives "octave audio", and a third-octave kind without audio gives "third " with its
            // trailing space.
            return (octave ? "octave " : "") + (third ? "third " : "") + (m.Type.HasFlag(GoldfishMeasurementType.AttendedLogfile) ? "audio" : "");
        }

        [Fact]
        public void StoredOctaveThirdOctaveAndAudioKinds_GiveTheViewTheirBandsAndAudio()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    string[] kinds = { "OctaveAudio", "ThirdOctave", "Audio", "Basic" };
                    BasicMeasurement[] records = new BasicMeasurement[kinds.Length];
                    for (int i = 0; i < kinds.Length; i++)
                    {
                        records[i] = Download(i + 1, T0.AddHours(i), TimeSpan.FromMinutes(5), 80f);
                        // Download already sets Type to "Basic", so that value is removed before
                        // each kind is added.
                        records[i].Remove("Type");
                        records[i].Add(new BasicValue("Type", kinds[i]));
                    }
                    records[0].Add(new AcousticValue("63Hz", 70f, "dB"));
                    records[0].Add(new AcousticValue("1KHz", 75f, "dB"));
                    records[1].Add(new AcousticValue("1KHz3", 72f, "dB"));
                    int[] ids = Store(core, records);

                    // OctaveAudio with 63Hz and 1KHz gives "octave audio", ThirdOctave with 1KHz3
                    // gives "third ", Audio gives "audio", and Basic, with no bands and no audio,
                    // gives "".
                    Assert.Equal(new[] { "octave audio", "third ", "audio", "" }, ids.Select(id => ViewFinds(core, id)));
                }
            });
        }

        [Fact]
        public void MarkersStoredAsTheViewStoresThem_ComeBackAsTheKindsTheViewAndTheGraphTest()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    int id = Store(core, Download(1, T0, TimeSpan.FromMinutes(5), 80f))[0];
                    // A new marker from the marker dialog (Manual), an audio and a trigger marker,
                    // each stored as MeasurementControl's graph_MarkerCreated stores it.
                    DBConnection conn = core.MainDatabase;
                    // QuickStore writes through this connection, so the test opens it itself and
                    // closes and disposes it before the core reads the markers back.
                    conn.Open();
                    foreach (Marker.Type type in new[] { Marker.Type.Manual, Marker.Type.Audio, Marker.Type.Trigger })
                    {
                        Marker marker = new Marker { MarkerType = type, Start = T0, End = T0.AddSeconds(10), Name = "m", Description = "" };
                        BasicMeasurement row = new BasicMeasurement { TypeName = "THAudioMarker" };
                        row.Add(new BasicValue("StartTime", marker.Start));
                        row.Add(new BasicValue("EndTime", marker.End));
                        // The Type column holds the marker's StoredTypeString, as the view stores
                        // it.
                        row.Add(new BasicValue("Type", marker.StoredTypeString));
                        row.Add(new BasicValue("Name", marker.Name));
                        row.Add(new BasicValue("Label", marker.Description));
                        row.Add(new BasicValue("Measurement", id));
                        row.Add(new BasicValue("Exclude", false));
                        MeasurementManager.QuickStore(row, conn, false);
                    }
                    conn.Close();
                    conn.Dispose();

                    List<Marker> read = core.LoadMeasurement(id).GetTHAudioMarkers(core, true);
                    // The marker list (MeasurementControl.Markers) takes User, Audio and Trigger markers;
                    // the graph (GraphUI) moves and removes UserMarker ones. (Numbers: xunit under
                    // Mono tells enum sequences apart when a value has more than one name.)
                    Assert.Equal(new[] { (int)Marker.Type.User, (int)Marker.Type.Audio, (int)Marker.Type.Trigger }, read.Select(m => (int)m.MarkerType));
                    // Manual comes back as User, and the same value also answers to UserMarker,
                    // which is the name the graph tests for.
                    Assert.Equal(Marker.Type.UserMarker, read[0].MarkerType);
                }
            });
        }

        [Fact]
        public void CopyAndBackupGroup_MovesTheGroupsMeasurementsToTheCopy_AndKeepsTheOldGroupAside()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    GoldfishGroup group = new GoldfishGroup { Name = "Shift B" };
                    core.CreateGroup(group);
                    GoldfishGroup other = new GoldfishGroup { Name = "Other" };
                    core.CreateGroup(other);
                    // Three measurements: the first two are linked to the group and the third to
                    // the other group.
                    int[] ids = Store(core, Download(1, T0, TimeSpan.FromHours(1), 80f), Download(2, T0.AddHours(1), TimeSpan.FromHours(1), 82f), Download(3, T0.AddHours(2), TimeSpan.FromHours(1), 84f));
                    Link(core, group, ids[0]);
                    Link(core, group, ids[1]);
                    Link(core, other, ids[2]);
                    // Kept because CopyAndBackupGroup gives the group object a new Id, as the next
                    // assertion checks.
                    int oldId = group.Id;

                    core.CopyAndBackupGroup(group);

                    Assert.NotEqual(oldId, group.Id);
                    // The core's lists are reloaded before the copy is looked up by its new Id.
                    core.QuickReload(true);
                    GoldfishGroup copy = core.FindGroup(group.Id);
                    Assert.Equal("Shift B", copy.Name);
                    // The old Id is no longer among the current groups, but FindOldGroup finds it
                    // below with its links still there.
                    Assert.Null(core.FindGroup(oldId));
                    Assert.Equal(new[] { ids[0], ids[1] }, core.LoadMeasurements(copy).Select(m => m.Id));
                    // The other group keeps its measurement, so only the copied group's links
                    // moved.
                    Assert.Equal(new[] { ids[2] }, core.LoadMeasurements(other).Select(m => m.Id));

                    GoldfishGroup old = core.FindOldGroup(oldId);
                    Assert.Equal("Shift B", old.Name);
                    Assert.Equal(new[] { ids[0], ids[1] }, core.LoadMeasurementsOldGroup(old).Select(m => m.Id));
                }
            });
        }

        [Fact]
        public void DeletedMeasurement_IsListedAmongTheDeleted_AndRestored()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    int[] ids = Store(core, Download(1, T0, TimeSpan.FromMinutes(5), 70f), Download(2, T0.AddHours(1), TimeSpan.FromMinutes(5), 75f));
                    GoldfishMeasurement doomed = core.LoadMeasurement(ids[0]);
                    // Nothing is listed as deleted before the deletion.
                    Assert.Empty(core.GetDeletedMeasurements());

                    // Called with true on a live measurement, it becomes listed among the deleted
                    // ones and LoadMeasurement returns null for it, while the other measurement
                    // stays.
                    core.DeleteMeasurement(doomed, true);

                    Assert.Equal(new[] { ids[0] }, core.GetDeletedMeasurements().Select(m => m.Id));
                    Assert.Null(core.LoadMeasurement(ids[0]));
                    Assert.NotNull(core.LoadMeasurement(ids[1]));

                    // Called with false on the listed measurement, it is brought back: the deleted
                    // list empties and the measurement loads again by its old ID.
                    core.DeleteMeasurement(Assert.Single(core.GetDeletedMeasurements()), false);

                    Assert.Empty(core.GetDeletedMeasurements());
                    Assert.Equal("Run 1", core.LoadMeasurement(ids[0]).Name);
                }
            });
        }

        /// <summary>
        /// The favourites tree (Main.PopulateFavouritesTree): groups holding a favourite, then the
        /// favourite measurements in no group; a group's node loads its favourites on demand.
        /// </summary>
        [Fact]
        public void Favourites_SetOnMeasurements_AreWhatTheFavouritesTreeLists()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    int[] ids = Store(core, Download(1, T0, TimeSpan.FromMinutes(5), 70f), Download(2, T0.AddHours(1), TimeSpan.FromMinutes(5), 75f), Download(3, T0.AddHours(2), TimeSpan.FromMinutes(5), 80f));
                    GoldfishGroup group = new GoldfishGroup { Name = "Shift A", Notes = "" };
                    core.CreateGroup(group);
                    Link(core, group, ids[0]);
                    Link(core, group, ids[1]);
                    // Measurement 2 (in the group) and measurement 3 (in no group) are favourites;
                    // measurement 1 is in the group but is not a favourite.
                    core.SetFavourite(core.LoadMeasurement(ids[1]), true);
                    core.SetFavourite(core.LoadMeasurement(ids[2]), true);

                    // Only the group holding a favourite is listed, and its favourite loading
                    // returns just measurement 2, not measurement 1.
                    GoldfishGroup favouriteGroup = Assert.Single(core.LoadGroups(GoldfishMeasurementLoadingType.Favourite, TimeSpan.Zero));
                    Assert.Equal(group.Id, favouriteGroup.Id);
                    Assert.Equal(new[] { ids[1] }, core.LoadMeasurements(favouriteGroup, GoldfishMeasurementLoadingType.Favourite, new DateTime()).Select(m => m.Id));
                    // The ungrouped list holds only measurement 3; measurement 2 is a favourite
                    // but belongs to a group.
                    Assert.Equal(new[] { ids[2] }, core.LoadMeasurementsUngrouped(GoldfishMeasurementLoadingType.Favourite, TimeSpan.Zero).Select(m => m.Id));
                }
            });
        }

        /// <summary>
        /// The Search tab (Main.btnStartSearch_Click): 1800 typed as the duration, "=" chosen, goes
        /// to the query as Main builds it; a value row (LAeq above 80) is checked on each one found.
        /// </summary>
        [Fact]
        public void AdvancedSearch_ByDurationAndAValueRow_FindsTheMeasurementMeetingBoth()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    BasicMeasurement[] runs = { Download(1, T0, TimeSpan.FromMinutes(30), 85f), Download(2, T0.AddHours(1), TimeSpan.FromMinutes(10), 85f), Download(3, T0.AddHours(2), TimeSpan.FromMinutes(30), 70f) };
                    foreach (BasicMeasurement run in runs)
                        run.Add(new BasicValue("IntegrationDuration", (float)((DateTime)run.Get("EndTime").Value - (DateTime)run.Get("StartTime").Value).TotalSeconds));
                    int[] ids = Store(core, runs);

                    // The condition names @SearchDuration, and 1800 is the duration passed with
                    // it. The date range from MinValue to MaxValue admits every start time, so
                    // measurements 1 and 3 (1800 s each) match and measurement 2 (600 s) does not.
                    IList<GoldfishMeasurement> found = core.LoadMeasurementsSearchAdvanced(new List<string> { "IntegrationDuration = @SearchDuration" }, "", DateTime.MinValue, DateTime.MaxValue, 1800);
                    List<AdvancedSearchValue> values = new List<AdvancedSearchValue> { new AdvancedSearchValue { Type = "LAeq", Constraint = SearchValueConstraint.GreaterThan, Value = 80 } };

                    Assert.Equal(new[] { ids[0], ids[2] }, found.Select(m => m.Id));
                    // The value row LAeq > 80 keeps measurement 1 (85 dB) and drops measurement 3
                    // (70 dB).
                    Assert.Equal(new[] { ids[0] }, found.Where(m => core.CheckMeasurementSearchValues(m, values)).Select(m => m.Id));
                }
            });
        }

        [Fact]
        public void Mtp2Export_ThenImportIntoAnotherDatabase_GivesTheSameValues()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    Person person = new Person { FirstNames = "Ann", LastName = "Lee" };
                    core.AddPerson(person);
                    GoldfishGroup group = new GoldfishGroup { Name = "Shift C" };
                    core.CreateGroup(group);
                    BasicMeasurement record = Download(1, T0, TimeSpan.FromMinutes(90), 88.5f);
                    record.Add(new BasicValue("Person", person.Id));
                    record.Add(new AcousticValue("LCPeak", 131.2f, "dB"));
                    // Only the first record is linked to the group, so only it is exported; [0] is
                    // its ID.
                    int id = Store(core, record, Download(2, T0.AddHours(3), TimeSpan.FromMinutes(10), 60f))[0];
                    Link(core, group, id);
                    // The core's lists are reloaded before the group is looked up.
                    core.QuickReload(false);
                    GoldfishMeasurement exported = Assert.Single(core.LoadMeasurements(core.FindGroup(group.Id)));

                    // Transferring.ToFile, then TansferPage4's import into a database that isn't the main one.
                    string package = Path.Combine(Home, "export.mtp");
                    Mtp2File export = new Mtp2File { Measurements = new[] { exported }, FileName = package, AudioPath = core.AudioPath, Database = core.MainDatabase };
                    export.DoExport();
                    // Progress reads 100 once DoExport has returned.
                    Assert.Equal(100, export.Progress);

                    string other = Path.Combine(Home, "other." + GoldfishCore.DATA_FILE_EXTENSION);
                    // The second database starts as a copy of the data file beside the program,
                    // saved under home with the data file extension.
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GoldfishCore.DATA_FILE_NAME), other);
                    Mtp2File import = new Mtp2File { FileName = package, AudioPath = core.AudioPath };
                    // The import writes through this connection, which is disposed before the core
                    // switches to that file.
                    using (DBConnection database = new DBConnection(other))
                    {
                        import.Database = database;
                        // ReadPreview lists the package's single measurement before anything is
                        // imported.
                        Assert.Equal(new[] { "Run 1" }, import.ReadPreview().Select(p => p.Name));
                        import.DoImport();
                    }
                    // measIdLookup maps the exported measurement's ID to its new ID in the other
                    // database.
                    int importedId = import.measIdLookup[id];

                    // From here on the core reads the other database.
                    core.Reload(other, null);

                    GoldfishMeasurement imported = core.LoadMeasurement(importedId);
                    Assert.Equal("Run 1", imported.Name);
                    Assert.Equal(T0, imported.StartTime);
                    Assert.Equal(T0.AddMinutes(90), imported.EndTime);
                    Assert.Equal("G300001", imported.Instrument);
                    Assert.Equal(88.5f, Value(core, imported, "LAeq"));
                    Assert.Equal(131.2f, Value(core, imported, "LCPeak"));
                    Assert.Equal("Lee", imported.Person.LastName);
                    // The group link travelled with the package, so the imported measurement is in
                    // a group of the same name.
                    Assert.Equal(new[] { "Shift C" }, imported.Groups.Select(g => g.Name));
                    // The other database holds just the imported measurement; the second stored
                    // record, which was not linked, stayed behind.
                    Assert.Single(core.LoadMeasurements(GoldfishMeasurementLoadingType.All, TimeSpan.Zero));
                }
            });
        }

        [Fact]
        public void Csv2FilePeople_AreStoredWithAShortLineAndAMissingPictureLeftOut()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    string photo = Path.Combine(Home, "ann.png");
                    // A small file for the picture column; its bytes must come back unchanged on
                    // the first person.
                    File.WriteAllBytes(photo, new byte[] { 0x89, 0x50, 0x4E, 0x47 });
                    string file = Path.Combine(Home, "people.csv");
                    // A header, a row with a quoted first name, a short row with only two fields,
                    // and a row whose picture path does not exist.
                    File.WriteAllLines(file, new[]
                    {
                        "Identifier,First name,Surname,Department,Photo",
                        "E1,\"Ann\",Lee,Press shop," + photo,
                        "E2,Bob",
                        "E3,Cy,Dee,Paint shop," + Path.Combine(Home, "none.png"),
                    });
                    CSV2File csv = new CSV2File();
                    DBConnection database = core.MainDatabase;
                    csv.SetupImport(new Hashtable { { "FileName", file }, { "Database", database }, { "Type", "Person" } });

                    // What the column window does on Import with the columns chosen: the importer
                    // CSV2File hands it, then the records stored in the connection.
                    Importer importer = (Importer)Delegate.CreateDelegate(typeof(Importer), csv, "ImportPerson");
                    Measurement[] records;
                    // The map ties each column index to a person field. A false return means the
                    // import reported no errors.
                    bool errors = importer(new Dictionary<int, string> { { 0, "Identifier" }, { 1, "FirstNames" }, { 2, "LastName" }, { 3, "Department" }, { 4, "Picture" } }, out records, true, ',');
                    MeasurementManager.Store(database, records, null);
                    // Main's callback of the import reloads the core's lists before the trees rebind them.
                    core.QuickReload(false);

                    Assert.False(errors);
                    // Ordered by Identifier, so the checks do not depend on the order of the
                    // core's list.
                    Person[] people = core.People.OrderBy(p => p.Identifier).ToArray();
                    Assert.Equal(new[] { "E1", "E2", "E3" }, people.Select(p => p.Identifier));
                    Assert.Equal(new[] { "Ann", "Bob", "Cy" }, people.Select(p => p.FirstNames));
                    // Columns missing from the short row come back as empty strings, not null.
                    Assert.Equal(new[] { "Lee", "", "Dee" }, people.Select(p => p.LastName));
                    Assert.Equal(new[] { "Press shop", "", "Paint shop" }, people.Select(p => p.Department));
                    Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, people[0].Picture);
                    // The missing picture file leaves Picture null while the rest of that row is
                    // still stored.
                    Assert.Null(people[2].Picture);
                }
            });
        }

        [Fact]
        public void Csv2FileDefenders_GoToTheSettingsDatabase_WhereTheDefenderListReadsThem()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    string file = Path.Combine(Home, "defenders.csv");
                    // The header's names differ from the field names; the column map below links
                    // index 3 ("1 kHz") to APV1000.
                    File.WriteAllLines(file, new[] { "Maker,Model,Type,1 kHz", "Ear Co,Muff 7,Earmuff,25.5" });
                    CSV2File csv = new CSV2File();
                    // The database Main's Import, Other, Hearing Defenders hands the import.
                    DBConnection database = core.SettingsDatabase;
                    csv.SetupImport(new Hashtable { { "FileName", file }, { "Database", database }, { "Type", "Defender" } });

                    Importer importer = (Importer)Delegate.CreateDelegate(typeof(Importer), csv, "ImportDefender");
                    Measurement[] records;
                    Assert.False(importer(new Dictionary<int, string> { { 0, "Manufacturer" }, { 1, "Name" }, { 2, "Type" }, { 3, "APV1000" } }, out records, true, ','));
                    MeasurementManager.Store(database, records, null);

                    // LoadHearingDefenders reads the settings database that the records were
                    // stored in. The predicate lets other defenders already listed there stay in
                    // the list.
                    HearingDefender defender = Assert.Single(core.LoadHearingDefenders(), d => d.Name == "Muff 7");
                    Assert.Equal("Ear Co", defender.Manufacturer);
                    Assert.Equal("Earmuff", defender.Type);
                    Assert.Equal(25.5f, defender.Apv1000);
                }
            });
        }

        /// <summary>One Deaf Defier broadband record: 33 ';'-separated fields.</summary>
        private static string DeafDefierRecord(string date, string time, string leq, string place)
        {
            // Fields not set stay empty. The later assertions show field 5 read as LAFMax, field
            // 10 as LAF10, field 27 as the instrument, and the quoted field 32 stored as notes
            // without its quotes.
            string[] fields = Enumerable.Repeat("", 33).ToArray();
            fields[0] = date;
            fields[1] = time;
            fields[2] = "00:00:03";
            fields[3] = "70.1";
            fields[4] = leq;
            fields[5] = "95.5";
            fields[6] = "120.0";
            fields[7] = "99.9";
            fields[10] = "80.0";
            fields[11] = "10";
            fields[20] = "55.0";
            fields[22] = "Fast";
            fields[23] = "A";
            fields[24] = "false";
            fields[25] = "30-120 dB";
            fields[26] = "2015-01-01";
            fields[27] = "DD1234";
            fields[28] = "CR:252";
            fields[31] = place;
            fields[32] = "\"by the door\"";
            return string.Join(";", fields);
        }

        [Fact]
        public void DeafDefierBroadband_StoresTheRecordsWithTheirLeqFile_AndDropsALineWithABadDate()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    DateTime start = new DateTime(2014, 3, 5, 13, 7, 9);
                    string file = Path.Combine(Home, "broadband.txt");
                    // A header, two good records, and between them a record whose date cannot be
                    // read.
                    File.WriteAllLines(file, new[]
                    {
                        "Date;Time;Duration",
                        DeafDefierRecord("2014-03-05", "13:07:09", "85.3", "Canteen"),
                        DeafDefierRecord("yesterday", "13:20:00", "99.0", "Yard"),
                        DeafDefierRecord("2014-03-05", "14:00:00", "78.5", ""),
                    });
                    // A .leq file named after the first record's start, so only that record gets
                    // an LAeq time history.
                    File.WriteAllLines(Path.Combine(Home, "050314 130709.leq"), new[] { "2014-03-05 13:07:09", "A", "85.3", "90", "72.25" });

                    DeafDefier.ImportBroadband(core, file, true);
                    core.QuickReload(false);

                    GoldfishMeasurement[] stored = core.LoadMeasurements(GoldfishMeasurementLoadingType.All, TimeSpan.Zero).OrderBy(m => m.StartTime).ToArray();
                    // The line with the unreadable date is dropped, and the two good records
                    // remain in start order.
                    Assert.Equal(new[] { start, new DateTime(2014, 3, 5, 14, 0, 0) }, stored.Select(m => m.StartTime));
                    Assert.Equal(new[] { 85.3f, 78.5f }, stored.Select(m => Value(core, m, "LAeq")));
                    Assert.Equal(95.5f, Value(core, stored[0], "LAFMax"));
                    Assert.Equal(80.0f, Value(core, stored[0], "LAF10"));
                    // The quotes around the notes field are removed on import.
                    Assert.Equal("by the door", stored[0].Notes);
                    Assert.Equal("DD1234", stored[0].Instrument);
                    Assert.Equal("Canteen", stored[0].Place.Name);
                    // An empty place field gives no Place and creates no place with an empty name,
                    // so only one place is listed.
                    Assert.Null(stored[1].Place);
                    Assert.Equal(new[] { "Canteen" }, core.Places.Select(p => p.Name));

                    double sampleRate;
                    Assert.Equal(new[] { "LAeq" }, core.GetAvailableTimeHistory(stored[0], out sampleRate));
                    // The record without a matching .leq file has no time history.
                    Assert.Empty(core.GetAvailableTimeHistory(stored[1], out sampleRate));
                }
            });
        }

        [Fact]
        public void DeafDefierBroadband_StoresARecordWhoseLineEndsWithTheSeparator()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    // A one-line record ends with ';' and so splits into 34 fields.
                    string file = Path.Combine(Home, "broadband.txt");
                    File.WriteAllLines(file, new[] { "Date;Time;Duration", DeafDefierRecord("2014-03-05", "13:07:09", "85.3", "") + ";" });

                    DeafDefier.ImportBroadband(core, file, true);
                    core.QuickReload(false);

                    // The extra empty field at the end does not stop the record being stored.
                    GoldfishMeasurement stored = Assert.Single(core.LoadMeasurements(GoldfishMeasurementLoadingType.All, TimeSpan.Zero));
                    Assert.Equal(85.3f, Value(core, stored, "LAeq"));
                }
            });
        }

        [Fact]
        public void DeafDefierOctaveAndThirdOctave_StoreTheFastSlowAndImpulseBandValues()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    // Band columns hold 50 plus their column number; then range, recalibration,
                    // instrument, date, time, place and notes.
                    string[] octave = Enumerable.Range(0, 49).Select(i => (50 + i).ToString()).ToArray();
                    // Column 0 holds the duration instead of a band value.
                    octave[0] = "00:00:03";
                    new[] { "30-120 dB", "2015-01-01", "DD1234", "2014-03-05", "13:00:00", "", "" }.CopyTo(octave, 42);
                    string[] third = Enumerable.Range(0, 110).Select(i => (50 + i).ToString()).ToArray();
                    third[0] = "00:00:03";
                    new[] { "30-120 dB", "2015-01-01", "DD1234", "2014-03-05", "14:00:00", "", "" }.CopyTo(third, 103);
                    string octaveFile = Path.Combine(Home, "octave.txt");
                    string thirdFile = Path.Combine(Home, "third.txt");
                    File.WriteAllLines(octaveFile, new[] { "Duration;Bands", string.Join(";", octave) });
                    File.WriteAllLines(thirdFile, new[] { "Duration;Bands", string.Join(";", third) });

                    DeafDefier.ImportOctave(core, octaveFile, true);
                    DeafDefier.ImportThirdOctave(core, thirdFile, true);
                    core.QuickReload(false);

                    GoldfishMeasurement[] stored = core.LoadMeasurements(GoldfishMeasurementLoadingType.All, TimeSpan.Zero).OrderBy(m => m.StartTime).ToArray();
                    Assert.Equal(2, stored.Length);
                    // Octave band k (0 = 31.5 Hz, ..., 9 = 16 kHz) sits in columns 1 + 3k, 2 + 3k
                    // and 3 + 3k for fast, slow and impulse. So 31.5 Hz reads 51, 52 and 53, and
                    // 16 kHz impulse is column 30, which reads 50 + 30 = 80.
                    Assert.Equal(new[] { 51f, 52f, 53f, 80f }, new[] { "31.5Hz", "31.5HzS", "31.5HzI", "16KHzI" }.Select(n => Value(core, stored[0], n)));
                    // Third octaves from 20 Hz (k = 0) follow the same layout: 800 Hz is k = 16,
                    // column 49, reading 99; 1 kHz is column 52, reading 102; 20 kHz impulse is k
                    // = 30, column 93, reading 143.
                    Assert.Equal(new[] { 51f, 99f, 102f, 143f }, new[] { "20Hz3", "800Hz3", "1KHz3", "20KHz3I" }.Select(n => Value(core, stored[1], n)));
                }
            });
        }

        [Fact]
        public void DeafDefyImport_LinksTheLeqTimeHistoryToItsOwnMeasurement()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    // The first measurement has no leq file, the second has one.
                    string file = Path.Combine(Home, "deafdefy.txt");
                    // Key and value pairs, separated by commas, for two measurements in one line;
                    // only the second names a LeqFile.
                    File.WriteAllText(file,
                        "MeasID,1,AcqDate,05/03/2014,AcqTime,13:00:00,RunTime,00:00:03,FreqWgt,A,Leq,80.1,instSerial,DD1234," +
                        "MeasID,2,AcqDate,05/03/2014,AcqTime,14:00:00,RunTime,00:00:03,FreqWgt,A,Leq,85.3,instSerial,DD1234,LeqFile,050314 140000.leq");
                    // The .leq file is written in Home, which is the Path handed to the import, so
                    // the import can find it there.
                    File.WriteAllLines(Path.Combine(Home, "050314 140000.leq"), new[] { "2014-03-05 14:00:00", "A", "85.3", "90", "72.25" });

                    DeafDefyImport import = new DeafDefyImport();
                    import.SetupImport(new Hashtable { { "Core", core }, { "FileName", file }, { "Path", Home } });
                    using (ManualResetEventSlim finished = new ManualResetEventSlim())
                    {
                        import.DoImport(finished.Set);
                        // DoImport is handed finished.Set as its callback, so the wait ends when
                        // the import reports that it is done.
                        Assert.True(finished.Wait(30000), "the import did not finish");
                    }
                    core.QuickReload(false);

                    GoldfishMeasurement[] stored = core.LoadMeasurements(GoldfishMeasurementLoadingType.All, TimeSpan.Zero).OrderBy(m => m.StartTime).ToArray();
                    Assert.Equal(new[] { 80.1f, 85.3f }, stored.Select(m => Value(core, m, "LAeq")));
                    double sampleRate;
                    // Each measurement gets only its own time history: the first has none and the
                    // second has LAeq.
                    Assert.Empty(core.GetAvailableTimeHistory(stored[0], out sampleRate));
                    Assert.Equal(new[] { "LAeq" }, core.GetAvailableTimeHistory(stored[1], out sampleRate));
                }
            });
        }

        [Fact]
        public void DbLinkImportFromTheToolsMenu_StoresTheGoodRecords_AndSkipsOneWithABadTime()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    string file = Path.Combine(Home, "export.crdbm");
                    // A title line, a reader line, the column header, and three rows; the second
                    // row's time cannot be read.
                    File.WriteAllLines(file, new[]
                    {
                        "dBLink export",
                        "Downloaded from reader RC:110A 40512 (Recal.Due 01/06/2025)",
                        "#\tMeas.Time\tRun Time\tdoseBadge\tLeq dBA\tPeak\tOverload\tBattery",
                        "1\t08.00.00 03.03.2024\t07:30:00\tB1001\t85.2\t120.5 dB(C)\tok\tok",
                        "2\tyesterday\t01:00:00\tB1002\t80.0\t110.0 dB(C)\tok\tok",
                        "3\t16.00.00 03.03.2024\t01:00:00\tB1003\t79.5\t101.0 dB(C)\tyes\tok",
                    });

                    // As Main's dBLink item starts it.
                    DBLink import = new DBLink();
                    import.SetupImport(new Hashtable { { "FileName", file }, { "Core", core } });
                    using (ManualResetEventSlim finished = new ManualResetEventSlim())
                    {
                        import.DoImport(finished.Set);
                        Assert.True(finished.Wait(30000), "the import did not finish");
                    }
                    core.QuickReload(false);

                    GoldfishMeasurement[] stored = core.LoadMeasurements(GoldfishMeasurementLoadingType.All, TimeSpan.Zero).OrderBy(m => m.StartTime).ToArray();
                    // The row with the bad time is skipped, and the other two are stored in start
                    // order.
                    Assert.Equal(new[] { "B1001", "B1003" }, stored.Select(m => m.Instrument));
                    Assert.Equal(new[] { new DateTime(2024, 3, 3, 8, 0, 0), new DateTime(2024, 3, 3, 16, 0, 0) }, stored.Select(m => m.StartTime));
                    // A start at 08:00 with a run time of 07:30 ends at 15:30.
                    Assert.Equal(new DateTime(2024, 3, 3, 15, 30, 0), stored[0].EndTime);
                    // The reader serial from the second line becomes Instrument2 of every stored
                    // row.
                    Assert.Equal(new[] { "40512", "40512" }, stored.Select(m => m.Instrument2));
                    Assert.Equal(new[] { 85.2f, 79.5f }, stored.Select(m => Value(core, m, "LAeq")));
                    // The Peak text "120.5 dB(C)" is stored as LCPeak 120.5.
                    Assert.Equal(120.5f, Value(core, stored[0], "LCPeak"));
                    Assert.False(stored[0].Overload);
                    // Overload "ok" gives false and "yes" gives true.
                    Assert.True(stored[1].Overload);
                    Assert.Equal("CR:110A", core.GetInstrumentType("B1001"));
                    // The import registers an instrument type for the badge and for the reader, as
                    // read back here.
                    Assert.Equal("RC:110A", core.GetInstrumentType("40512"));
                }
            });
        }

        /// <summary>
        /// An RC:110 reader's download: the measurements its listing gives are stored by the core
        /// as the download window hands them on (by their sequence numbers).
        /// </summary>
        [Fact]
        public void RC110Download_IsStoredByTheCore()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    // The records come from a reader listing parsed by
                    // InstrumentTests.DownloadRC110 and are stored through the same Store used for
                    // downloads.
                    BasicMeasurement[] records = InstrumentTests.DownloadRC110(2,
                        "RC:110A 12345 x x 2027-01-01",
                        "#1: h A0042 x x 2026-06-01",
                        "Measurement: 2024-03-07 10:00:00",
                        "Settings: 85 8 80 dB Lavg (Q=3) (Slow)",
                        "#2: h A0043 x x 2026-06-01",
                        "Measurement: 2024-03-08 09:00:00",
                        "Settings: 85 8 80 dB Lavg (Q=3) (Slow)").Cast<BasicMeasurement>().ToArray();
                    int[] ids = Store(core, records);

                    GoldfishMeasurement[] stored = core.LoadMeasurements(GoldfishMeasurementLoadingType.All, TimeSpan.Zero).OrderBy(m => m.StartTime).ToArray();
                    // In start order the stored IDs equal the IDs Store returned, so the records
                    // kept the order of the listing.
                    Assert.Equal(ids, stored.Select(m => m.Id));
                    Assert.Equal(new[] { "A0042", "A0043" }, stored.Select(m => m.Instrument));
                    // Both measurements take the reader's serial as Instrument2.
                    Assert.Equal(new[] { "12345", "12345" }, stored.Select(m => m.Instrument2));
                    Assert.Equal(new DateTime(2024, 3, 8, 9, 0, 0), stored[1].StartTime);
                }
            });
        }

        [Fact]
        public void ExposureReport_OfTwoStoredMeasurements_GivesTheExposureWorkedByHand()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    GoldfishGroup group = new GoldfishGroup { Name = "Day" };
                    core.CreateGroup(group);
                    // Two 4 h runs, one after the other, at 90 and 80 dB, both in the group.
                    int[] ids = Store(core, Download(1, T0, TimeSpan.FromHours(4), 90f), Download(2, T0.AddHours(4), TimeSpan.FromHours(4), 80f));
                    Link(core, group, ids[0]);
                    Link(core, group, ids[1]);

                    // The group window's exposure list: one item per measurement, chained in time order.
                    List<ExposureMeasurementItem> items = new List<ExposureMeasurementItem>();
                    foreach (GoldfishMeasurement measurement in core.LoadMeasurements(group))
                    {
                        measurement.LoadDetails(core.MainDatabaseReadOnly);
                        items.Add(new ExposureMeasurementItem(measurement) { Minimum = 0, Maximum = 86400 });
                    }
                    // The items are chained before any Init. The second item's Start of 14400 s (4
                    // h, the first item's length) shows that Init places each item after its
                    // predecessor.
                    items[0].Next = items[1];
                    items[1].Previous = items[0];
                    items.ForEach(item => item.Init());
                    ExposureReportData report = new ExposureReportData { Measurements = items };

                    // 4 h at 90 dB and 4 h at 80 dB: 10 lg((14400 (10^9 + 10^8)) / 28800) = 10 lg(5.5 10^8) = 87.40 dB.
                    Assert.Equal(new[] { 0.0, 14400.0 }, items.Select(i => i.Start));
                    Assert.Equal(87.40, report.DailyExposure, 2);
                    Assert.Equal(87.40, report.Level, 2);
                    // Each item's Lex,8h is L - 10 lg 2 (86.99 and 76.99); the week's five days: 10 lg((10^8.699 + 10^7.699) / 5) = 80.41 dB.
                    Assert.Equal(new[] { 86.99, 76.99 }, items.Select(i => i.Lex));
                    Assert.Equal(80.41, report.WeeklyExposure, 2);
                    // MeasurementCount counts the two items in the report.
                    Assert.Equal(2, report.MeasurementCount);
                }
            });
        }
    }
}
