/*
 * Previews and imports measurement files in two phases. A BackgroundWorker started from
 * Window_Loaded detects each file's format and builds either an MtpXFile or an Mtp2File importer
 * for it. It stores that importer in the files dictionary and collects preview rows into a shared
 * list that the grid shows once the worker completes. On Import, each stored importer runs in turn
 * on a pool thread, while a one-second timer copies the current importer's status and progress
 * into the UI. The window only closes after DialogResult is set; at that point the timer stops and
 * the source files can be deleted.
 */
using SolvoZo.Betta;
using SolvoZo.Betta.Data.ImportExport;
using SolvoZo.Betta.Data.ImportExport.Zip;
using SolvoZo.Goldfish;
using SolvoZo.Goldfish.Data.ImportExport;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.SMS.Error;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using GoldfishLanguage = SolvoZo.Goldfish.Languages.Language;
using MessageBox = System.Windows.Forms.MessageBox;
using SquidLanguage = SolvoZo.Squid.Languages.Language;
using Timer = System.Timers.Timer;
using Window = System.Windows.Window;

#nullable enable
namespace SolvoZo.Goldfish.Client
{
    public partial class Import : Window
    {
        private GoldfishCore core;
        private Timer timer;
        /// <summary>
        /// Maps each file path to its importer, or to null while the file is unread or if reading
        /// it failed.
        /// </summary>
        private Dictionary<string, object>? files;
        /// <summary>
        /// The importer currently running, polled by Update for status and progress. It holds null
        /// until the first file starts importing.
        /// </summary>
        private object currentImport;
        /// <summary>
        /// Filled by the background worker and only bound to the grid after the worker completes,
        /// so the two threads never touch it at the same time.
        /// </summary>
        private List<SolvoZo.Betta.Data.ImportExport.MeasurementPreview> measurements;
        private bool deleteAfterImport;
        private string? recentDisplayNameOverride;

        public Import(GoldfishCore core, IList<string> files, bool deleteAfterImport = false, string? recentDisplayNameOverride = null)
        {
            this.InitializeComponent();
            this.core = core;
            this.files = new Dictionary<string, object>();
            this.deleteAfterImport = deleteAfterImport;
            this.recentDisplayNameOverride = recentDisplayNameOverride;
            // A duplicate path in the input list makes Dictionary.Add throw an ArgumentException
            // here.
            foreach (string file in files)
            {
                this.files.Add(file, null);
            }
            this.timer = new Timer();
            this.timer.Elapsed += new ElapsedEventHandler(this.timer_Elapsed);
            // Interval in milliseconds, so the progress display refreshes about once a second
            // during import.
            this.timer.Interval = 1000.0;
            this.Icon = (ImageSource)BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            this.Title = SquidLanguage.Import;
            this.btnClose.Content = SquidLanguage.Cancel;
            this.btnImport.Content = SquidLanguage.Import;
            this.lstMeasurements.Columns[0].Header = SquidLanguage.Time;
            this.lstMeasurements.Columns[1].Header = SquidLanguage.Duration;
            this.lstMeasurements.Columns[2].Header = SquidLanguage.Name;
            this.lstMeasurements.Columns[3].Header = SquidLanguage.Instrument;
            this.measurements = new List<SolvoZo.Betta.Data.ImportExport.MeasurementPreview>();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

            var bw = new BackgroundWorker();

            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_RunWorkerCompleted);
            bw.RunWorkerAsync();

            proStatus.IsIndeterminate = true;
            lblStatus.Text = SquidLanguage.Loading;
            proStatus.Visibility = Visibility.Visible;
            viewStatus.Visibility = Visibility.Visible;
            
