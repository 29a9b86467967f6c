/*
 * Describes one measurement by id and upload state plus a single active filter; each setter stores
 * its value and records a letter in filter, so the last setter called wins.
 */
using System.ServiceModel;
using System.ServiceModel.Discovery;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Data.ImportExport;

namespace SolvoZo.Goldfish.Client.Transferring
{
    class Controller
    {
        public int id;
        public bool uploaded;

        /// <summary>
        /// Letter of the last setter called: 'd' dates, 'e' person, 'l' place, 'r' project, and
        /// '\0' before any. Values stored by earlier setters are kept.
        /// </summary>
        public char filter;
        public string startDate;
        public string endDate;
        public string person;
        public string place;
        public string project;

        public Controller(int i, bool up)
        {
            id = i;
            uploaded = up;
        }

        public void SetDates(string start, string end)
        {
            startDate = start;
            endDate = end;
            filter = 'd';
        }

        public void SetPerson(string per)
        {
            person = per;
            filter = 'e';
        }

        public void SetPlace(string pla)
        {
            place = pla;
            filter = 'l';
        }

        public void SetProject(string pro)
        {
            project = pro;
            filter = 'r';
        }
    }
}
