/*
 * Shows how much storage the current database, all databases, the audio store and the instrument
 * plugin download caches use, and runs the actions that pack the main database, clear the caches,
 * move the audio store or convert it between a shared folder and a single file. Refresh starts a
 * BackgroundWorker whose DoWork reads the audio storage settings from the current database and
 * then reports four numbered steps, each a pair of strings that bw_ProgressChanged writes into a
 * pair of labels. Each refresh or long action disables the five action buttons first. The buttons
 * come back on only after a refresh finishes without error and has loaded audioSettings. Long
 * actions run off the UI thread, either on a BackgroundWorker, on the thread pool or through
 * database pack events passed back via the Dispatcher, and they end by calling Refresh. The
 * refresh worker writes the fields audioSettings, databasePath and audioSize, and the button
 * handlers read them.
 */
using SolvoZo.Betta;
using SolvoZo.Betta.Audio;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Goldfish.Languages;
using SolvoZo.SMS.Error;
using Ionic.Zip;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using System.Threading;
using System.Windows.Controls;
using static SolvoZo.Betta.Audio.AudioManager;

namespace SolvoZo.Goldfish.Client.Settings
{
    /// A window that manages storage locations for databases and audio files
    public partial class StorageManager : Window
    {
        private GoldfishCore core;
        private Main mainWindow;
        private ProgressPopup progPopup;
        /// <summary>
        /// Parsed audio storage settings for the current database, assigned on the refresh worker
        /// thread. It stays null until the first refresh has read it, which is why EnableButtons
        /// checks it before any handler that reads it can run.
        /// </summary>
        private AMSettings audioSettings;
        /// <summary>
        /// File path of the current database, set during each refresh; btnConvert_Click derives the
        /// default archive location from it.
        /// </summary>
        private string databasePath;
        /// <summary>
        /// Audio store size in megabytes, computed in bw_DoWork from the byte count and later
        /// handed to the conversion dialog.
        /// </summary>
        private double audioSize;

        /// Initialise a storage manager window
        public StorageManager(GoldfishCore core, Main mainWindow)
        {
            // Only captions, tooltips and images are set here; no disk or database work happens
            // until the window has loaded.
            InitializeComponent();

            this.mainWindow = mainWindow;
            this.core = core;

            Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            Title = Languages.Language.StorageManager;

            grpAudio.Header = Languages.Language.AudioStorage;
            grpDatabases.Header = Languages.Language.Databases;
            grpCache.Header = Languages.Language.DownloadCache;
            grpCurrent.Header = Squid.Languages.Language.Current;

            btnConvert.Content = Languages.Language.Convert;
            btnCompact.Content = Languages.Language.Pack;
            btnDatabases.Content = Languages.Language.OrganiseDatabases + "…";
            btnChangeAudio.Content = Languages.Language.Change;
            btnClear.Content = Languages.Language.Clear;

            imgTypeWarning.ToolTip = Languages.Language.AudioStorageConversionMessage;

            label1.Content = Languages.Language.Size;
            label2.Content = Squid.Languages.Language.Measurements;
            label7.Content = Languages.Language.Size;
            label11.Content = Squid.Languages.Language.Measurements;
            label8.Content = Squid.Languages.Language.Location;
            label6.Content = Languages.Language.NumberOfFiles;
            label3.Content = Languages.Language.FolderSize;
            label5.Content = Languages.Language.EarliestDate;
            lblType1.Content = Squid.Languages.Language.Type;

            imgTypeWarning.Source = new BitmapImage(new Uri(ImageManager.GetPath("warning")));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Gathering the figures is deferred until the window is loaded, so the window appears
            // first and the labels fill in as the worker reports each step.
            Refresh();
        }

        private void Refresh()
        {
            // The database count is set at once on the UI thread, before the slower figures are
            // computed in the background.
            grpTotal.Header = string.Format(Languages.Language.TotalXDatabases, core.Databases.Length);
            // WorkerReportsProgress must be true because DoWork calls ReportProgress four times,
            // and BackgroundWorker throws InvalidOperationException otherwise.
            BackgroundWorker bw = new BackgroundWorker { WorkerReportsProgress = true };
            bw.DoWork += bw_DoWork;
            bw.ProgressChanged += bw_ProgressChanged;
            bw.RunWorkerCompleted += bw_RunWorkerCompleted;
            bw.RunWorkerAsync();
            // Calling this after RunWorkerAsync still works in order, because the completion
            // handler is posted back to this UI thread and cannot run until this method returns.
            DisableButtons();
        }

