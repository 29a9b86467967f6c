/*
 * Converts an instrument's settings in both directions between an XML document and the chunk
 * dictionary of a SettingsStream. ReadFromXmlDocument looks up each known chunk by its key and
 * overwrites only the fields whose XML elements are present. It then stores the chunk back under
 * the same key and finally flushes the stream, with ReadLnSettings and ReadTriggerSettings
 * handling the logger and trigger sub-sections. ToXml walks the same chunks and emits the same
 * element names through WriteLnSettings and WriteTriggerSettings, so its output can be fed back to
 * the reader. A section is read or written only when its chunk key exists, so an instrument
 * lacking a chunk simply omits that part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.API;

namespace SolvoZo.Betta.Instrument
{
    static class XmlSettings
    {
        /// <summary>
        /// Fields whose elements are absent keep their current values. A parse error from
        /// Single.Parse, Int32.Parse, Boolean.Parse, Enum.Parse or TimeSpan.Parse propagates out of
        /// this method before settings.Flush runs.
        /// </summary>
        internal static void ReadFromXmlDocument(XmlDocument doc, SettingsStream settings)
        {
            if (settings.Chunks.ContainsKey("sys"))
            {
                SysAChunk sys = (SysAChunk)settings.Chunks["sys"];
                XmlNode n1 = doc.SelectSingleNode("Settings/InstrumentName");
                if (n1 != null)
                {
                    sys.description = n1.InnerText;
                }
                // Storing the chunk back keeps the edit even when the chunk type is a value type,
                // since casting it out of the dictionary would then yield a copy.
                settings.Chunks["sys"] = sys;
            }

            // The Storage element is looked up only when at least one of these four chunks exists,
            // the same condition ToXml uses to write it.
            if (settings.Chunks.ContainsKey("tmr") || settings.Chunks.ContainsKey("rec") || settings.Chunks.ContainsKey("ln ") || settings.Chunks.ContainsKey("ln2"))
            {
                XmlNode storageNode = doc.SelectSingleNode("Settings/Storage");
                if (storageNode != null)
                {
                    if (settings.Chunks.ContainsKey("rec"))
                    {
                        RecAChunk rec = (RecAChunk)settings.Chunks["rec"];
                        XmlNode n3 = storageNode.SelectSingleNode("TimeHistoryRate");
                        if (n3 != null)
                        {
                            float rate = Single.Parse(n3.InnerText, CultureInfo.InvariantCulture);
                            // The chunk keeps 1000 divided by the rate rather than the rate
                            // itself: a TimeHistoryRate of 4 gives an interval of 250. A rate of 0
                            // gives float infinity rather than an exception.
                            rec.StorageInterval = 1000.0f / rate;
                        }
                        settings.Chunks["rec"] = rec;
                    }

                    if (settings.Chunks.ContainsKey("tmr"))
                    {
                        TmrCChunk tmr = (TmrCChunk)settings.Chunks["tmr"];
                        XmlNode n3 = storageNode.SelectSingleNode("RepeatTimerEnabled");
                        if (n3 != null)
                        {
                            tmr.UseTimers = Boolean.Parse(n3.InnerText);
                            // Whenever RepeatTimerEnabled is present the interval is forced to
                            // OneDay, because ToXml reports the timer as enabled only when
                            // UseTimers is set and the interval is OneDay.
                            tmr.Interval = TimerInterval.OneDay;
                        }
                        XmlNode n4 = storageNode.SelectSingleNode("RepeatTimerDuration");
                        if (n4 != null)
                        {
                            tmr.UserTimerLength = Int32.Parse(n4.InnerText);
                        }
                        settings.Chunks["tmr"] = tmr;
                    }

                    if (settings.Chunks.ContainsKey("ln "))
                    {
                        // The logger chunk keys are "ln " with a trailing space and "ln2"; they
                        // map to the Ln1 and Ln2 elements respectively.
                        LnAChunk ln = (LnAChunk)settings.Chunks["ln "];
                        XmlNode n5 = storageNode.SelectSingleNode("Ln1");
                        if (n5 != null)
                        {
                            ReadLnSettings(n5, ln, settings);
                        }
                        settings.Chunks["ln "] = ln;
                    }

                    if (settings.Chunks.ContainsKey("ln2"))
                    {
                        LnAChunk ln = (LnAChunk)settings.Chunks["ln2"];
                        XmlNode n5 = storageNode.SelectSingleNode("Ln2");
                        if (n5 != null)
                        {
                            ReadLnSettings(n5, ln, settings);
                        }
                        settings.Chunks["ln2"] = ln;
                    }
                }
            }

            if (settings.Chunks.ContainsKey("usr"))
            {
                UsrDChunk usr = (UsrDChunk)settings.Chunks["usr"];
                XmlNode audioNode = doc.SelectSingleNode("Settings/Audio");
                if (audioNode != null)
                {
                    XmlNode n3 = audioNode.SelectSingleNode("Quality");
                    if (n3 != null)
                    {
                        // Enum.Parse is called without ignoreCase, so Quality must match an
                        // AudioQuality member name exactly, as ToXml writes it with ToString.
                        usr.AudioQuality = (AudioQuality)Enum.Parse(typeof(AudioQuality), n3.InnerText);
                    }

                    // Triggers are read only when both the first trigger chunk et1 and the rule
                    // chunk tgr exist, the same condition ToXml uses to write them.
                    if (settings.Chunks.ContainsKey("et1") && settings.Chunks.ContainsKey("tgr"))
                    {
                        XmlNode triggersNode = audioNode.SelectSingleNode("Triggers");
                        if (triggersNode != null)
                        {
                            ReadTriggerSettings(triggersNode, settings);
                        }
                    }
                }
                settings.Chunks["usr"] = usr;
            }

            // The type check means an io chunk of any other type leaves the whole Communication
            // section unread.
            if (settings.Chunks.ContainsKey("io") && settings.Chunks["io"] is IOEChunk)
            {
                IOEChunk io = (IOEChunk)settings.Chunks["io"];
                XmlNode commsNode = doc.SelectSingleNode("Settings/Communication");
                if (commsNode != null)
                {
                    XmlNode n2 = commsNode.SelectSingleNode("ComA");
                    if (n2 != null)
                    {
                        // ComA maps to sComs0 and ComB to sComs4. Both must be exact SerialModule
                        // member names.
                        io.sComs0 = (SerialModule)Enum.Parse(typeof(SerialModule), n2.InnerText);
                    }
                    XmlNode n3 = commsNode.SelectSingleNode("ComB");
                    if (n3 != null)
                    {
                        io.sComs4 = (SerialModule)Enum.Parse(typeof(SerialModule), n3.InnerText);
                    }

                    if (settings.Chunks.ContainsKey("mod"))
                    {
                        ModBChunk mod = (ModBChunk)settings.Chunks["mod"];
                        XmlNode n4 = commsNode.SelectSingleNode("Modem");
                        if (n4 != null)
                        {
                            // Once a Modem element is present, each of its five children must
                            // exist: a missing child makes the indexer return null, and reading
                            // InnerText then throws.
                            mod.APN = n4["APN"].InnerText;
                            mod.APNUser = n4["Username"].InnerText;
                            mod.APNPassword = n4["Password"].InnerText;
                            mod.FirewallIP = n4["FirewallIP"].InnerText;
                            mod.FirewallMask = n4["FirewallNetmask"].InnerText;
                        }
                        settings.Chunks["mod"] = mod;
                    }

                    if (settings.Chunks.ContainsKey("rem"))
                    {
                        RemBChunk rem = (RemBChunk)settings.Chunks["rem"];
                        XmlNode n5 = commsNode.SelectSingleNode("WiFi");
                        if (n5 != null)
                        {
                            // As with Modem, all six WiFi children are required once the WiFi
                            // element exists.
                            rem.SSID = n5["SSID"].InnerText;
                            rem.Password = n5["Password"].InnerText;
                            rem.IPAddress = n5["IPAddress"].InnerText;
                            rem.Netmask = n5["Netmask"].InnerText;
                            rem.Port = n5["Port"].InnerText;
                            rem.Gateway = n5["Gateway"].InnerText;
                        }
                        settings.Chunks["rem"] = rem;
                    }
                }
                settings.Chunks["io"] = io;
            }

            if (settings.Chunks.ContainsKey("apc"))
            {
                ApcAChunk apc = (ApcAChunk)settings.Chunks["apc"];
                XmlNode times = doc.SelectSingleNode("Settings/Calibration/Times");
                if (times != null)
                {
                    // spans refers to the chunk's own array, so it is edited in place. Resetting
                    // all four slots to one day first marks them unused, because ToXml writes only
                    // times under one day.
                    TimeSpan[] spans = apc.CalibrationTime;
                    spans[0] = TimeSpan.FromDays(1.0);
                    spans[1] = TimeSpan.FromDays(1.0);
                    spans[2] = TimeSpan.FromDays(1.0);
                    spans[3] = TimeSpan.FromDays(1.0);
                    // Time elements fill slots in document order, and extras beyond the array
                    // length are ignored. With two Time elements, slots 2 and 3 stay at one day.
                    XmlNodeList nodes = times.SelectNodes("Time");
                    int index = 0;
                    foreach (XmlNode n in nodes)
                    {
                        if (index >= spans.Length)
                            break;
                        spans[index++] = TimeSpan.Parse(n.InnerText);
                    }
                    apc.CalibrationTime = spans;
                }
                settings.Chunks["apc"] = apc;
            }

            // flush so that all settings are written to the device
            settings.Flush();
        }

        /// <summary>
        /// Reads the Logger n (1 or 2) settings from the given XML node.
        /// </summary>
        /// <param name="node">The XML node containing the Logger n configuration.</param>
        /// <param name="ln">The Logger n chunk to populate.</param>
        /// <param name="settings">The SettingsStream to write to.</param>
        private static void ReadLnSettings(XmlNode node, LnAChunk ln, SettingsStream settings)
        {
            // Read in the datatype restrictions
            string datatype = node["DataType"].InnerText;
            // Worked case: "LCeq" ends in "eq", so it becomes EQUIVALENT with frequency weighting
            // parsed from character 1 ("C"). The time weighting is fixed to Fast because the
            // string carries none.
            if (datatype.EndsWith("eq"))
            {
                ln.eDataType = LNDataType.EQUIVALENT;
                ln.eDataTypeFreq = (FrequencyWeighting)Enum.Parse(typeof(FrequencyWeighting), datatype.Substring(1, 1));
                ln.eDataTypeTime = TimeWeighting.Fast;
            }
            else
            {   //LAF or LAS
                ln.eDataType = LNDataType.DATA;
                ln.eDataTypeFreq = (FrequencyWeighting)Enum.Parse(typeof(FrequencyWeighting), datatype.Substring(1, 1));
                // For "LAS" character 2 is "S", so Slow is chosen. Any character other than "F",
                // including "I", also falls to Slow.
                if (datatype.Substring(2, 1) == "F")
                {
                    ln.eDataTypeTime = TimeWeighting.Fast;
                }
                else
                {
                    ln.eDataTypeTime = TimeWeighting.Slow;
                }
            }

            // Read in the storage rate
            float rate = float.Parse(node["DataRate"].InnerText, CultureInfo.InvariantCulture);
            // Same reciprocal as TimeHistoryRate: a DataRate of 2 gives a storage interval of 500.
            ln.StorageInterval = 1000.0f / rate;

            // Read in custom measurement indexes. Clear them first.
            for (int i = 0; i < 7; i++)
            {
                // Clearing all seven slots first matters because the XML lists only non-zero
                // values, so slots not mentioned must end as zero.
                ln[i] = 0.0f;
            }
            XmlNodeList nodes = node["CustomValues"].ChildNodes;
            int index = 0;
            foreach (XmlNode n in nodes)
            {
                // Only the first seven CustomValues children are used, and they fill slots from 0
                // upward. Values written from slots [5, 0, 9] therefore come back as [5, 9, 0,
                // ...].
                if (index >= 7)
                    break;
                ln[index++] = float.Parse(n.InnerText, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Enables one trigger chunk per Trigger element and writes exactly one rule per trigger in
        /// document order, so trigger n is paired with rule n-1. The tgr chunk must be a TgRAChunk
        /// or the cast throws.
        /// </summary>
        private static void ReadTriggerSettings(XmlNode triggersNode, SettingsStream settings)
        {
            TgRAChunk rules = (TgRAChunk)settings.Chunks["tgr"];

            // Get max number of triggers and rules from number of rule chunks
            int maxTriggers = 5; // 5 Et chunks
            // A TgRBChunk allows twelve trigger chunks instead of five.
            if (rules is TgRBChunk)
            {
                maxTriggers = 12; // 12 Et chunks, expanded
            }

            XmlNodeList nodes = triggersNode.SelectNodes("Trigger");
            // The count is checked before any chunk is touched, so an oversized trigger list
            // leaves every trigger and rule unchanged.
            if (nodes.Count > maxTriggers)
                throw new InvalidSettingsException(String.Format("Too many triggers. Maximum of {0} allowed.", maxTriggers));

            // Enable one trigger per node and disable the rest
            for (int index = 1; index <= maxTriggers; index++)
            {
                // Chunk ids use lowercase hex, so index 10 gives "eta" and 12 gives "etc". Ids
                // that are absent from the dictionary are skipped.
                string id = "et" + index.ToString("x");
                if (settings.Chunks.ContainsKey(id))
                {
                    ETAChunk et = (ETAChunk)settings.Chunks[id];
                    if (index <= nodes.Count)
                    {
                        XmlNode triggerNode = nodes[index - 1];
                        et.Enabled = true;
                        // RuleCount 1 matches the single rule written per trigger below, which
                        // keeps the rule index advanced in WriteTriggerSettings aligned with these
                        // triggers.
                        et.RuleCount = 1;
                        et.RecordAudio = true;
                        et.RecordEvent = true;
                        et.Name = triggerNode["Name"].InnerText;
                        et.SustainDuration = UInt16.Parse(triggerNode["SustainDuration"].InnerText);
                    }
                    else
                    {
                        // Disabled triggers own no rules, so they take no rule slots.
                        et.Enabled = false;
                        et.RuleCount = 0;
                    }
                    settings.Chunks[id] = et;
                }
            }

            // Write each trigger rule
            int indexR = 0;
            foreach (XmlNode node in nodes)
            {
                // Add a rule
                TriggerRule rule = new TriggerRule();
                rule.Type = RuleType.Leq;
                rule.Data = RuleData.LAEQ;

                // A DataType not listed here leaves the LAEQ default set above.
                switch (node["DataType"].InnerText)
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

                float level = float.Parse(node["Level"].InnerText, CultureInfo.InvariantCulture);
                // The rule fires when the measured value is greater than or equal to Level.
                // MinDuration goes into Param3, which WriteTriggerSettings writes back under the
                // same name.
                rule.SetThreshold1(level, ThresholdCondition.GreaterThanOrEqual);
                rule.Param3 = UInt16.Parse(node["MinDuration"].InnerText);

                rules[indexR] = rule;
                indexR++;
            }

            // Clear out any old rules
            for (int index = indexR; index < rules.Count; index++)
            {
                // Slots past the last written rule are blanked so rules from an earlier, longer
                // configuration do not remain. With 3 triggers, slots 3 through Count-1 become
                // BLANK.
                rules[index] = TriggerRule.BLANK;
            }

            settings.Chunks["tgr"] = rules;
        }

        /// <summary>
        /// Writes a single Settings element and flushes the writer without closing it, so the
        /// writer stays with the caller. The element names and nesting are those
        /// ReadFromXmlDocument expects.
        /// </summary>
        internal static void ToXml(XmlWriter xml, SettingsStream settings)
        {
            xml.WriteStartElement("Settings");

            if (settings.Chunks.ContainsKey("sys"))
            {
                SysAChunk sys = (SysAChunk)settings.Chunks["sys"];
                xml.WriteElementString("InstrumentName", sys.description);
            }

            if (settings.Chunks.ContainsKey("tmr") || settings.Chunks.ContainsKey("rec") || settings.Chunks.ContainsKey("ln ") || settings.Chunks.ContainsKey("ln2"))
            {
                xml.WriteStartElement("Storage");

                if (settings.Chunks.ContainsKey("rec"))
                {
                    RecAChunk rec = (RecAChunk)settings.Chunks["rec"];
                    // The rate is rounded to one decimal, so an interval of 300 writes 3.3, which
                    // reads back as an interval of about 303.03 rather than 300.
                    double d = Math.Round((1000.0f / rec.StorageInterval), 1);
                    string rate = d.ToString(CultureInfo.InvariantCulture);
                    xml.WriteElementString("TimeHistoryRate", rate);
                }

                if (settings.Chunks.ContainsKey("tmr"))
                {
                    TmrCChunk tmr = (TmrCChunk)settings.Chunks["tmr"];
                    // Lower-casing yields "true" or "false", which Boolean.Parse accepts on the
                    // way back.
                    bool enabled = tmr.UseTimers && tmr.Interval == TimerInterval.OneDay;
                    xml.WriteElementString("RepeatTimerEnabled", enabled.ToString().ToLowerInvariant());
                    xml.WriteElementString("RepeatTimerDuration", tmr.UserTimerLength.ToString());
                }

                if (settings.Chunks.ContainsKey("ln "))
                {
                    xml.WriteStartElement("Ln1");
                    LnAChunk ln = (LnAChunk)settings.Chunks["ln "];
                    WriteLnSettings(xml, ln);
                    xml.WriteEndElement();
                }

                if (settings.Chunks.ContainsKey("ln2"))
                {
                    xml.WriteStartElement("Ln2");
                    LnAChunk ln = (LnAChunk)settings.Chunks["ln2"];
                    WriteLnSettings(xml, ln);
                    xml.WriteEndElement();
                }

                xml.WriteEndElement();
            }

            if (settings.Chunks.ContainsKey("usr"))
            {
                UsrBChunk usr = (UsrBChunk)settings.Chunks["usr"];
                xml.WriteStartElement("Audio");
                xml.WriteElementString("Quality", usr.AudioQuality.ToString());

                if (settings.Chunks.ContainsKey("et1") && settings.Chunks.ContainsKey("tgr"))
                {
                    xml.WriteStartElement("Triggers");

                    // Copying the rules into a list lets WriteTriggerSettings index them by
                    // position while the trigger chunks are walked.
                    List<TriggerRule> rules = new List<TriggerRule>();
                    TgRAChunk tgr = (TgRAChunk)settings.Chunks["tgr"];
                    for (int i = 0; i < tgr.Count; i++)
                        rules.Add(tgr[i]);

                    int indexR = 0;
                    // Trigger chunks are visited in the dictionary's enumeration order, and indexR
                    // carries the next rule position across calls, so each in-use trigger consumes
                    // its RuleCount rules in turn. Every key starting with "et" must hold an
                    // ETAChunk or the cast throws.
                    foreach (KeyValuePair<string, object> pair in settings.Chunks)
                    {
                        if (pair.Key.StartsWith("et"))
                        {
                            ETAChunk et = (ETAChunk)pair.Value;
                            WriteTriggerSettings(xml, et, rules, ref indexR);
                        }
                    }

                    xml.WriteEndElement();
                }

                xml.WriteEndElement();
            }

            if (settings.Chunks.ContainsKey("io") && settings.Chunks["io"] is IOEChunk)
            {
                IOEChunk io = (IOEChunk)settings.Chunks["io"];
                xml.WriteStartElement("Communication");
                xml.WriteElementString("ComA", io.sComs0.ToString());
                xml.WriteElementString("ComB", io.sComs4.ToString());

                if (settings.Chunks.ContainsKey("mod"))
                {
                    ModBChunk mod = (ModBChunk)settings.Chunks["mod"];
                    xml.WriteStartElement("Modem");
                    xml.WriteElementString("APN", mod.APN);
                    xml.WriteElementString("Username", mod.APNUser);
                    xml.WriteElementString("Password", mod.APNPassword);
                    xml.WriteElementString("FirewallIP", mod.FirewallIP);
                    xml.WriteElementString("FirewallNetmask", mod.FirewallMask);
                    xml.WriteEndElement();
                }

                if (settings.Chunks.ContainsKey("rem"))
                {
                    RemBChunk rem = (RemBChunk)settings.Chunks["rem"];
                    xml.WriteStartElement("WiFi");
                    xml.WriteElementString("SSID", rem.SSID);
                    xml.WriteElementString("Password", rem.Password);
                    xml.WriteElementString("IPAddress", rem.IPAddress);
                    xml.WriteElementString("Netmask", rem.Netmask);
                    xml.WriteElementString("Port", rem.Port);
                    xml.WriteElementString("Gateway", rem.Gateway);
                    xml.WriteEndElement();
                }

                xml.WriteEndElement();
            }

            if (settings.Chunks.ContainsKey("apc"))
            {
                ApcAChunk apc = (ApcAChunk)settings.Chunks["apc"];
                xml.WriteStartElement("Calibration");
                xml.WriteStartElement("Times");
                // Only slots under one day are written, so the one-day placeholders set by the
                // reader are omitted. A span under one day prints as hh:mm:ss, for example
                // 06:30:00, which TimeSpan.Parse reads back.
                if (apc.CalibrationTime[0].TotalDays < 1.0)
                {
                    xml.WriteElementString("Time", apc.CalibrationTime[0].ToString());
                }
                if (apc.CalibrationTime[1].TotalDays < 1.0)
                {
                    xml.WriteElementString("Time", apc.CalibrationTime[1].ToString());
                }
                if (apc.CalibrationTime[2].TotalDays < 1.0)
                {
                    xml.WriteElementString("Time", apc.CalibrationTime[2].ToString());
                }
                if (apc.CalibrationTime[3].TotalDays < 1.0)
                {
                    xml.WriteElementString("Time", apc.CalibrationTime[3].ToString());
                }
                xml.WriteEndElement();
                xml.WriteEndElement();
            }

            xml.WriteEndElement();
            xml.Flush();
        }

        private static void WriteLnSettings(XmlWriter xml, LnAChunk ln)
        {
            // Get the datatype
            string datatype = null;
            if (ln.eDataType == LNDataType.EQUIVALENT)
            {
                // An EQUIVALENT chunk is written as "L", the frequency weighting and "eq", so
                // weighting A gives "LAeq". The time weighting is not encoded, and the reader
                // restores Fast.
                datatype = "L" + ln.eDataTypeFreq.ToString() + "eq";
            }
            else
            {
                // Any time weighting other than Fast is written as "S", so it reads back as Slow.
                if (ln.eDataTypeTime == TimeWeighting.Fast)
                {
                    datatype = "L" + ln.eDataTypeFreq.ToString() + "F";
                }
                else
                {
                    datatype = "L" + ln.eDataTypeFreq.ToString() + "S";
                }
            }
            xml.WriteElementString("DataType", datatype);

            // Get storage rate
            double d = Math.Round((1000.0f / ln.StorageInterval), 1);
            string rate = d.ToString(CultureInfo.InvariantCulture);
            xml.WriteElementString("DataRate", rate);

            // Write out the custom values (skipping 0s)
            xml.WriteStartElement("CustomValues");
            // Only values above zero are written, so zero and negative slots are dropped. The
            // reader's clearing step then restores the missing slots as zero.
            foreach (float v in ln)
            {
                if (v > 0.0f)
                {
                    xml.WriteElementString("Value", v.ToString(CultureInfo.InvariantCulture));
                }
            }
            xml.WriteEndElement();
        }

        /// <summary>
        /// Writes the trigger settings to the Xml<see cref="XmlWriter"/>.
        /// </summary>
        /// <param name="xml">The Xml.<see cref="XmlWriter"/>.</param>
        /// <param name="et">The trigger definitions.<see cref="ETAChunk"/>.</param>
        /// <param name="rules">The rules.<see cref="List{TriggerRule}"/>.</param>
        /// <param name="index">The index.<see cref="int"/>.</param>
        private static void WriteTriggerSettings(XmlWriter xml, ETAChunk et, List<TriggerRule> rules, ref int index)
        {
            // Only write out a trigger that is in use
            if (et.IsInUse)
            {
                // index is the caller's running rule position, and the rule found there is taken
                // as this trigger's first rule.
                var rule = rules[index];

                // Only Leq rules produce a Trigger element. Other rule types write nothing, though
                // the index still advances below.
                switch (rule.Type)
                {
                    case RuleType.Leq:
                        xml.WriteStartElement("Trigger");

                        string dataType = "LAeq";
                        // This switch is the inverse of the one in ReadTriggerSettings; a RuleData
                        // value not listed here is written as "LAeq".
                        switch (rule.Data)
                        {
                            case RuleData.LAEQ:
                                dataType = "LAeq";
                                break;
                            case RuleData.LCEQ:
                                dataType = "LCeq";
                                break;
                            case RuleData.LZEQ:
                                dataType = "LZeq";
                                break;
                            case RuleData.LAF:
                                dataType = "LAF";
                                break;
                            case RuleData.LAS:
                                dataType = "LAS";
                                break;
                            case RuleData.LAI:
                                dataType = "LAI";
                                break;
                            case RuleData.LCF:
                                dataType = "LCF";
                                break;
                            case RuleData.LCS:
                                dataType = "LCS";
                                break;
                            case RuleData.LCI:
                                dataType = "LCI";
                                break;
                            case RuleData.LZF:
                                dataType = "LZF";
                                break;
                            case RuleData.LZS:
                                dataType = "LZS";
                                break;
                            case RuleData.LZI:
                                dataType = "LZI";
                                break;
                        }
                        // Level carries the value of threshold 1, which the reader restores with a
                        // greater-than-or-equal condition.
                        rule.GetThreshold1(out float tVal, out ThresholdCondition tCond);

                        xml.WriteElementString("Name", et.Name);
                        xml.WriteElementString("DataType", dataType);
                        xml.WriteElementString("Level", tVal.ToString(CultureInfo.InvariantCulture));
                        xml.WriteElementString("MinDuration", rule.Param3.ToString());
                        xml.WriteElementString("SustainDuration", et.SustainDuration.ToString());

                        xml.WriteEndElement();
                        break;
                    default:
                        break;
                }

                // Advancing by RuleCount skips all of this trigger's rules: if et1 holds one rule
                // and et2 holds two, et3's first rule is at position 3. Triggers that are not in
                // use leave the index unchanged.
                index += et.RuleCount;
            }
        }
    }
}
