using System;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using SolvoZo.Betta.Database;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// A data file known to the program, as kept in the settings (element "Database"): its path and
    /// whether it may be used. The id, version and size are read from the file itself.
    /// </summary>
    public class DatabaseInfo
    {
        public DatabaseInfo()
        {
        }

        public DatabaseInfo(string path)
        {
            this.Path = path;
            this.Enabled = true;
        }

        public string Path { get; set; }

        public bool Enabled { get; set; }

        /// <summary>The id stored in the file's Info table, or null when the file can't be read.</summary>
        [XmlIgnore]
        public string ID
        {
            get { return this.ReadInfo("ID"); }
        }

        /// <summary>The version stored in the file's Info table, or null when the file can't be read.</summary>
        [XmlIgnore]
        public string Version
        {
            get { return this.ReadInfo("Version"); }
        }

        /// <summary>The size of the file in megabytes, 0 when it doesn't exist.</summary>
        [XmlIgnore]
        public double SizeNumber
        {
            get
            {
                FileInfo file = new FileInfo(this.Path);
                return file.Exists ? file.Length / 1024.0 / 1024.0 : 0;
            }
        }

        [XmlIgnore]
        public string Size
        {
            get { return SizeToString(this.SizeNumber); }
        }

        /// <summary>A size in megabytes as shown to the user, in GB from 1024 MB on.</summary>
        public static string SizeToString(double megabytes)
        {
            if (megabytes >= 1024)
                return (megabytes / 1024).ToString("0.0", CultureInfo.CurrentCulture) + " GB";
            return megabytes.ToString("0.0", CultureInfo.CurrentCulture) + " MB";
        }

        private string ReadInfo(string name)
        {
            if (!File.Exists(this.Path))
                return null;
            try
            {
                using (DBConnection db = new DBConnection(this.Path, true))
                {
                    return db.GetInfo(name);
                }
            }
            catch (DBException)
            {
                return null;
            }
        }
    }
}
