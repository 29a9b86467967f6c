/*
 * Represents a named group of measurements: it holds the group's identity, name, notes and flags,
 * and raises change notifications for the name and for a shortened tab label. It also derives
 * link-file names from the name and loads details in bulk for a list of measurements. Equality and
 * hashing use the numeric Id, while sorting uses the Name, so two groups can sort apart yet
 * compare equal. LoadDetails runs three queries over one connection in a fixed order. Each
 * measurement's first-row flag is fed into its detail rows, then pre-calculation runs, then audio
 * counts are set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.GUILibrary.Resources;

namespace SolvoZo.Goldfish.Data
{
    public class GoldfishGroup : IComparable, INotifyPropertyChanged
    {
        /// <summary>
        /// Sole key for Equals and GetHashCode; the default constructor leaves it 0, so all groups
        /// that still have that Id compare equal.
        /// </summary>
        public int Id { get; set; }
        public Guid UniqueId { get; set; }

        private string name;
        private string notes;
        private string oldName;
        private bool favourite;
        private int previous;
        /// <summary>
        /// Chooses which image ImagePath returns.
        /// </summary>
        public bool IsTemporary { get; set; }

        /// <summary>
        /// Pixel width from which TabHeader derives its character limit; the default of 200 gives a
        /// 25-character limit.
        /// </summary>
        private double maxTabWidth = 200;

        public GoldfishGroup()
        {
            Id = 0;
            name = "";
            notes = "";
        }

        /// <summary>
        /// Copies only Id, UniqueId, name and notes; the other fields keep their defaults,
        /// including a maxTabWidth of 200 and IsTemporary false.
        /// </summary>
        public GoldfishGroup(GoldfishGroup group)
        {
            Id = group.Id;
            UniqueId = group.UniqueId;
            name = group.name;
            notes = group.notes;
        }

        /// <summary>
        /// Reads never return null even if null was set; setting raises notifications for both Name
        /// and TabHeader, since the header is derived from the name.
        /// </summary>
        public string Name
        {
            get
            {
                if (name == null)
                {
                    return "";
                }
                else
                {
                    return name;
                }
            }
            set
            {
                name = value;
                this.InvokePropertyChanged("Name");
                this.InvokePropertyChanged("TabHeader");
            }
        }

        /// <summary>
        /// OldName, Notes and Favourite raise no change notification, so PropertyChanged listeners
        /// are not told when they change.
        /// </summary>
        public string OldName
        {
            get { return oldName; }
            set { oldName = value; }
        }

        public string Notes
        {
            get { return notes; }
            set { notes = value; }
        }

        public bool Favourite
    {
        get { return favourite; }
        set { favourite = value; }
        }

        public override string ToString()
        {
            return name;
        }

        /// <summary>
        /// Any object that is not a group, including null, gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is GoldfishGroup)
            {
                return Id.Equals(((GoldfishGroup) obj).Id);
            }
            else
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        /// <summary>
        /// Replaces each character that is invalid in a file name with a space, trims, then adds
        /// the extension: a name "A/B " becomes "A B " after replacement, then "A B.ntlink".
        /// </summary>
        public string LinkFile
        {
            get
            {
                string result = name;
                foreach (char c in System.IO.Path.GetInvalidFileNameChars())
                {
                    result = result.Replace(c, ' ');
                }

                return result.Trim() + ".ntlink";
            }
        }

        /// <summary>
        /// Unlike LinkFile, uses oldName as it stands, with no character replacement or trimming.
        /// </summary>
        public string OldLinkFile
        {
            get
            {
                return oldName + ".ntlink";
            }
        }

        /// <summary>
        /// Both images come from ImageManager by key; the temporary one is used only while
        /// IsTemporary is set.
        /// </summary>
        public string ImagePath
        {
            get
            {
                if (IsTemporary)
                {
                    return ImageManager.GetPath("tempgroup");
                }
                else
                {
                    return ImageManager.GetPath("group");
                }
            }
        }

        /// <summary>
        /// Orders by Name using the string's default culture-sensitive comparison; an argument that
        /// is not a group throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is GoldfishGroup)
            {
                return Name.CompareTo(((GoldfishGroup)obj).Name);
            }
            else
            {
                throw new ArgumentException("Object is not a Group");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void InvokePropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        public string TabHeader
        {
            get
            {
                // At the default width of 200 the limit is 25; any width under 128 is raised to
                // the floor of 16.
                int maxLength = (int)(MaxTabWidth / 8);
                if (maxLength < 16)
                {
                    maxLength = 16;
                }

                string result = this.Name;

                // A longer name is cut to maxLength - 3 characters plus one ellipsis character, so
                // a 30-character name at limit 25 shows 22 characters and the ellipsis, 23 in all.
                if (result.Length > maxLength)
                {
                    result = result.Substring(0, maxLength - 3) + "…";
                }

                return result;
            }
        }

        public double MaxTabWidth
        {
            get { return maxTabWidth; }
            set
            {
                this.maxTabWidth = value;
                InvokePropertyChanged("TabHeader");
            }
        }

        public int Previous
        {
            get
            {
                return this.previous;
            }
            set
            {
                previous = value;
            }
        }

        /// <summary>
        /// Fills in details only for list entries whose details are not yet loaded. The connection
        /// is opened here and closed and disposed in finally on every path, including the early
        /// return, so the caller cannot use it afterward.
        /// </summary>
        public void LoadDetails(DBConnection connection, IList<GoldfishMeasurement> measurements)
        {
            // Only DBException and ArgumentException are caught, and silently, so a failing query
            // leaves some measurements partly loaded with nothing reported; other exceptions
            // propagate after finally runs.
            try
            {
                connection.Open();

                // Keyed by Id, so a duplicate in the list, or two objects sharing an Id, is loaded
                // once, through the first one met.
                Dictionary<int, GoldfishMeasurement> lookup = new Dictionary<int, GoldfishMeasurement>();
                foreach (GoldfishMeasurement measurement in measurements)
                {
                    if (!measurement.IsDetailLoaded && !lookup.ContainsKey(measurement.Id))
                    {
                        lookup.Add(measurement.Id, measurement);
                    }
                }

                if (lookup.Count == 0)
                {
                    return;
                }

                StringBuilder ids = new StringBuilder();
                foreach (int id in lookup.Keys)
                {
                    ids.Append(id.ToString());
                    ids.Append(',');
                }

                // Drops the trailing comma: ids 4 and 9 give "4,9".
                ids.Length = ids.Length - 1;

                string measurementString = ids.ToString();

                // Holds, for each measurement, the flag returned by ReadMeasurementValues; every
                // detail row of that measurement is later read with this flag.
                Dictionary<GoldfishMeasurement, bool> overloadLookup = new Dictionary<GoldfishMeasurement, bool>();

                DBCommand command = new DBCommand("SELECT ID, LastFactoryCal, CalibrationBefore, CalibrationAfter, Picture, ParameterData, Latitude, Longitude, Defender, AttachedFileName FROM Measurement WHERE ID IN (" + measurementString + ")");
                DBReader meas = connection.ExecuteReader(command);

                while (meas.Read())
                {
                    // The IN list is built from lookup's keys, so each returned ID is looked up
                    // among the measurements being loaded.
                    GoldfishMeasurement measurement = lookup[meas.GetInt(0)];
                    overloadLookup.Add(measurement, measurement.ReadMeasurementValues(meas));
                }

                meas.Close();
                meas.Dispose();

                // Runs only after the first reader is closed and every flag is stored, since
                // ReadDetailValue needs the flag for its measurement.
                command = new DBCommand("SELECT Measurement, Name, Value, Units, ParameterData FROM MeasurementValue WHERE Measurement IN (" + measurementString + ")");
                meas = connection.ExecuteReader(command);

                while (meas.Read())
                {
                    GoldfishMeasurement measurement = lookup[meas.GetInt(0)];
                    string name = meas.GetString(1);
                    string value = meas.GetString(2);
                    string units = meas.GetString(3);
                    string parameterData = meas.GetString(4);

                    measurement.ReadDetailValue(overloadLookup[measurement], name, value, units, parameterData);
                }

                meas.Close();
                meas.Dispose();

                // Called once per measurement, after all detail rows of every measurement have
                // been read.
                foreach (GoldfishMeasurement measurement in lookup.Values)
                {
                    measurement.PreCalculateExtraValues();
                }

                // Measurements with no Audio rows produce no row here, so SetSnippletCount is not
                // called for them.
                command = new DBCommand("SELECT Measurement, COUNT(StartTime)FROM Audio WHERE Measurement IN (" + measurementString + ") Group By Measurement");
                meas = connection.ExecuteReader(command);

                while (meas.Read())
                {
                    GoldfishMeasurement measurement = lookup[meas.GetInt(0)];
                    measurement.SetSnippletCount(meas.GetInt(1));
                }

                meas.Close();
                meas.Dispose();
            }
            catch (DBException)
            {
            }
            catch (ArgumentException)
            {
            }
            finally
            {
                connection.Close();
                connection.Dispose();
            }
        }
    }
}
