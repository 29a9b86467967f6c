/*
 * Loads, edits, saves and exports the settings block of a connected TALNERIA instrument. Reload
 * fetches the hex-encoded "setting" value, decodes it into settingsData and wraps that array in a
 * settings stream. Save flushes the stream and sends the same array back hex-encoded. The XML and
 * JSON import and export methods all work on that stream, so Reload must succeed before any of
 * them is called.
 */
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GFData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;

namespace SolvoZo.Betta.Instrument
{
    internal class SettingsTALNERIA : SolvoZo.API.Settings
    {
        private TALNERIA instrument;

        /// <summary>
        /// Raw settings bytes; the MemoryStream under settings writes into this array, so edits
        /// made through the stream appear here without copying, and the array's length stays fixed.
        /// </summary>
        private byte[] settingsData;
        private SettingsStream settings;

        public SettingsTALNERIA(TALNERIA instrument)
        {
            this.instrument = instrument;
        }

        public override void Reload()
        {
            if (!instrument.IsConnected)
                throw new CommunicationException("Instrument not connected.");

            try
            {
                settingsData = SolvoZo.Betta.Extra.Converter.HexToBytes(instrument.GetSettings("setting"));
                // The exception thrown for an empty payload is caught below and wrapped again, so
                // callers see a CommunicationException whose inner exception is another
                // CommunicationException.
                if (settingsData.Length != 0)
                {
                    // Nova instruments get their own stream type over the same bytes.
                    if (instrument is Nova)
                        settings = new NovaSettingsStream(new MemoryStream(settingsData));
                    else
                        settings = new SettingsStream(new MemoryStream(settingsData));
                }
                else
                    throw new CommunicationException("Unable to load settings.");
            }
            catch (Exception ex)
            {
                // Every failure, including hex decoding errors, surfaces as a
                // CommunicationException with the original exception as its inner exception.
                throw new CommunicationException("Unable to load settings.", ex);
            }
        }

        public override void Save()
        {
            if (!instrument.IsConnected)
                throw new CommunicationException("Instrument not connected.");

            try
            {
                // Flush moves pending stream writes into settingsData before it is hex-encoded; if
                // Reload never ran, settings is null and the resulting exception is wrapped as a
                // save failure.
                settings.Flush();
                instrument.SetSettings("setting", SolvoZo.Betta.Extra.Converter.BytesToHex(settingsData));
            }
            catch (Exception ex)
            {
                throw new CommunicationException("Unable to save settings.", ex);
            }
        }

        public override void ToXml(Stream stream)
        {
            // Output is UTF-8 without a byte-order mark and without an XML declaration.
            XmlSettings.ToXml(XmlWriter.Create(stream, new XmlWriterSettings { Encoding = new UTF8Encoding(false), OmitXmlDeclaration = true }), settings);
        }

        public override void ToJson(Stream stream)
        {
            JsonSettings.ToJson(new JsonTextWriter(new StreamWriter(stream, new UTF8Encoding(false))), settings);
        }

        protected override void ReadFromXmlDocument(XmlDocument doc)
        {
            // Imported values are written into the current settings stream; Save must be called to
            // send them to the instrument.
            XmlSettings.ReadFromXmlDocument(doc, settings);
        }

        protected override void ReadFromJsonObject(JObject json)
        {
            JsonSettings.ReadFromJsonObject(json, settings);
        }

        public override string GetXmlSchema()
        {
            // Takes the first embedded resource whose name contains Settings.xsd; First throws if
            // no such resource exists.
            string res = Assembly.GetExecutingAssembly().GetManifestResourceNames().First(x => x.Contains("Settings.xsd"));
            using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(res)))
            {
                return reader.ReadToEnd();
            }
        }

        public override string GetJsonSchema()
        {
            string res = Assembly.GetExecutingAssembly().GetManifestResourceNames().First(x => x.Contains("Settings.json"));
            using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream(res)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
