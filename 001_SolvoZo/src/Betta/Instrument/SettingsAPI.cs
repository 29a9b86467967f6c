/*
 * Converts an instrument's settings block between its binary chunk form and XML or JSON documents.
 * Reload fetches the block as hex, keeps the bytes in settingsData and parses them through a
 * SettingsStream whose MemoryStream writes back into that same array. The ToXml/ToJson writers and
 * the ReadFrom readers then work on the Chunks dictionary by key, and Save flushes the stream and
 * sends the array back as hex. Reload has to run first, because settings is null until it does.
 * Each section is written or read only when its chunk key exists, so a device lacking a chunk
 * neither emits nor accepts that part.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using SolvoZo.API;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GFData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;
using System.Xml;
using ETAChunk = SolvoZo.Betta.GFData.ETAChunk;

namespace SolvoZo.Betta.Instrument
{
	/// <summary>
	/// The XML and JSON methods mirror each other section by section, using the same element or
	/// property names and the same value conversions; the differences between the two paths are
	/// noted where they occur.
	/// </summary>
	internal class SettingsAPI : Settings
	{
		/// <summary>
		/// Connection used by Reload and Save; both refuse to run when it reports that it is not
		/// connected.
		/// </summary>
		private TALNERIA      instrument;
		/// <summary>
		/// Raw settings block. The MemoryStream created in Reload wraps this array writable and
		/// without copying, so flushed chunk edits land here and Save sends this array; its length
		/// cannot change after loading.
		/// </summary>
		private byte[]           settingsData;
		/// <summary>
		/// Parsed view over settingsData. Its Chunks dictionary, keyed by ids such as "sys", "ln "
		/// (with a trailing space) and "et1", is what every export and import reads and writes.
		/// </summary>
		private SettingsStream   settings;

		public SettingsAPI( TALNERIA instrument ) { this.instrument = instrument; }

		/// <summary>
		/// Replaces settingsData and settings with a fresh copy from the instrument, discarding any
		/// edits not yet saved. The empty-reply exception is thrown inside the try, so it also
		/// surfaces as a CommunicationException that wraps it; hex or parsing failures are wrapped
		/// the same way.
		/// </summary>
		public override void Reload()
		{
			if ( !instrument.IsConnected )
				throw new CommunicationException( "Instrument not connected." );

			try
			{
				// Load settings data.
				settingsData = Converter.HexToBytes( instrument.GetSettings( "setting" ) );

				if ( settingsData.Length != 0 )
					settings = new SettingsStream( new MemoryStream( settingsData, true ) );
				else
					throw new CommunicationException( "Unable to load settings." );
			}
			catch ( Exception e )
			{ throw new CommunicationException( "Unable to load settings.", e ); }
		}

		/// <summary>
		/// Sends the current block back to the instrument. Edits made by the ReadFrom methods reach
		/// the instrument only through this call, and it needs a prior Reload because settings and
		/// settingsData are assigned there.
		/// </summary>
		public override void Save()
		{
			if ( !instrument.IsConnected )
				throw new CommunicationException( "Instrument not connected." );

			try
			{
				// Flush the streams (write to underlying array).
				settings.Flush();

				// Write settings file.
				instrument.SetSettings( "setting", Converter.BytesToHex( settingsData ) );
			}
			catch ( Exception e )
			{ throw new CommunicationException( "Unable to save settings.", e ); }
		}

		/// <summary>
		/// Writes a Settings root element with one child per section whose chunk exists. The writer
		/// emits no BOM and no declaration and is flushed but not disposed, so the caller's stream
		/// stays open and holds only the element markup.
		/// </summary>
		public override void ToXml(Stream stream)
		{
			XmlWriter xml = XmlWriter.Create( stream,
				new XmlWriterSettings {Encoding = new UTF8Encoding(false), OmitXmlDeclaration = true} );

			xml.WriteStartElement("Settings");

			// Instrument name.
			if (settings.Chunks.ContainsKey( "sys" ))
			{
				SysAChunk sys = (SysAChunk)settings.Chunks["sys"];
				// This InstrumentName element is the one ReadFromXmlDocument reads back into
				// sys.description.
				xml.WriteElementString("InstrumentName", sys.description);
			}

			// The Storage element appears when any of its four chunks exists, and inside it each
			// chunk adds only its own elements.
			if (settings.Chunks.ContainsKey("tmr") || settings.Chunks.ContainsKey("rec")
				|| settings.Chunks.ContainsKey("ln ") || settings.Chunks.ContainsKey("ln2"))
			{
				xml.WriteStartElement("Storage");

				if (settings.Chunks.ContainsKey("rec"))
				{
					RecAChunk rec = (RecAChunk)settings.Chunks["rec"];
					// The rate is 1000 divided by the stored interval, rounded to one decimal: an
					// interval of 125 gives 8, and one of 300 gives 3.333, which is written as
					// 3.3.
					var interval = Math.Round(1000.0f / rec.StorageInterval, 1);
					xml.WriteElementString("TimeHistoryRate", interval.ToString(CultureInfo.InvariantCulture));
				}

				if (settings.Chunks.ContainsKey("tmr"))
				{
					TmrCChunk tmr = (TmrCChunk)settings.Chunks["tmr"];
					// Reported as enabled only when timers are on and the interval is the
					// user-defined one; any other preset interval exports as false.
					bool enabled = tmr.UseTimers && tmr.Interval == TimerInterval.USER;
					// Lower-cased so the text reads true/false rather than .NET's True/False.
					xml.WriteElementString("RepeatTimerEnabled", enabled.ToString().ToLowerInvariant());
					xml.WriteElementString("RepeatTimerDuration", tmr.UserTimerLength.ToString());
				}

				if (settings.Chunks.ContainsKey("ln "))
				{
					xml.WriteStartElement( "Ln1" );

					LnAChunk ln = (LnAChunk)settings.Chunks["ln "];
					WriteLnSettings(xml, ln);

					xml.WriteEndElement();
				}

				if (settings.Chunks.ContainsKey("ln2"))
				{
					xml.WriteStartElement( "Ln2" );

					LnAChunk ln = (LnAChunk)settings.Chunks["ln2"];
					WriteLnSettings(xml, ln);

					xml.WriteEndElement();
				}

				xml.WriteEndElement();
			}

			// Audio settings.
			if (settings.Chunks.ContainsKey("usr"))
			{
				UsrBChunk usr = (UsrBChunk)settings.Chunks["usr"];
				xml.WriteStartElement("Audio");
				// Quality is written by its enum member name so that the importers can turn it
				// back into an AudioQuality with Enum.Parse.
				xml.WriteElementString("Quality", usr.AudioQuality.ToString());

				// Trigger rules & parameters.
				if (settings.Chunks.ContainsKey("et1")
					 && settings.Chunks.ContainsKey("tgr"))
				{
					// Triggers are exported only when both the first trigger chunk and the rule
					// table exist, which is the same condition the importers check.
					xml.WriteStartElement("Triggers");

					// Copied into a list so that WriteTriggerSettings can index the rules while
					// the et chunks are walked.
					List<TriggerRule> ruleList = new List<TriggerRule>();

					// Extract trigger rules.
					TgRAChunk rules = (TgRAChunk)settings.Chunks["tgr"];

					for (int i = 0; i < rules.Count; i++)
						ruleList.Add( rules[i] );

					// Index of trigger rules list.
					int ruleIndex = 0;

					// Write the 5 or 12 trigger configurations.
					foreach ( KeyValuePair<string, object> chunk in settings.Chunks )
					{
						// Every key beginning with "et" is treated as a trigger chunk. The shared
						// ruleIndex advances in the order the chunks are enumerated, so that order
						// decides which rules each trigger is paired with.
						if (chunk.Key.StartsWith("et"))
						{
							ETAChunk et = (ETAChunk)chunk.Value;
							WriteTriggerSettings(xml, et, ruleList, ref ruleIndex);
						}
					}

					xml.WriteEndElement();
				}

				xml.WriteEndElement();
			}

			// COM Port settings.
			if ( settings.Chunks.ContainsKey( "io" ) && settings.Chunks["io"] is IOEChunk )
			{
				// The is-check above skips the whole Communication section when the "io" key holds
				// some other chunk type, so this cast only runs on an IOEChunk.
				IOEChunk io = (IOEChunk)settings.Chunks["io"];

				xml.WriteStartElement("Communication");
				// Port assignments are written as enum member names, which the readers parse back
				// with Enum.Parse.
				xml.WriteElementString("ComA", io.sComs0.ToString());
				xml.WriteElementString("ComB", io.sComs4.ToString());

				// Modem settings.
				if ( settings.Chunks.ContainsKey( "mod" ) )
				{
					ModBChunk modem = (ModBChunk)settings.Chunks["mod"];

					xml.WriteStartElement("Modem");
					xml.WriteElementString("APN", modem.APN);
					xml.WriteElementString("Username", modem.APNUser);
					xml.WriteElementString("Password", modem.APNPassword);
					xml.WriteElementString("FirewallIP", modem.FirewallIP);
					xml.WriteElementString("FirewallNetmask", modem.FirewallMask);
					xml.WriteEndElement();
				}

				// WiFi Settings.
				if ( settings.Chunks.ContainsKey( "rem" ) )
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

				xml.WriteStartElement( "Times" );

				// Each of the four slots is written only when it is under one day. The readers
				// fill unused slots with exactly one day, so those slots never appear; a slot of
				// 08:30:00 is written as "08:30:00" in TimeSpan's default format.
				if (apc.CalibrationTime[0].TotalDays < 1.0)
					xml.WriteElementString("Time", apc.CalibrationTime[0].ToString());
				if (apc.CalibrationTime[1].TotalDays < 1.0)
					xml.WriteElementString("Time", apc.CalibrationTime[1].ToString());
				if (apc.CalibrationTime[2].TotalDays < 1.0)
					xml.WriteElementString("Time", apc.CalibrationTime[2].ToString());
				if (apc.CalibrationTime[3].TotalDays < 1.0)
					xml.WriteElementString("Time", apc.CalibrationTime[3].ToString());

				xml.WriteEndElement();

				xml.WriteEndElement();
			}

			xml.WriteEndElement();

			// The writer is never closed, so without this Flush the markup could stay in its
			// buffer instead of reaching the stream.
			xml.Flush();
		}

		/// <summary>
		/// Builds the data type name from the frequency weighting's enum name. With a weighting
		/// named C, an equivalent level gives "LCeq" and a fast one "LCF"; time weighting is
		/// ignored for equivalent levels, and anything other than Fast is written as S.
		/// </summary>
		private void WriteLnSettings(XmlWriter xml, LnAChunk ln)
		{
			string dataType = null;

			if (ln.eDataType == LNDataType.EQUIVALENT)
				dataType = "L" + ln.eDataTypeFreq + "eq";
			else if (ln.eDataTypeTime == TimeWeighting.Fast)
				dataType = "L" + ln.eDataTypeFreq + "F";
			else
				dataType = "L" + ln.eDataTypeFreq + "S";

			xml.WriteElementString("DataType", dataType);

			// Same reciprocal and rounding as TimeHistoryRate.
			var interval = Math.Round(1000.0f / ln.StorageInterval, 1);
			xml.WriteElementString("DataRate", interval.ToString(CultureInfo.InvariantCulture));

			xml.WriteStartElement( "CustomValues" );

			// Only positive values are written, so zero slots vanish and later values move up on
			// import: slots holding 0, 5, 0 and 10 export as 5 and 10, and read back into slots 0
			// and 1.
			foreach (float val in ln)
			{
				if (val > 0)
					xml.WriteElementString("Value", val.ToString(CultureInfo.InvariantCulture));
			}

			xml.WriteEndElement();
		}

		/// <summary>
		/// Pairs an in-use trigger with the rule at index, then skips past all of that trigger's
		/// rules, so only its first rule is exported. With et1 in use holding 2 rules, et2 not in
		/// use and et3 in use holding 1, et1 reads rule 0 and et3 reads rule 2; a trigger not in
		/// use leaves index untouched.
		/// </summary>
		private void WriteTriggerSettings(XmlWriter xml, ETAChunk et, List<TriggerRule> rules, ref int index)
		{
			if (et.IsInUse)
			{
				TriggerRule rule = rules[index];

				// Only threshold rules are exported, but other rule types still advance index
				// below, so the later triggers stay aligned.
				if (rule.Type == RuleType.THRESHOLD)
				{
					xml.WriteStartElement( "Trigger" );

					// Rule data not listed in the switch falls back to LAeq.
					string dataType = "LAeq";

					switch ( rule.Data )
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

					float level; ThresholdCondition cond;
					// Only the first threshold's level is exported. Its condition is discarded,
					// and the importers always set HIGHER.
					rule.GetThreshold1(out level, out cond);
					xml.WriteElementString("Name", et.Name);
					xml.WriteElementString("DataType", dataType);
					xml.WriteElementString("Level", level.ToString(CultureInfo.InvariantCulture));
					// Param3 is exported as MinDuration, and ReadTriggerSettings stores
					// MinDuration back into Param3.
					xml.WriteElementString("MinDuration", rule.Param3.ToString());
					xml.WriteElementString("SustainDuration", et.SustainDuration.ToString());
					
					xml.WriteEndElement();
				}

				// Advances by the trigger's full rule count; a count of 0 leaves the next in-use
				// trigger on the same rule.
				index += (int)et.RuleCount;
			}
		}

		/// <summary>
		/// Mirrors ToXml with the same names, but writes numbers and booleans as JSON values and
		/// writes Triggers and Times as arrays. The StreamWriter has no BOM, and neither it nor the
		/// JsonTextWriter is closed, so the final Flush is what delivers the output to the stream.
		/// </summary>
		public override void ToJson(Stream stream)
		{
			JsonWriter json = new JsonTextWriter(new StreamWriter(stream, new UTF8Encoding(false)));
			json.WriteStartObject();

			// Instrument name.
			if (settings.Chunks.ContainsKey("sys"))
			{
				SysAChunk sys = (SysAChunk)settings.Chunks["sys"];
				json.WritePropertyName("InstrumentName");
				json.WriteValue(sys.description);
			}

			if (settings.Chunks.ContainsKey("tmr") || settings.Chunks.ContainsKey("rec")
				|| settings.Chunks.ContainsKey("ln ") || settings.Chunks.ContainsKey("ln2"))
			{
				json.WritePropertyName("Storage");
				json.WriteStartObject();

				if (settings.Chunks.ContainsKey("rec"))
				{
					RecAChunk rec = (RecAChunk)settings.Chunks["rec"];
					// Written as a JSON number rather than as text, with the same reciprocal and
					// rounding as the XML export.
					var interval = Math.Round(1000.0f / rec.StorageInterval, 1);
					json.WritePropertyName("TimeHistoryRate");
					json.WriteValue(interval);
				}

				if (settings.Chunks.ContainsKey("tmr"))
				{
					TmrCChunk tmr = (TmrCChunk)settings.Chunks["tmr"];
					bool enabled = tmr.UseTimers && tmr.Interval == TimerInterval.USER;
					json.WritePropertyName("RepeatTimerEnabled");
					json.WriteValue(enabled);
					json.WritePropertyName("RepeatTimerDuration");
					json.WriteValue(tmr.UserTimerLength);
				}

				if (settings.Chunks.ContainsKey("ln "))
				{
					json.WritePropertyName( "Ln1" );
					json.WriteStartObject();

					LnAChunk ln = (LnAChunk)settings.Chunks["ln "];
					WriteLnSettings(json, ln);

					json.WriteEndObject();
				}

				if (settings.Chunks.ContainsKey("ln2"))
				{
					json.WritePropertyName( "Ln2" );
					json.WriteStartObject();

					LnAChunk ln = (LnAChunk)settings.Chunks["ln2"];
					WriteLnSettings(json, ln);

					json.WriteEndObject();
				}

				json.WriteEndObject();
			}

			// Audio settings.
			if (settings.Chunks.ContainsKey("usr"))
			{
				UsrBChunk usr = (UsrBChunk)settings.Chunks["usr"];
				json.WritePropertyName("Audio");
				json.WriteStartObject();
				json.WritePropertyName("Quality");
				json.WriteValue(usr.AudioQuality.ToString());

				// Trigger rules & parameters.
				if (settings.Chunks.ContainsKey("et1")
					 && settings.Chunks.ContainsKey("tgr"))
				{
					json.WritePropertyName("Triggers");
					json.WriteStartArray();

					List<TriggerRule> ruleList = new List<TriggerRule>();

					// Extract trigger rules.
					TgRAChunk rules = (TgRAChunk)settings.Chunks["tgr"];

					for (int i = 0; i < rules.Count; i++)
						ruleList.Add( rules[i] );

					// Index of trigger rules list.
					int ruleIndex = 0;

					// Write the 5 or 12 trigger configurations.
					foreach ( KeyValuePair<string, object> chunk in settings.Chunks )
					{
						if (chunk.Key.StartsWith("et"))
						{
							ETAChunk et = (ETAChunk)chunk.Value;
							// Same ruleIndex walk as in ToXml; the pairing rules are in
							// WriteTriggerSettings.
							WriteTriggerSettings(json, et, ruleList, ref ruleIndex);
						}
					}

					json.WriteEndArray();
				}

				json.WriteEndObject();
			}

			// COM Port settings.
			if ( settings.Chunks.ContainsKey( "io" ) && settings.Chunks["io"] is IOEChunk )
			{
				IOEChunk io = (IOEChunk)settings.Chunks["io"];

				json.WritePropertyName("Communication");
				json.WriteStartObject();
				json.WritePropertyName("ComA");
				json.WriteValue(io.sComs0.ToString());
				json.WritePropertyName("ComB");
				json.WriteValue(io.sComs4.ToString());

				// Modem settings.
				if ( settings.Chunks.ContainsKey( "mod" ) )
				{
					ModBChunk modem = (ModBChunk)settings.Chunks["mod"];

					json.WritePropertyName("Modem");
					json.WriteStartObject();
					json.WritePropertyName("APN");
					json.WriteValue(modem.APN);
					json.WritePropertyName("Username");
					json.WriteValue(modem.APNUser);
					json.WritePropertyName("Password");
					json.WriteValue(modem.APNPassword);
					json.WritePropertyName("FirewallIP");
					json.WriteValue(modem.FirewallIP);
					json.WritePropertyName("FirewallNetmask");
					json.WriteValue(modem.FirewallMask);
					json.WriteEndObject();
				}

				// WiFi Settings.
				if ( settings.Chunks.ContainsKey( "rem" ) )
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

			if (settings.Chunks.ContainsKey("apc"))
			{
				ApcAChunk apc = (ApcAChunk)settings.Chunks["apc"];

				json.WritePropertyName("Calibration");
				json.WriteStartObject();

				json.WritePropertyName("Times");
				json.WriteStartArray();

				if (apc.CalibrationTime[0].TotalDays < 1.0)
					json.WriteValue(apc.CalibrationTime[0].ToString());
				if (apc.CalibrationTime[1].TotalDays < 1.0)
					json.WriteValue(apc.CalibrationTime[1].ToString());
				if (apc.CalibrationTime[2].TotalDays < 1.0)
					json.WriteValue(apc.CalibrationTime[2].ToString());
				if (apc.CalibrationTime[3].TotalDays < 1.0)
					json.WriteValue(apc.CalibrationTime[3].ToString());

				json.WriteEndArray();

				json.WriteEndObject();
			}

			json.WriteEndObject();
			json.Flush();
		}

		/// <summary>
		/// Same naming and zero-filtering as the XML overload, with DataRate and CustomValues
		/// emitted as JSON numbers.
		/// </summary>
		private void WriteLnSettings(JsonWriter json, LnAChunk ln)
		{
			string dataType = null;

			if (ln.eDataType == LNDataType.EQUIVALENT)
				dataType = "L" + ln.eDataTypeFreq + "eq";
			else if (ln.eDataTypeTime == TimeWeighting.Fast)
				dataType = "L" + ln.eDataTypeFreq + "F";
			else
				dataType = "L" + ln.eDataTypeFreq + "S";

			json.WritePropertyName("DataType");
			json.WriteValue(dataType);

			var interval = Math.Round(1000.0f / ln.StorageInterval, 1);
			json.WritePropertyName("DataRate");
			json.WriteValue(interval);

			json.WritePropertyName( "CustomValues" );
			json.WriteStartArray();

			foreach (float val in ln)
			{
				if (val > 0)
					json.WriteValue(val);
			}

			json.WriteEndArray();
		}

		/// <summary>
		/// Same pairing and index rules as the XML overload, with Level, MinDuration and
		/// SustainDuration emitted as JSON numbers.
		/// </summary>
		private void WriteTriggerSettings(JsonWriter json, ETAChunk et, List<TriggerRule> rules, ref int index)
		{
			if (et.IsInUse)
			{
				TriggerRule rule = rules[index];

				if (rule.Type == RuleType.THRESHOLD)
				{
					json.WriteStartObject();

					string dataType = "LAeq";

					switch ( rule.Data )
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

					float level; ThresholdCondition cond;
					rule.GetThreshold1(out level, out cond);
					json.WritePropertyName("Name");
					json.WriteValue(et.Name);
					json.WritePropertyName("DataType");
					json.WriteValue(dataType);
					json.WritePropertyName("Level");
					json.WriteValue(level);
					json.WritePropertyName("MinDuration");
					json.WriteValue(rule.Param3);
					json.WritePropertyName("SustainDuration");
					json.WriteValue(et.SustainDuration);
					
					json.WriteEndObject();
				}

				index += (int)et.RuleCount;
			}
		}

		/// <summary>
		/// Applies an XML document to the loaded chunks, expecting the layout ToXml produces, with
		/// Settings as the root. A missing section or optional element leaves the chunk values as
		/// they were. Sections are applied in order, so an exception in a later one leaves the
		/// earlier sections already changed in the Chunks dictionary.
		/// </summary>
		protected override void ReadFromXmlDocument(XmlDocument doc)
		{
			// Set instrument name.
			if ( settings.Chunks.ContainsKey( "sys" ) )
			{
				SysAChunk sys = (SysAChunk)settings.Chunks["sys"];

				XmlNode descriptionNode = doc.SelectSingleNode( "Settings/InstrumentName" );
				if (descriptionNode != null)
					sys.description = descriptionNode.InnerText;

				// Storing the chunk back under its key keeps the edit even if the chunk is a value
				// type, because the cast above would then have unboxed a copy.
				settings.Chunks["sys"] = sys;
			}

			// Time history and logged noise settings.
			if (settings.Chunks.ContainsKey("tmr") || settings.Chunks.ContainsKey("rec")
				|| settings.Chunks.ContainsKey("ln ") || settings.Chunks.ContainsKey("ln2"))
			{
				XmlNode storageNode = doc.SelectSingleNode("Settings/Storage");

				if (storageNode != null)
				{
					// Time history interval.
					if (settings.Chunks.ContainsKey("rec"))
					{
						RecAChunk rec = (RecAChunk)settings.Chunks["rec"];
						XmlNode historyNode = storageNode.SelectSingleNode("TimeHistoryRate");
						if (historyNode != null)
						{
							// The rate is turned back into an interval: 8 gives 125, while 3.3
							// gives about 303.03, so a rounded export does not always restore the
							// original interval. A rate of 0 yields float infinity rather than an
							// exception.
							var rate = float.Parse(historyNode.InnerText, CultureInfo.InvariantCulture);
							rec.StorageInterval = 1000.0f / rate;
						}
						settings.Chunks["rec"] = rec;
					}

					// Timed logging.
					if (settings.Chunks.ContainsKey("tmr"))
					{
						TmrCChunk tmr = (TmrCChunk)settings.Chunks["tmr"];
						XmlNode timerEnabledNode = storageNode.SelectSingleNode( "RepeatTimerEnabled" );
						if (timerEnabledNode != null)
						{
							// bool.Parse accepts only true or false, in any case. Whenever the
							// element is present, the interval is switched to the user setting,
							// even when the value is false.
							tmr.UseTimers = bool.Parse(timerEnabledNode.InnerText);
							tmr.Interval = TimerInterval.USER;
						}
						
						XmlNode timerDurationNode = storageNode.SelectSingleNode( "RepeatTimerDuration" );
						if (timerDurationNode != null)
							tmr.UserTimerLength = int.Parse(timerDurationNode.InnerText);

						settings.Chunks["tmr"] = tmr;
					}

					// Instrument logging.
					if (settings.Chunks.ContainsKey("ln "))
					{
						LnAChunk ln = (LnAChunk)settings.Chunks["ln "];

						XmlNode lnNode = storageNode.SelectSingleNode( "Ln1" );
						if (lnNode != null)
							ReadLnSettings(lnNode, ln);

						settings.Chunks["ln "] = ln;
					}
					if (settings.Chunks.ContainsKey("ln2"))
					{
						LnAChunk ln = (LnAChunk)settings.Chunks["ln2"];

						XmlNode lnNode = storageNode.SelectSingleNode( "Ln2" );
						if (lnNode != null)
							ReadLnSettings(lnNode, ln);

						settings.Chunks["ln2"] = ln;
					}
				}
			}

			// Data storage settings.
			if ( settings.Chunks.ContainsKey( "usr" ) )
			{
				UsrDChunk usr = (UsrDChunk)settings.Chunks["usr"];

				XmlNode audioNode = doc.SelectSingleNode( "Settings/Audio" );
				if (audioNode != null)
				{
					XmlNode audioQualityNode = audioNode.SelectSingleNode("Quality");
					if (audioQualityNode != null)
						usr.AudioQuality = (AudioQuality)Enum.Parse(typeof(AudioQuality), audioQualityNode.InnerText);

					// Trigger rules & parameters.
					if (settings.Chunks.ContainsKey("et1")
						 && settings.Chunks.ContainsKey("tgr"))
					{
						// Triggers are read only when both the et1 and tgr chunks exist, which
						// matches the export condition.
						XmlNode triggersNode = audioNode.SelectSingleNode("Triggers");
						if (triggersNode != null)
							ReadTriggerSettings(triggersNode);
					}
				}

				settings.Chunks["usr"] = usr;
			}

			// COM Port settings.
			if ( settings.Chunks.ContainsKey( "io" ) && settings.Chunks["io"] is IOEChunk )
			{
				IOEChunk io = (IOEChunk)settings.Chunks["io"];

				XmlNode commsNode = doc.SelectSingleNode( "Settings/Communication" );
				if (commsNode != null)
				{
					XmlNode comANode = commsNode.SelectSingleNode("ComA");
					if (comANode != null)
						io.sComs0 = (SerialModule)Enum.Parse( typeof(SerialModule), comANode.InnerText );

					XmlNode comBNode = commsNode.SelectSingleNode("ComB");
					if (comBNode != null)
						io.sComs4 = (SerialModule)Enum.Parse( typeof(SerialModule), comBNode.InnerText );

					// Modem Settings.
					if ( settings.Chunks.ContainsKey( "mod" ) )
					{
						ModBChunk modem = (ModBChunk)settings.Chunks["mod"];
						XmlNode modemNode = commsNode.SelectSingleNode("Modem");
						if (modemNode != null)
						{
							// All five modem elements must be present once Modem exists; a missing
							// one makes the indexer return null, and reading InnerText then
							// throws.
							modem.APN = modemNode["APN"].InnerText;
							modem.APNUser = modemNode["Username"].InnerText;
							modem.APNPassword = modemNode["Password"].InnerText;
							modem.FirewallIP = modemNode["FirewallIP"].InnerText;
							modem.FirewallMask = modemNode["FirewallNetmask"].InnerText;
						}

						settings.Chunks["mod"] = modem;
					}

					// WiFi Settings.
					if ( settings.Chunks.ContainsKey( "rem" ) )
					{
						RemBChunk rem = (RemBChunk)settings.Chunks["rem"];
						XmlNode wifiNode = commsNode.SelectSingleNode("WiFi");
						if (wifiNode != null)
						{
							// Likewise, all six WiFi elements are required once WiFi exists.
							rem.SSID = wifiNode["SSID"].InnerText;
							rem.Password = wifiNode["Password"].InnerText;
							rem.IPAddress = wifiNode["IPAddress"].InnerText;
							rem.Netmask = wifiNode["Netmask"].InnerText;
							rem.Port = wifiNode["Port"].InnerText;
							rem.Gateway = wifiNode["Gateway"].InnerText;
						}

						settings.Chunks["rem"] = rem;
					}
				}

				settings.Chunks["io"] = io;
			}

			if ( settings.Chunks.ContainsKey( "apc" ) )
			{
				ApcAChunk apc = (ApcAChunk)settings.Chunks["apc"];

				XmlNode calibrationNode = doc.SelectSingleNode("Settings/Calibration/Times");
				if (calibrationNode != null)
				{
					TimeSpan[] times =  apc.CalibrationTime;
					// All four slots are reset to one day first, so slots not listed in the
					// document take the value ToXml omits. Listed times fill the slots from 0, any
					// beyond the fourth are ignored, and TimeSpan.Parse errors propagate
					// unchanged.
					times[0] = TimeSpan.FromDays(1.0);
					times[1] = TimeSpan.FromDays(1.0);
					times[2] = TimeSpan.FromDays(1.0);
					times[3] = TimeSpan.FromDays(1.0);
					XmlNodeList timeNodes = calibrationNode.SelectNodes( "Time" );

					int i = 0;
					foreach (XmlNode timeNode in timeNodes)
					{
						if (i >= times.Length)
							break;
						times[i++] = TimeSpan.Parse(timeNode.InnerText);
					}

					apc.CalibrationTime = times;
				}

				settings.Chunks["apc"] = apc;
			}

			// Writes the edited chunks into settingsData; the instrument keeps its old block until
			// Save runs.
			settings.Flush();
		}

		/// <summary>
		/// Reverses WriteLnSettings, and DataType, DataRate and CustomValues must all exist. The
		/// second character names a FrequencyWeighting member: "LCF" gives C with Fast, "LAS" gives
		/// A with Slow, and any third character other than F means Slow. A name ending in eq sets
		/// Equivalent, with the time weighting fixed at Fast.
		/// </summary>
		private void ReadLnSettings(XmlNode node, LnAChunk ln)
		{
			string dataType = node["DataType"].InnerText;
			if (dataType.EndsWith("eq"))
			{
				ln.eDataType = LNDataType.EQUIVALENT;
				ln.eDataTypeFreq = (FrequencyWeighting)Enum.Parse( typeof(FrequencyWeighting), dataType.Substring(1, 1) );
				ln.eDataTypeTime = TimeWeighting.Fast;
			}
			else
			{
				ln.eDataType = LNDataType.DATA;
				ln.eDataTypeFreq = (FrequencyWeighting)Enum.Parse( typeof(FrequencyWeighting), dataType.Substring(1, 1) );

				// Check if it's Fast/Slow storage.
				if ( dataType.Substring(2, 1) == "F" )
					ln.eDataTypeTime = TimeWeighting.Fast;
				else
					ln.eDataTypeTime = TimeWeighting.Slow;
			}

			// DataRate goes through the same reciprocal as TimeHistoryRate, so 10 gives an
			// interval of 100.
			var interval = float.Parse(node["DataRate"].InnerText, CultureInfo.InvariantCulture);
			ln.StorageInterval = 1000.0f / interval;

			// Clear all data.
			for (int i = 0; i < 7; i++)
				ln[i] = 0f;

			// The slots are zeroed first so that values absent from the list do not keep old data.
			// At most seven values are read, and any beyond that are dropped.
			XmlNodeList customValueNodes = node["CustomValues"].ChildNodes;
			int vi = 0;
			foreach (XmlNode customNode in customValueNodes)
			{
				if (vi >= 7) break;
				ln[vi++] = float.Parse(customNode.InnerText, CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Rebuilds the trigger setup from scratch: the n listed triggers go to chunks et1 to etn
		/// with one rule each, and rule i-1 of the table belongs to trigger i, which is the pairing
		/// the exporters' index walk expects. Capacity is 5, or 12 when the rule chunk is a
		/// TgRBChunk.
		/// </summary>
		private void ReadTriggerSettings(XmlNode triggersNode)
		{
			// Get a reference to the triggers chunk.
			TgRAChunk triggers = (TgRAChunk)settings.Chunks["tgr"];

			// Determine the maximum number of triggers.
			int maxTriggers = 5;
			if (triggers is TgRBChunk)
				maxTriggers = 12;

			// The count is checked before any trigger chunk is touched, so a list with too many
			// triggers leaves the et and tgr chunks unchanged.
			XmlNodeList triggerNodes = triggersNode.SelectNodes("Trigger");

			// Check we haven't been sent too many triggers.
			if (triggerNodes.Count > maxTriggers)
				throw new InvalidSettingsException(
					string.Format("Too many triggers. Maximum of {0} allowed.", maxTriggers));

			// Set up event trigger chunks; unused triggers are disabled with no rules.
			for (int i = 1; i <= maxTriggers; ++i)
			{
				// Chunk ids use a hexadecimal digit: triggers 1 to 9 give et1 to et9, and triggers
				// 10, 11 and 12 give eta, etb and etc.
				string chunkId = "et" + i.ToString("x");
				if ( settings.Chunks.ContainsKey( chunkId ) )
				{
					ETAChunk et = (ETAChunk)settings.Chunks[chunkId];

					if (i <= triggerNodes.Count)
					{
						XmlNode node = triggerNodes[i - 1];

						// Imported triggers are always enabled, with audio and event recording on,
						// whatever those flags were before.
						et.Enabled = true;
						et.RuleCount = 1;
						et.RecordAudio = true;
						et.RecordEvent = true;
						et.Name = node["Name"].InnerText;
						// ushort.Parse throws OverflowException for values above 65535.
						et.SustainDuration = ushort.Parse(node["SustainDuration"].InnerText);
					}
					else
					{
						// Slots beyond the imported count are disabled and own no rules.
						et.Enabled = false;
						et.RuleCount = 0;
					}

					settings.Chunks[chunkId] = et;
				}
			}

			
			// Set trigger rules.
			int ruleIndex = 0;

			foreach (XmlNode node in triggerNodes)
			{
				TriggerRule rule = new TriggerRule();

				rule.Type = RuleType.THRESHOLD;
				// DataType text not matched by the switch leaves LAeq in place.
				rule.Data = RuleData.LAEQ;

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
				// Every imported rule is a threshold above the level; the condition is not read
				// from the document.
				rule.SetThreshold1(level, ThresholdCondition.HIGHER);
				rule.Param3 = ushort.Parse(node["MinDuration"].InnerText);

				triggers[ruleIndex] = rule;
				ruleIndex++;
			}

			// Write blank triggers for the remaining slots.
			for (int x = ruleIndex; x < triggers.Count; x++)
				triggers[x] = TriggerRule.BLANK;
				

			// By this point the slots past the imported rules hold TriggerRule.BLANK, so no rule
			// from the previous setup remains.
			settings.Chunks["tgr"] = triggers;
		}

		/// <summary>
		/// JSON counterpart of ReadFromXmlDocument, with the same sections, the same defaults and
		/// the same flush at the end. Lookups use SelectToken on the root object, so the property
		/// names must match those ToJson writes.
		/// </summary>
		protected override void ReadFromJsonObject(JObject json)
		{
			// Set instrument name.
			if (settings.Chunks.ContainsKey("sys"))
			{
				SysAChunk sys = (SysAChunk)settings.Chunks["sys"];

				JToken descriptionToken = json.SelectToken("InstrumentName");
				if (descriptionToken != null)
					sys.description = descriptionToken.Value<string>();

				settings.Chunks["sys"] = sys;
			}

			// Time history and logged noise settings.
			if (settings.Chunks.ContainsKey("tmr") || settings.Chunks.ContainsKey("rec")
				|| settings.Chunks.ContainsKey("ln ") || settings.Chunks.ContainsKey("ln2"))
			{
				JToken storageNode = json.SelectToken("Storage");

				if (storageNode != null)
				{
					// Time history interval.
					if (settings.Chunks.ContainsKey("rec"))
					{
						RecAChunk rec = (RecAChunk)settings.Chunks["rec"];
						JToken historyNode = storageNode.SelectToken("TimeHistoryRate");
						if (historyNode != null)
						{
							float rate = historyNode.Value<float>();
							// Same reciprocal as the XML import: a rate of 8 gives 125, and a rate
							// of 0 gives infinity.
							rec.StorageInterval = 1000.0f / rate;
						}
						settings.Chunks["rec"] = rec;
					}

					// Timed logging.
					if (settings.Chunks.ContainsKey("tmr"))
					{
						TmrCChunk tmr = (TmrCChunk)settings.Chunks["tmr"];
						JToken timerEnabledToken = storageNode.SelectToken( "RepeatTimerEnabled" );
						if (timerEnabledToken != null)
						{
							tmr.UseTimers = timerEnabledToken.Value<bool>();
							tmr.Interval = TimerInterval.USER;
						}
						
						JToken timerDurationToken = storageNode.SelectToken( "RepeatTimerDuration" );
						if (timerDurationToken != null)
							tmr.UserTimerLength = timerDurationToken.Value<int>();

						settings.Chunks["tmr"] = tmr;
					}

					// Instrument logging.
					if (settings.Chunks.ContainsKey("ln "))
					{
						LnAChunk ln = (LnAChunk)settings.Chunks["ln "];

						JToken lnToken = storageNode.SelectToken( "Ln1" );
						if (lnToken != null)
							ReadLnSettings(lnToken, ln);

						settings.Chunks["ln "] = ln;
					}
					if (settings.Chunks.ContainsKey("ln2"))
					{
						LnAChunk ln = (LnAChunk)settings.Chunks["ln2"];

						JToken lnToken = storageNode.SelectToken( "Ln2" );
						if (lnToken != null)
							ReadLnSettings(lnToken, ln);

						settings.Chunks["ln2"] = ln;
					}
				}
			}

			// Data storage settings.
			if ( settings.Chunks.ContainsKey( "usr" ) )
			{
				UsrDChunk usr = (UsrDChunk)settings.Chunks["usr"];

				JToken audioNode = json.SelectToken( "Audio" );
				if (audioNode != null)
				{
					JToken audioQualityToken = audioNode.SelectToken("Quality");
					if (audioQualityToken != null)
						usr.AudioQuality = (AudioQuality)Enum.Parse(typeof(AudioQuality), audioQualityToken.Value<string>());

					// Trigger rules & parameters.
					if (settings.Chunks.ContainsKey("et1")
						 && settings.Chunks.ContainsKey("tgr"))
					{
						JToken triggersToken = audioNode.SelectToken("Triggers");
						if (triggersToken != null)
							ReadTriggerSettings(triggersToken);
					}
				}

				settings.Chunks["usr"] = usr;
			}

			// COM Port settings.
			if ( settings.Chunks.ContainsKey( "io" ) && settings.Chunks["io"] is IOEChunk )
			{
				IOEChunk io = (IOEChunk)settings.Chunks["io"];

				JToken commsNode = json.SelectToken( "Communication" );
				if (commsNode != null)
				{
					JToken comANode = commsNode.SelectToken("ComA");
					if (comANode != null)
						io.sComs0 = (SerialModule)Enum.Parse( typeof(SerialModule), comANode.Value<string>() );

					JToken comBNode = commsNode.SelectToken("ComB");
					if (comBNode != null)
						io.sComs4 = (SerialModule)Enum.Parse( typeof(SerialModule), comBNode.Value<string>() );

					// Modem Settings.
					if ( settings.Chunks.ContainsKey( "mod" ) )
					{
						ModBChunk modem = (ModBChunk)settings.Chunks["mod"];
						JToken modemNode = commsNode.SelectToken("Modem");
						if (modemNode != null)
						{
							// All five modem properties must exist once Modem does.
							modem.APN = modemNode["APN"].Value<string>();
							modem.APNUser = modemNode["Username"].Value<string>();
							modem.APNPassword = modemNode["Password"].Value<string>();
							modem.FirewallIP = modemNode["FirewallIP"].Value<string>();
							modem.FirewallMask = modemNode["FirewallNetmask"].Value<string>();
						}

						settings.Chunks["mod"] = modem;
					}

					// WiFi Settings.
					if ( settings.Chunks.ContainsKey( "rem" ) )
					{
						RemBChunk rem = (RemBChunk)settings.Chunks["rem"];
						JToken wifiNode = commsNode.SelectToken("WiFi");
						if (wifiNode != null)
						{
							// All six WiFi properties must exist once WiFi does.
							rem.SSID = wifiNode["SSID"].Value<string>();
							rem.Password = wifiNode["Password"].Value<string>();
							rem.IPAddress = wifiNode["IPAddress"].Value<string>();
							rem.Netmask = wifiNode["Netmask"].Value<string>();
							rem.Port = wifiNode["Port"].Value<string>();
							rem.Gateway = wifiNode["Gateway"].Value<string>();
						}

						settings.Chunks["rem"] = rem;
					}
				}

				settings.Chunks["io"] = io;
			}

			if ( settings.Chunks.ContainsKey( "apc" ) )
			{
				ApcAChunk apc = (ApcAChunk)settings.Chunks["apc"];

				// The dotted path reaches the Times array nested inside Calibration.
				JToken calibrationNode = json.SelectToken("Calibration.Times");
				if (calibrationNode != null)
				{
					TimeSpan[] times =  apc.CalibrationTime;
					times[0] = TimeSpan.FromDays(1.0);
					times[1] = TimeSpan.FromDays(1.0);
					times[2] = TimeSpan.FromDays(1.0);
					times[3] = TimeSpan.FromDays(1.0);

					int i = 0;
					foreach (JToken timeToken in calibrationNode.Children())
					{
						if (i >= times.Length)
							break;
						try {
							// Unlike the XML import, ArgumentException and FormatException from
							// parsing are rethrown here as InvalidSettingsException.
							times[i++] = TimeSpan.Parse(timeToken.Value<string>());
						}
						catch (ArgumentException e) {
							throw new InvalidSettingsException("Invalid Calibration Time.", e);
						}
						catch (FormatException e) {
							throw new InvalidSettingsException("Invalid Calibration Time.", e);
						}
					}

					apc.CalibrationTime = times;
				}

				settings.Chunks["apc"] = apc;
			}

			settings.Flush();
		}

		/// <summary>
		/// Same rules as the XML overload. DataRate and each custom value are taken as strings and
		/// then parsed with the invariant culture.
		/// </summary>
		private void ReadLnSettings(JToken node, LnAChunk ln)
		{
			string dataType = node["DataType"].Value<string>();
			if (dataType.EndsWith("eq"))
			{
				ln.eDataType = LNDataType.EQUIVALENT;
				ln.eDataTypeFreq = (FrequencyWeighting)Enum.Parse( typeof(FrequencyWeighting), dataType.Substring(1, 1) );
				ln.eDataTypeTime = TimeWeighting.Fast;
			}
			else
			{
				ln.eDataType = LNDataType.DATA;
				ln.eDataTypeFreq = (FrequencyWeighting)Enum.Parse( typeof(FrequencyWeighting), dataType.Substring(1, 1) );

				// Check if it's Fast/Slow storage.
				if ( dataType.Substring(2, 1) == "F" )
					ln.eDataTypeTime = TimeWeighting.Fast;
				else
					ln.eDataTypeTime = TimeWeighting.Slow;
			}

			var interval = float.Parse(node["DataRate"].Value<string>(), CultureInfo.InvariantCulture);
			ln.StorageInterval = 1000.0f / interval;

			// Clear all data.
			for (int i = 0; i < 7; i++)
				ln[i] = 0f;

			int vi = 0;
			foreach (JToken valToken in node["CustomValues"].Children())
			{
				if (vi >= 7) break;
				ln[vi++] = float.Parse(valToken.Value<string>(), CultureInfo.InvariantCulture);
			}
		}

		/// <summary>
		/// Same import as the XML overload, run over the children of the Triggers array.
		/// </summary>
		private void ReadTriggerSettings(JToken triggersNode)
		{
			// Get a reference to the triggers chunk.
			TgRAChunk triggers = (TgRAChunk)settings.Chunks["tgr"];

			// Determine the maximum number of triggers.
			int maxTriggers = 5;
			if (triggers is TgRBChunk)
				maxTriggers = 12;

			// The limit check below still runs before any chunk changes, so too many triggers
			// leave the chunks untouched.
			var triggerNodes = triggersNode.Children();

			// Check we haven't been sent too many triggers.
			if (triggerNodes.Count() > maxTriggers)
				throw new InvalidSettingsException(
					string.Format("Too many triggers. Maximum of {0} allowed.", maxTriggers));

			// Set up event trigger chunks; unused triggers are disabled with no rules.
			for (int i = 1; i <= maxTriggers; ++i)
			{
				string chunkId = "et" + i.ToString("x");
				if ( settings.Chunks.ContainsKey( chunkId ) )
				{
					ETAChunk et = (ETAChunk)settings.Chunks[chunkId];

					if (i <= triggerNodes.Count())
					{
						var node = triggerNodes.ElementAt(i - 1);

						et.Enabled = true;
						et.RuleCount = 1;
						et.RecordAudio = true;
						et.RecordEvent = true;
						et.Name = node["Name"].Value<string>();
						// The int is cast to ushort, which in an unchecked context wraps values
						// out of range: 70000 becomes 4464.
						et.SustainDuration = (ushort)node["SustainDuration"].Value<int>();
					}
					else
					{
						et.Enabled = false;
						et.RuleCount = 0;
					}

					settings.Chunks[chunkId] = et;
				}
			}

			
			// Set trigger rules.
			int ruleIndex = 0;

			foreach (var node in triggerNodes)
			{
				TriggerRule rule = new TriggerRule();

				rule.Type = RuleType.THRESHOLD;
				rule.Data = RuleData.LAEQ;

				switch (node["DataType"].Value<string>())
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

				float level = node["Level"].Value<float>();
				rule.SetThreshold1(level, ThresholdCondition.HIGHER);
				// Same ushort cast and wrapping as SustainDuration.
				rule.Param3 = (ushort)node["MinDuration"].Value<int>();

				triggers[ruleIndex] = rule;
				ruleIndex++;
			}

			// Write blank triggers for the remaining slots.
			for (int x = ruleIndex; x < triggers.Count; x++)
				triggers[x] = TriggerRule.BLANK;
				

			settings.Chunks["tgr"] = triggers;
		}

		/// <summary>
		/// Returns the embedded resource Settings.xsd, scoped by this type's namespace, so the file
		/// must be embedded in this assembly under that namespace. If it is missing, the null
		/// stream makes the StreamReader constructor throw.
		/// </summary>
		public override string GetXmlSchema()
		{
			using (var reader = new StreamReader(GetType().Assembly.GetManifestResourceStream(GetType(), "Settings.xsd")))
			{
				return reader.ReadToEnd();
			}
		}

		/// <summary>
		/// Same lookup as GetXmlSchema, for the embedded Settings.json resource.
		/// </summary>
		public override string GetJsonSchema()
		{
			using (var reader = new StreamReader(GetType().Assembly.GetManifestResourceStream(GetType(), "Settings.json")))
			{
				return reader.ReadToEnd();
			}
		}
	}
}