            // Import stays disabled until bw_RunWorkerCompleted finds at least one preview row.
            this.btnImport.IsEnabled = false;
        }
        void bw_DoWork(object sender, DoWorkEventArgs e)
        {

            // Enumerates a copy of the keys, because assigning files[file] inside the loop would
            // otherwise invalidate the live key enumeration.
            foreach (string file in this.files.Keys.ToArray())
            {
                try
                {
                    MtpInfo.Format format;
                    using (var fileStream = File.OpenRead(file))
                    {
                        // The detection stream is closed here. The legacy branch opens a fresh
                        // stream, so its preview reads from offset zero no matter how far
                        // detection read.
                        format = MtpXFile.Detect(fileStream, new WindowsZipFactory());
                    }
                    if (format == MtpInfo.Format.MTPXLEGACY)
                    {
                        var mtpxImport = new MtpXFile(GoldfishLanguage.NoiseTools, new WindowsZipFactory());
                        mtpxImport.RequestPassword += MtpxImport_RequestPassword;
                        using (var fs = File.OpenRead(file))
                        {
                            this.measurements.AddRange(mtpxImport.ReadPreview(fs));
                        }
                        this.files[file] = mtpxImport;
                    }
                    else
                    {
                        // Every format other than the legacy one goes to Mtp2File, which reads the
                        // file by name and writes into the core's main database and audio path.
                        var mtpImport = new Mtp2File()
                        {
                            Database = this.core.MainDatabase, 
                            FileName = file,
                            AudioPath = this.core.AudioPath
                        };
                        this.measurements.AddRange(mtpImport.ReadPreview());
                        this.files[file] = mtpImport;
                    }
                }
                catch (IOException ex)
                {
                    // A file that fails here keeps a null value, and btnImport_Click then skips it
                    // because neither cast matches. Other exceptions are logged by the last
                    // handler, and the loop goes on to the remaining files.
                    Logger.Error(ex, "Error.Import", "Unable to read file", null);
                }
                catch (FormatException ex)
                {
                    Logger.Error(ex, "Error.Import", "File not valid", null);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error.Import", "Error while importing", null);
                }
            }
        }

