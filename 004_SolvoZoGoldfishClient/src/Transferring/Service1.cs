/*
 * Serves measurement transfers between computers as a single shared WCF service object, so its
 * path, lists and ad field are seen by every caller. generateId must first pick one of the current
 * core's databases, because every query opens path and path starts empty. A remote computer passes
 * checkToSeeIfAlowedAccess only if its name is in computersAllowedToConect; that call also records
 * its network address. DownloadFile then serves only recorded addresses: it reads the Measurement
 * row, loads the measurement through the core and exports it with ToFile to a temp file. It
 * returns that file as an open stream inside a RemoteTransfer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using System.Data;
using System.Net;

using SolvoZo.Goldfish;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Data.ImportExport;

using BettaDB = SolvoZo.Betta.Database;
using SolvoZo.Betta;
using SolvoZo.Betta.Data;

using MessageBox = System.Windows.MessageBox;

namespace SolvoZo.Goldfish.Client.Transferring
{
    /// <summary>
    /// Single instance means one object answers every client, so all fields are shared between
    /// calls. UseSynchronizationContext false keeps operations from being posted to the UI thread's
    /// context.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, UseSynchronizationContext = false)]
    [DataContract]
    public class Service1 : IService1
    {
        /// <summary>
        /// Database file every query opens; stays "" until generateId accepts a name.
        /// </summary>
        [DataMember]
        private String path = "";
        /// <summary>
        /// Computer names waiting for an answer, in the order they were added;
        /// getAttempingToConnect hands out the oldest.
        /// </summary>
        [DataMember]
        private List<String> attemptoingConect = new List<String>();
        /// <summary>
        /// Computer names that pass checkToSeeIfAlowedAccess;
        /// addComputerToAllowedListIfNotAlreadyInThere adds each name at most once.
        /// </summary>
        [DataMember]
        private List<String> computersAllowedToConect = new List<string>();
        /// <summary>
        /// Remote addresses recorded when an allowed computer checks access; DownloadFile serves
        /// only callers whose address is in here.
        /// </summary>
        [DataMember]
        private List<String> addressesAllowedToConect = new List<string>();
        [DataMember]
        private String hostNmae = Environment.MachineName;
        /// <summary>
        /// Shared by every query method, so each call runs SetUp with the table reference it needs
        /// before GetCompleteTable.
        /// </summary>
        [DataMember]
        private AdapterDatabase ad = new AdapterDatabase();
        /// <summary>
        /// Compares name case-insensitively with each Path of the databases held by the current
        /// core. A name matching none leaves path at its previous value, so at start it stays "".
        /// </summary>
        public void generateId(string name)
        {
            // only a database the core keeps
            if (Array.Exists(((GoldfishCore)Betta.Core.CurrentCore).Databases, d => string.Equals(d.Path, name, StringComparison.OrdinalIgnoreCase)))
                path = name;
        }


        public void test()
        {
            List<TransferMeasurementDisplay> l = new List<TransferMeasurementDisplay>();
            // Builds the same display list DownloadFile builds, but for every row of Measurement.
            SolvoZo.Betta.Database.DBConnection db = new SolvoZo.Betta.Database.DBConnection(path);
            db.Open();
            BettaDB.DBCommand dbComm = new BettaDB.DBCommand();
            dbComm.CommandText = "SELECT * FROM Measurement";
            BettaDB.DBReader reader = db.ExecuteReader(dbComm);

            //the reference is from the last time the data adapter was set up, since it may be different for each set up, the AD will need to be set up again.
            ForeignReferenceObtainer fro = new ForeignReferenceObtainer(path);
            // SetUp uses the Measurement reference, so GetCompleteTable reads the rows with the
            // Measurement table's layout.
            this.ad.SetUp(path, fro.GetMeasurementTableRefereace(), "*");
            DataTable s = this.ad.GetCompleteTable(reader);
            DataRow[] r = s.Select();


            // The loop below reads the DataRow array taken from the table, not the reader.
            reader.Dispose();
            for (int i = 0; i < r.Length; i++)
            {

                // Direct casts throw InvalidCastException when a date column holds DBNull, while
                // the text columns use + "" so a DBNull becomes an empty string.
                DateTime startT = (DateTime)r[i]["StartTime"];
                DateTime endT = (DateTime)r[i]["EndTime"];
                String dType = (String)(r[i]["Type"] + "");
                DateTime cDate = (DateTime)r[i]["LastFactoryCal"];
                String nots = r[i]["Instrument"] + "";
                String title = r[i]["Name"] + "";
                // ID goes through a string: 42 becomes "42" and then 42, but DBNull gives "" and
                // Convert.ToInt32 throws FormatException.
                int id = Convert.ToInt32(r[i]["ID"] + "");
                TransferMeasurementDisplay omd = new TransferMeasurementDisplay(title, dType, startT, endT, id, cDate, nots);

                l.Add(omd);
            }
        }

        public void addAttempingToConnect(String computerName)
        {
            // Duplicates are kept, and List.Remove drops only the first match, so a name added
            // twice needs two removes.
            attemptoingConect.Add(computerName);
        }


        public void removeAttempingToConnect(String computerName)
        {
            attemptoingConect.Remove(computerName);
        }



        public String getAttempingToConnect()
        {
            // Returns the oldest waiting name, or "" when nobody is waiting.
            if (attemptoingConect.Count > 0)
            {
                return attemptoingConect[0];
            }
            return "";
        }


        /// <summary>
        /// True while the name is still queued, that is until removeAttempingToConnect takes it
        /// out; an exception is logged and gives false.
        /// </summary>
        public Boolean checkToSeeIfStillWaitingOnResopnce(String computerName)
        {
            try
            {
                if (attemptoingConect.Contains(computerName))
                {
                    return true;
                }
            }
            catch (Exception exception)
            {
                SMS.Error.Logger.Exception(exception, "wcf Check to see if still waiting");
                SMS.Error.Logger.Information(Convert.ToString(exception.InnerException), "wcf Check to see if still waiting", Convert.ToString(exception.InnerException));
            }

            return false;
        }


        public void setHostName(String hn)
        {
            hostNmae = hn;
        }

        public String GetHostName()
        {
            return hostNmae;
        }

        /// <summary>
        /// Returns the same host name whatever id is passed.
        /// </summary>
        public String getHostName(int id)
        {
            return hostNmae;
        }

        public string GetBase()
        {
            return "http://" + Dns.GetHostName() + ":" + 7015 + "/NoiseToolsMeasurementTransferWCF/";
        }


        /// <summary>
        /// Check if a computer is alowed access to transfer measuerment - according to the users preferences
        /// </summary>
        /// <param name="computerName"></param>
        /// <returns></returns>
        public bool checkToSeeIfAlowedAccess(string computerName)
        {
            try
            {
                foreach (String cn in computersAllowedToConect)
                {
                    // Plain == is an exact, case-sensitive match, so "lab1" does not match "LAB1".
                    if (cn == computerName)
                    {
                        // the address it asks from may download (DownloadFile)
                        if (CallerAddress() != null && !addressesAllowedToConect.Contains(CallerAddress()))
                            addressesAllowedToConect.Add(CallerAddress());
                        return true;
                    }

                }
            }
            catch (Exception exception)
            {
                SMS.Error.Logger.Exception(exception, "wcf checkToSeeIfAlowedAccess");
                SMS.Error.Logger.Information(Convert.ToString(exception.InnerException), "wcf checkToSeeIfAlowedAccess", Convert.ToString(exception.InnerException));
            }
            return false;

        }

        public void addComputerToAllowedListIfNotAlreadyInThere(string computerName)
        {
            try
            {
                // Case-sensitive duplicate check, so "PC1" and "pc1" are both stored.
                foreach (String cn in computersAllowedToConect)
                {
                    if (cn == computerName)
                        return;
                }
                computersAllowedToConect.Add(computerName);
            }
            catch (Exception exception)
            {
                SMS.Error.Logger.Exception(exception, "wcf addComputerToAllowedListIfNotAlreadyInThere");
                SMS.Error.Logger.Information(Convert.ToString(exception.InnerException), "wcf addComputerToAllowedListIfNotAlreadyInThere", Convert.ToString(exception.InnerException));
            }

        }


        /// <summary>
        /// Works in two steps. It first finds a row in Person, project or Place whose name column
        /// contains value, since CHARINDEX &gt; 0 means a substring match. It then takes that row's
        /// first column as the id and returns the Measurement rows whose column named like the
        /// table equals it. Single quotes in value are doubled, so O'Brien becomes O''Brien.
        /// </summary>
        public DataTable ListBoxMeasurementDetailsOther(string table, string value)
        {
            DataTable t = new DataTable();
            SolvoZo.Betta.Database.DBConnection db = new SolvoZo.Betta.Database.DBConnection(path);
            db.Open();
            BettaDB.DBCommand dbComm = new BettaDB.DBCommand();
            BettaDB.DBReader reader;

            ForeignReferenceObtainer fro = new ForeignReferenceObtainer(path);
            
            // Table names match exactly and case-sensitively: "Person", "project" and "Place".
            if (table == "Person")
            {
                this.ad.SetUp(path, fro.GetPersonReferance(),"*");

                dbComm.CommandText = "select * from " + table + " where CHARINDEX('" + value.Trim().Replace("'", "''") + "',FirstNames )>0 or CHARINDEX('" + value.Trim().Replace("'", "''") + "',LastName )>0";// contact name                
            }            
            if (table == "project")
            {
                this.ad.SetUp(path, fro.GetProjectReferance(),"*");

                dbComm.CommandText = "select * from " + table + " where CHARINDEX('" + value.Trim().Replace("'", "''") + "',Name )>0";// measurement position name
            }            
            if (table == "Place")
            {
                this.ad.SetUp(path, fro.GetPlaceReferance(),"*");
                dbComm.CommandText = "select * from " + table + " where CHARINDEX('" + value.Trim().Replace("'", "''") + "',Name )>0";//place name;
            }            
            reader = db.ExecuteReader(dbComm);            
            // With no matching row, Select()[0] throws IndexOutOfRangeException, which reaches the
            // caller.
            int id = Convert.ToInt32((this.ad.GetCompleteTable(reader).Select()[0]).ItemArray[0] + "");
            reader.Dispose();

            dbComm = new BettaDB.DBCommand();
            // The Measurement column compared here carries the same name as the looked-up table.
            dbComm.CommandText = "SELECT * FROM Measurement where " + table + " = " + id;
            reader = db.ExecuteReader(dbComm);
            fro = new ForeignReferenceObtainer(path);
            this.ad.SetUp(path, fro.GetMeasurementTableRefereace(),"*");
            DataTable dt = this.ad.GetCompleteTable(reader);
            db.Close();
            reader.Dispose();
            // A DataTable needs a non-empty name to be written as XML, which returning it from the
            // service relies on.
            dt.TableName = "tab";
            return dt;
        }

        public DataTable ListBoxMeasurementDetailsDates(DateTime date1, DateTime date2)
        {
            DataTable t = new DataTable();
            SolvoZo.Betta.Database.DBConnection db = new SolvoZo.Betta.Database.DBConnection(path);
            db.Open();
            BettaDB.DBCommand dbComm;
            BettaDB.DBReader reader;

            dbComm = new BettaDB.DBCommand();
            // Dates are put in as text through DateTime.ToString in the current culture. Both
            // bounds are strict, so a measurement starting exactly at date1 or ending exactly at
            // date2 is left out.
            dbComm.CommandText = "SELECT * FROM Measurement where StartTime > Convert(DateTime ,'" + date1 + "') and EndTime < Convert(DateTime, '" + date2 + "' )";
            reader = db.ExecuteReader(dbComm);

            //this is from the last time the data adapter was set up, since it may be different for each set up, the AD will need to be set up again.
            ForeignReferenceObtainer fro = new ForeignReferenceObtainer(path);
            this.ad.SetUp(path, fro.GetMeasurementTableRefereace(),"*");
            DataTable dt = this.ad.GetCompleteTable(reader);
            db.Close();
            reader.Dispose();
            dt.TableName = "tab";
            return dt;
        }


        public RemoteTransfer DownloadFile(intAsContract iac)
        {

            RemoteTransfer rt = new RemoteTransfer();

            // A call made on this machine gives a null address. checkToSeeIfAlowedAccess never
            // records null, so such a call gets the empty RemoteTransfer.
            if (!addressesAllowedToConect.Contains(CallerAddress()))
                return rt;
            try
            {

                SolvoZo.Betta.Database.DBConnection db = new SolvoZo.Betta.Database.DBConnection(path);
                db.Open();
                BettaDB.DBCommand dbComm = new BettaDB.DBCommand();
                // Matching no ID leaves r empty, so an empty measurement list is exported.
                dbComm.CommandText = "SELECT * FROM Measurement where ID = " + iac.measId;
                BettaDB.DBReader reader = db.ExecuteReader(dbComm);
                ForeignReferenceObtainer fro = new ForeignReferenceObtainer(path);
                

                this.ad.SetUp(path, fro.GetMeasurementTableRefereace(),"*");
                 DataRow[] r = this.ad.GetCompleteTable(reader).Select();                

                db.Close();
                reader.Dispose();
                db.Dispose();
                List<TransferMeasurementDisplay> l = new List<TransferMeasurementDisplay>();

                for (int i = 0; i < r.Length; i++)
                {

                    DateTime startT = (DateTime)r[i]["StartTime"];
                    DateTime endT = (DateTime)r[i]["EndTime"];
                    String dType = (String)(r[i]["Type"]+"");
                    DateTime cDate = (DateTime)r[i]["LastFactoryCal"];
                    String nots = r[i]["Instrument"]+"";
                    String title = r[i]["Name"]+"";

                    int id = Convert.ToInt32(r[i]["ID"]+"");
                    TransferMeasurementDisplay omd = new TransferMeasurementDisplay(title, dType, startT, endT, id, cDate, nots);

                    l.Add(omd);
                }
                // A second connection on the same path is used for loading and export, after the
                // first is closed and disposed.
                SolvoZo.Betta.Database.DBConnection db1 = new SolvoZo.Betta.Database.DBConnection(path);

                ToFile tf = new ToFile((GoldfishCore)Betta.Core.CurrentCore);

                List<GoldfishMeasurement> dmlist = new List<GoldfishMeasurement>();
                foreach (TransferMeasurementDisplay amd in l)
                {
                    // Each measurement is loaded by its ID through the current core.
                    dmlist.Add(((GoldfishCore)Betta.Core.CurrentCore).LoadMeasurement(amd.id, db1));
                }

                // GetTempFileName creates an empty file and returns its full path. Path.Combine
                // returns an absolute second argument as it is, so sFileName equals
                // sSubDirectoryName.
                string sSubDirectoryName = Path.GetTempFileName();
                string sFileName = Path.Combine(Path.GetTempPath(), sSubDirectoryName);


                tf.export(sFileName, db1, dmlist);



                FileInfo toBeMailed = new FileInfo(sFileName);
                // The export must have left a file at that path; otherwise the exception is logged
                // below and rt goes back without a stream.
                if (!toBeMailed.Exists)
                {
                    throw new System.IO.FileNotFoundException("Transfer Failed");
                }

                // The stream is left open and handed over in rt, so whoever reads rt owns it.
                FileStream rb = new FileStream(sFileName, FileMode.Open, FileAccess.Read);

                // FileName carries the full temp path, and Length is the exported file's size in
                // bytes.
                rt.FileName = sSubDirectoryName;
                rt.Length = toBeMailed.Length;
                rt.FileByteStream = rb;

            }
            catch (Exception exception)
            {
                // Any failure is logged and rt is still returned, holding whatever fields were set
                // before the failure.
                SMS.Error.Logger.Exception(exception, "wcf download file");
                SMS.Error.Logger.Information(Convert.ToString(exception.InnerException), "wcf download file", Convert.ToString(exception.InnerException));
            }


            return rt;



        }

        /// <summary>
        /// The address of the computer that sent the call being answered, null for a call made here.
        /// </summary>
        internal static String CallerAddress()
        {
            // Outside a WCF call OperationContext.Current is null, so the result is null. Inside
            // one, the remote endpoint property gives the sender's IP address.
            object caller = null;
            if (OperationContext.Current != null)
                OperationContext.Current.IncomingMessageProperties.TryGetValue(RemoteEndpointMessageProperty.Name, out caller);
            return caller == null ? null : ((RemoteEndpointMessageProperty)caller).Address;
        }
    }



    //to the file

    public class ToFile
    {
        // so here is the objects that needs to be exported:
        Mtp2File mtp;
        GoldfishCore core;

        /// <summary>
        /// Keeps the core so export can take its audio path.
        /// </summary>
        public ToFile(GoldfishCore pcore)
        {
            mtp = new Mtp2File();
            core = pcore;
        }

        /// <summary>
        /// Points the exporter at filename with groups, PPP and audio included and the core's audio
        /// path. The database is attached only when its DatabaseFile is not "". Returns true once
        /// DoExport returns, and an exception from DoExport reaches the caller.
        /// </summary>
        public bool export(string filename, SolvoZo.Betta.Database.DBConnection db, List<GoldfishMeasurement> measurement)
        {
            bool finished = false;

            this.mtp.Measurements = measurement.ToArray();
            this.mtp.FileName = filename;
            this.mtp.IncludeGroups = true;
            this.mtp.IncludePPP = true;
            this.mtp.IncludeAudio = true;
            this.mtp.AudioPath = core.AudioPath;

            if (db.DatabaseFile != "")
            {
                this.mtp.Database = db;
            }
            this.mtp.DoExport();
            finished = true;

            while (finished == false)
            {
                Thread.Sleep(100);
            }

            return finished;
        }
    }

}
