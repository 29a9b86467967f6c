using System;
using System.IO;
using System.Linq;
using SolvoZo.Betta.Database;
using SolvoZo.Goldfish;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// GoldfishCore's check of the data files. The core finds its install folder beside the entry
    /// assembly and its stores in the user's data folder, so each test runs in an application
    /// domain whose entry assembly is GoldfishCoreHost (copied beside the tests) with the data
    /// folder (XDG_DATA_HOME) in a temporary folder. The WPF stand-ins beside the tests let the
    /// core's plug-in loader load the program's window types.
    /// </summary>
    [Collection(GoldfishCoreTests.COLLECTION)]
    public class GoldfishCoreTests
    {
        // The data folder is changed for the whole process while a test runs, so these run alone.
        public const string COLLECTION = "GoldfishCore data folder";

        [CollectionDefinition(COLLECTION, DisableParallelization = true)]
        public class DataFolderCollection
        {
        }

        internal static void RunInCoreDomain(CrossAppDomainDelegate test, string cloudServer = null)
        {
            string home = Path.Combine(Path.GetTempPath(), "goldfishcore-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            string previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
            setup.ShadowCopyFiles = "false";
            AppDomain domain = AppDomain.CreateDomain("GoldfishCore", null, setup);
            try
            {
                domain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GoldfishCoreHost.exe"));
                domain.SetData("home", home);
                domain.SetData("cloud", cloudServer);
                domain.DoCallBack(Guard(test));
                string failure = (string)domain.GetData("failure");
                Assert.True(failure == null, failure);
            }
            finally
            {
                AppDomain.Unload(domain);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
                try { Directory.Delete(home, true); } catch (IOException) { }
            }
        }

        // Failures are handed back as text: exceptions of the test domain need not cross it.
        private static CrossAppDomainDelegate Guard(CrossAppDomainDelegate test)
        {
            return new GuardedTest(test).Run;
        }

        [Serializable]
        private class GuardedTest
        {
            private readonly CrossAppDomainDelegate test;

            public GuardedTest(CrossAppDomainDelegate test)
            {
                this.test = test;
            }

            public void Run()
            {
                try
                {
                    test();
                }
                catch (Exception ex)
                {
                    AppDomain.CurrentDomain.SetData("failure", ex.ToString());
                }
            }
        }

        /// <summary>
        /// Starts the core as the Splash does on a first run: the settings name data.piapd in the
        /// data folder, copied from the template beside the program; the core updates and
        /// initialises the databases (beforeInitialise writes what an earlier run saved). Runs inside
        /// RunInCoreDomain.
        /// </summary>
        internal static GoldfishCore StartCore(Action<GoldfishCore> beforeInitialise = null)
        {
            Directory.CreateDirectory(GoldfishCore.MAIN_PATH);
            string dataFile = GoldfishCore.MAIN_PATH + GoldfishCore.DATA_FILE_NAME;
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GoldfishCore.DATA_FILE_NAME), dataFile);
            GoldfishCore core = new GoldfishCore(new Settings(new SolvoZo.Betta.Data.DatabaseInfo(dataFile), null, GoldfishCore.DEFAULT_AUDIO_PATH, GoldfishCore.TRIGGER_TEMPLATE_PATH, false));
            core.UpdateDatabases(null);
            beforeInitialise?.Invoke(core);
            core.Initialise();
            return core;
        }

        [Fact]
        public void Core_StartsOnTheFirstRunDatabaseAndGivesItAnID()
        {
            RunInCoreDomain(() =>
            {
                using (GoldfishCore core = StartCore())
                {
                    Assert.Equal(0, core.CurrentDatabase);
                    Assert.False(string.IsNullOrEmpty(core.Databases[0].ID));
                    Assert.NotEqual("000000", core.Databases[0].ID);
                    Assert.Empty(core.People);
                }
            });
        }

        [Fact]
        public void NewDatabase_IsCreatedFromTheTemplateAndOpenedByTheCheck()
        {
            RunInCoreDomain(() =>
            {
                string home = (string)AppDomain.CurrentDomain.GetData("home");
                string dataFile = Path.Combine(home, "new." + GoldfishCore.DATA_FILE_EXTENSION);
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GoldfishCore.DATA_FILE_NAME), dataFile);

                Assert.Equal(DatabaseStatus.OK, GoldfishCore.CheckDatabase(dataFile));

                using (DBConnection db = new DBConnection(dataFile, true))
                using (DBReader reader = db.ExecuteReader(new DBCommand("SELECT COUNT(*) FROM Measurement")))
                {
                    Assert.True(reader.Read());
                    Assert.Equal(0, reader.GetInt(0));
                }
            });
        }

        [Fact]
        public void DatabaseCheck_TellsMissingEmptyAndForeignFiles()
        {
            RunInCoreDomain(() =>
            {
                string home = (string)AppDomain.CurrentDomain.GetData("home");
                Assert.Equal(DatabaseStatus.DoesNotExist, GoldfishCore.CheckDatabase(Path.Combine(home, "none.piapd")));
                string empty = Path.Combine(home, "empty.piapd");
                File.WriteAllBytes(empty, new byte[0]);
                Assert.Equal(DatabaseStatus.NotDatabase, GoldfishCore.CheckDatabase(empty));
                string text = Path.Combine(home, "text.piapd");
                File.WriteAllText(text, "not a database");
                Assert.Equal(DatabaseStatus.NotDatabase, GoldfishCore.CheckDatabase(text));
                string otherExtension = Path.Combine(home, "data.db");
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GoldfishCore.DATA_FILE_NAME), otherExtension);
                Assert.Equal(DatabaseStatus.NotDatabase, GoldfishCore.CheckDatabase(otherExtension));
            });
        }
    }
}

