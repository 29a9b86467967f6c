using System;
using System.Collections.Generic;

namespace SolvoZo.Betta.Data.ImportExport
{
    /// <summary>
    /// The parts of a measurement package (MTP/MTPX file) besides the measurements: the
    /// instruments, groups and organisation objects (people, places, projects) they refer to,
    /// and the settings of reading one.
    /// </summary>
    public static class MtpInfo
    {
        /// <summary>
        /// The kind of a measurement package file.
        /// </summary>
        public enum Format
        {
            Unknown,
            /// <summary>A gzip stream: the XML's length, the XML, then the audio files.</summary>
            MTP,
            /// <summary>A zip archive: the measurement package that MtpXFile writes and reads.</summary>
            MTPXLEGACY,
            /// <summary>The same package: the Import window names it MTPXLEGACY, the transfer wizard Xml.</summary>
            Xml = MTPXLEGACY,
        }

        /// <summary>
        /// What an import reads and does.
        /// </summary>
        [Flags]
        public enum ImportMode
        {
            /// <summary>Read the file's format only.</summary>
            Format = 1,
            /// <summary>Read the measurements.</summary>
            Measurements = 2,
            /// <summary>Read the measurements with their groups, instruments and organisation objects.</summary>
            ModifyMeasurementManagement = 4,
            Complete = Format | Measurements | ModifyMeasurementManagement,
            /// <summary>Everything, and the file is removed once read.</summary>
            REMOVEORIGINAL = Complete | 8,
        }

        /// <summary>
        /// How the columns of a table row are written and read: Time columns as date and time,
        /// Binary columns as base64, Boolean columns as true/false, Ignore columns left out; all
        /// others as they are.
        /// </summary>
        public class Filter
        {
            public List<string> Time { get; private set; }
            public List<string> Binary { get; private set; }
            public List<string> Boolean { get; private set; }
            public List<string> Ignore { get; private set; }

            public Filter()
            {
                Time = new List<string>();
                Binary = new List<string>();
                Boolean = new List<string>();
                Ignore = new List<string>();
            }

            /// <summary>
            /// No column treated specially.
            /// </summary>
            public static Filter NONE
            {
                get { return new Filter(); }
            }
        }

        /// <summary>
        /// An instrument the measurements were taken with.
        /// </summary>
        [Serializable]
        public class Instrument
        {
            public string Serial { get; set; }
            public string Type { get; set; }
        }

        /// <summary>
        /// A group of measurements (by their IDs in the package).
        /// </summary>
        [Serializable]
        public class Group
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string Notes { get; set; }
            public bool Favourite { get; set; }
            public List<int> Measurements { get; set; }

            public Group()
            {
                Measurements = new List<int>();
            }
        }

        /// <summary>
        /// A person, place or project (Type) with its fields as name/value pairs.
        /// </summary>
        [Serializable]
        public class OrganisationObject
        {
            public int Id { get; set; }
            public string Type { get; set; }
            public string Notes { get; set; }
            public List<Tuple<string, string>> Fields { get; set; }
        }
    }
}
