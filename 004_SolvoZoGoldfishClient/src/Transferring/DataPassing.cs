/*
 * Carries one id and eight sets of DataRows, each paired with a flag telling whether it was
 * supplied. createNew resets every set to an empty array and every flag to false; each add method
 * casts its object argument to DataRow[] and raises the matching flag.
 */
using System.Linq;
using System.Data;

namespace SolvoZo.Goldfish.Client.Transferring
{
    public class DataPassing
    {
        public int id;
        public DataRow[] person;
        public DataRow[] Place;
        public DataRow[] Project;
        public DataRow[] Values;
        public DataRow[] Time;
        public DataRow[] Th;
        public DataRow[] Audio;
        public DataRow[] Measurement;
        public bool bperson;
        public bool bPlace;
        public bool bProject;
        public bool bValues;
        public bool bTime;
        public bool bTh;
        public bool bAudio;
        public bool bMeasurement;

        public DataPassing()
        { }
        public void createNew(int i)
        {
            // Select on a column-less, row-less table returns a zero-length array, so after a
            // reset the fields hold empty arrays rather than null.
            DataTable t = new DataTable();
            person = t.Select();
            Place = t.Select();
            Project = t.Select();
            Values = t.Select();
            Time = t.Select();
            Th = t.Select();
            Audio = t.Select();
            Measurement = t.Select();
            id = i;
            bperson = false;
            bPlace = false;
            bProject = false;
            bValues = false;
            bTime = false;
            bTh = false;
            bAudio = false;
            bMeasurement = false;
        }

        /// <summary>
        /// The flag is raised before the cast. A null argument is stored as null with the flag
        /// true; any non-null argument that is not a DataRow[] throws InvalidCastException after
        /// the flag is already set.
        /// </summary>
        public void addPerson(object per)
        {
            bperson = true;
            person = (DataRow[])per;
        }
        public void addPlace(object per)
        {
            bPlace = true;
            Place = (DataRow[])per;
        }
        public void addProject(object per)
        {
            bProject = true;
            Project = (DataRow[])per;
        }
        public void addValues(object per)
        {
            bValues = true;
            Values = (DataRow[])per;
        }
        public void addTime(object per)
        {
            bTime = true;
            Time = (DataRow[])per;
        }
        public void addTh(object per)
        {
            bTh = true;
            Th = (DataRow[])per;
        }
        public void addAudio(object per)
        {
            bAudio = true;
            Audio = (DataRow[])per;
        }
        public void addMeasurement(object per)
        {
            bMeasurement = true;
            Measurement = (DataRow[])per;
        }


    }
}
