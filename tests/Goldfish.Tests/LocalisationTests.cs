using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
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
            // GetString looks in Squid's texts and then Goldfish's. A key found in neither comes
            // back unchanged, so a missing text shows its key rather than failing.
            Assert.Equal("Cancel", StringManager.GetString("Cancel"));                        // Squid
            Assert.Equal("Get Older Measurements", StringManager.GetString("GetOlderMeasurements")); // Goldfish only
            Assert.Equal("NoSuchKey_123", StringManager.GetString("NoSuchKey_123"));
            // GetStrings keeps the order of its keys and falls back key by key, so "zz" comes back
            // as itself beside a found text.
            Assert.Equal(new[] { "Cancel", "zz" }, StringManager.GetStrings(new[] { "Cancel", "zz" }));
        }

        [Fact]
        public void GetStringFromStatus_FormatsTheKeyWithTheRestAsArguments()
        {
            Assert.Equal("Cancel", StringManager.GetStringFromStatus("Cancel"));
            // The status string is split at semicolons. The first part is the key, used as the
            // format, and the rest fill it, so "{0} of {1};3;7" gives "3 of 7".
            Assert.Equal("3 of 7", StringManager.GetStringFromStatus("{0} of {1};3;7"));
        }

        [Fact]
        public void FilterTexts_AreTakenByAFileDialog_AndTheThirdImageTypeIsJpeg()
        {
            string[] filters =
            {
                SolvoZo.Goldfish.Languages.Language.MtpFileFilter,                   // Export, the transfer wizard's browse
                SolvoZo.Goldfish.Languages.Language.CrntdFileFilter,
                SolvoZo.Pulsar.Languages.Language.MtpFileFilter,
                SolvoZo.Pulsar.Languages.Language.CrntdFileFilter,
                string.Format(SolvoZo.Squid.Languages.Language.ExportFilter, "CSV"),  // AdvancedExport, ExportHelper
                SolvoZo.Squid.Languages.Language.SaveImageFilter,                     // the image exports, the pictures
            };
            foreach (string filter in filters)
            {
                // Mono's dialog constructor opens an X display: the setter runs on a dialog built without it.
                SaveFileDialog dialog = (SaveFileDialog)FormatterServices.GetUninitializedObject(typeof(SaveFileDialog));
                try { dialog.Filter = filter; }
                catch (NullReferenceException) { } // Mono then fills the dialog's file type box, which that dialog lacks
                Assert.Equal(filter, dialog.Filter);
            }
            // MeasurementPicture opens pictures with FilterIndex 3 and DefaultExt jpg.
            Assert.Equal("*.jpg", SolvoZo.Squid.Languages.Language.SaveImageFilter.Split('|')[5]);
        }

        [Fact]
        public void FormatTexts_ShowEachOfTheirArguments()
        {
            var formats = new (string Text, int Arguments)[]
            {
                (SolvoZo.Goldfish.Languages.Language.PartitionInfoWithTimers, 3),
                (SolvoZo.Goldfish.Languages.Language.TransferFromMtpToDatabase, 2),
                (SolvoZo.Goldfish.Languages.Language.XOfXSpaceUsed, 2),
                (SolvoZo.Goldfish.Languages.Language.DblinkImportErrorMessagePlural, 2),
                (SolvoZo.Goldfish.Languages.Language.StoringAuditRecords, 2),
                (SolvoZo.Goldfish.Languages.Language.XMinutes, 1),
                (SolvoZo.Squid.Languages.Language.NewX, 1),
            };
            foreach (var format in formats)
            {
                // The arguments "<1>" to "<n>" are all different, so a text that drops or repeats
                // a placeholder fails the check. A text naming an index past n throws in
                // string.Format.
                string[] arguments = Enumerable.Range(1, format.Arguments).Select(i => "<" + i + ">").ToArray();
                string text = string.Format(format.Text, arguments);
                Assert.All(arguments, argument => Assert.Contains(argument, text));
            }
        }

        [Fact]
        public void CustomResourceManager_TakesPulsarTextBeforeItsOwn()
        {
            // No resources exist under this base name, so a text that is found must come from
            // Pulsar's. Cancel is not found there and throws.
            var rm = new CustomResourceManager("Goldfish.Tests.Missing", typeof(LocalisationTests).Assembly);
            Assert.Equal("Voice Tag", rm.GetString("VoiceTag", CultureInfo.InvariantCulture));
            Assert.Throws<MissingManifestResourceException>(() => rm.GetString("Cancel", CultureInfo.InvariantCulture));
        }

        [Fact]
        public void LocalisationHelper_PrefersCultureThenLanguageThenTheFile()
        {
            // The test changes the thread's culture. The finally block puts it back so later tests
            // see the old one.
            var old = Thread.CurrentThread.CurrentCulture;
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            try
            {
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-AT");
                Assert.Equal("de-AT", LocalisationHelper.GetCurrentCulture().Name);
                string file = Path.Combine(dir, "help.txt");
                // With no localised copy, the path given is returned, even though that file does
                // not exist either.
                Assert.Equal(file, LocalisationHelper.GetLocalisedFile(file));
                File.WriteAllText(Path.Combine(dir, "help.de.txt"), "");
                Assert.Equal(Path.Combine(dir, "help.de.txt"), LocalisationHelper.GetLocalisedFile(file));
                // With both copies present, de-AT wins over de.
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