        /// <summary>
        /// Used at the start of every refresh and long action, so a second operation cannot be
        /// started while one is in progress.
        /// </summary>
        private void DisableButtons()
        {
            btnConvert.IsEnabled = false;
            btnChangeAudio.IsEnabled = false;
            btnClear.IsEnabled = false;
            btnDatabases.IsEnabled = false;
            btnCompact.IsEnabled = false;
        }

        private void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // On failure the buttons stay disabled until a later refresh succeeds, and the
            // worker's exception is logged.
            if (e.Cancelled || e.Error != null)
            {
                Logger.Warning(e.Error, "Error.StorageManager", "Problem during refresh");
            }
            else
            {
                EnableButtons();
            }
        }

        private void EnableButtons()
        {
            // All five buttons are enabled together, and only once audio settings exist, because
            // the change, convert and compact handlers all depend on them.
            if (audioSettings != null)
            {
                btnConvert.IsEnabled = true;
                btnChangeAudio.IsEnabled = true;
                btnClear.IsEnabled = true;
                btnDatabases.IsEnabled = true;
                btnCompact.IsEnabled = true;
            }
        }

        private void bw_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // ProgressPercentage is used as a step code from 1 to 4, not as a percentage, and
            // UserState always holds two strings. For example, step 3 with the strings "12 MB" and
            // "40" fills the audio size and file count labels.
            string[] state = (string[])e.UserState;
            if (e.ProgressPercentage == 1)
            {
                // Current size and measurement count
                lblCurrentSize.Content = state[0];
                lblCurrentMeasurements.Content = state[1];
            }
            else if (e.ProgressPercentage == 2)
            {
                // Total size and measurement count
                lblTotalSize.Content = state[0];
                lblTotalMeasurements.Content = state[1];
            }
            else if (e.ProgressPercentage == 3)
            {
                // Audio size
                lblAudioSize.Content = state[0];
                lblAudioCount.Content = state[1];
            }
            else if (e.ProgressPercentage == 4)
            {
                // Cache size and cached date
                lblCacheSize.Content = state[0];
                lblCacheDate.Content = state[1];
            }
        }

        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // The sender is the worker created in Refresh; its ReportProgress calls are marshalled
            // to the UI thread for bw_ProgressChanged.
            BackgroundWorker bw = (BackgroundWorker)sender;

            // Calculate storage details
            List<DatabaseInfo> dbs = new List<DatabaseInfo>(core.Databases);
            // core.CurrentDatabase is used as an index into the copied database list.
            DatabaseInfo db = dbs[core.CurrentDatabase];
            databasePath = db.Path;

            // Calculate audio
            using (DBConnection c = new DBConnection(databasePath, true))
            {
                // The database's "AudioStorage" info value is parsed together with the global
                // audio path and this database's path; the using block disposes the connection
                // straight after the read.
                audioSettings = AMSettings.Parse(c.GetInfo("AudioStorage"), core.AudioPath, databasePath);
            }

            // Invoke is needed because this code runs on the worker thread and WPF controls may
            // only be touched on their own thread; it blocks until the UI update is done, so these
            // labels are set before step 1 is reported.
            Dispatcher.Invoke(new Action(() =>
            {
                txtAudioPath.Text = audioSettings.Path;
                // A shared folder cannot be converted here, so the convert button is hidden and
                // the caption reads as a folder size. Every other mode falls to the single-file
                // branch.
                if (audioSettings.Mode == AudioStorageMode.SharedFolder)
                {
                    // Shared folder
                    lblType2.Content = Languages.Language.SharedFolder;
                    btnConvert.Visibility = Visibility.Hidden;
                    imgTypeWarning.Visibility = Visibility.Hidden;
                    label4.Content = Languages.Language.FolderSize;
                }
                else
                {
                    // Archive file (or single not defined yet in settings)
                    lblType2.Content = Languages.Language.SingleFile;
                    if (audioSettings.IsCompressed)
                    {
                        // The compressed flag only changes the displayed type text.
                        lblType2.Content += " (" + Languages.Language.Compressed + ")";
                    }
                    imgTypeWarning.Visibility = Visibility.Hidden;
                    label4.Content = Languages.Language.Size;
                }
            }));

            // Step 1 shows the current database's own size string and its row count from the
            // Measurement table.
            bw.ReportProgress(1, new string[] { db.Size, CountMeasurements(db).ToString() });

            int totalCount = 0;
            double totalLengthMB = 0;
            // The sizes and measurement counts of every database, the current one included, are
            // summed. For example, databases with SizeNumber 1.5 and 2.5 give 4.0, which is passed
            // to SizeToString.
            for (int i = 0; i < dbs.Count; i++)
            {
                totalLengthMB += dbs[i].SizeNumber;
                totalCount += CountMeasurements(dbs[i]);
            }
            bw.ReportProgress(2, new string[] { DatabaseInfo.SizeToString(totalLengthMB), totalCount.ToString() });

            int fileCount;
            // Bytes are divided by 1024 twice to get megabytes, so 5,242,880 bytes become 5.0. The
            // result is kept in audioSize for the convert dialog.
            audioSize = AudioSize(audioSettings.Path, audioSettings.Mode == AudioStorageMode.SharedFolder, out fileCount) / 1024.0 / 1024.0;
            bw.ReportProgress(3, new string[] { DatabaseInfo.SizeToString(audioSize), fileCount.ToString() });

            // Starting at the current time means that when no cache files exist, today's date is
            // shown as the earliest.
            DateTime earliest = DateTime.Now;
            double cacheLength = 0.0;
            // Each plugin with a non-null CachePath adds its directory tree size in megabytes and
            // may lower the earliest date. A NotSupportedException from one plugin skips only that
            // plugin; any other exception ends the worker and reaches the completion handler as
            // e.Error.
            foreach (Betta.Instrument.InstrumentBase ip in core.Plugins.InstrumentPlugins)
            {
                try
                {
                    string path = ip.CachePath;
                    if (path != null)
                    {
                        DateTime ipEarliest;
                        cacheLength += CacheDirSize(new DirectoryInfo(path), out ipEarliest) / 1024.0 / 1024.0;
                        if (ipEarliest < earliest)
                        {
                            earliest = ipEarliest;
                        }
                    }
                }
                catch (System.NotSupportedException e2)
                {
                    // Do nothing
                }
            }
            bw.ReportProgress(4, new string[] { DatabaseInfo.SizeToString(cacheLength), earliest.ToShortDateString() });
        }

        /// <summary>
        /// Opens the database file and runs SELECT COUNT(ID) on the Measurement table. It returns 0
        /// when the file does not exist, when no row comes back or when any exception is thrown.
        /// </summary>
        private int CountMeasurements(DatabaseInfo db)
        {
            int count = 0;
            try
            {
                // A database listed but missing on disk counts as zero measurements and does not
                // raise an error.
                if (new FileInfo(db.Path).Exists)
                {
                    DBConnection c = new DBConnection(db.Path, true);
                    c.Open();
                    DBCommand com = new DBCommand("SELECT COUNT(ID) FROM Measurement;");
                    DBReader r = c.ExecuteReader(com);
                    if (r.Read())
                    {
                        count = r.GetInt(0);
                    }
                    c.Close();
                    c.Dispose();
                }
            }
            catch (Exception ex)
            {
            }
            return count;
        }

        /// <summary>
        /// For a shared folder it sums the lengths of the files directly in the folder, without
        /// subfolders, and counts them. For a single file it takes the file length and the number
        /// of zip entries. Any exception returns whatever was accumulated, so a file that exists
        /// but cannot be opened as a zip keeps its length with a count of 0.
        /// </summary>
        private static long AudioSize(string path, bool shared, out int count)
        {
            long length = 0;
            count = 0;
            try
            {
                if (shared)
                {
                    DirectoryInfo d = new DirectoryInfo(path);
                    foreach (FileInfo f in d.EnumerateFiles())
                    {
                        length += f.Length;
                        count++;
                    }
                }
                else
                {
                    FileInfo f = new FileInfo(path);
                    length = f.Length;
                    // The archive is opened with Ionic.Zip only to read its entry count; the using
                    // block releases the file handle.
                    using (ZipFile zf = new ZipFile(path))
                    {
                        count = zf.Count;
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return length;
        }

        /// <summary>
        /// Recursively totals the byte length of every file in the tree and finds the earliest file
        /// creation time, starting from the current time. An exception in a directory stops that
        /// directory's enumeration but keeps the partial size, and the caller still adds it.
        /// </summary>
        private static long CacheDirSize(DirectoryInfo d, out DateTime earliest)
        {
            // Get size of this directory
            long size = 0;
            earliest = DateTime.Now;
            try
            {
                foreach (FileInfo f in d.EnumerateFiles())
                {
                    size += f.Length;
                    if (f.CreationTime < earliest)
                    {
                        earliest = f.CreationTime;
                    }
                }

                // Recurse into child directories
                foreach (DirectoryInfo di in d.EnumerateDirectories())
                {
                    // The initial value is overwritten by the out parameter of the recursive call;
                    // the child's earliest time is then merged into this level's.
                    DateTime good = DateTime.Now;
                    size += CacheDirSize(di, out good);
                    if (good < earliest)
                    {
                        earliest = good;
                    }
                }
            }
            catch (Exception ex)
            {
            }
            return size;
        }

        private void btnDatabases_Click(object sender, RoutedEventArgs e)
        {
            // Opens the database organiser and closes this window instead of refreshing it.
            new Databases(core, mainWindow).Show();
            Close();
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            // The "---" placeholders show the cache figures as unknown until the refresh after
            // deletion fills them again.
            lblCacheSize.Content = "---";
            lblCacheDate.Content = "---";
            DisableButtons();

            // Delete all the cache files and folders
            progPopup = new ProgressPopup(Languages.Language.ClearCache);
            progPopup.Status = Languages.Language.RemovingFiles;
            BackgroundWorker bw = new BackgroundWorker();
            bw.DoWork += (s, dwE) =>
            {
                // The try block wraps the whole loop, so an exception while deleting one plugin's
                // cache ends the loop and the later caches are left in place for that run.
                try
                {
                    foreach (Betta.Instrument.InstrumentBase ip in core.Plugins.InstrumentPlugins)
                    {
                        string path = ip.CachePath;
                        if (path != null)
                        {
                            Directory.Delete(path, true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Do nothing
                }
            };
            // This worker was created on the UI thread, so its completion handler runs there and
            // can close the popup and refresh directly.
            bw.RunWorkerCompleted += (s, rwE) =>
            {
                progPopup.Close();
                Refresh();
            };
            bw.RunWorkerAsync();
        }

        private void btnChangeAudio_Click(object sender, RoutedEventArgs e)
        {
            // A shared folder is moved file by file into a chosen directory. Every other mode
            // moves or relocates one archive file.
            if (audioSettings.Mode == AudioStorageMode.SharedFolder)
            {
                // A simple directory change
                System.Windows.Forms.FolderBrowserDialog f = new System.Windows.Forms.FolderBrowserDialog();
                f.RootFolder = Environment.SpecialFolder.MyComputer;
                f.SelectedPath = txtAudioPath.Text;
                f.Description = Languages.Language.SelectAudioLocation;
                if (f.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // A directory separator is appended before the path is compared with
                    // core.AudioPath and saved into the settings.
                    string newPath = f.SelectedPath + Path.DirectorySeparatorChar;
                    if (newPath != core.AudioPath)
                    {
                        System.Windows.Forms.MessageBox.Show(
                            Languages.Language.MoveAudioPopup,
                            Languages.Language.NoiseTools,
                            System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Information);

                        DisableButtons();

                        // Move all the audio files
                        progPopup = new ProgressPopup(Languages.Language.ChangeAudioLocation);
                        progPopup.Status = Languages.Language.MovingAudioFiles;
                        BackgroundWorker bw = new BackgroundWorker();
                        bw.DoWork += (s, dwE) =>
                        {
                            try
                            {
                                // The target folder is created before copying. The old folder is
                                // deleted only when every file has been copied, but the new path
                                // is written to the settings in either case.
                                Directory.CreateDirectory(newPath);
                                if (CopyDirectory(core.AudioPath, newPath))
                                {
                                    Directory.Delete(core.AudioPath, true);
                                }
                                core.Settings.AudioPath = newPath;
                                try
                                {
                                    // The settings are written back to settings.xml under
                                    // GoldfishCore.MAIN_PATH. IO and access errors while writing
                                    // are caught and dropped, and the new path then stays only in
                                    // the in-memory settings.
                                    XmlSerializer xmlS = new XmlSerializer(typeof(Goldfish.Settings));
                                    using (StreamWriter write = new StreamWriter(GoldfishCore.MAIN_PATH + "settings.xml"))
                                    {
                                        xmlS.Serialize(write, core.Settings);
                                    }
                                }
                                catch (IOException ex)
                                {
                                }
                                catch (UnauthorizedAccessException ex)
                                {
                                }
                            }
                            catch (Exception ex)
                            {
                                // Do nothing
                            }
                        };
                        bw.RunWorkerCompleted += (s, rwE) =>
                        {
                            progPopup.Close();
                            Refresh();
                        };
                        bw.RunWorkerAsync();
                    }
                }
            }
            else
            {
                // Move a single file (if not defined yet in settings, unknown still)
                if (audioSettings.Mode != AudioStorageMode.LinkedToDatabase || System.Windows.Forms.MessageBox.Show(
                    Languages.Language.LinkedToDatabaseWarning,
                    Languages.Language.NoiseTools,
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Exclamation,
                    System.Windows.Forms.MessageBoxDefaultButton.Button2) == System.Windows.Forms.DialogResult.Yes)
                {
                    System.Windows.Forms.SaveFileDialog f = new System.Windows.Forms.SaveFileDialog();
                    f.DefaultExt = "crnta";
                    f.Filter = "NoiseTools Audio files|*.crnta";
                    f.FileName = Path.GetFileName(audioSettings.Path);
                    f.InitialDirectory = Path.GetDirectoryName(audioSettings.Path);
                    if (f.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    {
                        // The chosen name must end in ".crnta", and the check is case-sensitive;
                        // any other name ends the handler without a move.
                        if (f.FileName.EndsWith(".crnta"))
                        {
                            string newPath = f.FileName;
                            string oldPath = audioSettings.Path;
                            if (newPath != oldPath)
                            {
                                DisableButtons();

                                // Move the file (off the UI thread - required for big files/slower connections)
                                progPopup = new ProgressPopup(Languages.Language.ChangeAudioLocation);
                                progPopup.Status = Languages.Language.MovingAudioFiles;
                                BackgroundWorker bw = new BackgroundWorker();
                                bw.DoWork += (s, dwE) =>
                                {
                                    try
                                    {
                                        // The target directory is created first because File.Move
                                        // fails when the destination folder does not exist.
                                        Directory.CreateDirectory(Path.GetDirectoryName(newPath));
                                        try
                                        {
                                            // If the move fails, the error is logged and the
                                            // worker returns before the settings change, so the
                                            // database keeps pointing at the old file.
                                            File.Move(oldPath, newPath);
                                        }
                                        catch (IOException ex)
                                        {
                                            Logger.Error(ex, "StorageManager", "Failed to move audio store!");
                                            return;
                                        }
                                        catch (UnauthorizedAccessException ex)
                                        {
                                            Logger.Error(ex, "StorageManager", "Failed to move audio store!");
                                            return;
                                        }
                                        // Once the file has moved, the mode becomes SingleFile and
                                        // the serialised settings replace the AudioStorage row in
                                        // the Info table. This is the same value bw_DoWork parses
                                        // on the next refresh.
                                        audioSettings.Mode = AudioStorageMode.SingleFile;
                                        audioSettings.Path = newPath;
                                        // The connection from core.MainDatabase is disposed by the
                                        // using block once the update is done.
                                        using (DBConnection c = core.MainDatabase)
                                        {
                                            c.Open();
                                            DBCommand com = new DBCommand("UPDATE Info SET Value = @Value WHERE Name = 'AudioStorage'");
                                            com.AddParameter("@Value", audioSettings.ToString());
                                            c.Execute(com);
                                            c.Close();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Error(ex, "StorageManager", "Problem while moving audio store!");
                                    }
                                };
                                bw.RunWorkerCompleted += (s, rwE) =>
                                {
                                    progPopup.Close();
                                    Refresh();
                                };
                                bw.RunWorkerAsync();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves each top-level file by copying it with overwrite and then deleting the source,
        /// without handling subdirectories. A failed file is logged and skipped, and the method
        /// returns true only when no file failed.
        /// </summary>
        private bool CopyDirectory(string oldPath, string newPath)
        {
            bool error = false;
            DirectoryInfo d = new DirectoryInfo(oldPath);
            foreach (FileInfo f in d.GetFiles())
            {
                try
                {
                    f.CopyTo(Path.Combine(newPath, f.Name), true);
                    f.Delete();
                }
                catch (Exception ex)
                {
                    Logger.Information(ex, "Error.StorageManager", "Problem copying file", f.Name);
                    error = true;
                }
            }
            return !error;
        }

        private void btnCompact_Click(object sender, RoutedEventArgs e)
        {
            // Clears the current database figures, pauses the core and subscribes to the pack
            // events. Pack then reports back through those events, which may be raised off the UI
            // thread.
            lblCurrentSize.Content = "---";
            lblCurrentMeasurements.Content = "---";
            DisableButtons();
            DBConnection db = core.MainDatabase;
            progPopup = new ProgressPopup(Squid.Languages.Language.PackDatabase);
            progPopup.Status = Squid.Languages.Language.Backup;
            core.Pause(false);
            db.PackStatus += new DBConnection.PackStatusEventHandler(database_PackStatus);
            db.PackComplete += new EventHandler(database_PackComplete);
            db.PackError += new EventHandler<System.UnhandledExceptionEventArgs>(database_PackError);
            db.Pack();
        }

        void database_PackError(object sender, System.UnhandledExceptionEventArgs e)
        {
            // When the event arrives on another thread, the handler re-invokes itself on the UI
            // thread through a matching delegate; Invoke blocks the raising thread until it has
            // run.
            if (!Dispatcher.CheckAccess())
            {
                PackErrorCallback d = new PackErrorCallback(database_PackError);
                this.Dispatcher.Invoke(d, new object[] { sender, e });
            }
            else
            {
                // On a pack error the exception text is shown and the popup is closed. No refresh
                // follows, so the buttons stay disabled.
                System.Windows.Forms.MessageBox.Show(e.ExceptionObject.ToString(), Languages.Language.NoiseTools,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                progPopup.Close();
            }
        }

        void database_PackComplete(object sender, EventArgs e)
        {
            if (!Dispatcher.CheckAccess())
            {
                PackCompleteCallback d = new PackCompleteCallback(database_PackComplete);
                this.Dispatcher.Invoke(d, new object[] { sender, e });
            }
            else
            {
                // Restart to remove the dependence on the main database file
                core.Restart();

                progPopup.Close();
                Refresh();
            }
        }

        void database_PackStatus(string status, int progress)
        {
            if (!Dispatcher.CheckAccess())
            {
                PackStatusCallback d = new PackStatusCallback(database_PackStatus);
                this.Dispatcher.Invoke(d, new object[] { status, progress });
            }
            else
            {
                // Each status event updates the popup's progress value and message on the UI
                // thread.
                progPopup.Progress = progress;
                progPopup.Status = status;
            }
        }

        private void btnConvert_Click(object sender, RoutedEventArgs e)
        {
            // Open dialog box to set settings (for converting to shared folder or single file)
            ConvertAudioStorage con = new ConvertAudioStorage(audioSettings, audioSize, core.AudioPath,
                Path.Combine(Path.GetDirectoryName(databasePath), Path.GetFileNameWithoutExtension(databasePath)
                + ".crnta"));
            if (con.ShowDialog() == true)
            {
                AMSettings newSettings = con.NewSettings;

                // Call tho change mode function
                progPopup = new ProgressPopup(Languages.Language.ChangeAudioLocation);
                progPopup.Status = Languages.Language.MovingAudioFiles;
                // AudioManager.ChangeMode runs on a thread pool thread. Its progress callback is
                // marshalled to the UI, turning the popup determinate and truncating the value to
                // an int, and the popup is closed when ChangeMode returns.
                ThreadPool.QueueUserWorkItem(s =>
                {
                    AudioManager.ChangeMode(audioSettings, newSettings, core.MainDatabase, x =>
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                progPopup.IsIndeterminate = false;
                                progPopup.Progress = (int)x;
                            }));
                        });
                    Dispatcher.Invoke(new Action(() =>
                    {
                        progPopup.Close();
                    }));
                });
                // ShowDialog blocks here while its nested message loop still handles the
                // Dispatcher.Invoke calls from the worker, so Refresh runs only after the popup
                // has been closed.
                progPopup.ShowDialog();

                Refresh();
            }
        }

        /// <summary>
        /// These delegates let the pack event handlers re-invoke themselves on the UI thread with
        /// the same arguments.
        /// </summary>
        private delegate void PackCompleteCallback(object sender, EventArgs e);
        private delegate void PackErrorCallback(object sender, System.UnhandledExceptionEventArgs e);
        private delegate void PackStatusCallback(string status, int progress);
    }
}
