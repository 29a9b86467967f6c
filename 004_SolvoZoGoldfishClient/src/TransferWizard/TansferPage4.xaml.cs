/*
 * Final transfer step of the wizard: it moves measurements between the main database, another
 * database file, an MTP file and a remote service, then shows the outcome. Each public Run method
 * catches any exception and returns false, so the caller gets a plain bool to hand to
 * FinishedTransfer, which reveals the tick or cross image and sets the label text. Service
 * transfers first download the measurements whose ids are held in tw.p3.WcfMeasIds into a
 * temporary file through GetMtpFromWcf. They then reuse the file-based import methods, or copy
 * that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using SolvoZo.Betta;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.ImportExport;
using SolvoZo.Betta.Data.ImportExport.Zip;

using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Data.ImportExport;


namespace SolvoZo.Goldfish.Client.TransferWizard
{
    /// <summary>
    /// Interaction logic for TansferPage4.xaml
    /// </summary>
    public partial class TansferPage4 : Page
    {
        /// <summary>
        /// Supplies the main database connections and, through the cast to SolvoZo.Betta.Core, the
        /// audio folder used by every transfer.
        /// </summary>
        GoldfishCore core;
        public bool Next { get; set; }
        /// <summary>
        /// Owning window; gives access to the service client and the ids to download.
        /// </summary>
        TransferWindow tw;
        public TansferPage4(GoldfishCore core, TransferWindow tw)
        {
            InitializeComponent();
            this.core = core;
       
            this.tw = tw;
            // Each image is a quarter of the page width and a quarter of the page height less 50;
            // for an 800 by 450 page that is 200 by 100.
            imgSuccess.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("greentick_big")));
            imgSuccess.Width = this.Width/4;
            imgSuccess.Height = (this.Height-50) / 4;
            imgError.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("redcross_big")));
            imgError.Width = this.Width / 4;
            imgError.Height = (this.Height - 50)/ 4;
        }

        /// <summary>
        /// Copies the given measurements from the main database into the database at path. They are
        /// read together with their instruments, groups and organisation objects, with start pause,
        /// end pause and audio all included by the three true flags, and then written into the
        /// target. Any exception gives false.
        /// </summary>
        public bool RunTransferFromMainToAnother(string path, List<GoldfishMeasurement> meas)
        {
            bool ok = true;
            try
            {

                List<int> ids = new List<int>();
                foreach (GoldfishMeasurement m in meas)
                {
                    ids.Add(m.Id);
                }

                using (DBConnection gdb = new DBConnection(path))
                {
                    gdb.Open();

                    List<SolvoZo.Betta.Data.ImportExport.MtpInfo.Instrument> instruments;
                    List<SolvoZo.Betta.Data.ImportExport.MtpInfo.Group> groups;
                    List<SolvoZo.Betta.Data.ImportExport.MtpInfo.OrganisationObject> organisationObjects;
                    IList<SolvoZo.Betta.Data.Measurement> measurements;
                    // The using block disposes the connection taken from core.MainDatabase once
                    // the read is finished, before the write to the target begins.
                    using (DBConnection mdb = core.MainDatabase)
                    {
                        mdb.Open();
                        measurements = SolvoZo.Betta.Data.ImportExport.MtpDatabaseHelper.GetFromDatabase((IList<int>)ids, out instruments, out groups, out organisationObjects, mdb, true, true, true, ((SolvoZo.Betta.Core)core).AudioPath);
                        mdb.Close();
                    }
                    SolvoZo.Betta.Data.ImportExport.MtpDatabaseHelper.SendToDatabase(instruments, groups, organisationObjects, measurements, gdb, core, null);
                    gdb.Close();
                }

            }
            catch (Exception)
            {
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Exports the given measurements, with pauses and audio, from the read-only main database
        /// into a new MTP file at path. File.Create overwrites any existing file, and a failure
        /// partway can leave a partial file behind.
        /// </summary>
        public bool RunTransferFromMainToMtp(string path, List<GoldfishMeasurement> meas)
        {
            bool ok = true;
            try
            {

                var newMtp = new SolvoZo.Betta.Data.ImportExport.MtpXFile("NoiseTools", new WindowsZipFactory());
                var includeStartPause = true;
                var includeEndPause = true;
                var includeAudio = true;

                List<SolvoZo.Betta.Data.ImportExport.MtpInfo.Instrument> instruments;
                List<SolvoZo.Betta.Data.ImportExport.MtpInfo.Group> groups;
                List<SolvoZo.Betta.Data.ImportExport.MtpInfo.OrganisationObject> organisationObjects;
                // The out lists filled here are assigned to the file object next, so it carries
                // everything the measurements refer to.
                var measurements = SolvoZo.Betta.Data.ImportExport.MtpDatabaseHelper.GetFromDatabase(meas.Select(m => m.Id).ToArray(), out instruments, out groups, out organisationObjects, this.core.MainDatabaseReadOnly, includeStartPause, includeEndPause, includeAudio, ((SolvoZo.Betta.Core)core).AudioPath);
                newMtp.Instruments = instruments;
                newMtp.Groups = groups;
                newMtp.OrganisationObjects = organisationObjects;
                newMtp.Measurements = measurements;

                using (var stream = File.Create(path))
                {
                    newMtp.Export(stream);
                }

            }
            catch (Exception)
            {
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Imports an MTP file into the main database. A missing file returns false without
        /// throwing.
        /// </summary>
        public bool RunTransferFromMtpToMain(string path)
        {
            bool ok = true;
            try
            {
                if (File.Exists(path))
                {
                    MtpInfo.Format format;
                    // Format detection uses its own stream, which is closed before the import
                    // reopens the file from the start.
                    using (var stream = File.OpenRead(path))
                    {
                        format = MtpXFile.Detect(stream, new WindowsZipFactory());
                    }

                    MtpXFile newMtp = new MtpXFile("NoiseTools", new WindowsZipFactory());
                    if (format == MtpInfo.Format.Xml)
                    {
                        newMtp = new MtpXFile("NoiseTools", new WindowsZipFactory());
                        using (var stream = File.OpenRead(path))
                        {
                            newMtp.Import(stream, MtpInfo.ImportMode.ModifyMeasurementManagement);
                        }
                        // Unlike the other database writes, this one passes the file name as the
                        // last argument to SendToDatabase.
                        MtpDatabaseHelper.SendToDatabase(newMtp.Instruments, newMtp.Groups, newMtp.OrganisationObjects, newMtp.Measurements, core.MainDatabase, (SolvoZo.Betta.Core)core, System.IO.Path.GetFileName(path));

                    }
                    else
                    {
                        
                        // Any format other than Xml goes to the Mtp2File importer, which needs
                        // database, file name and audio folder set before DoImport.
                        Mtp2File mtp = new Mtp2File();
                        mtp.Database = this.core.MainDatabase;
                        mtp.FileName = path;
                        mtp.AudioPath = ((SolvoZo.Betta.Core)core).AudioPath;
                        mtp.DoImport();
                    }

                }
                else
                {
                    ok = false;
                }

            }
            catch (Exception)
            {
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Same as RunTransferFromMtpToMain, but it writes into the database file at databasePath
        /// instead of the main database.
        /// </summary>
        public bool RunTransferFromMtpToNotMain(string path, string databasePath)
        {
            bool ok = true;
            try
            {
                if (File.Exists(path))
                {
                    MtpInfo.Format format;
                    using (var stream = File.OpenRead(path))
                    {
                        format = MtpXFile.Detect(stream, new WindowsZipFactory());
                    }

                    MtpXFile newMtp = new MtpXFile("NoiseTools", new WindowsZipFactory());
                    if (format == MtpInfo.Format.Xml)
                    {
                        newMtp = new MtpXFile("NoiseTools", new WindowsZipFactory());
                        using (var stream = File.OpenRead(path))
                        {
                            newMtp.Import(stream, MtpInfo.ImportMode.ModifyMeasurementManagement);
                        }
                        using (DBConnection db = new DBConnection(databasePath))
                        {
                            db.Open();
                            MtpDatabaseHelper.SendToDatabase(newMtp.Instruments, newMtp.Groups, newMtp.OrganisationObjects, newMtp.Measurements, db, core, null);
                            db.Close();
                        }
                        

                    }
                    else
                    {
                        // The using block disposes this connection once the Mtp2File import has
                        // returned.
                        using (DBConnection DBdb = new DBConnection(databasePath))
                        {
                            Mtp2File mtp = new Mtp2File();
                            mtp.Database = DBdb;
                            mtp.FileName = path;
                            mtp.AudioPath = ((SolvoZo.Betta.Core)core).AudioPath;
                            mtp.DoImport();
                        }
                    }

                }
                else
                {
                    ok = false;
                }
                    
            }
            catch (Exception)
            {
                 ok = false;
            }

            return ok;
        }





        /// <summary>
        /// Asks the service for the ids in tw.p3.WcfMeasIds, reads the whole returned stream into
        /// memory and writes it to a temporary file, returning its path. It catches nothing, so
        /// errors reach the calling Run method and become false there.
        /// </summary>
        private string GetMtpFromWcf()
        {

            intAsContract newidMeas = new intAsContract();
            newidMeas.measId = tw.p3.WcfMeasIds.ToArray();
            RemoteTransfer res = tw.wcf.DownloadFile(newidMeas);
            System.IO.Stream stream = res.FileByteStream;

            // GetTempFileName already returns a full path and creates an empty file, so
            // Path.Combine returns that path unchanged because its second argument is rooted.
            string fileName = System.IO.Path.GetTempFileName();
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), fileName);

            byte[] buffer = new byte[res.Length];
            int totalBytesCopied = 0;
            // Read may return fewer bytes than asked, so this loops until the declared length is
            // filled. A length of 10000 might arrive as 4096, 4096 and 1808. If the stream ends
            // early, the loop stops and the rest of the buffer stays zero.
            while (totalBytesCopied < res.Length)
            {

                int bytesRead = stream.Read(buffer, totalBytesCopied,
                    Convert.ToInt32(res.Length) - totalBytesCopied);
                if (bytesRead <= 0)
                {
                    break;
                }
                totalBytesCopied += bytesRead;
            }

            System.IO.File.WriteAllBytes(path, buffer);

            return path;
        }

        /// <summary>
        /// Downloads from the service, then imports into the main database. A missing or failed
        /// download gives false.
        /// </summary>
        public bool RunFromWcfToMain()
        {
            bool ok = true;
            try
            {
                string path = GetMtpFromWcf();
                ok = RunTransferFromMtpToMain(path);
            
            }
            catch (Exception)
            {
                ok = false;
            }
            return ok;
            
        }

        /// <summary>
        /// Downloads from the service into a temporary file, then imports it into the database file
        /// at path.
        /// </summary>
        public bool RunFromWcfToOther(string path)
        {
            bool ok = true;
            try
            {
                string path2 = GetMtpFromWcf();
                ok = RunTransferFromMtpToNotMain(path2, path);                

            }
            catch (Exception)
            {
                ok = false;
            }

            return ok;
        }



        /// <summary>
        /// Downloads from the service and copies the temporary file to path. The true flag
        /// overwrites an existing file there.
        /// </summary>
        public bool RunFromWcfToMtp(string path)
        {
            bool ok = true;
            try
            {
                string path2 = GetMtpFromWcf();
                System.IO.File.Copy(path2,path, true);

            }
            catch (Exception)
            {
                ok = false;
            }

            return ok;
        }

        /// <summary>
        /// Only makes the matching image visible and sets the label. The other image's visibility
        /// is left as it is.
        /// </summary>
        public void FinishedTransfer(bool Success)
        {
            if(Success)
            {
                imgSuccess.Visibility = System.Windows.Visibility.Visible;
                lblTransferring.Text =SolvoZo.Goldfish.Languages.Language.TransferComplete;
            }
            else
            {
                imgError.Visibility = System.Windows.Visibility.Visible;
                lblTransferring.Text = SolvoZo.Goldfish.Languages.Language.TransferFailed;
            }
        }




    }
}
