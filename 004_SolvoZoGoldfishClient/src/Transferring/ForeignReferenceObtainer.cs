/*
 * Opens a database file and reads the foreignReference of every schema row with type id 3, keeping
 * each distinct value once in ascending order. These values are handed out by fixed position to
 * sixteen named tables. Each getter returns its number as a decimal string, for use in other
 * schema queries such as AdapterDatabase's column lookup.
 */
using System.Collections.Generic;
using System.Linq;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Data.ImportExport;

namespace SolvoZo.Goldfish.Client.Transferring
{
    class ForeignReferenceObtainer
    {
        /// <summary>
        /// Each starts at -1, but the constructor either assigns all sixteen or throws before
        /// finishing.
        /// </summary>
        readonly int audio = -1;
        readonly int calibration = -1;
        readonly int calibrationVale = -1;
        readonly int GroupLink = -1;
        readonly int GroupLinkOld = -1;
        readonly int GroupTab = -1;
        readonly int GroupTabOld = -1;
        readonly int Info = -1;
        readonly int Instrument = -1;
        readonly int Measurement = -1;
        readonly int MeasurementVale = -1;
        readonly int Person = -1;
        readonly int Place = -1;
        readonly int Project = -1;
        readonly int ThAudioMarker = -1;
        readonly int TimeHistory = -1;

        public ForeignReferenceObtainer(string path)
        {
            DBConnection db = new DBConnection(path);
            db.Open();
            DBCommand cmd = new DBCommand();
            cmd.CommandText = "select foreignReference from [database schema] where typeid=3 order by  foreignReference , objectId asc";
            DBReader reader = db.ExecuteReader(cmd);
            List<int> values = new List<int>();
            // The query sorts by foreignReference, so equal values arrive together; the linear
            // scan keeps only the first of each.
            while (reader.Read())
            {
                int temp = -1;
                temp = reader.GetInt(0);
                bool found = false;
                for (int i = 0; i < values.Count; i++)
                {
                    if (temp == values[i])
                    {
                        found = true;
                        break;
                    }
                    
                }
                if (!found)
                {
                    values.Add(temp);
                }
            }
            // Assignment goes by sorted position and needs at least sixteen distinct values, or
            // indexing throws ArgumentOutOfRangeException. Example: sorted values 5, 9, 12, ...
            // give audio 5, calibration 9 and calibrationVale 12; Measurement takes position 15
            // and MeasurementVale position 9.
            audio = values[0];
            calibration = values[1];
            calibrationVale = values[2];
            GroupLink = values[3];
            GroupLinkOld = values[4];
            GroupTab = values[5];
            GroupTabOld = values[6];
            Info = values[7];
            Instrument = values[8];
            Measurement = values[15];
            MeasurementVale = values[9];
            Person = values[14];
            Place = values[10];
            Project = values[11];
            ThAudioMarker = values[13];
            TimeHistory = values[12];
            reader.Dispose();
        }
        public string GetMeasurementTableRefereace()
        {
            // Concatenating with an empty string formats the int, so 17 becomes "17".
            return Measurement + "";
        }

        public string GetAudioReferance()
        {
            return audio + "";
        }

        public string GetCalibrationReferance()
        {
            return calibration + "";
        }

        public string GetCalibrationValueReferance()
        {
            return calibrationVale + "";
        }

        public string GetGroupLinkReferance()
        {
            return GroupLink + "";
        }

        public string GetGroupLinkOldReferance()
        {
            return (GroupLinkOld + "");
        }

        public string GetGroupTabReferance()
        {
            return GroupTab+"";
        }

        public string GetGroupTabOldReferance()
        {
            return GroupTabOld + "";
        }

        public string GetInfoReferance()
        {
            return Info + "";
        }

        public string GetInstrumentReferance()
        {
            return Instrument + "";
        }

        public string GetMeasurementValueReferance()
        {
            return MeasurementVale+"";
        }

        public string GetPersonReferance()
        {
            return Person+"";
        }

        public string GetPlaceReferance()
        {
            return Place + "";
        }

        public string GetProjectReferance()
        {
            return Project + "";
        }

        public string GetTHAusioMarkerReferance()
        {
            return ThAudioMarker + "";
        }

        public string GetTimeHistoryMeasurement()
        {
            return TimeHistory + "";
        }
    }
}
