/*
 * Loads markers, copies groups, builds tracking and QR strings, and connects an instrument, all
 * for the Goldfish core. LoadMarkers reads a measurement's marker rows from the read-only
 * database, styles each by its stored type string, and appends them to the caller's array.
 * CopyAndBackupGroup re-creates a group under a new ID and moves the old group rows into backup
 * tables. GetTrackingCode builds the short identifier that GetQRCodeData puts at the end of its
 * space-separated summary line. GetMeasurementUniqueIDList maps a computed unique ID to each
 * stored measurement row. Connect builds one instrument from the loaded plugins, starts it and
 * adds it to the connected list.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SolvoZo.Betta;
using SolvoZo.Betta.Instrument;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.Database;
using System.Reflection;
using SolvoZo.Betta.Data;
using System.Drawing;
using System.Runtime.InteropServices;
using SolvoZo.SMS.Error;
using SolvoZo.Goldfish.Data;
using SolvoZo.Squid.Languages;

namespace SolvoZo.Goldfish
{
    public partial class GoldfishCore : Core
    {
        public void LoadMarkers(GoldfishMeasurement measurement, ref Marker[] markerArray)
        {
            // The caller's markers come first, and the database rows are appended after them
            // rather than replacing them.
            List<Marker> merged = new List<Marker>(markerArray);

            DBConnection db = MainDatabaseReadOnly;
            try
            {
                db.Open();
                DBCommand select = new DBCommand();
                // The GetX indexes below follow this column order: Label (3) becomes Description
                // and Name (5) becomes Name. Reordering the column list means changing every
                // index.
                select.CommandText = "SELECT StartTime, EndTime, Type, Label, ID, Name, Exclude FROM THAudioMarker WHERE Measurement=@ID";
                select.AddParameter("@ID", measurement.Id);
                DBReader reader = db.ExecuteReader(select);

                while (reader.Read())
                {
                    Marker m = new Marker();
                    m.Start = reader.GetDateTime(0);
                    m.End = reader.GetDateTime(1);
                    m.Name = reader.GetString(5);
                    m.Description = reader.GetString(3);
                    m.ID = reader.GetInt(4);
                    m.Exclude = reader.GetBool(6);
                    string storedType = reader.GetString(2);
                    // The stored type string picks the styling. A "User:" prefix only records the
                    // string. A "Data:" prefix also sets the name and colour from the sub-type.
                    // The exact strings "Trigger" and "Audio" set the marker type, and any other
                    // string is treated as a user marker. The two prefix branches do not assign
                    // MarkerType here.
                    if (storedType.StartsWith("User:"))
                    {
                        m.StoredTypeString = storedType;
                    }
                    else if (storedType.StartsWith("Data:"))
                    {
                        m.StoredTypeString = storedType;
                        // The sub-type is checked after StoredTypeString is assigned. A sub-type
                        // not listed keeps the name read from the database and gets the grey
                        // colour with an alpha of 100.
                        if (m.MarkerSubType == Marker.SubType.TypeOverload)
                        {
                            m.Name = Language.Overload;
                            // Each colour is a named colour with an alpha of 140 or 100 out of
                            // 255, so these markers are drawn semi-transparent.
                            m.Colour = (Colour)Color.FromArgb(140, Color.Red);
                        }
                        else if (m.MarkerSubType == Marker.SubType.TypeTamper)
                        {
                            m.Name = Goldfish.Languages.Language.Tamper;
                            m.Colour = (Colour)Color.FromArgb(140, Color.OrangeRed);
                        }
                        else if (m.MarkerSubType == Marker.SubType.TypePause)
                        {
                            m.Name = Goldfish.Languages.Language.Pause;
                            m.Colour = (Colour)Color.FromArgb(100, Color.DimGray);
                        }
                        else if (m.MarkerSubType == Marker.SubType.TypePostErase)
                        {
                            m.Name = Goldfish.Languages.Language.BackErase;
                            m.Colour = (Colour)Color.FromArgb(140, Color.DimGray);
                        }
                        else
                        {
                            m.Colour = (Colour)Color.FromArgb(100, Color.DimGray);
                        }
                    }
                    else if (storedType == "Trigger")
                    {
                        m.Colour = (Colour)Color.FromArgb(100, Color.Blue);
                        m.MarkerType = Marker.Type.MarkerTrigger;
                    }
                    else if (storedType == "Audio")
                    {
                        m.Name = Goldfish.Languages.Language.Audio;
                        m.Colour = (Colour)Color.FromArgb(140, Color.Orange);
                        m.MarkerType = Marker.Type.AudioMarker;
                    }
                    else
                    {
                        m.Colour = (Colour)Color.FromArgb(100, Color.Green);
                        m.MarkerType = Marker.Type.UserMarker;
                    }
                    //correct any markers with negative duration
                    if (m.End < m.Start)
                    {
                        // The marker is clamped to zero length. For example, a Start of 10:05 with
                        // an End of 10:04 becomes 10:05 to 10:05.
                        m.End = m.Start;
                    }
                    if (m.Name == null || m.Name.Length == 0)
                    {
                        if (m.Description != null && m.Description.Length > 0)
                        {
                            // The name falls back to the first line of the label: a Description of
                            // "Truck pass\nnear gate" gives the Name "Truck pass". A Name set by a
                            // branch above, such as a localised sub-type name, is kept.
                            m.Name = m.Description.Split('\n')[0];
                        }
                    }

                    merged.Add(m);
                }
                reader.Close();
                reader.Dispose();
            }
            catch (DBException dbError)
            {
                // The error is logged and swallowed. The array is still reassigned below, so
                // callers get the markers collected before the failure and see no exception.
                Logger.Exception(dbError, LOGGER_CATEGORY_ERROR);
            }
            finally
            {
                // Because this is in the finally block, the connection is closed and disposed on
                // both success and failure.
                db.Close();
                db.Dispose();
            }

            //merge lists
            markerArray = merged.ToArray();
        }

        /// <summary>
        /// Uses the first instrument plugin and the first connection plugin whose type strings
        /// match the fixed values below. If either one is not found, nothing is created and no
        /// error is raised.
        /// </summary>
        public void Connect(string ip, int port, string serial, string cpuid, string authKey)
        {
            SLM instrument = null;
            Connection connection = null;
            foreach (InstrumentBase i in Plugins.InstrumentPlugins)
            {
                if (i.InstrumentTypeName == "CR:100")
                {
                    instrument = (SLM)i;
                    break;
                }
            }
            foreach (Connection c in Plugins.ConnectionPlugins)
            {
                if (c.Type == "OptimusDynamic")
                {
                    connection = c;
                    break;
                }
            }
            if (instrument != null && connection != null)
            {
                ConnectionInfo info = new ConnectionInfo(ip, port) { AutoReconnect = true };
                // The plugin found in the list acts as a factory: the result of Create replaces
                // the variable. The instrument plugin is used the same way at the later Create
                // call.
                connection = connection.Create(info);
                connection.EnableBufferClear = false;
                // The serial, cpuid and authKey arguments are stored in the SerialNumber,
                // MacAddress and DeviceName fields of ConnectionInfo, in that order.
                connection.ConnectionInfo.SerialNumber = serial;
                connection.ConnectionInfo.MacAddress = cpuid;
                connection.ConnectionInfo.DeviceName = authKey;
                instrument = (SLM)instrument.Create(connection, this);
                instrument.CurrentNoiseSystem = NoiseSystem.A;
                instrument.Connect();
                // The instrument is added to connectedInstruments only if Connect returned without
                // throwing.
                connectedInstruments.Add(instrument);
            }
        }

        public float? SpeakerCalibration
        {
            get
            {
                return speakerCalibration;
            }
            set
            {
                speakerCalibration = value;
            }
        }

        public int? AudioDevice
        {
            get
            {
                return audioDevice;
            }
            set
            {
                audioDevice = value;
            }
        }

        /// <summary>
        /// Concatenates "M", the current database's ID, and the measurement Id as eight upper-case
        /// hex digits; Id 255 gives the tail "000000FF". With no current database (index -1) the
        /// result is an empty string.
        /// </summary>
        public string GetTrackingCode(GoldfishMeasurement meas)
        {
            if (CurrentDatabase == -1) return "";
            StringBuilder sb = new StringBuilder();
            sb.Append('M');
            sb.Append(Databases[CurrentDatabase].ID);
            sb.Append(meas.Id.ToString("X8"));
            return sb.ToString();
        }

        /// <summary>
        /// Uses the same layout with a "G" prefix. Temporary groups also get an empty string.
        /// </summary>
        public string GetTrackingCode(GoldfishGroup grp)
        {
            if (CurrentDatabase == -1) return "";
            if (grp.IsTemporary) return "";
            StringBuilder sb = new StringBuilder();
            sb.Append('G');
            sb.Append(Databases[CurrentDatabase].ID);
            sb.Append(grp.Id.ToString("X8"));
            return sb.ToString();
        }

        #region QR CODES
        /// <summary>
        /// Builds one space-separated line: a fixed tag, the start time, the duration, then LAeq,
        /// LAFMax and LCPeak rounded to one decimal, or "--" when missing. Optional Ln values
        /// follow, then the instrument string and the tracking code, which is empty when no
        /// database is selected. Every number uses Converter.INTERNAL_CULTURE, so the output does
        /// not depend on the current thread culture.
        /// </summary>
        public string GetQRCodeData(GoldfishMeasurement meas)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("CRNT ");
            sb.Append(meas.StartTime.ToString("HH:mm:ss", Converter.INTERNAL_CULTURE));
            sb.Append(' ');
            //duration
            if ((int)meas.Duration.TotalHours > 0)
            {
                sb.Append((int)meas.Duration.TotalHours);
                sb.Append(':');
            }
            //complete full blocks of 60 minutes
            if ((int)meas.Duration.TotalHours > 0 || meas.Duration.Minutes > 0)
            {
                sb.Append(meas.Duration.Minutes.ToString((int)meas.Duration.TotalHours > 0 ? "00" : "0", Converter.INTERNAL_CULTURE));
                sb.Append(':');
            }

            // Seconds are padded to two digits whenever a minute or hour part comes before them.
            // TotalMinutes is tested, so an exact hour such as 1:00:07 still pads.
            sb.Append(meas.Duration.Seconds.ToString((int)meas.Duration.TotalMinutes > 0 ? "00" : "0", Converter.INTERNAL_CULTURE));
            sb.Append(' ');

            //leq in db(A)
            if (meas.Detail.ContainsKey("LAeq"))
            {
                sb.Append(Math.Round(meas.GetValue("LAeq").ToSingle(), 1).ToString("0.0", Converter.INTERNAL_CULTURE));
            }
            else
            {
                sb.Append("--");
            }
            sb.Append(' ');

            //max A-weighted RMS in db(A)
            if (meas.Detail.ContainsKey("LAFMax"))
            {
                sb.Append(Math.Round(meas.GetValue("LAFMax").ToSingle(), 1).ToString("0.0", Converter.INTERNAL_CULTURE));
            }
            else
            {
                sb.Append("--");
            }
            sb.Append(' ');

            //max peak pressure level in dB
            if (meas.Detail.ContainsKey("LCPeak"))
            {
                sb.Append(Math.Round(meas.GetValue("LCPeak").ToSingle(), 1).ToString("0.0", Converter.INTERNAL_CULTURE));
            }
            else
            {
                sb.Append("--");
            }
            sb.Append(' ');

            //skips them if they don't exist
            if (meas.GetValue("Ln1") != null)
            {
                sb.Append(Math.Round(meas.GetValue("Ln3").ToSingle(), 1).ToString("0.0", Converter.INTERNAL_CULTURE));
                sb.Append(' ');
                sb.Append(Math.Round(meas.GetValue("Ln5").ToSingle(), 1).ToString("0.0", Converter.INTERNAL_CULTURE));
                sb.Append(' ');
            }

            //instrument type & serial
            sb.Append(meas.Instrument);
            sb.Append(' ');

            //tracking code
            sb.Append(GetTrackingCode(meas));

            return sb.ToString();
        }
        #endregion

        /// <summary>
        /// Re-creates the group under a new database ID, with the old ID stored in the new row's
        /// Previous column. It then copies the measurement links to the new group, archives the old
        /// group row and links into the _Old tables, and deletes them. Database errors are logged
        /// and rethrown, unlike in LoadMarkers.
        /// </summary>
        public void CopyAndBackupGroup(GoldfishGroup group)
        {
            DBConnection db = MainDatabase;
            try
            {
                db.Open();
                //insert copy
                int groupId = group.Id;
                DBCommand insert = new DBCommand();
                insert.CommandText = "INSERT INTO GroupTab (Name, Notes, Favourite, Previous, UniqueId) VALUES (@Name, @Notes, @Favourite, @Previous, @UID)";
                insert.AddParameter("@Name", group.Name);
                insert.AddParameter("@Notes", group.Notes);
                insert.AddParameter("@Favourite", group.Favourite);
                insert.AddParameter("@Previous", groupId);
                insert.AddParameter("@UID", group.UniqueId);
                db.Execute(insert);
                // The new group's ID is read right after the insert and is the target for the link
                // copy below.
                int newGroupId = db.GetLastIdentifier();

                insert = new DBCommand();
                //insert copied link
                insert.CommandText = "CREATE TABLE #GLTemp (Measurement INT);INSERT INTO #GLTemp SELECT Measurement FROM GroupLink WHERE GroupID = @FromGroup;INSERT INTO GroupLink SELECT @ToGroup, Measurement FROM #GLTemp;DROP TABLE #GLTemp;";
                insert.AddParameter("@FromGroup", groupId);
                insert.AddParameter("@ToGroup", newGroupId);
                db.Execute(insert);

                // The caller's object switches to the new ID here. The steps below keep using the
                // local groupId, and if one of them throws, the object still holds the new ID.
                group.Id = newGroupId;

                //store backup
                insert = new DBCommand();
                //store old group
                insert.CommandText = "INSERT INTO GroupTab_Old SELECT ID, Name, Notes, Favourite, Previous FROM GroupTab WHERE ID = @ID";
                insert.AddParameter("@ID", groupId);
                db.Execute(insert);
                //store old link
                insert = new DBCommand();
                insert.CommandText = "INSERT INTO GroupLink_Old SELECT GroupID, Measurement FROM GroupLink WHERE GroupID = @ID";
                insert.AddParameter("@ID", groupId);
                db.Execute(insert);
                //remove old group
                insert = new DBCommand();
                insert.CommandText = "DELETE FROM GroupTab WHERE ID = @ID";
                insert.AddParameter("@ID", groupId);
                db.Execute(insert);
                //remove old link
                insert = new DBCommand();
                insert.CommandText = "DELETE FROM GroupLink WHERE GroupID = @ID";
                insert.AddParameter("@ID", groupId);
                db.Execute(insert);
            }
            catch (DBException dbError)
            {
                Logger.Exception(dbError, LOGGER_CATEGORY_ERROR);
                throw;
            }
            finally
            {
                db.Close();
                db.Dispose();
            }
        }

        /// <summary>
        /// Static, and returns a new unopened connection to the settings file. The caller opens,
        /// closes and disposes it.
        /// </summary>
        public static DBConnection GetSettingsDBSpecial()
        {
            return new DBConnection(MAIN_PATH + SETTINGS_FILE_NAME);
        }

        /// <summary>
        /// Maps each measurement's computed unique ID to its database row ID. When two rows produce
        /// the same unique ID, the first row read keeps the entry.
        /// </summary>
        public Dictionary<Guid, int> GetMeasurementUniqueIDList()
        {
            var uids = new Dictionary<Guid, int>();
            DBConnection conn = MainDatabaseReadOnly;
            conn.Open();
            DBCommand cmd = new DBCommand("SELECT ID, StartTime, EndTime, Instrument, Type, IntegrationDuration FROM Measurement");
            var r = conn.ExecuteReader(cmd);
            while (r.Read())
            {
                int id = r.GetInt(0);
                var start = r.GetDateTime(1);
                var end = r.GetDateTime(2);
                var instrument = r.GetString(3);
                var mtype = GoldfishMeasurementType.BasicFlag;
                var sMT = r.GetString(4);
                // Only an exact enum member name is parsed. An unknown string, or one naming
                // several flags, leaves BasicFlag.
                if (Enum.IsDefined(typeof(GoldfishMeasurementType), sMT)) mtype = (GoldfishMeasurementType)Enum.Parse(typeof(GoldfishMeasurementType), sMT);

                TimeSpan idur = TimeSpan.Zero;
                // The stored integration seconds are used only for doseBadge2 measurements. For
                // other types, or when that value is missing or zero, the span End minus Start is
                // used; for example, 10:00 to 10:30 gives 30 minutes.
                if (r[5] != null)
                {
                    idur = TimeSpan.FromSeconds(r.GetFloat(5));
                }
                if (!mtype.HasFlag(GoldfishMeasurementType.doseBadge2Flag) || idur == TimeSpan.Zero)
                {
                    idur = end.Subtract(start);
                }

                var uid = GoldfishMeasurement.GenerateUniqueId(instrument, start, end, idur);
                if (!uids.ContainsKey(uid)) uids.Add(uid, id);
            }
            r.Close();
            r.Dispose();
            conn.Close();
            return uids;
        }
    }
}
