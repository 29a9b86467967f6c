/*
 * Combines several rule detectors into one template whose state becomes true when at least
 * Tolerance of its rules report true. The constructor wraps each rule of a TriggerTemplate in the
 * matching RuleApp subclass and builds a table from RuleData to sample keys. GetRulesDataTypeList
 * must run before DispatchData: it returns the distinct keys the rules need and records, per rule,
 * which keys to read. DispatchData then gives each rule its values from one sample dictionary and
 * recomputes the combined state that Status reports.
 */
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.GUI.Triggers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace SolvoZo.Goldfish.Client.Trigger
{
    class EventTemplateApp : TriggerTemplate
    {
        // Private
        int eventCount;
        bool tooManyEvent;

        /// <summary>
        /// status is the latest Tolerance result and prevStatus the one before it, so a
        /// false-then-true pair marks the start of an event.
        /// </summary>
        bool prevStatus;
        bool status;

        /// <summary>
        /// Maps each rule data type to the key used to read values from incoming sample
        /// dictionaries; the default constructor leaves it null.
        /// </summary>
        Dictionary<RuleData, string> OptimusToNoiseToolsType;
        /// <summary>
        /// One key array per rule, in the same order as rules; GetRulesDataTypeList fills it and
        /// DispatchData reads it by the same index.
        /// </summary>
        List<string[]> typePerRule;

        // Public
        public bool Status { get { 
                // The default constructor leaves rules null, and an empty set with Tolerance 0
                // would otherwise make status true, so both cases report false.
                if(rules == null || rules.Count == 0)
                {
                    return false;
                }
                return status && !tooManyEvent; } }
        ObservableCollection<RuleApp> rules;

        public EventTemplateApp()
        {
            Reset();    
        }

        public EventTemplateApp(TriggerTemplate et, float rate)
        {
            Name = et.Name;
            Tolerance = et.Tolerance;
            MaxEventPerTimer = et.MaxEventPerTimer;
            SustainTime = et.SustainTime; // will be done in the rule

            rules = new ObservableCollection<RuleApp>();

            // For each rule in event template
            foreach(Rule rl in et.TemplateRulesCollection)
            {
                //Special rule can be added here
                if (rl is RoCRule)
                {
                    rules.Add(new RoCRuleApp((RoCRule)rl, rate, SustainTime));
                }
                else if (rl is LevelRule)
                {
                    rules.Add(new LevelRuleApp((LevelRule)rl, rate, SustainTime));
                }
                else if (rl is ToneRule)
                {
                    rules.Add(new ToneRuleApp((ToneRule)rl, rate, SustainTime));
                }
                else
                {
                    // Any other rule type becomes a plain RuleApp, whose GetStatus returns false,
                    // so it never counts toward Tolerance.
                    rules.Add(new RuleApp(rl, rate, SustainTime));
                }
            }

            OptimusToNoiseToolsType = InitTypes();

            // Runs after rules exist, so each rule's own Reset is called too.
            Reset();
        }

        #region Managment of data from Optimus to NoiseTools
        private Dictionary<RuleData, string> InitTypes()
        {
            return new Dictionary<RuleData, string>()
            {
                {RuleData.NONE, "" },
                {RuleData.OCTALL, "Any" },
                {RuleData.OCT_MIN, "31.5Hz" },
                {RuleData.OCT_63Hz, "63Hz" },
                {RuleData.OCT_125Hz, "125Hz" },
                {RuleData.OCT_250Hz, "250Hz" },
                {RuleData.OCT_500Hz, "500Hz" },
                {RuleData.OCT_1KHz, "1KHz" },
                {RuleData.OCT_2KHz, "2KHz" },
                {RuleData.OCT_4KHz, "4KHz" },
                {RuleData.OCT_8KHz, "8KHz" },
                {RuleData.OCT_16KHz, "16KHz" },
                {RuleData.OCT3_MIN, "6.3Hz3" },
                {RuleData.OCT3_8Hz, "8Hz3" },
                {RuleData.OCT3_10Hz, "10Hz3" },
                {RuleData.OCT3_12_5Hz, "12.5Hz3" },
                {RuleData.OCT3_16Hz, "16Hz3" },
                {RuleData.OCT3_20Hz, "20Hz3" },
                {RuleData.OCT3_25Hz, "25Hz3" },
                {RuleData.OCT3_31_5Hz, "31.5Hz3" },
                {RuleData.OCT3_40Hz, "40Hz3" },
                {RuleData.OCT3_50Hz, "50Hz3" },
                {RuleData.OCT3_63Hz, "63Hz3" },
                {RuleData.OCT3_80Hz, "80Hz3" },
                {RuleData.OCT3_100Hz, "100Hz3" },
                {RuleData.OCT3_125Hz, "125Hz3" },
                {RuleData.OCT3_160Hz, "160Hz3" },
                {RuleData.OCT3_200Hz, "200Hz3" },
                {RuleData.OCT3_250Hz, "250Hz3" },
                {RuleData.OCT3_315Hz, "315Hz3" },
                {RuleData.OCT3_400Hz, "400Hz3" },
                {RuleData.OCT3_500Hz, "500Hz3" },
                {RuleData.OCT3_630Hz, "630Hz3" },
                {RuleData.OCT3_800Hz, "800Hz3" },
                {RuleData.OCT3_1KHz, "1KHz3" },
                {RuleData.OCT3_1_25KHz, "1.25KHz3" },
                {RuleData.OCT3_1_6KHz, "1.6KHz3" },
                {RuleData.OCT3_2KHz, "2KHz3" },
                {RuleData.OCT3_2_5KHz, "2.5KHz3" },
                {RuleData.OCT3_3_15KHz, "3.15KHz3" },
                {RuleData.OCT3_4KHz, "4KHz3" },
                {RuleData.OCT3_5KHz, "5KHz3" },
                {RuleData.OCT3_6_3KHz, "6.3KHz3" },
                {RuleData.OCT3_8KHz, "8KHz3" },
                {RuleData.OCT3_10KHz, "10KHz3" },
                {RuleData.OCT3_12_5KHz, "12.5KHz3" },
                {RuleData.OCT3_16KHz, "16KHz3" },
                {RuleData.OCT3_20KHz, "20KHz3" },
                {RuleData.OTHER_LAeq, "LAeq" },
                {RuleData.OTHER_LCeq, "LCeq" },
                {RuleData.OTHER_LZeq, "LZeq" },
                {RuleData.OTHER_LAFMax, "LAFMaxMax" },
                {RuleData.OTHER_LASMax, "LASMaxMax" },
                {RuleData.OTHER_LAIMax, "LAIMaxMax" },
                {RuleData.OTHER_LCFMax, "LCFMax" },
                {RuleData.OTHER_LCSMax, "LCSMax" },
                {RuleData.OTHER_LCIMax, "LCIMax" },
                {RuleData.OTHER_LZFMax, "LZFMax" },
                {RuleData.OTHER_LZSMax, "LZSMax" },
                {RuleData.OTHER_LZIMax, "LZIMax" },
                {RuleData.OTHER_LAE, "LAE" }
            };
        }

        /// <summary>
        /// Returns each key once, in first-seen order, while typePerRule keeps every rule's full
        /// list; e.g. an OCTALL rule followed by an OCT3_1KHz rule adds no new key for the second
        /// rule, yet its own array still holds "1KHz3".
        /// </summary>
        public string[] GetRulesDataTypeList()
        {
            List<string> ret = new List<string>();
            typePerRule = new List<string[]>();

            foreach(RuleApp rl in rules)
            {
                List<string> OptimusTypePerRule = new List<string>();
                // An OCTALL rule or any tone rule reads every table entry whose enum name begins
                // with OCT3, in the table's enumeration order.
                if (rl.Type == RuleData.OCTALL || rl is ToneRuleApp)
                {
                    foreach (KeyValuePair<RuleData, string> kv in OptimusToNoiseToolsType)
                    {
                        if (kv.Key.ToString().StartsWith("OCT3"))
                        {
                            if (!ret.Contains(kv.Value)) { ret.Add(kv.Value); }
                            OptimusTypePerRule.Add(kv.Value);
                        }
                    }
                }
                else if(rl.Type != RuleData.NONE)
                {
                    // Any other type except NONE reads one key; a type missing from the table
                    // makes the indexer throw.
                    if (!ret.Contains(OptimusToNoiseToolsType[rl.Type])) { ret.Add(OptimusToNoiseToolsType[rl.Type]); }
                    OptimusTypePerRule.Add(OptimusToNoiseToolsType[rl.Type]);
                }
                // Added even when empty, so typePerRule[i] stays aligned with rules[i].
                typePerRule.Add(OptimusTypePerRule.ToArray());
            }
            return ret.ToArray();
        }

        /// <summary>
        /// Every key in typePerRule must be present in sample or the lookup throws; each rule gets
        /// its values in the order of its key array.
        /// </summary>
        public void DispatchData(Dictionary<string, float> sample)
        {
            for (int i = 0; i < rules.Count; i++)
            {
                //Spread the data
                float[] cache = new float[typePerRule[i].Length];
                for (int j = 0; j < typePerRule[i].Length; j++)
                {
                    cache[j] = sample[typePerRule[i][j]];
                }

                rules[i].Add(cache);
            }
                
            //Update output of template (will be read the next crono call)
            UpdateStatus();
        }
        #endregion

        #region Event Template Status management
        /// <summary>
        /// Example: three rules, Tolerance 2, and two rules report true, so status becomes true.
        /// </summary>
        void UpdateStatus()
        {
            int countTrue = 0;
            foreach(RuleApp rl in rules)
            {
                if(rl.GetStatus())
                {
                    countTrue++;
                }
            }

            prevStatus = status;
            status = countTrue >= Tolerance;
        }

        /// <summary>
        /// Counts only a false-to-true change, so a status that stays true across many samples
        /// counts once.
        /// </summary>
        void UpdateEventCounter()
        {
            //Check Event is to many
            //Update flag
            if(!prevStatus && status)
            {
                eventCount++;
            }

            // A MaxEventPerTimer of zero or less turns the limit check off.
            if(MaxEventPerTimer > 0 && eventCount > MaxEventPerTimer)
            {
                tooManyEvent = true;
            }
            //could be done on timer side
            tooManyEvent = false;           
        }

        /// <summary>
        /// rules is null when the default constructor calls this, hence the guard.
        /// </summary>
        void Reset()
        {
            eventCount = 0;
            status = false;
            prevStatus = false;
            
            if(rules != null)
            {
                for (int i = 0; i < rules.Count; i++)
                {
                    rules[i].Reset();
                }
            }          
        }
        #endregion
    }
}
