/*
 * Settings shaped for XML serialisation under a "goldfish" root: the database list, audio and
 * trigger paths, the language, a CUDA switch, a service URL and an instrument configuration
 * password. The three constructors give empty defaults, a copy of other settings, or a setup with
 * a single database.
 */
using System.Xml.Serialization;
using SolvoZo.Betta.Data;

namespace SolvoZo.Goldfish
{
    [XmlRoot("goldfish")]
    public class Settings
    {
        private DatabaseInfo[] databases;
        /// <summary>
        /// Each array entry is serialised as a Database element.
        /// </summary>
        [XmlArrayItem(ElementName="Database")]
        public DatabaseInfo[] Databases
        {
            get { return this.databases; }
            set { this.databases = value; }
        }


        private string audioPath;

        public string AudioPath
        {
            get { return this.audioPath; }
            set { this.audioPath = value; }
        }

        private string triggerPath;

        public string TriggerPath
        {
            get { return this.triggerPath; }
            set { this.triggerPath = value; }
        }

        private string language;
        public string Language
        {
            get { return this.language; }
            set { this.language = value; }
        }

        private bool enableCUDA;
        /// <summary>
        /// Written to and read from XML under the element name EnableCUDA_NEW, not the property
        /// name.
        /// </summary>
        [XmlElement(ElementName = "EnableCUDA_NEW")]
        public bool EnableCUDA
        {
            get { return this.enableCUDA; }
            set { this.enableCUDA = value; }
        }

        private string optimusDynamicURL;
        public string OptimusDynamicURL
        {
            get { return this.optimusDynamicURL; }
            set { this. optimusDynamicURL = value; }
        }

        public string InstrumentConfigPassword { get; set; }

        /// <summary>
        /// Databases starts as an empty array rather than null. A public parameterless constructor
        /// is also what XML deserialisation requires.
        /// </summary>
        public Settings()
        {
            this.databases = new DatabaseInfo[] {};
            this.language = null;
            this.audioPath = null;
            this.triggerPath = null;
            this.enableCUDA = false;
        }

        public Settings(Settings settings)
        {
            // The databases array is shared with the source, so changing its elements affects both
            // objects.
            this.databases = settings.databases;
            this.language = settings.language;
            this.audioPath = settings.audioPath;
            this.triggerPath = settings.triggerPath;
            this.enableCUDA = settings.enableCUDA;
        }

        public Settings(DatabaseInfo database, string language, string audioPath, string triggerpath, bool enableCUDA)
        {
            // Wraps the single database in a one-element array.
            this.databases = new DatabaseInfo[] { database };
            this.language = language;
            this.audioPath = audioPath;
            this.triggerPath = triggerpath;
            this.enableCUDA = enableCUDA;
        }
    }
}
