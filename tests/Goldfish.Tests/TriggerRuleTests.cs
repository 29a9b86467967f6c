using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.GUI.Triggers;
using SolvoZo.Goldfish.Client.Trigger;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// The trigger templates of 008: their rules evaluated on levels by the trigger apps
    /// (EventTemplateApp, one sample a second), and the templates kept in an instrument's settings
    /// (TemplateManager) and in the library folder.
    /// </summary>
    public class TriggerRuleTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "gf-triggers-" + Guid.NewGuid().ToString("N"));

        public TriggerRuleTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // A delete that fails, for example on a file still held open, must not fail the test.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        private static TriggerTemplate Template(string name, params Rule[] rules)
        {
            TriggerTemplate template = new TriggerTemplate { Name = name };
            foreach (Rule rule in rules)
                template.TemplateRulesCollection.Add(rule);
            // Every template starts as AND. Templates() switches "Loud" to OR afterwards.
            template.CombineAnd = true;
            return template;
        }

        /// <summary>The template's status after each sample (a value for each data name).</summary>
        private static bool[] Run(Rule rule, IEnumerable<Func<string, float>> samples)
        {
            EventTemplateApp app = new EventTemplateApp(Template("t", rule), 1000f);
            // The data names come from the rules, so each sample supplies exactly the values the
            // template asks for.
            string[] names = app.GetRulesDataTypeList();
            List<bool> status = new List<bool>();
            foreach (Func<string, float> sample in samples)
            {
                // Every name gets sample(name). Status is read after each dispatch, one entry per
                // sample.
                app.DispatchData(names.ToDictionary(n => n, sample));
                status.Add(app.Status);
            }
            return status.ToArray();
        }

        private static IEnumerable<Func<string, float>> Levels(params float[] levels)
        {
            // Each sample ignores the name and gives the same level to every data type.
            return levels.Select(level => (Func<string, float>)(name => level));
        }

        [Fact]
        public void LevelRule_FiresWhenTheLevelStaysAboveItsThresholdForMoreThanItsMinimumDuration()
        {
            LevelRule rule = new LevelRule(RuleData.OTHER_LAeq, false, 0f, 80f, ThresholdCondition.AbsoluteGreaterThan, 2);
            // Threshold 80, minimum 2. Status is false for the first two seconds above, and true
            // from the third 81, once more than 2 s has passed.
            Assert.Equal(new[] { false, false, false, true, true }, Run(rule, Levels(70, 81, 81, 81, 81)));

            // just under the threshold, or above it for 2 s only
            Assert.DoesNotContain(true, Run(new LevelRule(rule), Levels(70, 79.9f, 79.9f, 79.9f, 79.9f)));
            // Each run above is only two seconds long, and every 70 restarts the count.
            Assert.DoesNotContain(true, Run(new LevelRule(rule), Levels(70, 81, 81, 70, 81, 81, 70)));
        }

        [Fact]
        public void RoCRule_AsTheEditorMakesIt_FiresOnARiseOf10dBWithinItsPeriod()
        {
            // 10 s period, +10 dB: the 11th second, 10.5 dB above the oldest level in the period
            float[] rise = Enumerable.Repeat(60f, 10).Concat(new[] { 70.5f, 70.5f }).ToArray();
            // Index 10 is the 11th sample: 70.5 against the oldest 60, a rise of 10.5 dB.
            Assert.True(Run(new RoCRule { Type = RuleData.OTHER_LAeq }, Levels(rise))[10]);

            // a rise of 9.5 dB, and 1 dB a second (9 dB within any period)
            float[] under = Enumerable.Repeat(60f, 10).Concat(Enumerable.Repeat(69.5f, 5)).ToArray();
            Assert.DoesNotContain(true, Run(new RoCRule { Type = RuleData.OTHER_LAeq }, Levels(under)));
            float[] slow = Enumerable.Range(0, 25).Select(i => 60f + i).ToArray();
            Assert.DoesNotContain(true, Run(new RoCRule { Type = RuleData.OTHER_LAeq }, Levels(slow)));
        }

        [Fact]
        public void RoCRule_WithATimeConstant_SmoothsTheLevel_SoThatAOneSecondSpikeDoesNotFire()
        {
            // time constant 1 at one sample a second: each level weighs half against the smoothed one
            float[] spike = Enumerable.Repeat(60f, 12).Concat(new[] { 71f, 60f, 60f }).ToArray();
            Assert.DoesNotContain(true, Run(new RoCRule { Type = RuleData.OTHER_LAeq, TimeConstant = 1f }, Levels(spike)));
            float[] rise = Enumerable.Repeat(60f, 12).Concat(new[] { 71f, 71f, 71f }).ToArray();
            Assert.Contains(true, Run(new RoCRule { Type = RuleData.OTHER_LAeq, TimeConstant = 1f }, Levels(rise)));
        }

        [Fact]
        public void ToneRule_OverAllBands_FiresOnABandStandingAboveItsNeighboursAfterAWeighting()
        {
            // Z levels of 50 dB with one at 1 kHz. A-weighted, 800 Hz is 49.2 and 1.25 kHz 50.6 dB:
            // the margin there is 5 dB.
            Func<float, IEnumerable<Func<string, float>>> spectrum = tone => new Func<string, float>[] { name => name == "1KHz3" ? tone : 50f };
            ToneRule rule = new ToneRule(RuleData._TONE, false, ToneWeighting.AWeight, 0);
            // 56 minus 50.6 leaves a 5.4 dB margin, which fires. At 55.4 the margin is 4.8, which
            // does not.
            Assert.Equal(new[] { true }, Run(rule, spectrum(56f)));
            Assert.Equal(new[] { false }, Run(new ToneRule(rule), spectrum(55.4f)));
            Assert.Equal(new[] { false }, Run(new ToneRule(rule), spectrum(50f)));
        }

        /// <summary>An instrument's settings file with three version-B trigger slots and the rule list.</summary>
        private string SettingsFile()
        {
            string file = Path.Combine(dir, "setting");
            // A bare RIFF "SET " container with no chunks. Its size, 4, counts only the form.
            File.WriteAllBytes(file, Encoding.ASCII.GetBytes("RIFF").Concat(BitConverter.GetBytes(4u)).Concat(Encoding.ASCII.GetBytes("SET ")).ToArray());
            using (SettingsStream settings = new SettingsStream(file, FileAccess.ReadWrite))
            {
                settings.Chunks["et1"] = new ETBChunk();
                settings.Chunks["et2"] = new ETBChunk();
                // a trigger left from before, which the save clears
                settings.Chunks["et3"] = new ETBChunk { Name = "Old", RuleCount = 1 };
                settings.Chunks["tgr"] = new TgRBChunk();
                settings.Flush();
            }
            return file;
        }

        private static List<TriggerTemplate> Templates()
        {
            // the rate-of-change rule as the editor makes it, its third threshold off
            RoCRule roc = new RoCRule { Type = RuleData.LAEQ };
            TriggerTemplate gate = Template("Loud", new LevelRule(RuleData.LAF, true, 0.125f, 80.5f, ThresholdCondition.AbsoluteLessThan, 3), roc,
                new ToneRule(RuleData.OCT3_1KHz, false, ToneWeighting.ZWeight, 2));
            gate.CombineOr = true;
            gate.ActionSMS = true;
            TriggerTemplate dose = Template("Dose", new DoseRule { StartTimeInMinutes = 420, PeriodInMinutes = 720, TargetLevel = 80f, Dose = 50, StepPercent = 10 });
            dose.Type = TemplateType.Dose;
            dose.ReportValues = true;
            List<TriggerTemplate> templates = new List<TriggerTemplate> { gate, dose };
            foreach (TriggerTemplate template in templates)
                template.IsVersionB = true;
            return templates;
        }

        [Fact]
        public void TemplateManager_SavesTheTemplatesToTheInstrumentSettingsAndLoadsThemBack()
        {
            string file = SettingsFile();
            List<TriggerTemplate> templates = Templates();
            using (SettingsStream settings = new SettingsStream(file, FileAccess.ReadWrite))
            {
                TemplateManager.SaveToSettings(settings, templates);
            }

            List<TriggerTemplate> loaded = new List<TriggerTemplate>();
            using (SettingsStream settings = new SettingsStream(file, FileAccess.Read))
            {
                TemplateManager.LoadFromSettings(settings, loaded);
            }
            // The lists are compared item by item with TriggerTemplate's own equality.
            Assert.Equal(templates, loaded);
            // Templates take the slots in order: two templates fill et1 and et2.
            Assert.Equal(new[] { "et1", "et2" }, loaded.Select(t => t.Id));
        }

        [Fact]
        public void TemplateManager_RemovingATriggerOfTheOlderLayout_RemovesItsOwnRules()
        {
            byte[] header = Encoding.ASCII.GetBytes("RIFF").Concat(BitConverter.GetBytes(4u)).Concat(Encoding.ASCII.GetBytes("SET ")).ToArray();
            using (SettingsStream settings = new SettingsStream(new MemoryStream(header)))
            {
                // triggers with 2, 1 and 2 rules; each rule marked by its Param1
                settings.Chunks["at1"] = new ATAChunk { cName = "A", bTriggerRulesNb = 2 };
                settings.Chunks["at2"] = new ATAChunk { cName = "B", bTriggerRulesNb = 1 };
                settings.Chunks["at3"] = new ATAChunk { cName = "C", bTriggerRulesNb = 2 };
                // Rules 1 to 5: A owns 1 and 2, B owns 3, C owns 4 and 5.
                settings.Chunks["rul"] = new RulAChunk { rules = Enumerable.Range(1, 5).Select(i => new OldTriggerRule { Param1 = (ushort)i }).ToArray() };

                // Removes the second trigger, B, together with its single rule 3. C then moves up
                // into at2.
                TemplateManager.RemoveTrigger(settings, 2);

                Assert.Equal(new ushort[] { 1, 2, 4, 5 }, ((RulAChunk)settings.Chunks["rul"]).rules.Select(r => r.Param1));
                Assert.Equal("C", ((ATAChunk)settings.Chunks["at2"]).cName);
            }
        }

        [Fact]
        public void Library_LoadsTheTemplateFilesOfItsFolderAndDeletesARepeatedOne()
        {
            // written as the library's OK writes them
            List<TriggerTemplate> templates = Templates();
            XmlSerializer xmlSer = new XmlSerializer(typeof(TriggerTemplate));
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            // Templates go in as Loud, Dose, Loud (i % 2). The subfolder shows that nested files
            // load too.
            string[] files = { "Loud_1.oafp", Path.Combine("sub", "Dose_2.oafp"), "Loud_3.oafp" };
            for (int i = 0; i < files.Length; i++)
            {
                using (StreamWriter writer = new StreamWriter(Path.Combine(dir, files[i])))
                    xmlSer.Serialize(writer, templates[i % 2]);
            }

            List<TriggerTemplate> loaded = new List<TriggerTemplate>();
            // (TriggerTemplateLibrary is a Window, which the tests do not compile against)
            typeof(TriggerTemplate).Assembly.GetType("SolvoZo.Betta.GUI.Triggers.TriggerTemplateLibrary")
                .GetMethod("LoadLibraryTemplates", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { dir, loaded });

            Assert.Equal(2, loaded.Count);
            Assert.Contains(templates[0], loaded);
            Assert.Contains(templates[1], loaded);
            // Three files went in. The repeated Loud file has been deleted, leaving two.
            Assert.Equal(2, Directory.GetFiles(dir, "*.oafp", SearchOption.AllDirectories).Length);
        }
    }
}
