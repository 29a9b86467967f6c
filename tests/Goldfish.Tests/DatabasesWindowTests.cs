using System;
using System.Collections.Generic;
using System.IO;
using SolvoZo.Betta.Data;
using SolvoZo.Goldfish;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Client.Settings;
using Xunit;
using Language = SolvoZo.Goldfish.Languages.Language;

namespace Goldfish.Tests
{
    /// <summary>
    /// The Databases window (Tools, Databases; the start page's Manage database task) and the main
    /// window's File, Open and Switch Database, in the core's domain (GoldfishCoreTests).
    /// </summary>
    [Collection(GoldfishCoreTests.COLLECTION)]
    public class DatabasesWindowTests
    {
        [Fact]
        public void CreatedDatabase_SetAsMain_IsTheOneTheCoreOpens()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                // The core domain supplies its home directory as domain data.
                string home = (string)AppDomain.CurrentDomain.GetData("home");
                string first = Path.Combine(home, "first." + GoldfishCore.DATA_FILE_EXTENSION);
                string created = Path.Combine(home, "created." + GoldfishCore.DATA_FILE_EXTENSION);
                List<DatabaseInfo> list = new List<DatabaseInfo> { Databases.CreateDatabase(first) };
                list.Add(Databases.CreateDatabase(created));
                // The created entry is disabled before it is made main; the core still opens it
                // below.
                list[1].Enabled = false;
                // Creating a database also leaves created.crnta beside it.
                Assert.True(File.Exists(Path.Combine(home, "created.crnta")));

                // SetMain moves the chosen entry to index 0.
                Databases.SetMain(list, list[1]);

                Assert.Equal(created, list[0].Path);
                Directory.CreateDirectory(GoldfishCore.MAIN_PATH);
                Settings settings = new Settings(null, null, GoldfishCore.DEFAULT_AUDIO_PATH, GoldfishCore.TRIGGER_TEMPLATE_PATH, false) { Databases = list.ToArray() };
                using (GoldfishCore core = new GoldfishCore(settings))
                {
                    // UpdateDatabases runs before Initialise.
                    core.UpdateDatabases(null);
                    core.Initialise();
                    Assert.Equal(0, core.CurrentDatabase);
                    Assert.Equal(created, core.MainDatabase.DatabaseFile);
                    // Opening the main database gives its entry an ID.
                    Assert.False(string.IsNullOrEmpty(core.Databases[0].ID));
                }
            });
        }

        [Fact]
        public void OK_WithAnotherDatabaseSetAsMain_TheCoreStaysOnItsOpenFile()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                string home = (string)AppDomain.CurrentDomain.GetData("home");
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    DatabaseInfo open = core.Databases[0];
                    List<DatabaseInfo> list = new List<DatabaseInfo>(core.Databases);
                    list.Add(Databases.CreateDatabase(Path.Combine(home, "other." + GoldfishCore.DATA_FILE_EXTENSION)));
                    Databases.SetMain(list, list[1]);

                    // Assigning a list whose main is another file keeps the core on the file it
                    // has open. CurrentDatabase follows that file to index 1.
                    core.Databases = list.ToArray();

                    Assert.Equal(1, core.CurrentDatabase);
                    Assert.Equal(core.MainDatabase.DatabaseFile, core.Databases[core.CurrentDatabase].Path);
                    // The tracking code is "M", the open database's ID, and the measurement Id as
                    // eight hex digits, so 255 gives 000000FF.
                    Assert.Equal("M" + open.ID + "000000FF", core.GetTrackingCode(new GoldfishMeasurement { Id = 255 }));
                }
            });
        }

        [Fact]
        public void OpenOrSwitch_RefusesAFileThatIsNoDatabase_AndTheCoreStays()
        {
            GoldfishCoreTests.RunInCoreDomain(() =>
            {
                string home = (string)AppDomain.CurrentDomain.GetData("home");
                using (GoldfishCore core = GoldfishCoreTests.StartCore())
                {
                    string opened = core.MainDatabase.DatabaseFile;
                    string text = Path.Combine(home, "text." + GoldfishCore.DATA_FILE_EXTENSION);
                    File.WriteAllText(text, "not a database");
                    string gone = Path.Combine(home, "gone." + GoldfishCore.DATA_FILE_EXTENSION);
                    // Entry 1 names a path that does not exist.
                    core.Databases = new[] { core.Databases[0], new DatabaseInfo(gone) };

                    // Reload is refused for a file that is no database and for an entry whose file
                    // is missing. Each refusal returns its message, and the core keeps its
                    // database at index 0.
                    Assert.Equal(Language.DatabaseInvalidOrCorrupt, Databases.Reload(core, text, -1));
                    Assert.Equal(Language.DatabaseNotFound, Databases.Reload(core, null, 1));

                    Assert.Equal(0, core.CurrentDatabase);
                    Assert.Equal(opened, core.MainDatabase.DatabaseFile);
                    // No people are loaded from either refused file.
                    Assert.Empty(core.People);
                }
            });
        }
    }
}
