using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;

namespace SolvoZo.Betta.Extra
{
    /// <summary>
    /// Keeps the state of one window or form (positions, checked options, last choices) between
    /// runs: a set of named strings saved as "&lt;name&gt;.state" in the given folder.
    /// </summary>
    public class FormStateStore
    {
        private readonly string fileName;

        /// <summary>
        /// The values by key. Callers read, set, add and clear it, then call Save.
        /// </summary>
        public Dictionary<string, string> State { get; private set; }

        public FormStateStore(string name, string path)
        {
            this.fileName = Path.Combine(path, name + ".state");
            this.State = new Dictionary<string, string>();
        }

        /// <summary>
        /// Replaces the values with those last saved. A missing or unreadable file leaves the
        /// store empty, as on a first run.
        /// </summary>
        public void Load()
        {
            this.State.Clear();
            if (!File.Exists(this.fileName))
            {
                return;
            }
            try
            {
                foreach (XElement item in XDocument.Load(this.fileName).Root.Elements("Item"))
                {
                    this.State[(string)item.Attribute("Key")] = item.Value;
                }
            }
            catch (Exception)
            {
                this.State.Clear();
            }
        }

        /// <summary>
        /// Writes every value to the file, creating its folder when needed.
        /// </summary>
        public void Save()
        {
            XElement root = new XElement("FormState");
            foreach (KeyValuePair<string, string> pair in this.State)
            {
                root.Add(new XElement("Item", new XAttribute("Key", pair.Key), pair.Value ?? string.Empty));
            }
            Directory.CreateDirectory(Path.GetDirectoryName(this.fileName));
            new XDocument(root).Save(this.fileName);
        }
    }
}
