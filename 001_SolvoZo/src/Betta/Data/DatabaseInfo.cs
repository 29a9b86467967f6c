using System;
using System.Globalization;
using System.IO;
using SolvoZo.Betta.Database;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// A database file the program knows (kept in the settings): its path and whether it is in
    /// use. Its ID (the short code in tracking codes) and its Version are read from the file's
    /// Info table the first time they are asked for.
    /// </summary>
    [Serializable]
    public class DatabaseInfo
    {
        private const double BYTES_PER_MB = 1024.0 * 1024.0;

        private string id;
        private string version;
        private bool infoRead;

        public string Path { get; set; }
        public bool Enabled { get; set; }

        public DatabaseInfo()
        {
        }

        public DatabaseInfo(string path)
        {
            Path = path;
            Enabled = true;
        }

        /// <summary>
        /// The database's own ID, null if the file can't be read.
        /// </summary>
        public string ID
        {
            get
            {
                ReadInfo();
                return id;
            }
        }

        /// <summary>
        /// The database's schema version, null if the file can't be read.
        /// </summary>
        public string Version
        {
            get
            {
                ReadInfo();
                return version;
            }
        }

        /// <summary>
        /// Reads ID and Version once the file has them (the core gives a new database its ID at
        /// start-up, so a file read before then is read again).
        /// </summary>
        private void ReadInfo()
        {
            if (infoRead)
            {
                return;
            }
            if (Path == null || !File.Exists(Path))
            {
                return;
            }
            DBConnection connection = new DBConnection(Path, true);
            try
            {
                id = connection.GetId();
                version = connection.GetVersion();
                infoRead = id != null;
            }
            catch (DBException)
            {
            }
            finally
            {
                connection.Dispose();
            }
        }

        /// <summary>
        /// The file's size in MB, 0 if it is not there.
        /// </summary>
        public double SizeNumber
        {
            get
            {
                FileInfo file = Path == null ? null : new FileInfo(Path);
                return file != null && file.Exists ? file.Length / BYTES_PER_MB : 0;
            }
        }

        /// <summary>
        /// The file's size as text, e.g. "12.5 MB".
        /// </summary>
        public string Size
        {
            get { return SizeToString(SizeNumber); }
        }

        /// <summary>
        /// A size in MB as text: MB to one decimal, or GB from 1024 MB up.
        /// </summary>
        public static string SizeToString(double megabytes)
        {
            if (megabytes >= 1024)
            {
                return (megabytes / 1024).ToString("0.0", CultureInfo.CurrentCulture) + " GB";
            }
            return megabytes.ToString("0.0", CultureInfo.CurrentCulture) + " MB";
        }

        public override string ToString()
        {
            return Path;
        }
    }
}
