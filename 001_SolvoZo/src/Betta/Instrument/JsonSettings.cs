/*
 * Converts instrument settings between a JSON document and the chunks held in
 * SettingsStream.Chunks, where each chunk sits under a short string key such as "sys", "rec" or
 * "ln ". ReadFromJsonObject goes through the instrument, storage, measurement, audio,
 * communication, calibration and clock sections in turn. For each chunk that already exists, it
 * takes the chunk out, overwrites the fields whose JSON properties are present, stores the chunk
 * back, and calls Flush once at the end. ToJson writes the same sections back out from the chunks.
 * Private helper pairs convert between the two forms: rates in Hz and storage intervals in
 * milliseconds, timer seconds and TimerInterval, data-type strings and weighting enums, and the
 * JSON trigger list against the "et" chunks and the shared "tgr" rule table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Newtonsoft.Json.Linq;

using SolvoZo.API;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.Data.Calculation;
using Newtonsoft.Json;

namespace SolvoZo.Betta.Instrument
{
    static class JsonSettings
    {
        /// <summary>
        /// Only touches chunks already present in settings.Chunks, so JSON can change existing
        /// chunks but never add one. A JSON property that is missing leaves its field as it was.
        /// Exceptions from Enum.Parse, Value&lt;T&gt; or float.Parse propagate to the caller; only
        /// calibration times are wrapped in InvalidSettingsException. Flush is the last step, so an
        /// exception part way through leaves earlier chunks edited in memory but not flushed.
        /// </summary>
        internal static void ReadFromJsonObject(JObject json, SettingsStream settings)
        {
            #region Instrument

            // Each section starts with ContainsKey, so settings without a given chunk skip that
            // section instead of throwing KeyNotFoundException on the indexer.
            if (settings.Chunks.ContainsKey("sys"))
            {
                SysAChunk sys = (SysAChunk)settings.Chunks["sys"];

                // SelectToken returns null when the property is absent, which is what the null
                // checks throughout this method rely on.
                JToken value = json.SelectToken("InstrumentName");
                if (value != null)
                    sys.description = value.Value<string>();

                // The chunk is stored back under its key after editing. If a chunk type is a value
                // type, the cast out of the dictionary produces a copy, and only this reassignment
                // makes the edit stick.
                settings.Chunks["sys"] = sys;
            }

            #endregion

            #region Storage

            // The Storage node is looked up only when at least one of the four storage chunks
            // exists. Inside, each chunk is then checked again on its own.
            if (settings.Chunks.ContainsKey("tmr") ||
                settings.Chunks.ContainsKey("rec") ||
                settings.Chunks.ContainsKey("ln ") ||
                settings.Chunks.ContainsKey("ln2"))
            {
                JToken node = json.SelectToken("Storage");
                if (node != null)
                {
                    if (settings.Chunks.ContainsKey("rec"))
                    {
                        RecAChunk rec = (RecAChunk)settings.Chunks["rec"];
                        JToken value = node.SelectToken("TimeHistoryRate");
                        if (value != null)
                        {
                            float timeHistoryRate = value.Value<float>();
                            // TimeHistoryRate is a rate in Hz, and StorageInterval is the period
                            // in milliseconds, for example 4 Hz gives 1000 / 4 = 250 ms.
                            rec.StorageInterval = 1000f / timeHistoryRate;
                        }
                        settings.Chunks["rec"] = rec;
                    }

                    if (settings.Chunks.ContainsKey("tmr"))
                    {
                        // Nullable locals let SetTimerAndDuration change only the values the JSON
                        // actually supplies. Enabled alone, duration alone or both can be set
                        // independently.
                        bool? enabled = null;
                        int? duration = null;

                        JToken value = node.SelectToken("RepeatTimerEnabled");
                        if (value != null)
                            enabled = value.Value<bool>();

                        value = node.SelectToken("RepeatTimerDuration");
                        if (value != null)
                            duration = value.Value<int>();

                        TmrCChunk tmr = (TmrCChunk)settings.Chunks["tmr"];
                        // SetTimerAndDuration maps a duration in seconds onto a TimerInterval
                        // value, or onto a user length when the duration is not one of the fixed
                        // steps.
                        SetTimerAndDuration(tmr, enabled, duration);
                        settings.Chunks["tmr"] = tmr;
                    }

                    if (settings.Chunks.ContainsKey("ln "))
                    {
                        LnAChunk ln = (LnAChunk)settings.Chunks["ln "];
                        // The JSON property Ln1 maps to the chunk key "ln " with a trailing space,
                        // and Ln2 maps to "ln2". ToJson uses the same pairing.
                        JToken value = node.SelectToken("Ln1");
                        if (value != null)
                            ReadLnSettings(value, ln, settings);
                        settings.Chunks["ln "] = ln;
                    }

                    if (settings.Chunks.ContainsKey("ln2"))
                    {
                        LnAChunk ln = (LnAChunk)settings.Chunks["ln2"];
                        JToken value = node.SelectToken("Ln2");
                        if (value != null)
                            ReadLnSettings(value, ln, settings);
                        settings.Chunks["ln2"] = ln;
                    }
                }
            }

            #endregion

            #region Measurement

            if (settings.Chunks.ContainsKey("iti") ||
                settings.Chunks.ContainsKey("iua") ||
                settings.Chunks.ContainsKey("iub"))
            {
                JToken node = json.SelectToken("Measurement");
                if (node != null)
                {
                    // Decides whether the custom integrator properties are applied. It stays false
                    // when there is no "iti" chunk, so "iua" and "iub" are then never touched.
                    bool customUsed = false;

                    if (settings.Chunks.ContainsKey("iti"))
                    {
                        ItIAChunk iti = (ItIAChunk)settings.Chunks["iti"];
                        JToken value = node.SelectToken("QuickSetting");
                        if (value != null)
                        {
                            // Enum.Parse matches the QuickSetting member name and throws
                            // ArgumentException on an unknown name.
                            // ItIAChunk.IntegratorsFromQuickSetting runs only when a new
                            // QuickSetting value is supplied, and only after quickSetting has been
                            // updated.
                            iti.quickSetting = (QuickSetting)Enum.Parse(typeof(QuickSetting), value.Value<string>());
                            ItIAChunk.IntegratorsFromQuickSetting(iti);
                        }
                        // Uses the chunk's resulting quickSetting, so a chunk already set to User
                        // still reads the custom integrators even when the JSON omits
                        // QuickSetting.
                        customUsed = (iti.quickSetting == QuickSetting.User);
                        settings.Chunks["iti"] = iti;
                    }

                    // Custom integrator A is applied only in User mode. In other modes any
                    // CustomIntegratorA property is ignored.
                    if (settings.Chunks.ContainsKey("iua") && customUsed)
                    {
                        IntUserA iua = (IntUserA)settings.Chunks["iua"];
                        JToken value = node.SelectToken("CustomIntegratorA");
                        if (value != null)
                        {
                            // The integrator is resolved by name. Each enum field is then
                            // converted through its name with ToString and Enum.Parse, so the
                            // integrator's enums and the chunk's enums must share member names, or
                            // Enum.Parse throws.
                            Integrator integrator = Integrator.GetIntegratorByName(value.Value<string>());
                            iua.name = integrator.name;
                            iua.exchangeRate = (ExchangeRate)Enum.Parse(typeof(ExchangeRate), integrator.exchangeRate.ToString());
                            iua.timeWeighting = (IntegratorTimeWeighting)Enum.Parse(typeof(IntegratorTimeWeighting), integrator.timeWeighting.ToString());
                            iua.freqWeighting = (FrequencyWeighting)Enum.Parse(typeof(FrequencyWeighting), integrator.freqWeighting.ToString());
                            iua.threshold = integrator.threshold;
                            iua.criterionLevel = integrator.criterionLevel;
                            // criterionTime is narrowed to UInt32 to fit the chunk field.
                            iua.criterionTime = (UInt32)integrator.criterionTime;
                        }
                        settings.Chunks["iua"] = iua;
                    }

                    if (settings.Chunks.ContainsKey("iub") && customUsed)
                    {
                        IntUserA iub = (IntUserA)settings.Chunks["iub"];
                        // Uses the same conversion as integrator A, but reads CustomIntegratorB
                        // and writes into the "iub" chunk.
                        JToken value = node.SelectToken("CustomIntegratorB");
                        if (value != null)
                        {
                            Integrator integrator = Integrator.GetIntegratorByName(value.Value<string>());
                            iub.name = integrator.name;
                            iub.exchangeRate = (ExchangeRate)Enum.Parse(typeof(ExchangeRate), integrator.exchangeRate.ToString());
                            iub.timeWeighting = (IntegratorTimeWeighting)Enum.Parse(typeof(IntegratorTimeWeighting), integrator.timeWeighting.ToString());
                            iub.freqWeighting = (FrequencyWeighting)Enum.Parse(typeof(FrequencyWeighting), integrator.freqWeighting.ToString());
                            iub.threshold = integrator.threshold;
                            iub.criterionLevel = integrator.criterionLevel;
                            iub.criterionTime = (UInt32)integrator.criterionTime;
                        }
                        settings.Chunks["iub"] = iub;
                    }
                }
            }

            #endregion

            #region Audio

            // The "usr" chunk is stored back even when the Audio node is absent, which leaves it
            // unchanged.
            if (settings.Chunks.ContainsKey("usr"))
            {
                UsrDChunk usr = (UsrDChunk)settings.Chunks["usr"];
                JToken node = json.SelectToken("Audio");
                if (node != null)
                {
                    JToken value = node.SelectToken("Quality");
                    if (value != null)
                        usr.AudioQuality = (AudioQuality)Enum.Parse(typeof(AudioQuality), value.Value<string>());

                    // Triggers are processed only when both the first event chunk "et1" and the
                    // rule table "tgr" exist. ReadTriggerSettings reads and writes both of them.
                    if (settings.Chunks.ContainsKey("et1") && settings.Chunks.ContainsKey("tgr"))
                    {
                        value = node.SelectToken("Triggers");
                        if (value != null)
                            ReadTriggerSettings(value, settings);
                    }
                }
                settings.Chunks["usr"] = usr;
            }

            #endregion

            #region Communication

            // The "io" key is handled only when its chunk is an IOEChunk. Any other chunk type
            // under "io" skips the whole Communication section.
            if (settings.Chunks.ContainsKey("io") && settings.Chunks["io"] is IOEChunk)
            {
                IOEChunk ioe = (IOEChunk)settings.Chunks["io"];

                JToken node = json.SelectToken("Communication");
                if (node != null)
                {
                    JToken value = node.SelectToken("ComA");
                    if (value != null)
                        ioe.sComs0 = (SerialModule)Enum.Parse(typeof(SerialModule), value.Value<string>());

                    value = node.SelectToken("ComB");
                    if (value != null)
                        ioe.sComs4 = (SerialModule)Enum.Parse(typeof(SerialModule), value.Value<string>());

                    if (settings.Chunks.ContainsKey("mod"))
                    {
                        ModBChunk mod = (ModBChunk)settings.Chunks["mod"];
                        value = node.SelectToken("Modem");
                        if (value != null)
                        {
                            // When a Modem object is present, all five of its properties are read
                            // together; there is no per-property null check as elsewhere.
                            mod.APN = value["APN"].Value<string>();
                            mod.APNUser = value["Username"].Value<string>();
                            mod.APNPassword = value["Password"].Value<string>();
                            mod.FirewallIP = value["FirewallIP"].Value<string>();
                            mod.FirewallMask = value["FirewallNetmask"].Value<string>();
                        }
                        settings.Chunks["mod"] = mod;
                    }

                    if (settings.Chunks.ContainsKey("rem"))
                    {
                        RemBChunk rem = (RemBChunk)settings.Chunks["rem"];
                        value = node.SelectToken("WiFi");
                        if (value != null)
                        {
                            // Like the modem block, a WiFi object sets all six values at once,
                            // each read as a string, including Port.
                            rem.SSID = value["SSID"].Value<string>();
                            rem.Password = value["Password"].Value<string>();
                            rem.IPAddress = value["IPAddress"].Value<string>();
                            rem.Netmask = value["Netmask"].Value<string>();
                            rem.Port = value["Port"].Value<string>();
                            rem.Gateway = value["Gateway"].Value<string>();
                        }
                        settings.Chunks["rem"] = rem;
                    }
                }
                settings.Chunks["io"] = ioe;
            }

            #endregion

            #region Calibration

            if (settings.Chunks.ContainsKey("apc"))
            {
                ApcAChunk apc = (ApcAChunk)settings.Chunks["apc"];

                // The dotted path reaches the Times array inside the Calibration object.
                JToken node = json.SelectToken("Calibration.Times");
                if (node != null)
                {
                    TimeSpan[] cTimes = apc.CalibrationTime;
                    // All four slots are first reset to one day. ToJson writes only slots shorter
                    // than a day, so one day marks a slot as unused, and slots not listed in the
                    // JSON end up unused.
                    cTimes[0] = TimeSpan.FromDays(1);
                    cTimes[1] = TimeSpan.FromDays(1);
                    cTimes[2] = TimeSpan.FromDays(1);
                    cTimes[3] = TimeSpan.FromDays(1);
                    int i = 0;
                    foreach (JToken value in node.Children())
                    {
                        // JSON entries fill the slots from index 0 in order. Entries beyond the
                        // array length are ignored.
                        if (i >= cTimes.Length) break;
                        try
                        {
                            // Each entry is a TimeSpan string, for example "07:30" becomes 7 hours
                            // 30 minutes. Both ArgumentException and FormatException from parsing
                            // are rethrown as InvalidSettingsException with the original as inner
                            // exception.
                            cTimes[i++] = TimeSpan.Parse(value.Value<string>());
                        }
                        catch (ArgumentException ex)
                        {
                            throw new InvalidSettingsException("Invalid Calibration Time.", ex);
                        }
                        catch (FormatException ex)
                        {
                            throw new InvalidSettingsException("Invalid Calibration Time.", ex);
                        }
                    }
                    apc.CalibrationTime = cTimes;
                }
                settings.Chunks["apc"] = apc;
            }

            #endregion

            #region Clock time

            if (settings.Chunks.ContainsKey("clk"))
            {
                ClkAChunk clk = (ClkAChunk)settings.Chunks["clk"];
                // Whenever a "clk" chunk exists, its CurrentTime is set to 1 January 1970 no
                // matter what the JSON contains; this section reads nothing from the JSON.
                clk.CurrentTime = new DateTime(1970, 1, 1);
                settings.Chunks["clk"] = clk;
            }

            #endregion

            // Flush runs once, after every section has stored its chunk back.
            settings.Flush();
        }

        /// <summary>
        /// Reads DataType, DataRate and CustomValues from one Ln object into the chunk. All three
        /// properties are required; only Ln1 or Ln2 themselves are optional.
        /// </summary>
        private static void ReadLnSettings(JToken node, LnAChunk ln, SettingsStream settings)
        {
            string dataType = node["DataType"].Value<string>();
            // DataType has the form "L" + frequency weighting + suffix. Substring(1, 1) takes the
            // single weighting letter, so "LCeq" gives weighting C, the equivalent type and Fast
            // time weighting.
            if (dataType.EndsWith("eq"))
            {
                ln.eDataType = LNDataType.EQUIVALENT;
                ln.eDataTypeFreq = (FrequencyWeighting)Enum.Parse(typeof(FrequencyWeighting), dataType.Substring(1, 1));
                ln.eDataTypeTime = TimeWeighting.Fast;
            }
            else
            {
                ln.eDataType = LNDataType.DATA;
                ln.eDataTypeFreq = (FrequencyWeighting)Enum.Parse(typeof(FrequencyWeighting), dataType.Substring(1, 1));
                // For a non-eq type, the third character picks the time weighting: "LZF" gives
                // Fast, while "LAS", or any other letter, gives Slow.
                if (dataType.Substring(2, 1) == "F")
                    ln.eDataTypeTime = TimeWeighting.Fast;
                else
                    ln.eDataTypeTime = TimeWeighting.Slow;

            }

            // DataRate is parsed from its string form with the invariant culture, then turned into
            // milliseconds as with TimeHistoryRate: 2 Hz gives 500 ms.
            float dataRate = float.Parse(node["DataRate"].Value<string>(), CultureInfo.InvariantCulture);
            ln.StorageInterval = 1000f / dataRate;

            // All seven custom levels are cleared first, so slots not listed in the JSON become 0.
            // WriteLnSettings skips zeros, which keeps a write followed by a read stable.
            for (int i = 0; i < 7; i++)
                ln[i] = 0;

            int index = 0;
            foreach (JToken value in node["CustomValues"].Children())
            {
                // Values beyond the seventh are ignored. Returning here is safe because filling
                // the levels is the last step of the method.
                if (index >= 7) return;
                ln[index++] = float.Parse(value.Value<string>(), CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Turns the JSON trigger list into one event chunk per trigger plus one level rule per
        /// trigger in the "tgr" table. Trigger n uses event chunk n and rule n - 1.
        /// </summary>
        private static void ReadTriggerSettings(JToken triggersNode, SettingsStream settings)
        {
            TgRAChunk tgr = (TgRAChunk)settings.Chunks["tgr"];

            bool is30MMode = false;
            if (tgr is TgRBChunk)
                is30MMode = true;

            // A TgRBChunk table allows 12 triggers; any other TgRAChunk allows 5.
            int maxTriggers = (is30MMode ? 12 : 5);

            IEnumerable<JToken> jTriggers = triggersNode.Children();
            // Rejects the whole list before anything is changed, so an oversized list leaves every
            // event chunk and rule as it was.
            if (jTriggers.Count() > maxTriggers)
                throw new InvalidSettingsException(string.Format("Too many triggers. Maximum of {0} allowed.", maxTriggers));


            // Event chunk keys use a lowercase hex suffix, so 1 to 9 give "et1" to "et9", and 10,
            // 11 and 12 give "eta", "etb" and "etc". Numbers with no chunk are skipped.
            for (int et = 1; et <= maxTriggers; et++)
                if (settings.Chunks.ContainsKey("et" + et.ToString("x")))
                {
                    ETAChunk etA = (ETAChunk)settings.Chunks["et" + et.ToString("x")];

                    // Event chunks numbered within the trigger count are enabled with the matching
                    // trigger's name and sustain duration. Higher-numbered chunks are disabled
                    // with zero rules.
                    if (et <= jTriggers.Count())
                    {
                        JToken jTrig = jTriggers.ElementAt(et - 1);
                        etA.Enabled = true;
                        // Each enabled event owns exactly one rule. This matches the rules below
                        // being stored one per trigger in the same order, and it is how
                        // WriteTriggerSettings advances its rule index.
                        etA.RuleCount = 1;
                        etA.RecordAudio = true;
                        etA.RecordEvent = true;
                        etA.Name = jTrig["Name"].Value<string>();
                        etA.SustainDuration = (ushort)jTrig["SustainDuration"].Value<int>();
                    }
                    else
                    {
                        etA.Enabled = false;
                        etA.RuleCount = 0;
                    }
                    settings.Chunks["et" + et.ToString("x")] = etA;
                }

            int currRule = 0;
            foreach (JToken jTrig in jTriggers)
            {
                TriggerRule rule = new TriggerRule();
                rule.Type = RuleType.LevelBased;
                // LAEQ is set before the switch, so an unrecognised DataType string silently
                // becomes LAeq instead of throwing.
                rule.Data = RuleData.LAEQ;
                switch (jTrig["DataType"].Value<string>())
                {
                    case "LAeq":
                        rule.Data = RuleData.LAEQ;
                        break;
                    case "LCeq":
                        rule.Data = RuleData.LCEQ;
                        break;
                    case "LZeq":
                        rule.Data = RuleData.LZEQ;
                        break;
                    case "LAF":
                        rule.Data = RuleData.LAF;
                        break;
                    case "LAS":
                        rule.Data = RuleData.LAS;
                        break;
                    case "LAI":
                        rule.Data = RuleData.LAI;
                        break;
                    case "LCF":
                        rule.Data = RuleData.LCF;
                        break;
                    case "LCS":
                        rule.Data = RuleData.LCS;
                        break;
                    case "LCI":
                        rule.Data = RuleData.LCI;
                        break;
                    case "LZF":
                        rule.Data = RuleData.LZF;
                        break;
                    case "LZS":
                        rule.Data = RuleData.LZS;
                        break;
                    case "LZI":
                        rule.Data = RuleData.LZI;
                        break;
                }

                float lvl = jTrig["Level"].Value<float>();
                // Level becomes the first threshold, with the condition fixed to greater-than.
                rule.SetThreshold1(lvl, ThresholdCondition.GreaterThan);

                // MinDuration is stored in Param3, which WriteTriggerSettings reads back as
                // MinDuration.
                rule.Param3 = (ushort)jTrig["MinDuration"].Value<int>();


                tgr[currRule] = rule;
                currRule++;
            }
            // Rule slots past the last trigger are reset to BLANK, so rules left over from a
            // longer earlier list do not remain. For example, 3 triggers in a 12-slot table blank
            // slots 3 to 11.
            for (int i = currRule; i < tgr.Count; i++)
                tgr[i] = TriggerRule.BLANK;

            settings.Chunks["tgr"] = tgr;
        }

        /// <summary>
        /// Writes one JSON object whose sections match those ReadFromJsonObject reads. Each section
        /// is written only when its chunks exist, and the clock is never written. Flush runs after
        /// the closing brace.
        /// </summary>
        internal static void ToJson(JsonWriter json, SettingsStream settings)
        {
            json.WriteStartObject();

            #region Instrument

            if (settings.Chunks.ContainsKey("sys"))
            {
                SysAChunk sys = (SysAChunk)settings.Chunks["sys"];

                json.WritePropertyName("InstrumentName");
                json.WriteValue(sys.description);
            }

            #endregion

            #region Storage

            if (settings.Chunks.ContainsKey("tmr") ||
                settings.Chunks.ContainsKey("rec") ||
                settings.Chunks.ContainsKey("ln ") ||
                settings.Chunks.ContainsKey("ln2"))
            {
                json.WritePropertyName("Storage");
                json.WriteStartObject();

                if (settings.Chunks.ContainsKey("rec"))
                {
                    RecAChunk rec = (RecAChunk)settings.Chunks["rec"];
                    // Converts the interval in ms back to Hz, rounded to one decimal. For example,
                    // 300 ms gives 3.333…, which is written as 3.3.
                    double timeHistoryRate = Math.Round(1000f / rec.StorageInterval, 1);
                    json.WritePropertyName("TimeHistoryRate");
                    json.WriteValue(timeHistoryRate);
                }

                if (settings.Chunks.ContainsKey("tmr"))
                {
                    // The timer chunk is turned back into an enabled flag and a duration in
                    // seconds, the form SetTimerAndDuration accepts.
                    bool enabled = GetTimerAndDuration((TmrCChunk)settings.Chunks["tmr"], out int duration);
                    json.WritePropertyName("RepeatTimerEnabled");
                    json.WriteValue(enabled);
                    json.WritePropertyName("RepeatTimerDuration");
                    json.WriteValue(duration);
                }

                if (settings.Chunks.ContainsKey("ln "))
                {
                    json.WritePropertyName("Ln1");
                    json.WriteStartObject();
                    LnAChunk ln = (LnAChunk)settings.Chunks["ln "];
                    WriteLnSettings(json, ln);
                    json.WriteEndObject();
                }
                if (settings.Chunks.ContainsKey("ln2"))
                {
                    json.WritePropertyName("Ln2");
                    json.WriteStartObject();
                    LnAChunk ln = (LnAChunk)settings.Chunks["ln2"];
                    WriteLnSettings(json, ln);
                    json.WriteEndObject();
                }

                json.WriteEndObject();
            }

            #endregion

            #region Measurement

            if (settings.Chunks.ContainsKey("iti") ||
                settings.Chunks.ContainsKey("iua") ||
                settings.Chunks.ContainsKey("iub"))
            {
                json.WritePropertyName("Measurement");
                json.WriteStartObject();

                bool customUsed = false;

                if (settings.Chunks.ContainsKey("iti"))
                {
                    ItIAChunk iti = (ItIAChunk)settings.Chunks["iti"];
                    // Custom integrators are written only when QuickSetting is User, which mirrors
                    // the read side.
                    customUsed = (iti.quickSetting == QuickSetting.User);
                    json.WritePropertyName("QuickSetting");
                    json.WriteValue(iti.quickSetting.ToString());
                }

                if (settings.Chunks.ContainsKey("iua") && customUsed)
                {
                    IntUserA iua = (IntUserA)settings.Chunks["iua"];
                    json.WritePropertyName("CustomIntegratorA");
                    // Only the integrator name is written. On reading, the name is resolved again
                    // through Integrator.GetIntegratorByName to refill the other fields.
                    json.WriteValue(iua.name);
                }

                if (settings.Chunks.ContainsKey("iub") && customUsed)
                {
                    IntUserA iub = (IntUserA)settings.Chunks["iub"];
                    json.WritePropertyName("CustomIntegratorB");
                    json.WriteValue(iub.name);
                }

                json.WriteEndObject();
            }

            #endregion

            #region Audio

            if (settings.Chunks.ContainsKey("usr"))
            {
                UsrBChunk usr = (UsrBChunk)settings.Chunks["usr"];

                json.WritePropertyName("Audio");
                json.WriteStartObject();
                json.WritePropertyName("Quality");
                json.WriteValue(usr.AudioQuality.ToString());

                if (settings.Chunks.ContainsKey("et1") && settings.Chunks.ContainsKey("tgr"))
                {
                    json.WritePropertyName("Triggers");
                    json.WriteStartArray();

                    // The rules are copied into a list so WriteTriggerSettings can look them up by
                    // index while the event chunks are visited.
                    List<TriggerRule> rules = new List<TriggerRule>();
                    TgRAChunk tgr = (TgRAChunk)settings.Chunks["tgr"];
                    for (int i = 0; i < tgr.Count; i++)
                        rules.Add(tgr[i]);

                    int index = 0;
                    // Every key starting with "et" is treated as an ETAChunk, in the order
                    // settings.Chunks enumerates them. The shared index assumes this order matches
                    // the order of rules in "tgr", as ReadTriggerSettings lays them out.
                    foreach (KeyValuePair<string, object> kvp in settings.Chunks)
                    {
                        if (kvp.Key.StartsWith("et"))
                        {
                            ETAChunk et = (ETAChunk)kvp.Value;
                            WriteTriggerSettings(json, et, rules, ref index);
                        }
                    }
                    json.WriteEndArray();
                }

                json.WriteEndObject();
            }

            #endregion

            #region Communication

            if (settings.Chunks.ContainsKey("io") && settings.Chunks["io"] is IOEChunk)
            {
                IOEChunk ioe = (IOEChunk)settings.Chunks["io"];

                json.WritePropertyName("Communication");
                json.WriteStartObject();

                json.WritePropertyName("ComA");
                // Serial module settings are written by enum member name, which is the form
                // ReadFromJsonObject parses.
                json.WriteValue(ioe.sComs0.ToString());
                json.WritePropertyName("ComB");
                json.WriteValue(ioe.sComs4.ToString());

                if (settings.Chunks.ContainsKey("mod"))
                {
                    ModBChunk mod = (ModBChunk)settings.Chunks["mod"];

                    json.WritePropertyName("Modem");
                    json.WriteStartObject();
                    json.WritePropertyName("APN");
                    json.WriteValue(mod.APN);
                    json.WritePropertyName("Username");
                    json.WriteValue(mod.APNUser);
                    json.WritePropertyName("Password");
                    json.WriteValue(mod.APNPassword);
                    json.WritePropertyName("FirewallIP");
                    json.WriteValue(mod.FirewallIP);
                    json.WritePropertyName("FirewallNetmask");
                    json.WriteValue(mod.FirewallMask);
                    json.WriteEndObject();
                }

                if (settings.Chunks.ContainsKey("rem"))
                {
                    RemBChunk rem = (RemBChunk)settings.Chunks["rem"];

                    json.WritePropertyName("WiFi");
                    json.WriteStartObject();
                    json.WritePropertyName("SSID");
                    json.WriteValue(rem.SSID);
                    json.WritePropertyName("Password");
                    json.WriteValue(rem.Password);
                    json.WritePropertyName("IPAddress");
                    json.WriteValue(rem.IPAddress);
                    json.WritePropertyName("Netmask");
                    json.WriteValue(rem.Netmask);
                    json.WritePropertyName("Port");
                    json.WriteValue(rem.Port);
                    json.WritePropertyName("Gateway");
                    json.WriteValue(rem.Gateway);
                    json.WriteEndObject();
                }
                json.WriteEndObject();
            }

            #endregion

            #region Calibration

            if (settings.Chunks.ContainsKey("apc"))
            {
                ApcAChunk apc = (ApcAChunk)settings.Chunks["apc"];


                json.WritePropertyName("Calibration");
                json.WriteStartObject();

                json.WritePropertyName("Times");
                json.WriteStartArray();
                // Each slot is written only if it is shorter than one day, so slots holding the
                // one-day marker are left out. The array therefore has 0 to 4 entries.
                if (apc.CalibrationTime[0].TotalDays < 1)
                    json.WriteValue(apc.CalibrationTime[0].ToString());
                if (apc.CalibrationTime[1].TotalDays < 1)
                    json.WriteValue(apc.CalibrationTime[1].ToString());
                if (apc.CalibrationTime[2].TotalDays < 1)
                    json.WriteValue(apc.CalibrationTime[2].ToString());
                if (apc.CalibrationTime[3].TotalDays < 1)
                    json.WriteValue(apc.CalibrationTime[3].ToString());
                json.WriteEndArray();

                json.WriteEndObject();
            }

            #endregion

            json.WriteEndObject();
            json.Flush();
        }

        /// <summary>
        /// Maps the timer interval to seconds, for example FifteenMin gives 900, and User gives
        /// UserTimerLength. The return value is UseTimers, except in the cases below.
        /// </summary>
        private static bool GetTimerAndDuration(TmrCChunk tmr, out int duration)
        {
            bool enabled = tmr.UseTimers;
            switch (tmr.Interval)
            {
                case TimerInterval.Minute:
                    duration = 60;
                    break;
                case TimerInterval.TwoMin:
                    duration = 120;
                    break;
                case TimerInterval.FiveMin:
                    duration = 300;
                    break;
                case TimerInterval.FifteenMin:
                    duration = 900;
                    break;
                case TimerInterval.ThirtyMin:
                    duration = 1800;
                    break;
                case TimerInterval.OneHour:
                    duration = 3600;
                    break;
                case TimerInterval.User:
                    duration = tmr.UserTimerLength;
                    break;
                // Off, and any unlisted value, are reported as disabled with 3600 s. Reading that
                // JSON back sets Interval to OneHour with timers disabled, not Off.
                case TimerInterval.Off:
                    duration = 3600;
                    enabled = false;
                    break;
                default:
                    duration = 3600;
                    enabled = false;
                    break;
            }
            return enabled;
        }

        /// <summary>
        /// Applies only the non-null arguments. Durations matching a fixed step select that step,
        /// and anything else becomes a user-length timer.
        /// </summary>
        private static void SetTimerAndDuration(TmrCChunk tmr, bool? enabled, int? duration)
        {
            if (enabled != null)
                tmr.UseTimers = (bool)enabled;

            if (duration != null)
            {
                switch ((int)duration)
                {
                    case 60:
                        tmr.Interval = TimerInterval.Minute;
                        break;
                    case 120:
                        tmr.Interval = TimerInterval.TwoMin;
                        break;
                    case 300:
                        tmr.Interval = TimerInterval.FiveMin;
                        break;
                    case 900:
                        tmr.Interval = TimerInterval.FifteenMin;
                        break;
                    case 1800:
                        tmr.Interval = TimerInterval.ThirtyMin;
                        break;
                    case 3600:
                        tmr.Interval = TimerInterval.OneHour;
                        break;
                    // For example, 450 s matches no case, so Interval becomes User with
                    // UserTimerLength 450. A value such as 0 or a negative number is stored the
                    // same way.
                    default:
                        tmr.Interval = TimerInterval.User;
                        tmr.UserTimerLength = (int)duration;
                        break;
                }
            }
        }

        /// <summary>
        /// Writes the same DataType, DataRate and CustomValues properties that ReadLnSettings
        /// expects. DataType is "L" + weighting name + "eq", "F" or "S".
        /// </summary>
        private static void WriteLnSettings(JsonWriter json, LnAChunk ln)
        {
            string dataType = null;
            // The equivalent type writes no time weighting, and ReadLnSettings restores it as
            // Fast.
            if (ln.eDataType == LNDataType.EQUIVALENT)
                dataType = "L" + ln.eDataTypeFreq.ToString() + "eq";
            else
            {
                if (ln.eDataTypeTime == TimeWeighting.Fast)
                    dataType = "L" + ln.eDataTypeFreq.ToString() + "F";
                else
                    dataType = "L" + ln.eDataTypeFreq.ToString() + "S";
            }
            json.WritePropertyName("DataType");
            json.WriteValue(dataType);

            // Same rounding as TimeHistoryRate: a 100 ms interval gives 10.0 Hz.
            double hz = Math.Round(1000f / ln.StorageInterval, 1);
            json.WritePropertyName("DataRate");
            json.WriteValue(hz);

            json.WritePropertyName("CustomValues");
            json.WriteStartArray();
            // Only positive levels are written, so cleared slots (0) and negative values are left
            // out of the array.
            foreach (float level in ln)
                if (level > 0)
                    json.WriteValue(level);
            json.WriteEndArray();
        }

        /// <summary>
        /// Writes one trigger object for an in-use event chunk, taking its rule from rules[index].
        /// The index is shared across calls, so each call must advance it past the rules this chunk
        /// owns.
        /// </summary>
        private static void WriteTriggerSettings(JsonWriter json, ETAChunk et, List<TriggerRule> rules, ref int index)
        {
            if (et.IsInUse)
            {
                TriggerRule rule = rules[index];
                // Rules that are not level-based produce no JSON object, but the index still
                // advances past them below.
                if (rule.Type == RuleType.LevelBased)
                {
                    json.WriteStartObject();

                    string dataTypeString = "LAeq";
                    // This switch is the inverse of the one in ReadTriggerSettings, and unknown
                    // RuleData values are written as "LAeq".
                    switch (rule.Data)
                    {
                        case RuleData.LAEQ:
                            dataTypeString = "LAeq";
                            break;
                        case RuleData.LCEQ:
                            dataTypeString = "LCeq";
                            break;
                        case RuleData.LZEQ:
                            dataTypeString = "LZeq";
                            break;
                        case RuleData.LAF:
                            dataTypeString = "LAF";
                            break;
                        case RuleData.LAS:
                            dataTypeString = "LAS";
                            break;
                        case RuleData.LAI:
                            dataTypeString = "LAI";
                            break;
                        case RuleData.LCF:
                            dataTypeString = "LCF";
                            break;
                        case RuleData.LCS:
                            dataTypeString = "LCS";
                            break;
                        case RuleData.LCI:
                            dataTypeString = "LCI";
                            break;
                        case RuleData.LZF:
                            dataTypeString = "LZF";
                            break;
                        case RuleData.LZS:
                            dataTypeString = "LZS";
                            break;
                        case RuleData.LZI:
                            dataTypeString = "LZI";
                            break;
                    }

                    // Only the threshold level is written. The condition is dropped because the
                    // reader always restores greater-than.
                    rule.GetThreshold1(out float threshold, out ThresholdCondition cond);

                    json.WritePropertyName("Name");
                    json.WriteValue(et.Name);
                    json.WritePropertyName("DataType");
                    json.WriteValue(dataTypeString);
                    json.WritePropertyName("Level");
                    json.WriteValue(threshold);
                    json.WritePropertyName("MinDuration");
                    json.WriteValue(rule.Param3);
                    json.WritePropertyName("SustainDuration");
                    json.WriteValue(et.SustainDuration);
                    json.WritePropertyName("Enabled");
                    // Enabled is written for information only. ReadTriggerSettings ignores it and
                    // enables every listed trigger.
                    json.WriteValue(et.Enabled);

                    json.WriteEndObject();
                }
                // Skips all rules owned by this event. The reader gives each event one rule, so
                // the index normally moves by one per in-use event.
                index += et.RuleCount;
            }
        }
    }
}
