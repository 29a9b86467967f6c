using System.Globalization;
using System.IO;
using System.Resources;
using System.Threading;
using SolvoZo.Localisation;
using Xunit;

// The tests share the update service's pipe name, loopback listeners and the thread culture: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Goldfish.Tests
{
    public class LocalisationTests
    {
        [Fact]
        public void StringManager_ReadsSquidThenGoldfishAndFallsBackToTheKey()
        {
            Assert.Equal("Cancel", StringManager.GetString("Cancel"));                        // Squid
            Assert.Equal("Get Older Measurements", StringManager.GetString("GetOlderMeasurements")); // Goldfish only
            Assert.Equal("NoSuchKey_123", StringManager.GetString("NoSuchKey_123"));
            Assert.Equal(new[] { "Cancel", "zz" }, StringManager.GetStrings(new[] { "Cancel", "zz" }));
        }

        [Fact]
        public void GetStringFromStatus_FormatsTheKeyWithTheRestAsArguments()
        {
            Assert.Equal("Cancel", StringManager.GetStringFromStatus("Cancel"));
            Assert.Equal("3 of 7", StringManager.GetStringFromStatus("{0} of {1};3;7"));
        }

        [Fact]
        public void CustomResourceManager_TakesPulsarTextBeforeItsOwn()
        {
            var rm = new CustomResourceManager("Goldfish.Tests.Missing", typeof(LocalisationTests).Assembly);
            Assert.Equal("Voice Tag", rm.GetString("VoiceTag", CultureInfo.InvariantCulture));
            Assert.Throws<MissingManifestResourceException>(() => rm.GetString("Cancel", CultureInfo.InvariantCulture));
        }

        [Fact]
        public void LocalisationHelper_PrefersCultureThenLanguageThenTheFile()
        {
            var old = Thread.CurrentThread.CurrentCulture;
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-AT");
                Assert.Equal("de-AT", LocalisationHelper.GetCurrentCulture().Name);
                string file = Path.Combine(dir, "help.txt");
                Assert.Equal(file, LocalisationHelper.GetLocalisedFile(file));
                File.WriteAllText(Path.Combine(dir, "help.de.txt"), "");
                Assert.Equal(Path.Combine(dir, "help.de.txt"), LocalisationHelper.GetLocalisedFile(file));
                File.WriteAllText(Path.Combine(dir, "help.de-AT.txt"), "");
                Assert.Equal(Path.Combine(dir, "help.de-AT.txt"), LocalisationHelper.GetLocalisedFile(file));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = old;
                Directory.Delete(dir, true);
            }
        }
    }
}
