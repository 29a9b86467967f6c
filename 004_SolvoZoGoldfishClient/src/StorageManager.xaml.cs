/*
 * Shows how much space the application's storage takes and runs upkeep on it: the current
 * database, the total over all databases, the audio folder and each instrument plugin's download
 * cache. Refresh starts a BackgroundWorker whose DoWork measures the four areas in turn and
 * reports each as a pair of strings under a stage code from 1 to 4, which bw_ProgressChanged
 * writes into the matching labels on the UI thread. Each upkeep button disables all five action
 * buttons, shows a ProgressPopup held in progPopup and does its work off the UI thread or through
 * database pack events. When that work ends it closes the popup and calls Refresh, whose
 * completion turns the buttons back on. Packing pauses the core first and restarts it when the
 * pack completes or fails.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using SolvoZo.Betta;
using SolvoZo.Betta.Database;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Instrument;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Helper;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary.Resources;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Markup;
using forms = System.Windows.Forms;
using System.Xml.Serialization;

namespace SolvoZo.Goldfish.Client
{
    public partial class StorageManager : Window, IComponentConnector
    {
        /// <summary>
        /// Shared application state: database list, current database index, audio path, settings,
        /// plugins and the main database connection.
        /// </summary>
        private GoldfishCore core;
        /// <summary>
        /// Not used by this window itself; only passed on to the Databases window.
        /// </summary>
        private Main mainWindow;
        /// <summary>
        /// Popup for whichever upkeep job is running. There is one field for all jobs, which works
        /// because every job disables the buttons that could start another until Refresh has
        /// finished.
        /// </summary>
        private ProgressPopup progPopup;

        public StorageManager(GoldfishCore core, Main mainWindow)
        {
            InitializeComponent();

            this.mainWindow = mainWindow;
            this.core = core;

            // Window icon, loaded from the path ImageManager returns for the "window" key.
            Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            Title = Languages.Language.StorageManager;

            // Group headers, button texts and labels are filled from the language resources, so
            // the displayed text follows the active language.
            grpAudio.Header = Languages.Language.AudioStorage;
            grpDatabases.Header = Languages.Language.Databases;
            grpCache.Header = Languages.Language.DownloadCache;
            grpCurrent.Header = Squid.Languages.Language.Current;

            btnCompact.Content = Languages.Language.Pack;
            btnDatabases.Content = Languages.Language.OrganiseDatabases + "…";
            btnChangeAudio.Content = Languages.Language.Change;
            txtClearAudio.Text = Languages.Language.ClearUnused;
            btnClear.Content = Languages.Language.Clear;

            label1.Content = Languages.Language.Size;
            label2.Content = Squid.Languages.Language.Measurements;
            label7.Content = Languages.Language.Size;
            label11.Content = Squid.Languages.Language.Measurements;
            label8.Content = Squid.Languages.Language.Location;
            label4.Content = Languages.Language.FolderSize;
            label6.Content = Languages.Language.NumberOfFiles;
            label3.Content = Languages.Language.FolderSize;
            label5.Content = Languages.Language.EarliestDate;
        }

        /// <summary>
        /// The base call comes first, and the glass effect is applied here because the native
        /// window handle exists by the time this override runs.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            GlassHelper.AllGlass(this);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Statistics are gathered only once the window has loaded, so the window appears
            // before the slow folder and database scans start.
            Refresh();
        }

        /// <summary>
        /// Gathers the statistics again and locks the action buttons until the scan is done; every
        /// upkeep job ends by calling this.
        /// </summary>
        private void Refresh()
        {
            // The header shows the number of databases, for example "3" when core.Databases has
            // three entries.
            grpTotal.Header = string.Format(Languages.Language.TotalXDatabases, core.Databases.Length);

            txtAudioPath.Text = core.AudioPath;

            BackgroundWorker bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            bw.ProgressChanged += new ProgressChangedEventHandler(bw_ProgressChanged);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            // RunWorkerAsync returns at once. The buttons below are disabled afterwards, yet
            // always before completion, because the completed event is posted back to this thread
            // and cannot run until Refresh returns.
            bw.RunWorkerAsync();
            btnChangeAudio.IsEnabled = false;
            btnClear.IsEnabled = false;
            btnClearAudio.IsEnabled = false;
            btnDatabases.IsEnabled = false;
            btnCompact.IsEnabled = false;
        }

        /// <summary>
        /// Runs on the UI thread after the whole scan, and also after a scan that threw, so the
        /// buttons never stay locked.
        /// </summary>
        void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            btnChangeAudio.IsEnabled = true;
            btnClear.IsEnabled = true;
            btnClearAudio.IsEnabled = true;
            btnDatabases.IsEnabled = true;
            btnCompact.IsEnabled = true;
        }

        /// <summary>
        /// The progress value is a stage code, not a percentage. For example, 3 means audio and
        /// stats holds {size, file count}. Any code outside 1 to 4 is ignored.
        /// </summary>
        void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            string[] stats = (string[])e.UserState;

            switch (e.ProgressPercentage)
            {
                case 1:
                    lblCurrentSize.Content = stats[0];
                    lblCurrentMeasurements.Content = stats[1];
                    break;
                case 2:
                    lblTotalSize.Content = stats[0];
                    lblTotalMeasurements.Content = stats[1];
                    break;
                case 3:
                    lblAudioSize.Content = stats[0];
                    lblAudioCount.Content = stats[1];
                    break;
                case 4:
                    lblCacheSize.Content = stats[0];
                    lblCacheDate.Content = stats[1];
                    break;
            }
        }

        /// <summary>
        /// Runs on a worker thread, so it sends results only through ReportProgress and never
        /// touches controls.
        /// </summary>
        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker bw = (BackgroundWorker)sender;

            // Works on a list copy of the database array.
            List<DatabaseInfo> databases = new List<DatabaseInfo>(core.Databases);

            // current database
            DatabaseInfo current = databases[core.CurrentDatabase];
            bw.ReportProgress(1, new string[] { current.Size, CountMeasurements(current).ToString() });

            // total databases
            double totalSize = 0;
            int totalMeasurementsCount = 0;
            for (int i = 0; i < databases.Count; i++)
            {
                totalSize += databases[i].SizeNumber;
                totalMeasurementsCount += CountMeasurements(databases[i]);
            }
            bw.ReportProgress(2, new string[] { DatabaseInfo.SizeToString(totalSize), totalMeasurementsCount.ToString() });

            // audio files
            int audioCount;
            // The byte count is turned into megabytes: 5,242,880 bytes / 1024 / 1024 = 5.0.
            double audioSize = AudioDirSize(new DirectoryInfo(core.AudioPath), out audioCount) / 1024.0 / 1024.0;
            bw.ReportProgress(3, new string[] { DatabaseInfo.SizeToString(audioSize), audioCount.ToString() });

            // cache
            DateTime earliest = DateTime.Now;
            double cacheSize = 0;
            foreach (InstrumentBase instr in core.Plugins.InstrumentPlugins)
            {
                string cachePath = instr.CachePath;
                // Plugins that return no cache path are skipped and add nothing to the size or the
                // date.
                if (cachePath != null)
                {
                    DateTime thisEarliest;
                    cacheSize += StorageManager.CacheDirSize(new DirectoryInfo(cachePath), out thisEarliest) / 1024.0 / 1024.0;
                    if (thisEarliest < earliest)
                    {
                        earliest = thisEarliest;
                    }
                }
            }
            bw.ReportProgress(4, new string[] { DatabaseInfo.SizeToString(cacheSize), earliest.ToShortDateString() });
        }

        /// <summary>
        /// Opens the database file and counts its Measurement rows. The result is 0 when the file
        /// does not exist, when the query returns no row or when any exception is thrown.
        /// </summary>
        private int CountMeasurements(DatabaseInfo db)
        {
            int measurements = 0;
            try
            {
                if ((new FileInfo(db.Path)).Exists)
                {
                    DBConnection con = new DBConnection(db.Path, true);
                    con.Open();
                    DBCommand cmd = new DBCommand("SELECT COUNT(ID) FROM Measurement;");
                    DBReader dr = con.ExecuteReader(cmd);
                    if (dr.Read())
                    {
                        measurements = dr.GetInt(0);
                    }
                    con.Close();
                    con.Dispose();
                }
            }
            catch (Exception)
            { }
            return measurements;
        }

        /// <summary>
        /// Adds up file sizes in bytes and counts files, recursing into every subdirectory. For
        /// example, 3 files of 100 bytes plus a subfolder with 2 files of 50 bytes gives 400, with
        /// count 5.
        /// </summary>
        private static long AudioDirSize(DirectoryInfo d, out int count)
        {
            long Size = 0;
            count = 0;
            // When listing this folder fails, the sums gathered so far are returned. A failing
            // subfolder catches its own error inside the recursive call, so it adds only what it
            // managed to read.
            try
            {
                // Add file sizes.
                System.IO.FileInfo[] fis = d.GetFiles();
                foreach (System.IO.FileInfo fi in fis)
                {
                    Size += fi.Length;
                }
                count += fis.Length;

                // Add subdirectory sizes.
                System.IO.DirectoryInfo[] dis = d.GetDirectories();
                foreach (System.IO.DirectoryInfo di in dis)
                {
                    int thisCount = 0;
                    Size += AudioDirSize(di, out thisCount);
                    count += thisCount;
                }
            }
            catch (Exception)
            { }

            return Size;
        }

        /// <summary>
        /// Same walk as AudioDirSize, but it also tracks the oldest file creation time instead of a
        /// file count.
        /// </summary>
        private static long CacheDirSize(DirectoryInfo d, out DateTime earliest)
        {
            long Size = 0;
            // An empty tree, or one that cannot be read, reports the current time as its earliest
            // date.
            earliest = DateTime.Now;
            try
            {
                // Add file sizes.
                System.IO.FileInfo[] fis = d.GetFiles();
                foreach (System.IO.FileInfo fi in fis)
                {
                    Size += fi.Length;
                    if (fi.CreationTime < earliest)
                    {
                        earliest = fi.CreationTime;
                    }
                }

                // Add subdirectory sizes.
                System.IO.DirectoryInfo[] dis = d.GetDirectories();
                foreach (System.IO.DirectoryInfo di in dis)
                {
                    // The out value is always written by the recursive call. The earliest date
                    // found below is merged with this level's earliest date.
                    DateTime thisEarliest = DateTime.Now;
                    Size += CacheDirSize(di, out thisEarliest);
                    if (thisEarliest < earliest)
                    {
                        earliest = thisEarliest;
                    }
                }
            }
            catch (Exception)
            { }
            return Size;
        }

        #region BUTTONS

        private void button4_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Hands the shared core and main window to the database organiser and closes this window,
        /// so no refresh is needed here.
        /// </summary>
        private void btnDatabases_Click(object sender, RoutedEventArgs e)
        {
            Databases page = new Databases(core, mainWindow);
            page.Show();
            Close();
        }

        /// <summary>
        /// Deletes each plugin's cache folder with all of its contents.
        /// </summary>
        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            // The cache labels are blanked because their values are out of date until Refresh runs
            // again.
            lblCacheSize.Content = "---";
            lblCacheDate.Content = "---";
            btnChangeAudio.IsEnabled = false;
            btnClear.IsEnabled = false;
            btnClearAudio.IsEnabled = false;
            btnDatabases.IsEnabled = false;
            btnCompact.IsEnabled = false;

            progPopup = new ProgressPopup(Languages.Language.ClearCache);
            progPopup.Status = Languages.Language.RemovingFiles;

            BackgroundWorker bw = new BackgroundWorker();

            bw.DoWork += new DoWorkEventHandler((object s, DoWorkEventArgs dwE) => {
                // One try surrounds the whole loop, so the first failed delete skips the caches of
                // any later plugins. The following Refresh then shows what is left.
                try
                {
                    foreach (InstrumentBase instr in core.Plugins.InstrumentPlugins)
                    {
                        string cachePath = instr.CachePath;
                        if (cachePath != null)
                        {
                            System.IO.Directory.Delete(cachePath, true);
                        }
                    }
                }
                catch (Exception)
                { }
            });

            // Raised on the UI thread whether the job succeeded or failed, so the popup is always
            // closed and the statistics are read again.
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler((object s, RunWorkerCompletedEventArgs rwE) => {
                progPopup.Close();
                Refresh();
            });

            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Moves the whole audio folder to a folder the user picks, then deletes the old folder and
        /// saves the new path in the settings file.
        /// </summary>
        private void btnChangeAudio_Click(object sender, RoutedEventArgs e)
        {
            // Select the folder to move them to, then move!
            forms.FolderBrowserDialog dialog = new forms.FolderBrowserDialog();
            dialog.RootFolder = Environment.SpecialFolder.MyComputer;
            dialog.SelectedPath = txtAudioPath.Text;
            dialog.Description = Languages.Language.SelectAudioLocation;
            if (dialog.ShowDialog() == forms.DialogResult.OK)
            {
                // A separator is appended so the new path has the same form as the stored audio
                // path, to which the unused-audio cleanup adds file names directly. Choosing the
                // same folder therefore matches and does nothing.
                string newPath = dialog.SelectedPath + System.IO.Path.DirectorySeparatorChar;
                if (newPath != core.AudioPath)
                {
                    forms.MessageBox.Show(Languages.Language.MoveAudioPopup, Languages.Language.NoiseTools,
                        forms.MessageBoxButtons.OK, forms.MessageBoxIcon.Information);

                    // Reset the boxes
                    txtAudioPath.Text = "";
                    lblAudioSize.Content = "---";
                    lblAudioCount.Content = "---";
                    btnChangeAudio.IsEnabled = false;
                    btnClear.IsEnabled = false;
                    btnClearAudio.IsEnabled = false;
                    btnDatabases.IsEnabled = false;
                    btnCompact.IsEnabled = false;

                    progPopup = new ProgressPopup(Languages.Language.ChangeAudioLocation);
                    progPopup.Status = Languages.Language.MovingAudioFiles;

                    BackgroundWorker bw = new BackgroundWorker();
                    // Runs on a worker thread. It uses the captured newPath and reads
                    // core.AudioPath as the source of the copy.
                    bw.DoWork += new DoWorkEventHandler((object s, DoWorkEventArgs dwE) =>
                    {
                        try
                        {
                            // Create the sub
                            System.IO.Directory.CreateDirectory(newPath);

                            // Copy the files
                            bool success = false;
                            try
                            {
                                // success is set only when the whole copy returns without an
                                // IOException or UnauthorizedAccessException. CopyAll also throws
                                // when a single file fails, so the old files are then kept.
                                CopyDirectory(core.AudioPath, newPath);
                                success = true;
                            }
                            catch (IOException)
                            { }
                            catch (UnauthorizedAccessException)
                            { }

                            // Only actually delete old files if no errors (just to be safe)
                            if (success)
                            {
                                // Reached only after a complete copy, so the files exist in the
                                // new folder before the old tree is removed.
                                System.IO.Directory.Delete(core.AudioPath, true);
                            }
                            else
                            {
                                // After a failed copy the old folder and the old settings are
                                // kept. The completed handler still closes the popup and
                                // refreshes.
                                return;
                            }

                            // Update
                            core.Settings.AudioPath = newPath;
                            try
                            {
                                XmlSerializer serializer = new XmlSerializer(typeof(Settings));
                                // The settings are written as XML to settings.xml under
                                // GoldfishCore.MAIN_PATH, replacing the file's earlier contents.
                                StreamWriter writer = new StreamWriter(GoldfishCore.MAIN_PATH + "settings.xml");
                                serializer.Serialize(writer, core.Settings);
                                writer.Close();
                                writer.Dispose();
                            }
                            catch (IOException)
                            { }
                            catch (UnauthorizedAccessException)
                            { }
                        }
                        catch (Exception)
                        { }
                    });

                    bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler((object s, RunWorkerCompletedEventArgs rwE) =>
                    {
                        progPopup.Close();
                        Refresh();
                    });

                    bw.RunWorkerAsync();
                }
            }
        }

        /// <summary>
        /// Wraps both path strings for CopyAll. The target does not need to exist yet.
        /// </summary>
        private void CopyDirectory(string oldPath, string newPath)
        {
            DirectoryInfo source = new DirectoryInfo(oldPath);
            DirectoryInfo target = new DirectoryInfo(newPath);
            CopyAll(source, target);
        }

        /// <summary>
        /// Copies recursively and overwrites files that already exist in the target. A file that
        /// throws an IOException, UnauthorizedAccessException or ArgumentException stops the copy
        /// and the exception is passed on to the caller.
        /// </summary>
        private static void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            // Check if the target directory exists, if not, create it.
            if (Directory.Exists(target.FullName) == false)
            {
                // Only the top target is created here; subfolders are created by
                // CreateSubdirectory below.
                Directory.CreateDirectory(target.FullName);
            }

            // Copy each file into it’s new directory.
            foreach (FileInfo fi in source.GetFiles())
            {
                try
                {
                    fi.CopyTo(System.IO.Path.Combine(target.ToString(), fi.Name), true);
                }
                catch (IOException)
                { throw; }
                catch (UnauthorizedAccessException)
                { throw; }
                catch (ArgumentException)
                { throw; }
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                // CreateSubdirectory also returns a subfolder that already exists, so copying into
                // a partly filled target does not fail at this step.
                DirectoryInfo nextTargetSubDir = target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }

        /// <summary>
        /// Removes audio files that no database refers to, and removes database rows whose audio
        /// file is missing or empty.
        /// </summary>
        private void btnClearAudio_Click(object sender, RoutedEventArgs e)
        {
            lblAudioSize.Content = "---";
            lblAudioCount.Content = "---";
            btnChangeAudio.IsEnabled = false;
            btnClear.IsEnabled = false;
            btnClearAudio.IsEnabled = false;
            btnDatabases.IsEnabled = false;
            btnCompact.IsEnabled = false;

            progPopup = new ProgressPopup(Languages.Language.ClearAudio);
            progPopup.Status = Languages.Language.RemovingUnusedAudioFiles;

            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += new DoWorkEventHandler((object s, DoWorkEventArgs dwE) =>
            {
                try
                {
                    // Create a list of the files in use
                    List<string> fileNames = new List<string>();
                    foreach (DatabaseInfo db in core.Databases)
                    {
                        DBConnection con = new DBConnection(db.Path);
                        List<int> toDelete = new List<int>();
                        try
                        {
                            con.Open();
                            DBCommand cmd = new DBCommand("SELECT ID, FileName FROM Audio");
                            DBReader dr = con.ExecuteReader(cmd);
                            while (dr.Read())
                            {
                                int id = dr.GetInt(0);
                                string name = dr.GetString(1);
                                FileInfo f = new FileInfo(core.AudioPath + name);
                                // A zero-length file counts as missing. Its row is deleted and its
                                // name is not kept, so the file itself is removed from disk in the
                                // pass below.
                                if (f.Exists && f.Length > 0)
                                {
                                    fileNames.Add(name);
                                }
                                else
                                {
                                    toDelete.Add(id);
                                }
                            }
                            dr.Close();
                            dr.Dispose();

                            // delete rows with no or empty file
                            foreach (int id in toDelete)
                            {
                                cmd = new DBCommand("DELETE FROM AUDIO WHERE ID = @ID");
                                cmd.AddParameter("@ID", id);
                                con.Execute(cmd);
                            }
                        }
                        catch (DBException)
                        {
                            // The rethrow goes to the outer catch and ends the whole job. If any
                            // database fails, the file pass below is skipped, so no audio file is
                            // deleted from an incomplete list.
                            throw;
                        }
                        finally
                        {
                            con.Close();
                            con.Dispose();
                        }
                    }

                    // Delete files not found in this list
                    foreach (string file in Directory.GetFiles(core.AudioPath))
                    {
                        if (!fileNames.Contains(Path.GetFileName(file)))
                        {
                            try
                            {
                                File.Delete(file);
                            }
                            catch (IOException)
                            { }
                            catch (UnauthorizedAccessException)
                            { }
                        }
                    }
                }
                catch (Exception)
                { }
            });

            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler((object s, RunWorkerCompletedEventArgs rwE) =>
            {
                progPopup.Close();
                Refresh();
            });

            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Packs the main database. Progress, completion and errors come back through the three
        /// events subscribed below.
        /// </summary>
        private void btnCompact_Click(object sender, RoutedEventArgs e)
        {
            lblCurrentSize.Content = "---";
            lblCurrentMeasurements.Content = "---";
            btnChangeAudio.IsEnabled = false;
            btnClear.IsEnabled = false;
            btnClearAudio.IsEnabled = false;
            btnDatabases.IsEnabled = false;
            btnCompact.IsEnabled = false;

            DBConnection db = core.MainDatabase;

            progPopup = new ProgressPopup(Squid.Languages.Language.PackDatabase);
            progPopup.Status = Squid.Languages.Language.Backup;

            // pause services
            core.Pause();

            // subscribe
            db.PackStatus += new DBConnection.PackStatusEventHandler(database_PackStatus);
            db.PackComplete += new EventHandler(database_PackComplete);
            db.PackError += new EventHandler<UnhandledExceptionEventArgs>(database_PackError);

            // Start packing db
            db.Pack();
        }
        /// <summary>
        /// Shows the exception text, restarts the paused core, closes the popup and refreshes,
        /// which re-enables the buttons.
        /// </summary>
        void database_PackError(object sender, UnhandledExceptionEventArgs e)
        {
            // Thread safety
            if (!this.Dispatcher.CheckAccess())
            {
                PackErrorCallback d = new PackErrorCallback(database_PackError);
                // Invoke blocks the raising thread until the UI thread has run this same handler
                // with the same arguments.
                this.Dispatcher.Invoke(d, new object[] { sender, e });
            }
            else
            {
                forms.MessageBox.Show(e.ExceptionObject.ToString(), "NoiseTools", forms.MessageBoxButtons.OK, forms.MessageBoxIcon.Error);
                // Restart core
                core.Restart();

                progPopup.Close();
                Refresh();
            }
        }

        /// <summary>
        /// Restarts the core that the pack paused, then closes the popup and reads the statistics
        /// again.
        /// </summary>
        void database_PackComplete(object sender, EventArgs e)
        {
            // Thread safety
            if (!this.Dispatcher.CheckAccess())
            {
                PackCompleteCallback d = new PackCompleteCallback(database_PackComplete);
                this.Dispatcher.Invoke(d, new object[] { sender, e });
            }
            else
            {
                // Restart core
                core.Restart();

                progPopup.Close();
                Refresh();
            }
        }

        /// <summary>
        /// Passes the pack's progress value and status text to the popup on the UI thread.
        /// </summary>
        void database_PackStatus(string status, int progress)
        {
            // Thread safety
            if (!this.Dispatcher.CheckAccess())
            {
                PackStatusCallback d = new PackStatusCallback(database_PackStatus);
                this.Dispatcher.Invoke(d, new object[] { status, progress });
            }
            else
            {
                progPopup.Progress = progress;
                progPopup.Status = status;
            }
        }

        /// <summary>
        /// Delegate types that match each handler's signature, so Dispatcher.Invoke can call the
        /// handler back on the UI thread.
        /// </summary>
        private delegate void PackCompleteCallback(object sender, EventArgs e);
        private delegate void PackErrorCallback(object sender, UnhandledExceptionEventArgs e);
        private delegate void PackStatusCallback(string status, int progress);

        #endregion
    }
}
