/*
 * A single WCF service object keeps a pending list of computer names, an approved list of names
 * and a list of approved caller addresses, all shared by every call. A name enters the pending
 * list through addAttempingToConnect and is approved through
 * addComputerToAllowedListIfNotAlreadyInThere. checkToSeeIfAlowedAccess records the caller's
 * address for an approved name, and only recorded addresses get a file from DownloadFile. The
 * ListBox methods look up measurements in the current GoldfishCore by person, place or project
 * name, or by a date range, and flatten them into FakeMeasurement arrays. DownloadFile exports the
 * chosen measurement ids to a temporary MTP file and returns it as an open stream.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using SolvoZo.Goldfish.Data.ImportExport;
using System.IO;
using SolvoZo.Betta;
using SolvoZo.Goldfish.Data;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.ImportExport;
using SolvoZo.Betta.Data.ImportExport.Zip;


namespace SolvoZo.Goldfish.Client.TransferWizard
{
	/// <summary>
	/// Single instance mode means one object serves every client, so the lists below are shared and
	/// last for the host's lifetime. UseSynchronizationContext false runs operations on WCF threads
	/// rather than posting them to the thread that opened the host.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
					UseSynchronizationContext = false)]
    [DataContract]
	public class Service1 : IService1
	{
        [DataMember]
        private string path = "";
        [DataMember]
        private List<string> attemptoingConect = new List<string>();
        [DataMember]
        private List<string> computersAllowedToConect = new List<string>();
        [DataMember]
        private List<string> addressesAllowedToConect = new List<string>();
        [DataMember]
        private string hostNmae = System.Environment.MachineName;
		public void generateId(string name)
		{
            path = name;
		}
        public void addAttempingToConnect(string computerName)
        {
            attemptoingConect.Add(computerName);
        }
        public void removeAttempingToConnect(string computerName)
        {
            // List.Remove drops only the first matching entry and does nothing if the name is
            // absent.
            attemptoingConect.Remove(computerName);
        }
        /// <summary>
        /// Returns the oldest pending name, or an empty string when none are waiting, so an empty
        /// result means there is nothing to handle.
        /// </summary>
        public string getAttempingToConnect()
        {
            if (attemptoingConect.Count > 0)
            {
                return attemptoingConect[0];
            }
            else
            {
                return "";
            }

        }
        public bool checkToSeeIfStillWaitingOnResopnce(string computerName)
        {
            try
            {
                // Stays true while the name remains pending. Once it is removed, the caller gets
                // false and can go on to checkToSeeIfAlowedAccess.
                if (attemptoingConect.Contains(computerName))
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                SMS.Error.Logger.Exception(e, "wcf Check to see if still waiting");
                SMS.Error.Logger.Information((e.InnerException).ToString(), "wcf Check to see if still waiting", (e.InnerException).ToString());
            }
            return false;
        }
        public bool checkToSeeIfAlowedAccess(string computerName)
        {
            try
            {
                // Loops over a snapshot copy of the approved list.
                foreach (var name in computersAllowedToConect.ToList())
                {
                    if (name == computerName)
                    {
                        // the address it asks from may download (DownloadFile)
                        if (Transferring.Service1.CallerAddress() != null && !addressesAllowedToConect.Contains(Transferring.Service1.CallerAddress()))
                        {
                            // The address is stored once. A later check from the same address adds
                            // nothing, and DownloadFile from that address then passes its guard.
                            addressesAllowedToConect.Add(Transferring.Service1.CallerAddress());
                        }
                        return true;
                    }
                }
               
            }
            catch (Exception e)
            {
                SMS.Error.Logger.Exception(e, "wcf checkToSeeIfAlowedAccess");
                SMS.Error.Logger.Information((e.InnerException).ToString(), "wcf checkToSeeIfAlowedAccess", (e.InnerException).ToString());
            }
            // Reached for a name that is not approved, or after an exception, so both give false.
            return false;
        }
        public void addComputerToAllowedListIfNotAlreadyInThere(string computerName)
        {
            try
            {
                foreach (var name in computersAllowedToConect.ToList())
                {
                    if (name == computerName)
                    {
                        return;
                    }
                }
                // Appended only when no equal name was found in the loop above.
                computersAllowedToConect.Add(computerName);
            }
            catch (Exception e)
            {
                SMS.Error.Logger.Exception(e, "wcf addComputerToAllowedListIfNotAlreadyInThere");
                SMS.Error.Logger.Information((e.InnerException).ToString(), "wcf addComputerToAllowedListIfNotAlreadyInThere", (e.InnerException).ToString());
            }
        }
        /// <summary>
        /// Each ListBox method runs one filter and then converts the result. An empty filter result
        /// gives an empty array.
        /// </summary>
        public FakeMeasurement[] ListBoxMeasurementDetailsPerson(string value)
        {
            var q = FilterListBaseOnPeople(value);
            return ConvertListMeasToFakeMeasArray(q);
        }

        public FakeMeasurement[] ListBoxMeasurementDetailsPlace(string value)
        {
            var q = FilterListBaseOnPlace(value);
            return ConvertListMeasToFakeMeasArray(q);
        }

        public FakeMeasurement[] ListBoxMeasurementDetailsProject(string value)
        {
            var q = FilterListBaseOnProject(value);
            return ConvertListMeasToFakeMeasArray(q);
        }

        public FakeMeasurement[] ListBoxMeasurementDetailsDates(DateTime date1, DateTime date2)
        {
            var q = FilterListBaseOnDate(date1, date2);
            return ConvertListMeasToFakeMeasArray(q);
        }
        public RemoteTransfer DownloadFile(intAsContract i)
        {


            RemoteTransfer result = new RemoteTransfer();
            // A caller whose address was never recorded gets an empty RemoteTransfer with no
            // stream and no length.
            if (!addressesAllowedToConect.Contains(Transferring.Service1.CallerAddress()))
            {
                return result;
            }
            try
            {


                GoldfishCore newCore = (GoldfishCore)Betta.Core.CurrentCore; 
                var newMtp = new MtpXFile("NoiseTools", new WindowsZipFactory());
                var includeStartPause = true;
                var includeEndPause = true;
                var includeAudio = true;
                List<int> ids = new List<int>();
                // Copies the requested ids out of the contract object before loading each one
                // through the core.
                foreach(int m in i.measId)
                {
                    ids.Add(m);
                }


                List<GoldfishMeasurement> meas = new List<GoldfishMeasurement>();

                
                
                foreach (int m in ids)
                {
                    meas.Add((newCore.LoadMeasurement(m)));
                }


                List<SolvoZo.Betta.Data.ImportExport.MtpInfo.Instrument> instruments;
                List<SolvoZo.Betta.Data.ImportExport.MtpInfo.Group> groups;
                List<SolvoZo.Betta.Data.ImportExport.MtpInfo.OrganisationObject> organisationObjects;
                // Reads from the read-only main database, using the ids of the loaded
                // measurements. Instruments, groups and organisation objects come back through the
                // out parameters. Start pause, end pause and audio are all included, with audio
                // taken from the core's AudioPath.
                var measurements = SolvoZo.Betta.Data.ImportExport.MtpDatabaseHelper.GetFromDatabase(meas.Select(m => m.Id).ToArray(), out instruments, out groups, out organisationObjects, ((SolvoZo.Betta.Core)newCore).MainDatabaseReadOnly, includeStartPause, includeEndPause, includeAudio, ((SolvoZo.Betta.Core)newCore).AudioPath);
                newMtp.Instruments = instruments;
                newMtp.Groups = groups;
                newMtp.OrganisationObjects = organisationObjects;
                newMtp.Measurements = measurements;

                // GetTempFileName creates an empty file with a unique name and returns its full
                // path. File.Create then overwrites that file.
                var fileName = Path.GetTempFileName();


               

                // The write stream is closed before the file is reopened, so the export is flushed
                // and the FileInfo length below is the final size.
                using (var stream = File.Create(fileName))
                {
                    newMtp.Export(stream);
                }

                FileInfo fileInfo = new FileInfo (fileName);


                // This read stream is not disposed here. It is handed to the result for the caller
                // to read.
                var stream2 = new FileStream(fileName, FileMode.Open, FileAccess.Read);

                result.FileName = fileName;
                result.Length = fileInfo.Length;
                result.FileByteStream = stream2;


            }
            catch (Exception e)   
                
            {
                // On any failure, the partly filled result is still returned.
                SMS.Error.Logger.Exception(e, "wcf download file");
                SMS.Error.Logger.Information((e.Message).ToString(),"wcf download file", "");
            }
            return result;
        }

        /// <summary>
        /// Casts the global current core on every call, so each filter sees whatever core is
        /// current at that moment.
        /// </summary>
        private GoldfishCore core()
        {
            return (GoldfishCore)Betta.Core.CurrentCore;
        }

        private List<GoldfishMeasurement> FilterListBaseOnPeople(string s)
        {
            List<GoldfishMeasurement> doListItemsPerson = new List<GoldfishMeasurement>();
            // Blank or whitespace-only input returns an empty list without scanning people.
            if (s.ToUpper().Trim().Length < 1)
            {
                return doListItemsPerson;
            }
            List<Person> x_people_list = new List<Person>();

            foreach (Person x_people in core().People)
            {
                {
                    // Matching is case-insensitive because both sides are upper-cased, so "ann"
                    // matches the first names "Joanna". Either first names or last name may match.
                    if (
                        (x_people.FirstNames.ToUpper().Contains(s.ToUpper())) ||
                        (x_people.LastName.ToUpper().Contains(s.ToUpper()))
                        )
                    {
                        x_people_list.Add(x_people);
                    }
                }

            }

            foreach (Person x_people in x_people_list)
            {

                // All measurements of each matching person are appended in person order.
                foreach (GoldfishMeasurement m in core().LoadMeasurementsAll(x_people))
                {
                    doListItemsPerson.Add(m);
                }
            }
            return doListItemsPerson;
        }

        private List<GoldfishMeasurement> FilterListBaseOnPlace(string s)
        {
            List<GoldfishMeasurement> doListItemsPerson = new List<GoldfishMeasurement>();
            if (s.ToUpper().Trim().Length < 1)
            {
                return doListItemsPerson;
            }
            List<Place> x_people_list = new List<Place>();

            foreach (Place people in core().Places)
            {
                {
                    // Same rule as for people, applied to the place name only.
                    if (
                        (people.Name.ToUpper().Contains(s.ToUpper()))
                        )
                    {
                        x_people_list.Add(people);
                    }
                }

            }

            foreach (Place people in x_people_list)
            {

                foreach (GoldfishMeasurement m in core().LoadMeasurementsAll(people))
                {
                    doListItemsPerson.Add(m);
                }
            }
            return doListItemsPerson;
        }

        private List<GoldfishMeasurement> FilterListBaseOnProject(string s)
        {
            List<GoldfishMeasurement> doListItemsPerson = new List<GoldfishMeasurement>();
            if (s.ToUpper().Trim().Length < 1)
            {
                return doListItemsPerson;
            }
            List<Project> x_people_list = new List<Project>();

            foreach (Project people in core().Projects)
            {
                {
                    // Same rule applied to the project name.
                    if (
                        (people.Name.ToUpper().Contains(s.ToUpper()))
                        )
                    {
                        x_people_list.Add(people);
                    }
                }

            }

            foreach (Project people in x_people_list)
            {

                foreach (GoldfishMeasurement m in core().LoadMeasurementsAll(people))
                {
                    doListItemsPerson.Add(m);
                }
            }
            return doListItemsPerson;
        }

        private List<GoldfishMeasurement> FilterListBaseOnDate(DateTime sd, DateTime ed)
        {
            List<GoldfishMeasurement> doListItemsPerson = new List<GoldfishMeasurement>();
            // A start after the end gives an empty list. The check also guarantees the loop below
            // adds at least one day.
            if (sd > ed)
            {
                return doListItemsPerson;
            }



            List<DateTime> x_dates = new List<DateTime>();

            // Steps one day at a time and keeps the start's time of day. For example, a start at
            // 10:00 on day 1 and an end at 09:00 on day 3 yields day 1 and day 2 only, because
            // 10:00 on day 3 is past the end.
            do
            {
                x_dates.Add(sd);
                sd = sd.AddDays(1);
            } while (sd <= ed);


            foreach (DateTime d in x_dates)
            {
                // Each collected day is passed to LoadMeasurementsAll as a DateTime, and its
                // results are appended in day order.
                foreach (GoldfishMeasurement meas in core().LoadMeasurementsAll(d))
                {
                    doListItemsPerson.Add(meas);
                }
            }
            return doListItemsPerson;
        }

        /// <summary>
        /// Builds one FakeMeasurement per measurement. The start time and duration are split into
        /// whole components, so fractions of a second are lost. For example, a duration of 1 day
        /// 2:30:15 gives DurationDay 1, DurationHour 2, DurationMinute 30 and DurationSecond 15.
        /// </summary>
        private FakeMeasurement[] ConvertListMeasToFakeMeasArray(List<GoldfishMeasurement> doListItemsPerson)
        {
            List<FakeMeasurement> meas  = new List<FakeMeasurement>();
            
            foreach(GoldfishMeasurement g in doListItemsPerson)
            {
                FakeMeasurement m = new FakeMeasurement();
                m.measId = g.Id;
                m.StartTimeDay = g.StartTime.Day;
                m.StartTimeMonth = g.StartTime.Month;
                m.StartTimeYear = g.StartTime.Year;
                m.StartTimeHour = g.StartTime.Hour;
                m.StartTimeMinute = g.StartTime.Minute;
                m.StartTimeSecond = g.StartTime.Second;
                m.DurationDay = g.Duration.Days;
                m.DurationHour = g.Duration.Hours;
                m.DurationMinute = g.Duration.Minutes;
                m.DurationSecond = g.Duration.Seconds;
                m.Name = g.Name;
                m.Instrument = g.Instrument;
                // A missing person, place or project becomes an empty string.
                if(g.Person != null)
                {
                    m.Person = g.Person.FullName;
                }
                else
                {
                    m.Person = "";
                }
                if(g.Place != null)
                {
                    m.Place = g.Place.Name;
                }
                else
                {
                    m.Place = "";
                }

                if (g.Project != null)
                {
                    m.Project = g.Project.Name;
                }
                else
                {
                    m.Project = "";
                }

                meas.Add(m);

            }
            return meas.ToArray();
        }

	}
}
