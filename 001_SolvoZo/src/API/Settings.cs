using System.IO;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SolvoZo.API
{
    /// <summary>
    /// The settings of a connected instrument as the programming interface offers them: read
    /// from the instrument (Reload), written back (Save), shown as XML or JSON, and set from XML or
    /// JSON that follows the schema GetXmlSchema / GetJsonSchema gives.
    /// </summary>
    public abstract class Settings
    {
        public abstract void Reload();

        public abstract void Save();

        public abstract void ToXml(Stream stream);

        public abstract void ToJson(Stream stream);

        public abstract string GetXmlSchema();

        public abstract string GetJsonSchema();

        /// <summary>Sets the settings from an XML document; Save then sends them.</summary>
        public void FromXml(Stream stream)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(stream);
            ReadFromXmlDocument(doc);
        }

        /// <summary>Sets the settings from a JSON object; Save then sends them.</summary>
        public void FromJson(Stream stream)
        {
            using (JsonTextReader reader = new JsonTextReader(new StreamReader(stream)))
            {
                ReadFromJsonObject(JObject.Load(reader));
            }
        }

        protected abstract void ReadFromXmlDocument(XmlDocument doc);

        protected abstract void ReadFromJsonObject(JObject json);
    }
}