        void bw_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Zero rows covers both files that all failed and files that held no measurements. The
            // window closes at once with an error, and Window_Closing allows it because
            // DialogResult is now set.
            if (this.measurements.Count == 0)
            {
                MessageBox.Show(
                    GoldfishLanguage.MTPFileCannotBeImported, 
                    GoldfishLanguage.NoiseTools, 
                    System.Windows.Forms.MessageBoxButtons.OK, 
                    System.Windows.Forms.MessageBoxIcon.Error);
                this.DialogResult = false;
                this.Close();
                return;
            }
            // BackgroundWorker raises this event on the thread that started it, here the UI
            // thread, so the controls can be updated directly.
            this.lstMeasurements.ItemsSource = this.measurements;
            this.proStatus.Visibility = Visibility.Hidden;
            this.viewStatus.Visibility = Visibility.Hidden;
            this.proStatus.IsIndeterminate = false;
            this.lblStatus.Text = "";
            this.btnImport.IsEnabled = true;
        }

        void MtpxImport_RequestPassword(object sender, EventArgs e)
        {
            // We were called from a background thread. Use the dispatcher to jump back to 
            // the UI thread.
            this.Dispatcher.Invoke(new Action(() =>
                {
                    var passwordInput = new PasswordInputBox();
                    // Passwords shorter than 8 characters trigger the length warning. If the
                    // dialog is cancelled, Password stays unset on the importer.
                    passwordInput.MinLength = 8;
                    passwordInput.LengthWarning = GoldfishLanguage.PasswordTooShort;
                    var result = passwordInput.ShowDialog(GoldfishLanguage.EnterPassword_, GoldfishLanguage.NoiseTools);
                    if (result.HasValue && result.Value)
                    {
                        ((MtpXFile)sender).Password = passwordInput.Password;
                    }
                }));
        }

        /// <summary>
        /// Files are imported one at a time in dictionary order, each awaited on a pool thread so
        /// the window keeps repainting. Entries whose value is null match neither cast and are
        /// skipped without counting as errors.
        /// </summary>
        private async void btnImport_Click(object sender, RoutedEventArgs e)
        {
            // Disabling both buttons, together with Window_Closing cancelling any close while
            // DialogResult is null, keeps the window open until the loop finishes.
            this.btnImport.IsEnabled = false;
            this.btnClose.IsEnabled = false;
            this.proStatus.Visibility = Visibility.Visible;
            this.viewStatus.Visibility = Visibility.Visible;
            this.timer.Start();
            bool error = false;
            foreach (var file in this.files)
            {
                try
                {
                    var mtpxImport = file.Value as MtpXFile;
                    if (mtpxImport != null)
                    {
                        this.currentImport = mtpxImport;
                        await Task.Run(() =>
                        {
                            using (var fileStream = File.OpenRead(file.Key))
                            {
                                mtpxImport.Import(fileStream, MtpInfo.ImportMode.REMOVEORIGINAL);
                            }
                            MtpDatabaseHelper.SendToDatabase(
                                mtpxImport.Instruments,
                                mtpxImport.Groups,
                                mtpxImport.OrganisationObjects,
                                mtpxImport.Measurements,
                                this.core.MainDatabase,
                                this.core,
                                this.recentDisplayNameOverride != null ? (string)this.recentDisplayNameOverride : Path.GetFileName(file.Key));
                        });
                    }
                    else
                    {
                        var mtpImport = file.Value as Mtp2File;
                        if (mtpImport != null)
                        {
                            this.currentImport = mtpImport;
                            await Task.Run(() =>
                            {
                                mtpImport.DoImport();
                                this.core.AddRecentlyImported(
                                    GoldfishLanguage.NoiseTools,
                                    this.recentDisplayNameOverride != null ? (string)this.recentDisplayNameOverride : Path.GetFileName(file.Key),
                                    mtpImport.measIdLookup.Values.ToArray());
                            });
                        }
                    }
                }
                catch (IOException ex)
                {
                    Logger.Error(ex, "Error.Import", "Unable to read file", null);
                    // A failure in one file sets the flag but does not stop the loop, so later
                    // files are still imported. The final message then reports failure even if
                    // some files succeeded.
                    error = true;
                }
                catch (FormatException ex)
                {
                    Logger.Error(ex, "Error.Import", "File not valid", null);
                    error = true;
                }
                catch (CryptographicException ex)
                {
                    Logger.Error(ex, "Error.Import", "Password incorrect", null);
                    error = true;
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Error.Import", "Error while importing", null);
                    error = true;
                }
            }
            if (error)
            {
                MessageBox.Show(GoldfishLanguage.MTPFileCannotBeImported_Password, GoldfishLanguage.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                this.DialogResult = false;
            }
            else
            {
                this.DialogResult = true;
            }
            this.Close();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a pool thread, so the UI update is marshalled
            // through the dispatcher.
            this.Dispatcher.Invoke(new Action(this.Update));
        }

        private void Update()
        {
            // Only MtpXFile and Mtp2File expose Status and Progress here. Any other value,
            // including null before the first import, leaves the display unchanged.
            var mtpxImport = this.currentImport as MtpXFile;
            if (mtpxImport != null)
            {
                this.lblStatus.Text = mtpxImport.Status;
                this.proStatus.Value = mtpxImport.Progress;
            }
            else
            {
                var mtpImport = this.currentImport as Mtp2File;
                if (mtpImport != null)
                {
                    this.lblStatus.Text = mtpImport.Status;
                    this.proStatus.Value = mtpImport.Progress;
                }
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // A null DialogResult means the close did not come from one of this window's own
            // paths, such as the title-bar button during loading or import, so it is refused.
            if (this.DialogResult == null)
            {
                e.Cancel = true;
                return;
            }
            this.timer.Stop();
            // Deletes every listed file whether the import succeeded, failed or was cancelled
            // through btnClose. Any failure to delete a file is ignored.
            if (this.deleteAfterImport)
            {
                foreach (var file in this.files)
                {
                    try
                    {
                        File.Delete(file.Key);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

    }
}