namespace Goldfish.Tests
{
    /// <summary>
    /// The settings as the start writes and reads them (settings.xml, XmlSerializer).
    /// </summary>
    public class GoldfishSettingsTests
    {
        [Fact]
        public void Settings_AreReadBackWithTheirDatabases_AndAnOldCudaElementIsNotRead()
        {
            Settings settings = new Settings(new SolvoZo.Betta.Data.DatabaseInfo("/data/one.piapd"), "de", "/audio/", "/triggers/", true);
            settings.Databases = new[] { settings.Databases[0], new SolvoZo.Betta.Data.DatabaseInfo("/data/two.piapd") { Enabled = false } };
            settings.OptimusDynamicURL = "http://127.0.0.1/lookup";
            var serializer = new System.Xml.Serialization.XmlSerializer(typeof(Settings));
            var text = new StringWriter();
            serializer.Serialize(text, settings);

            var xml = System.Xml.Linq.XDocument.Parse(text.ToString());
            Assert.Equal("goldfish", xml.Root.Name.LocalName);
            Assert.Equal(2, xml.Root.Element("Databases").Elements("Database").Count());
            Settings read = (Settings)serializer.Deserialize(new StringReader(text.ToString()));
            Assert.Equal(new[] { "/data/one.piapd", "/data/two.piapd" }, read.Databases.Select(d => d.Path));
            Assert.Equal(new[] { true, false }, read.Databases.Select(d => d.Enabled));
            Assert.Equal("de", read.Language);
            Assert.Equal("/audio/", read.AudioPath);
            Assert.Equal("/triggers/", read.TriggerPath);
            Assert.True(read.EnableCUDA);
            Assert.Equal("http://127.0.0.1/lookup", read.OptimusDynamicURL);

            xml.Root.Element("EnableCUDA_NEW").Name = "EnableCUDA";
            Settings old = (Settings)serializer.Deserialize(new StringReader(xml.ToString()));
            Assert.False(old.EnableCUDA);
        }
    }
}
