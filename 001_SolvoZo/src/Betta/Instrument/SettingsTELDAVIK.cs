/*
 * Keeps an instrument's user settings ("setting") and system settings ("system") as raw bytes,
 * each parsed through a stream wrapper into named chunks, and maps those chunks to and from a JSON
 * object. Reload must run before any export or import, because every other member reads the
 * settings and otpSettings streams it creates. Imports edit chunks in memory and set dirty flags.
 * Save later flushes the streams and sends hex back only for the sets that changed. XML export,
 * import and schema are not supported and throw.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolvoZo.Ibis.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.Communication;
using SolvoZo.API;


namespace SolvoZo.Betta.Instrument {
	internal class SettingsTELDAVIK : Settings {
		/// <summary>
		/// Supplies the connection state and the hex get/set calls that move both settings sets.
		/// </summary>
		private readonly TELDAVIK instrument;

		/// <summary>
		/// Byte buffer holding the user settings; settings reads and writes it through a writable
		/// MemoryStream, so it is the array that Save converts back to hex.
		/// </summary>
		private byte[] settingsData;
		/// <summary>
		/// Same role as settingsData, but for the system set behind otpSettings.
		/// </summary>
		private byte[] otpSettingsData;
		private SettingsStream settings;
		private OtpSettingsStream otpSettings;
		/// <summary>
		/// Dirty flags set by the JSON import and cleared by Save only after the matching upload
		/// succeeds.
		/// </summary>
		private bool settingsChanged;
		private bool otpSettingsChanged;
		
		public SettingsTELDAVIK(TELDAVIK instrument) {
			this.instrument = instrument;
		}
		
		/// <summary>
		/// Fetches both sets as hex, converts them to bytes and rebuilds the chunk streams, user
		/// settings first. If the user set fails, the system set is not fetched and keeps any
		/// earlier value.
		/// </summary>
		public override void Reload() {
			if (!instrument.IsConnected) {
				throw new CommunicationException("Instrument not connected.");
			}

			try {
				settingsData = Converter.HexToBytes(instrument.GetSettings("setting"));
				// An empty reply counts as a failure; the exception thrown here is caught just
				// below and wrapped again, so it ends up as the inner exception.
				if (settingsData.Length > 0) {
					// Passing true makes the MemoryStream writable over settingsData itself, so
					// writes through the stream change the buffer later sent by Save.
					settings = new SettingsStream(new MemoryStream(settingsData, true));
				} else {
					throw new CommunicationException("Unable to load user settings.");
				}
			}
			catch (Exception ex) {
				throw new CommunicationException("Unable to load user settings.", ex);
			}
			
			try {
				otpSettingsData = Converter.HexToBytes(instrument.GetSettings("system"));
				if (otpSettingsData.Length > 0) {
					otpSettings = new OtpSettingsStream(new MemoryStream(otpSettingsData, true));
				} else {
					throw new CommunicationException("Unable to load system settings.");
				}
			}
			catch (Exception ex) {
				throw new CommunicationException("Unable to load system settings.", ex);
			}
		}
		
		/// <summary>
		/// With nothing changed, Save returns before stopping the measurement or contacting the
		/// instrument.
		/// </summary>
		public override void Save() {
			if (!instrument.IsConnected) {
				throw new CommunicationException("Instrument not connected.");
			}
			if (!settingsChanged && !otpSettingsChanged) {
				return;
			}

			// Measurement is stopped before either set is written, even when only one has changed.
			instrument.StopMeasurement();
			
			if (settingsChanged) {
				try {
					// Flushed before the hex conversion so that anything the stream still buffers
					// reaches settingsData, the array the MemoryStream wraps.
					settings.Flush();
					instrument.SetSettings("setting", Converter.BytesToHex(settingsData));
				}
				catch (Exception ex) {
					// On failure the flag stays true and the system set is not attempted, so a
					// later Save retries both.
					throw new CommunicationException("Unable to save user settings.", ex);
				}
				settingsChanged = false;
			}

			if (otpSettingsChanged) {
				try {
					otpSettings.Flush();
					instrument.SetSettings("system", Converter.BytesToHex(otpSettingsData));
				}
				catch (Exception ex) {
					throw new CommunicationException("Unable to save system settings.", ex);
				}
				otpSettingsChanged = false;
			}
		}


#region Export settings / Import settings

		public override void ToXml(Stream stream) {
			throw new NotImplementedException("Only JSON settings are available for CR:120");
		}
		
		/// <summary>
		/// Writes one JSON object, and each section appears only when its chunks exist. The
		/// UTF8Encoding(false) writer emits no byte-order mark. Neither the writer nor the stream
		/// is closed; the final Flush is what pushes the text into the caller's stream.
		/// </summary>
		public override void ToJson(Stream stream) {
			JsonWriter json = new JsonTextWriter(new StreamWriter(stream, new UTF8Encoding(false)));

			json.WriteStartObject();

			#region Measurement Settings
			// When both chunks exist, "tim" takes precedence and "ptm" is ignored; the import
			// below uses the same order.
			if (settings.Chunks.ContainsKey("tim")) {
				TimAChunk tim = (TimAChunk) settings.Chunks["tim"];
				json.WritePropertyName("TimersEnabled"); json.WriteValue(tim.TimersEnabled);
			}
			else if (settings.Chunks.ContainsKey("ptm")) {
				PtmAChunk ptm = (PtmAChunk) settings.Chunks["ptm"];
				json.WritePropertyName("TimersEnabled"); json.WriteValue(ptm.TimersEnabled);
			}
			#endregion
			
			#region Calibration Settings
			// The Calibration object is opened only if at least one of its three source chunks
			// exists, so an instrument with none of them produces no empty object.
			if (otpSettings.Chunks.ContainsKey("otp") || settings.Chunks.ContainsKey("cal") || otpSettings.Chunks.ContainsKey("oft")) {
				json.WritePropertyName("Calibration");
				json.WriteStartObject();
				
				if (otpSettings.Chunks.ContainsKey("otp")) {
					OtpAChunk otp = (OtpAChunk) otpSettings.Chunks["otp"];
					json.WritePropertyName("NoisefloorA"); json.WriteValue(otp.NoiseCorrectionA);
					json.WritePropertyName("NoisefloorC"); json.WriteValue(otp.NoiseCorrectionC);
					json.WritePropertyName("NoisefloorZ"); json.WriteValue(otp.NoiseCorrectionZ);
					json.WritePropertyName("OverloadPoint"); json.WriteValue(otp.OverloadPoint);
					json.WritePropertyName("MicSensitivity"); json.WriteValue(otp.MicSensitivity);
				}
				if (settings.Chunks.ContainsKey("cal")) {
					CalAChunk cal = (CalAChunk) settings.Chunks["cal"];
					// The fixed "yyyyMMdd-HHmmss" invariant format must match the ParseExact call
					// in ReadFromJsonObject for an export to import again.
					json.WritePropertyName("CurrentCalDate"); json.WriteValue(cal.CalibrationTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
					json.WritePropertyName("CurrentOffset"); json.WriteValue(cal.Offset);
					json.WritePropertyName("CurrentCalLevel"); json.WriteValue(cal.CalibrationLevel);
				}
				if (otpSettings.Chunks.ContainsKey("oft")) {
					OftAChunk oft = (OftAChunk) otpSettings.Chunks["oft"];
					json.WritePropertyName("OctaveOffsets");
					json.WriteStartArray();
					foreach (float offset in oft.OctaveOffsets) {
						json.WriteValue(offset);
					}
					json.WriteEndArray();
				}

				json.WriteEndObject();
			}
			#endregion
			
			#region Time History
			// The top-level rate is taken from integrator 1 only, while the import applies it to
			// every integrator and peak chunk.
			if (settings.Chunks.ContainsKey("in1")) {
				IntAChunk integ = (IntAChunk) settings.Chunks["in1"];
				json.WritePropertyName("TimeHistoryRate");
				// Enum values map to seconds: Disabled is 0, OneSecond is 1 and OneMinute is 60,
				// the same numbers ReadTHRate accepts.
				switch (integ.timeHistoryRate) {
					case TimeHistoryRate.Disabled: json.WriteValue(0); break;
					case TimeHistoryRate.OneSecond: json.WriteValue(1); break;
					case TimeHistoryRate.OneMinute: json.WriteValue(60); break;
				}
			}
			#endregion
			
			#region Integrator
			// Integrators 1 to 4 each add up to three properties, "IntegratorN", "SPLMaxN" and
			// "ULTN"; missing "inN" chunks are skipped.
			for (int n = 1; n <= 4; n++) {
				WriteIntegratorSettings(json, n);
			}
			#endregion

			#region Peak Channel
			for (int n = 1; n <= 2; n++) {
				WritePeakSettings(json, n);
			}
			#endregion

			#region Octave Settings
			if (settings.Chunks.ContainsKey("oct")) {
				OctAChunk oct = (OctAChunk) settings.Chunks["oct"];
				json.WritePropertyName("OctTimeHistoryRate");
				switch (oct.TimeHistoryRate) {
					case TimeHistoryRate.Disabled: json.WriteValue(0); break;
					case TimeHistoryRate.OneSecond: json.WriteValue(1); break;
					case TimeHistoryRate.OneMinute: json.WriteValue(60); break;
				}
			}
			#endregion

			json.WriteEndObject();
			json.Flush();
		}

		/// <summary>
		/// The three objects for integrator n come from the one "inN" chunk; enum fields are
		/// written by name so Enum.Parse can read them back.
		/// </summary>
		private void WriteIntegratorSettings(JsonWriter json, int n) {
			string key = "in" + n;
			if (settings.Chunks.ContainsKey(key)) {
				IntAChunk integ = (IntAChunk) settings.Chunks[key];
				json.WritePropertyName("Integrator" + n);
				json.WriteStartObject();
					json.WritePropertyName("Name"); json.WriteValue(integ.ChannelName);
					json.WritePropertyName("FrequencyWeighting"); json.WriteValue(integ.freqWeighting.ToString());
					json.WritePropertyName("TimeWeighting"); json.WriteValue(integ.timeWeighting.ToString());
					json.WritePropertyName("ExchangeRate"); json.WriteValue(integ.exchangeRate.ToString());
					json.WritePropertyName("Threshold"); json.WriteValue(integ.ThresholdLevel);
					json.WritePropertyName("CriterionLevel"); json.WriteValue(integ.CriterionLevel);
					// Only whole minutes are written: a span of 90.5 minutes becomes 90.
					json.WritePropertyName("CriterionTime"); json.WriteValue((int) integ.CriterionTime.TotalMinutes);
				json.WriteEndObject();

				json.WritePropertyName("SPLMax" + n);
				json.WriteStartObject();
					json.WritePropertyName("FrequencyWeighting"); json.WriteValue(integ.maxFreqWeighting.ToString());
					json.WritePropertyName("TimeWeighting"); json.WriteValue(integ.maxTimeWeighting.ToString());
				json.WriteEndObject();

				json.WritePropertyName("ULT" + n);
				json.WriteStartObject();
					json.WritePropertyName("FrequencyWeighting"); json.WriteValue(integ.ultFreqWeighting.ToString());
					json.WritePropertyName("TimeWeighting"); json.WriteValue(integ.ultTimeWeighting.ToString());
					json.WritePropertyName("Level"); json.WriteValue(integ.UltLevel);
				json.WriteEndObject();
			}
		}
		
		/// <summary>
		/// Exports only the frequency weighting of peak chunk "pkN"; its time history rate is not
		/// written.
		/// </summary>
		private void WritePeakSettings(JsonWriter json, int n) {
			string key = "pk" + n;
			if (settings.Chunks.ContainsKey(key)) {
				json.WritePropertyName("Peak" + n);

				json.WriteStartObject();
				PeakAChunk peak = (PeakAChunk) settings.Chunks[key];
				json.WritePropertyName("FrequencyWeighting"); json.WriteValue(peak.FreqWeighting.ToString());
				json.WriteEndObject();
			}
		}

		protected override void ReadFromXmlDocument(XmlDocument doc) {
			throw new NotImplementedException("Only JSON settings are available for CR:120");
		}

		/// <summary>
		/// Applies a JSON object to the loaded chunks. Properties that are absent leave their
		/// fields unchanged. Each edited chunk is stored back under its key so Chunks holds the new
		/// value. Nothing is sent to the instrument here; Save does that later using the dirty
		/// flags.
		/// </summary>
		protected override void ReadFromJsonObject(JObject json) {
			#region Measurement Settings
			if (settings.Chunks.ContainsKey("tim")) {
				TimAChunk tim = (TimAChunk) settings.Chunks["tim"];
				JToken token = json.SelectToken("TimersEnabled");
				if (token != null) {
					tim.TimersEnabled = token.Value<bool>();
					settingsChanged = true;
				}
				// Runs even when the token was absent, storing the unchanged chunk back.
				settings.Chunks["tim"] = tim;
			}
			else if (settings.Chunks.ContainsKey("ptm")) {
				PtmAChunk ptm = (PtmAChunk) settings.Chunks["ptm"];
				JToken token = json.SelectToken("TimersEnabled");
				if (token != null) {
					ptm.TimersEnabled = token.Value<bool>();
					settingsChanged = true;
				}
				settings.Chunks["ptm"] = ptm;
			}
			#endregion
			
			#region Calibration Settings
			if (otpSettings.Chunks.ContainsKey("otp") || settings.Chunks.ContainsKey("cal") || otpSettings.Chunks.ContainsKey("oft")) {
				JToken node = json.SelectToken("Calibration");
				// Whenever a Calibration object is present, both sets are marked changed, even if
				// none of its fields match a loaded chunk.
				if (node != null) {
					float? number;
					if (otpSettings.Chunks.ContainsKey("otp")) {
						OtpAChunk otp = (OtpAChunk) otpSettings.Chunks["otp"];
						number = node.Value<float?>("NoisefloorA"); if (number.HasValue) otp.NoiseCorrectionA = number.Value;
						number = node.Value<float?>("NoisefloorC"); if (number.HasValue) otp.NoiseCorrectionC = number.Value;
						number = node.Value<float?>("NoisefloorZ"); if (number.HasValue) otp.NoiseCorrectionZ = number.Value;
						number = node.Value<float?>("OverloadPoint");  if (number.HasValue) otp.OverloadPoint = number.Value;
						number = node.Value<float?>("MicSensitivity");  if (number.HasValue) otp.MicSensitivity = number.Value;
						otpSettings.Chunks["otp"] = otp;
					}
					if (settings.Chunks.ContainsKey("cal")) {
						CalAChunk cal = (CalAChunk) settings.Chunks["cal"];
						number = node.Value<float?>("CurrentCalLevel"); if (number.HasValue) cal.CalibrationLevel = number.Value;
						number = node.Value<float?>("CurrentOffset"); if (number.HasValue) cal.Offset = number.Value;
						if (node.SelectToken("CurrentCalDate") != null) {
							// The date must match "yyyyMMdd-HHmmss" exactly, or ParseExact throws
							// FormatException.
							cal.CalibrationTime = DateTime.ParseExact(node.Value<string>("CurrentCalDate"), "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
						}
						settings.Chunks["cal"] = cal;
					}
					if (otpSettings.Chunks.ContainsKey("oft")) {
						OftAChunk oft = (OftAChunk) otpSettings.Chunks["oft"];
						if (node["OctaveOffsets"] != null) {
							// The result always has exactly 8 entries: unused slots stay 0, values
							// past the eighth are dropped, and null entries become NaN. For
							// example, [1.5, null] becomes {1.5, NaN, 0, 0, 0, 0, 0, 0}.
							float[] offsets = new float[8];
							int i = 0;
							foreach (JToken x in node["OctaveOffsets"].Children()) {
								if (i >= 8) break;
								offsets[i++] = x.Value<float?>().GetValueOrDefault(float.NaN);
							}
							oft.OctaveOffsets = offsets;
						}
						otpSettings.Chunks["oft"] = oft;
					}

					settingsChanged = true;
					otpSettingsChanged = true;
				}
			}
			#endregion
			
			#region Integrators
			// Each present integrator reads its own numbered objects, but the shared top-level
			// "TimeHistoryRate" is applied to all four.
			for (int n = 1; n <= 4; n++) {
				string integKey = "in" + n;
				if (settings.Chunks.ContainsKey(integKey)) {
					IntAChunk integ = (IntAChunk) settings.Chunks[integKey];
					JToken node = json.SelectToken("Integrator" + n);
					if (node != null) {
						integ = ReadIntegratorSettings(node, integ);
						settingsChanged = true;
					}
					node = json.SelectToken("SPLMax" + n);
					if (node != null) {
						integ = ReadIntegratorSPLMax(node, integ);
						settingsChanged = true;
					}
					node = json.SelectToken("ULT" + n);
					if (node != null) {
						integ = ReadIntegratorULT(node, integ);
						settingsChanged = true;
					}
					node = json.SelectToken("TimeHistoryRate");
					if (node != null) {
						integ.timeHistoryRate = ReadTHRate(node);
						settingsChanged = true;
					}
					settings.Chunks[integKey] = integ;
				}
			}
			#endregion

			#region Peak Detector
			if (settings.Chunks.ContainsKey("pk1")) {
				PeakAChunk peak = (PeakAChunk) settings.Chunks["pk1"];
				JToken node = json.SelectToken("Peak1");
				if (node != null) {
					// Enum.Parse is case-sensitive here and throws ArgumentException on an unknown
					// name.
					peak.FreqWeighting = (FrequencyWeighting) Enum.Parse(typeof(FrequencyWeighting), node["FrequencyWeighting"].Value<string>());
					settingsChanged = true;
				}
				// The same top-level rate used for the integrators is also applied to peak chunk
				// 1, and below to peak chunk 2.
				node = json.SelectToken("TimeHistoryRate");
				if (node != null) {
					peak.TimeHistoryRate = ReadTHRate(node);
					settingsChanged = true;
				}
				settings.Chunks["pk1"] = peak;
			}
			
			if (settings.Chunks.ContainsKey("pk2")) {
				PeakAChunk peak = (PeakAChunk) settings.Chunks["pk2"];
				JToken node = json.SelectToken("Peak2");
				if (node != null) {
					peak.FreqWeighting = (FrequencyWeighting) Enum.Parse(typeof(FrequencyWeighting), node["FrequencyWeighting"].Value<string>());
					settingsChanged = true;
				}
				node = json.SelectToken("TimeHistoryRate");
				if (node != null) {
					peak.TimeHistoryRate = ReadTHRate(node);
					settingsChanged = true;
				}
				settings.Chunks["pk2"] = peak;
			}
			#endregion

			#region Octave
			if (settings.Chunks.ContainsKey("oct")) {
				OctAChunk oct = (OctAChunk) settings.Chunks["oct"];
				JToken node = json.SelectToken("OctTimeHistoryRate");
				if (node != null) {
					oct.TimeHistoryRate = ReadTHRate(node);
					settingsChanged = true;
				}
				settings.Chunks["oct"] = oct;
			}
			#endregion
			
			// Both streams are flushed whatever the flags say, so the byte buffers reflect the
			// edited chunks before Save uploads them.
			settings.Flush();
			otpSettings.Flush();
		}

		/// <summary>
		/// Returns the edited chunk rather than changing it in place; the caller stores the result
		/// back. Name, Threshold, CriterionLevel and CriterionTime are optional and keep their old
		/// values when absent. The three enum fields are parsed by name every time.
		/// </summary>
		private static IntAChunk ReadIntegratorSettings(JToken node, IntAChunk integ) {
			integ.ChannelName = node.Value<string>("Name") ?? integ.ChannelName;
			integ.freqWeighting = (FrequencyWeighting) Enum.Parse(typeof(FrequencyWeighting), node["FrequencyWeighting"].Value<string>());
			integ.timeWeighting = (TimeWeighting) Enum.Parse(typeof(TimeWeighting), node["TimeWeighting"].Value<string>());
			integ.exchangeRate = (ExchangeRate) Enum.Parse(typeof(ExchangeRate), node["ExchangeRate"].Value<string>());
			float? number;
			number = node.Value<float?>("Threshold"); integ.ThresholdLevel = number.HasValue ? number.Value : integ.ThresholdLevel;
			number = node.Value<float?>("CriterionLevel"); integ.CriterionLevel = number.HasValue ? number.Value : integ.CriterionLevel;
			// CriterionTime is read as a whole number of minutes, so 480 becomes an 8-hour
			// TimeSpan.
			if (node.SelectToken("CriterionTime") != null) integ.CriterionTime = TimeSpan.FromMinutes(node.Value<int>("CriterionTime"));
			return integ;
		}
		
		/// <summary>
		/// Both weightings are parsed by name on every call; the time weighting uses
		/// SPLTimeWeighting rather than TimeWeighting.
		/// </summary>
		private static IntAChunk ReadIntegratorSPLMax(JToken node, IntAChunk integ) {
			integ.maxFreqWeighting = (FrequencyWeighting) Enum.Parse(typeof(FrequencyWeighting), node["FrequencyWeighting"].Value<string>());
			integ.maxTimeWeighting = (SPLTimeWeighting) Enum.Parse(typeof(SPLTimeWeighting), node["TimeWeighting"].Value<string>());
			return integ;
		}
		
		/// <summary>
		/// Unlike the other readers, the two weightings here are optional, while Level is read on
		/// every call and cast to int.
		/// </summary>
		private static IntAChunk ReadIntegratorULT(JToken node, IntAChunk integ) {
			if (node.SelectToken("FrequencyWeighting") != null) integ.ultFreqWeighting = (FrequencyWeighting) Enum.Parse(typeof(FrequencyWeighting), node["FrequencyWeighting"].Value<string>());
			if (node.SelectToken("TimeWeighting") != null) integ.ultTimeWeighting = (TimeWeighting) Enum.Parse(typeof(TimeWeighting), node["TimeWeighting"].Value<string>());
			integ.UltLevel = node["Level"].Value<int>();
			return integ;
		}
		
		/// <summary>
		/// Reverses the export mapping: 0, 1 and 60 seconds are the only accepted values, so an
		/// input of 30 throws InvalidSettingsException.
		/// </summary>
		private static TimeHistoryRate ReadTHRate(JToken node) {
			int n = node.Value<int>();
			switch (n) {
				case 0: return TimeHistoryRate.Disabled;
				case 1: return TimeHistoryRate.OneSecond;
				case 60: return TimeHistoryRate.OneMinute;
				default: throw new InvalidSettingsException("Invalid time history rate: " + n);
			}
		}

#endregion
		

		public override string GetXmlSchema() {
			throw new NotImplementedException("Only JSON settings are available for CR:120");
		}

		public override string GetJsonSchema() {
			// Uses the first embedded resource whose name contains "Settings.json"; First throws
			// InvalidOperationException if there is none.
			string jsonResourceName = Assembly.GetExecutingAssembly().GetManifestResourceNames().First(x => x.Contains("Settings.json"));
			// The reader is disposed after returning the whole resource as one string.
			using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(jsonResourceName))) {
				return reader.ReadToEnd();
			}
		}
	}
}
