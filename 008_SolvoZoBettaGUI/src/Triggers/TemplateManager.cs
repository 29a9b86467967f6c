/*
 * Moves trigger templates between the instrument's settings chunks and TriggerTemplate objects,
 * and checks a template list before it is written back. Each template lives in its own "et" chunk
 * (ETAChunk, or ETBChunk for version B) that holds header fields and a rule count. The rules of
 * all templates sit one after another in the single "tgr" rule chunk, so a template's rules start
 * after the summed rule counts of the templates before it. LoadFromSettings, SaveToSettings and
 * RemoveTrigger all depend on that packed order, and RemoveTrigger also handles an older layout of
 * "at" chunks plus a "rul" chunk when no "et1" chunk exists. Callers run CheckBeforeLoad before
 * loading and CheckBeforeSave before saving; both checks and the save show their own error boxes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using SolvoZo.Betta.Communication;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.Instrument;
using SolvoZo.Goldfish.Languages;

using TgRAC = SolvoZo.Betta.GFData.TgRAChunk;
using TgRBC = SolvoZo.Betta.GFData.TgRBChunk;

namespace SolvoZo.Betta.GUI.Triggers
{
    public static class TemplateManager
    {
        /// <summary>
        /// Reports whether the "cap" capability chunk has the TEN4024TriggerCompatibility flag. A
        /// missing chunk gives false, and so does an IOException, CommunicationException or
        /// ArgumentException raised while reading it; any other exception propagates.
        /// </summary>
        internal static bool CheckBeforeLoad(SettingsStream settings)
        {
            try
            {
                bool triggersSupported = false;
                if (settings.Chunks.ContainsKey("cap"))
                {
                    triggersSupported = ((CapAChunk)settings.Chunks["cap"]).advanced.HasFlag(CapAdvancedModes.TEN4024TriggerCompatibility);
                }
                return triggersSupported;
            }
            catch (System.IO.IOException)
            {
            }
            catch (CommunicationException)
            {
            }
            catch (ArgumentException)
            {
            }
            return false;
        }

        /// <summary>
        /// Rebuilds templates from the settings and adds them to the given collection, keeping the
        /// items already in it. All rules are first copied out of "tgr" into one list. Each "et"
        /// chunk then takes the next RuleCount rules through the shared ruleIndex, so the order in
        /// which chunks are enumerated must match the order in which their rules were written.
        /// Nothing is loaded unless an "et1" chunk exists.
        /// </summary>
        public static void LoadFromSettings(SettingsStream settings, ICollection<TriggerTemplate> templates)
        {
            List<TriggerRule> allRules = new List<TriggerRule>();
            // Without a "tgr" chunk the rule list stays empty, so only templates with no rules can
            // load.
            if (settings.Chunks.ContainsKey("tgr"))
            {
                TgRAC triggerRules = (TgRAC)settings.Chunks["tgr"];
                for (int i = 0; i < triggerRules.Count; i++)
                {
                    allRules.Add(triggerRules[i]);
                }
            }

            int ruleIndex = 0;
            if (settings.Chunks.ContainsKey("et1"))
            {
                foreach (KeyValuePair<string, object> keyValue in settings.Chunks)
                {
                    if (keyValue.Key.StartsWith("et"))
                    {
                        // An unused chunk returns null without moving ruleIndex, so rules are
                        // expected only for chunks in use. A template the collection already
                        // Contains is skipped, but its rules have still been consumed, which keeps
                        // later templates aligned.
                        TriggerTemplate template = TemplateManager.LoadTrigger((ETAChunk)keyValue.Value, allRules, ref ruleIndex);

                        if (template != null && !templates.Contains(template))
                        {
                            // Id becomes the chunk key, for example "et1", or "eta" for the tenth
                            // slot, because SaveToSettings names slots in hexadecimal.
                            template.Id = keyValue.Key;
                            templates.Add(template);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a template from one "et" chunk, or returns null if the chunk is not in use. It
        /// reads at.RuleCount entries from rules, starting at ruleIndex, and leaves ruleIndex just
        /// past them. rules must hold that many entries or the list indexer throws. A rule whose
        /// Type matches no case is consumed but adds nothing.
        /// </summary>
        private static TriggerTemplate LoadTrigger(ETAChunk at, List<TriggerRule> rules, ref int ruleIndex)
        {
            if (at.IsInUse)
            {
                TriggerTemplate template = new TriggerTemplate();
                template.Name = at.Name;
                template.IsEnabled = at.Enabled;
                template.MaxEventPerTimer = at.MaxEventPerTimer;
                template.SustainTime = at.SustainDuration;
                template.Tolerance = at.Tolerance;
                // Version A templates always get the marker action. An ETBChunk turns it off below
                // and supplies its own event, report and type fields.
                template.ActionMarker = true;
                template.ActionAudio = at.RecordAudio;
                template.ActionSMS = at.SendSMS;
                template.ActionEmail = at.SendEmail;
                template.ActionTwitter = at.SendTwitter;
                template.ActionIOLine = at.ToggleIOLine;
                if (at is ETBChunk)
                {
                    ETBChunk atb = (ETBChunk)at;
                    template.IsVersionB = true;
                    template.ActionEvent = atb.RecordEvent;
                    template.ReportValues = atb.SendReport;
                    template.Type = atb.Type;
                    template.ActionMarker = false;
                }
                for (int i = 0; i < at.RuleCount; i++)
                {
                    float threshold1;
                    ThresholdCondition condition1;
                    // The second and third thresholds are passed by ref, so they need starting
                    // values; any that the getters leave untouched keep these defaults.
                    float threshold2 = 0.0f;
                    ThresholdCondition condition2 = ThresholdCondition.RisingAbove;
                    float threshold3 = 0.0f;
                    // A third threshold the rule does not hold stays off (Unused), as SaveRule wrote it.
                    ThresholdCondition condition3 = ThresholdCondition.Unused;

                    TriggerRule rule = rules[ruleIndex++];
                    switch (rule.Type)
                    {
                        case RuleType.Level:
                            rule.GetThreshold1(out threshold1, out condition1);
                            // Param2 holds the time constant in thousandths, so a stored 125
                            // becomes 0.125, which reverses SaveRule's scaling. Param3 is the
                            // minimum duration.
                            template.TemplateRulesCollection.Add(new LevelRule(rule.Data, rule.Invert, rule.Param2 / 1000.0f, threshold1, condition1, rule.Param3));
                            break;
                        case RuleType.RoC:
                            rule.GetThreshold1(out threshold1, out condition1);
                            rule.GetThreshold2(ref threshold2, ref condition2);
                            rule.GetThreshold3(ref threshold3, ref condition3);
                            // RoC keeps its time constant in Param4, again divided by 1000, and
                            // its period in Param5.
                            template.TemplateRulesCollection.Add(new RoCRule(rule.Data, rule.Invert, rule.Param4 / 1000.0f, rule.Param5, threshold1, condition1, threshold2, condition2, threshold3, condition3));
                            break;
                        case RuleType.Tone:
                            template.TemplateRulesCollection.Add(new ToneRule(rule.Data, rule.Invert, (ToneWeighting)rule.Param1, rule.Param2));
                            break;
                        case RuleType.Dose:
                            int doseTarget = 0;
                            int stepPercent = 0;
                            rule.GetDoseAndSteps(ref doseTarget, ref stepPercent);
                            template.TemplateRulesCollection.Add(new DoseRule(rule.Data, rule.Invert, rule.Param1, rule.Param2, rule.Param3, doseTarget, stepPercent));
                            break;
                    }
                }
                return template;
            }
            return null;
        }

        /// <summary>
        /// Checks a template list against the instrument before saving. It shows an error box for
        /// the first problem found and returns false. Triggers must be supported at all, and tone
        /// detection must be supported if any template holds a ToneRule. The template count must be
        /// from 1 to 5, or up to 12 when "tgr" is a TgRBChunk. For example, six templates on a
        /// version A rule chunk fail with a message naming 5.
        /// </summary>
        internal static bool CheckBeforeSave(SettingsStream settings, IList<TriggerTemplate> templates)
        {
            bool triggersSupported = false;
            bool toneSupported = false;
            if (settings.Chunks.ContainsKey("cap"))
            {
                CapAChunk cap = (CapAChunk)settings.Chunks["cap"];
                triggersSupported = cap.advanced.HasFlag(CapAdvancedModes.TEN4024TriggerCompatibility);
                toneSupported = cap.octave.HasFlag(CapOctaveModes.ToneDetection);
            }

            int allowed = 5;
            int minimum = 1;
            if (settings.Chunks.ContainsKey("tgr") && settings.Chunks["tgr"] is TgRBC)
            {
                // Using Trigger Version B
                allowed = 12;
            }

            bool hasToneRule = false;
            // The break leaves only the inner loop, so later templates are still scanned; that
            // changes nothing once a tone rule has been found.
            foreach (TriggerTemplate template in templates)
            {
                foreach (Rule rule in template.TemplateRulesCollection)
                {
                    if (rule is ToneRule)
                    {
                        hasToneRule = true;
                        break;
                    }
                }
            }

            if (!triggersSupported)
            {
                MessageBox.Show(Language.TriggersNotSupported, Squid.Languages.Language.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            else if (hasToneRule && !toneSupported)
            {
                MessageBox.Show(Language.ToneNotSupported, Squid.Languages.Language.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            if (templates.Count < minimum || templates.Count > allowed)
            {
                MessageBox.Show(String.Format(Language.IncorrectNumberOfTemplates, allowed), Squid.Languages.Language.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes templates back into the settings and flushes them. The total rule count is
        /// checked first against the number of slots in "tgr", or 20 when there is no such chunk.
        /// Going over that limit shows an error and returns before anything is written or flushed.
        /// Template n goes into the existing slot "et" plus n in hexadecimal, for slots 1 to 12
        /// only, and leftover slots are reset to an empty chunk of the same kind.
        /// </summary>
        public static void SaveToSettings(SettingsStream settings, IList<TriggerTemplate> templates)
        {
            int allowed = 20;
            if (settings.Chunks.ContainsKey("tgr"))
            {
                allowed = ((TgRAC)settings.Chunks["tgr"]).Count;
            }

            int ruleCount = 0;
            foreach (TriggerTemplate template in templates)
            {
                ruleCount += template.TemplateRulesCollection.Count;
            }
            if (ruleCount > allowed)
            {
                MessageBox.Show(String.Format(Language.WarnRuleCountNew, allowed), Squid.Languages.Language.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            for (int i = 1; i <= 12; i++)
            {
                // Slot ids are hexadecimal: i = 10, 11 and 12 give "eta", "etb" and "etc",
                // matching the keys LoadFromSettings turns into template Ids.
                string chunkID = "et" + i.ToString("x");
                if (settings.Chunks.ContainsKey(chunkID))
                {
                    if (i <= templates.Count)
                    {
                        // Save the template
                        ETAChunk at = (ETAChunk)settings.Chunks[chunkID];
                        // SaveTrigger changes the chunk in place and returns it, so a slot that
                        // holds an ETBChunk keeps its version B fields.
                        at = SaveTrigger(at, templates[i - 1]);

                        settings.Chunks[chunkID] = at;
                    }
                    else if (settings.Chunks[chunkID] is ETBChunk)
                    {
                        // Clear the ETBn
                        settings.Chunks[chunkID] = new ETBChunk();
                    }
                    else
                    {
                        // Clear the ETAn
                        settings.Chunks[chunkID] = new ETAChunk();
                    }
                }
            }

            // Save the Trigger Rules
            if (settings.Chunks.ContainsKey("tgr"))
            {
                TgRAC triggerRules = (TgRAC)settings.Chunks["tgr"];

                // Save the rules
                int ruleNumber = 0;
                // Rules are packed in template order, the same order LoadFromSettings reads them
                // back, and the unused tail is set to BLANK. An IndexOutOfRangeException from the
                // rule indexer ends the writing and skips the remaining rules and blanks, but the
                // chunk is still stored and flushed.
                try
                {
                    foreach (TriggerTemplate template in templates)
                    {
                        foreach (Rule rule in template.TemplateRulesCollection)
                        {
                            triggerRules[ruleNumber] = TemplateManager.SaveRule(rule);
                            ruleNumber++;
                        }
                    }
                    for (int i = ruleNumber; i < triggerRules.Count; i++)
                    {
                        triggerRules[i] = TriggerRule.BLANK;
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    // We used up all the trigger rule slots, ignore the rest
                }

                // The modified rule chunk is stored back under its key before Flush is called.
                settings.Chunks["tgr"] = triggerRules;
            }

            settings.Flush();
        }

        /// <summary>
        /// Converts a GUI rule into a TriggerRule with the field layout that LoadTrigger reads:
        /// Data carries the rule's own Type value, and Type says which of the four rule kinds it
        /// is. A rule of none of the four classes comes back with only Data and Invert set.
        /// </summary>
        private static TriggerRule SaveRule(Rule rule)
        {
            TriggerRule tr = new TriggerRule();
            tr.Data = rule.Type;
            tr.Invert = rule.Invert;
            if (rule is LevelRule)
            {
                LevelRule lr = (LevelRule)rule;
                tr.Type = RuleType.Level;
                tr.SetThreshold1(lr.Threshold, lr.Condition);
                // Converts seconds to thousandths, truncated by the cast: 0.1234 is stored as 123
                // and read back as 0.123. Only values from 0 to 65.535 fit in a ushort.
                tr.Param2 = (ushort)(lr.TimeConstant * 1000.0f);
                tr.Param3 = (ushort)lr.MinDuration;
            }
            else if (rule is RoCRule)
            {
                RoCRule rocr = (RoCRule)rule;
                tr.Type = RuleType.RoC;
                tr.SetThreshold1(rocr.Threshold1, rocr.Condition1);
                tr.SetThreshold2(rocr.Threshold2, rocr.Condition2);
                tr.SetThreshold3(rocr.Threshold3, rocr.Condition3);
                tr.Param4 = (ushort)(rocr.TimeConstant * 1000.0f);
                tr.Param5 = (ushort)rocr.Period;
            }
            else if (rule is ToneRule)
            {
                ToneRule tone = (ToneRule)rule;
                tr.Type = RuleType.Tone;
                tr.Param1 = (ushort)tone.Weighting;
                tr.Param2 = (ushort)tone.MinDuration;
            }
            else if (rule is DoseRule)
            {
                DoseRule doser = (DoseRule)rule;
                tr.Type = RuleType.Dose;
                // Start time and period go in unchanged. The dose target and step percent are
                // packed by SetDoseAndSteps and unpacked by GetDoseAndSteps on load.
                tr.Param1 = doser.StartTimeInMinutes;
                tr.Param2 = doser.PeriodInMinutes;
                tr.Param3 = (ushort)doser.TargetLevel;
                tr.SetDoseAndSteps(doser.Dose, doser.StepPercent);
            }
            return tr;
        }

        /// <summary>
        /// Copies the template's header fields into an existing chunk and returns that same chunk.
        /// RuleCount comes from the template's rule list, and that is how LoadTrigger later knows
        /// how many rules in "tgr" belong to the template. The version B fields are written only
        /// when the slot already holds an ETBChunk.
        /// </summary>
        private static ETAChunk SaveTrigger(ETAChunk at, TriggerTemplate et)
        {
            at.Name = et.Name;
            at.Enabled = et.IsEnabled;
            at.MaxEventPerTimer = (ushort)et.MaxEventPerTimer;
            at.SustainDuration = (ushort)et.SustainTime;
            at.Tolerance = (ushort)et.Tolerance;
            at.RuleCount = (ushort)et.TemplateRulesCollection.Count;
            at.RecordAudio = et.ActionAudio;
            at.SendSMS = et.ActionSMS;
            at.SendEmail = et.ActionEmail;
            at.SendTwitter = et.ActionTwitter;
            at.ToggleIOLine = et.ActionIOLine;
            if (at is ETBChunk)
            {
                ETBChunk atb = (ETBChunk)at;
                atb.RecordEvent = et.ActionEvent;
                atb.SendReport = et.ReportValues;
                atb.Type = et.Type;
            }
            return at;
        }

        /// <summary>
        /// Removes the trigger at 1-based position number. Later triggers shift down one slot and
        /// the removed trigger's rules are deleted from the rule chunk; Flush is not called here.
        /// With "et1" present it uses the "et"/"tgr" layout with up to 12 slots, otherwise the
        /// "at"/"rul" layout with up to 5.
        /// </summary>
        public static void RemoveTrigger(SettingsStream settings, int number)
        {
            if (settings.Chunks.ContainsKey("et1"))
            {
                List<ETAChunk> savedETCs = new List<ETAChunk>();
                int triggerStart = 0;
                int numberOfRules = 0;

                // Walks slots 1 to number, adding each earlier slot's rule count to triggerStart.
                // triggerStart ends at the removed trigger's first rule and numberOfRules at its
                // count. For rule counts 2, 3 and 1 and number 2, triggerStart is 2 and
                // numberOfRules is 3, so rules 2 to 4 are dropped. Every slot except number goes
                // into savedETCs.
                for (int i = 1; i <= number; i++)
                {
                    if (i > 1)
                    {
                        triggerStart += numberOfRules;
                    }

                    if (settings.Chunks.ContainsKey("et" + i.ToString("x")))
                    {
                        ETAChunk at = (ETAChunk)settings.Chunks["et" + i.ToString("x")];
                        numberOfRules = at.RuleCount;
                        if (i != number)
                        {
                            savedETCs.Add(at);
                        }
                    }
                }

                // Triggers after the removed one are appended in order, so each moves down one
                // slot when written back.
                for (int i = number + 1; i <= 12; i++)
                {
                    if (settings.Chunks.ContainsKey("et" + i.ToString("x")))
                    {
                        ETAChunk at = (ETAChunk)settings.Chunks["et" + i.ToString("x")];
                        savedETCs.Add(at);
                    }
                }

                // Update the trigger rules chunk
                if (settings.Chunks.ContainsKey("tgr"))
                {
                    List<TriggerRule> newRules = new List<TriggerRule>();
                    TgRAC triggerRules = (TgRAC)settings.Chunks["tgr"];

                    // Save the rules that are not being deleted
                    int ruleNumber = 0;
                    foreach (TriggerRule rule in triggerRules.GetAllRules())
                    {
                        // Keeps the rules before the removed block and those from its end onward,
                        // so later rules move up to close the gap, matching the shifted triggers.
                        if (ruleNumber < triggerStart || (ruleNumber >= (triggerStart + numberOfRules)))
                        {
                            newRules.Add(rule);
                        }
                        ruleNumber++;
                    }

                    // Fill in the remaining spaces with blank rules
                    while (newRules.Count < triggerRules.Count)
                    {
                        // Padding with BLANK keeps the rule array the same length as the chunk's
                        // slot count.
                        newRules.Add(TriggerRule.BLANK);
                    }

                    triggerRules.SetAllRules(newRules.ToArray());
                }

                // Write out the new Trigger Chunks
                for (int i = 1; i <= 12; i++)
                {
                    if (settings.Chunks.ContainsKey("et" + i.ToString("x")))
                    {
                        // Slot i takes the i-th kept trigger; slots past the kept ones are reset
                        // to an empty chunk of their own kind.
                        if (i <= savedETCs.Count)
                        {
                            settings.Chunks["et" + i.ToString("x")] = savedETCs[i - 1];
                        }
                        else if (settings.Chunks["et" + i.ToString("x")] is ETBChunk)
                        {
                            // Clear the ETBn
                            settings.Chunks["et" + i.ToString("x")] = new ETBChunk();
                        }
                        else
                        {
                            // Clear the ETAn
                            settings.Chunks["et" + i.ToString("x")] = new ETAChunk();
                        }
                    }
                }
            }
            else
            {
                // In the older layout, slots are "at1" to "at5" in decimal and rule counts come
                // from bTriggerRulesNb; rule offsets are worked out as in the branch above.
                List<ATAChunk> savedATCs = new List<ATAChunk>();
                int triggerStart = 0;
                int numberOfRules = 0;

                for (int i = 1; i <= number; i++)
                {
                    if (i > 1)
                    {
                        triggerStart += numberOfRules;
                    }

                    if (settings.Chunks.ContainsKey("at" + i.ToString()))
                    {
                        ATAChunk at = (ATAChunk)settings.Chunks["at" + i.ToString()];
                        numberOfRules = at.bTriggerRulesNb;
                        if (i != number)
                        {
                            savedATCs.Add(at);
                        }
                    }
                }

                for (int i = number + 1; i <= 5; i++)
                {
                    if (settings.Chunks.ContainsKey("at" + i.ToString()))
                    {
                        ATAChunk at = (ATAChunk)settings.Chunks["at" + i.ToString()];
                        savedATCs.Add(at);
                    }
                }

                // Update the trigger rules chunk
                List<OldTriggerRule> newRules = new List<OldTriggerRule>();
                if (settings.Chunks.ContainsKey("rul"))
                {
                    RulAChunk rulE = (RulAChunk)settings.Chunks["rul"];

                    // Save the rules that are not being deleted
                    int ruleNumber = 0;
                    foreach (OldTriggerRule rule in rulE.rules)
                    {
                        // This range matches the newer layout, and the old
                        // rule array shrinks instead of being padded.
                        if (ruleNumber < triggerStart || ruleNumber >= (triggerStart + numberOfRules))
                        {
                            newRules.Add(rule);
                        }
                        ruleNumber++;
                    }
                    rulE.rules = newRules.ToArray();
                }

                // Write out the new Trigger Chunks
                for (int i = 1; i <= 5; i++)
                {
                    if (settings.Chunks.ContainsKey("at" + i.ToString()))
                    {
                        try
                        {
                            // Indexing past the kept triggers throws ArgumentOutOfRangeException,
                            // which resets that slot to an empty ATAChunk.
                            settings.Chunks["at" + i.ToString()] = savedATCs[i - 1];
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            settings.Chunks["at" + i.ToString()] = new ATAChunk();
                        }
                    }
                }
            }
        }
    }
}
