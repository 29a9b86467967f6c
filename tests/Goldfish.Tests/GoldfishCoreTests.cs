using System;
using System.IO;
using SolvoZo.Betta.Database;
using SolvoZo.Goldfish;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// GoldfishCore's check of the data files. The core finds its install folder beside the entry
    /// assembly and its stores in the user's data folder, so each test runs in an application
    /// domain whose entry assembly is GoldfishCoreHost (copied beside the tests) with the data
    /// folder (XDG_DATA_HOME) in a temporary folder. (A GoldfishCore instance can't be made under
    /// Mono: its plug-in loader keeps the instruments' WPF settings views.)
    /// </summary>
    public class GoldfishCoreTests
    {
        private static void RunInCoreDomain(CrossAppDomainDelegate test)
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
