/*
 * A window that packs the chosen measurements into an export file, optionally encrypted, with
 * options to include groups, people, places and projects, and audio. The measurement list can grow
 * by drag-and-drop and shrink with the Delete key, and these handlers and Window_Loaded enable the
 * Export button only while the grid has items. Export asks for a target file and, when encrypting,
 * a password. It then reads the measurements from the read-only database and writes the file on a
 * worker thread. Meanwhile a one-second timer copies the exporter's status and progress to the
 * window through the dispatcher, and the window closes when the export ends, after showing any
 * error.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;

using SolvoZo.Betta.Data.ImportExport;
using static SolvoZo.Betta.Data.ImportExport.MtpInfo;
using SolvoZo.Betta.Data.ImportExport.Zip;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Squid.Languages;
using SolvoZo.Betta.GUI;
using SolvoZo.SMS.Error;
using System.Timers;
using System.Threading.Tasks;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for Export.xaml
    /// </summary>
    public partial class Export : Window
    {
        private GoldfishCore core;
        /// <summary>
        /// A copy of the caller's list, so drops and deletions change only this window's
        /// collection.
        /// </summary>
        private List<GoldfishMeasurement> measurements;
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, which is why timer_Elapsed
        /// goes through the dispatcher. It is started only once an export is running.
        /// </summary>
        private Timer timer;

        /// <summary>
        /// Assigned before the timer starts, which Update relies on, since it reads Status and
        /// Progress from this object.
        /// </summary>
        private MtpXFile mtpxExport;

        public Export(GoldfishCore core, IList<GoldfishMeasurement> measurements)
        {
            InitializeComponent();

            this.core = core;
            this.measurements = new List<GoldfishMeasurement>(measurements);

            timer = new Timer();
            timer.Elapsed += timer_Elapsed;
            timer.Interval = 1000;

            // The grid first shows the list passed in; drops and deletions later rebind it to the
            // copied field.
            lstMeasurements.ItemsSource = measurements;

            this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            this.Title = Squid.Languages.Language.Export;
            btnClose.Content = Squid.Languages.Language.Cancel;
            btnExport.Content = Squid.Languages.Language.Export;
            grpOptions.Header = Goldfish.Languages.Language.ExportOptions;
            chkGroups.Content = Goldfish.Languages.Language.IncludeGroups;
            chkOrgs.Content = Goldfish.Languages.Language.IncludePeoplePlacesProjects;
            chkAudio.Content = Goldfish.Languages.Language.IncludeAudio;
            chkEncrypt.Content = Goldfish.Languages.Language.EncryptMeasurements;

            lstMeasurements.Columns[0].Header = Squid.Languages.Language.Time;
            lstMeasurements.Columns[1].Header = Squid.Languages.Language.Name;
            lstMeasurements.Columns[2].Header = Squid.Languages.Language.Type;
            lstMeasurements.Columns[3].Header = Squid.Languages.Language.Instrument;
            lstMeasurements.Columns[4].Header = Squid.Languages.Language.Group;
            lstMeasurements.Columns[5].Header = Goldfish.Languages.Language.Place;
            lstMeasurements.Columns[6].Header = Goldfish.Languages.Language.Person;
            lstMeasurements.Columns[7].Header = Goldfish.Languages.Language.Project;
        }

        private async void btnExport_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.SaveFileDialog sfd = new System.Windows.Forms.SaveFileDialog();
            sfd.DefaultExt = "ampf";
            sfd.InitialDirectory = Betta.GUI.ExportHelper.LastExportDirectory;
            sfd.OverwritePrompt = true;
            sfd.FileName = Squid.Languages.Language.Export;
            sfd.Filter = Goldfish.Languages.Language.MtpFileFilter;

            // If the save dialog is cancelled, nothing happens and the window stays open.
            if (sfd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                ExportHelper.LastExportDirectory = System.IO.Path.GetDirectoryName(sfd.FileName);

                mtpxExport = new MtpXFile("NoiseTools", new WindowsZipFactory());
                bool includeAudio = chkAudio.IsChecked.Value;
                bool includeGroups = chkGroups.IsChecked.Value;
                bool includeOrgs = chkOrgs.IsChecked.Value;

                // Encryption uses AES-256 with a password of at least 8 characters. Cancelling the
                // password box returns before any progress is shown or the button is disabled,
                // leaving the window open.
                if (chkEncrypt.IsChecked.Value)
                {
                    mtpxExport.EncryptionType = EncryptionType.AES256;

                    PasswordInputBox pib = new PasswordInputBox();
                    pib.MinLength = 8;
                    pib.LengthWarning = Goldfish.Languages.Language.PasswordTooShort;
                    bool? pibResult = pib.ShowDialog(Goldfish.Languages.Language.EnterPassword_, Goldfish.Languages.Language.NoiseTools);
                    if (pibResult.HasValue && pibResult.Value)
                    {
                        mtpxExport.Password = pib.Password;
                    }
                    else
                    {
                        return;
                    }
                }

                proStatus.Visibility = Visibility.Visible;
                viewStatus.Visibility = Visibility.Visible;

                // Export stays disabled from here until the window closes.
                btnExport.IsEnabled = false;

                timer.Start();

                // Errors from the worker are carried back in this variable so that the message box
                // is shown on the UI thread after the await.
                Exception exportError = null;
                await Task.Run(() =>
                {
                    try
                    {
                        List<MtpInfo.Instrument> instruments;
                        List<MtpInfo.Group> groups;
                        List<OrganisationObject> organisationObjects;

                        // Duplicate ids are removed before the query. The out lists receive the
                        // instruments, groups and organisation objects packed with the
                        // measurements. The include flags were read on the UI thread above,
                        // because WPF controls cannot be read from this worker thread.
                        IList<Betta.Data.Measurement> measurementPackages = MtpDatabaseHelper.GetFromDatabase(measurements.Select(m => m.Id).Distinct().ToArray(),
                            out instruments, out groups, out organisationObjects, core.MainDatabaseReadOnly, includeAudio, includeGroups, includeOrgs, core.AudioPath);

                        mtpxExport.Instruments = instruments;
                        mtpxExport.Groups = groups;
                        mtpxExport.OrganisationObjects = organisationObjects;
                        mtpxExport.Measurements = measurementPackages;

                        // File.Create overwrites an existing file; the save dialog has already
                        // asked about overwriting.
                        using (FileStream fs = File.Create(sfd.FileName))
                        {
                            mtpxExport.Export(fs);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged and shown to the user below before the window closes.
                        Logger.Error(ex, "Export.Error", "Error exporting to mtp", null);
                        exportError = ex;
                    }
                });

                if (exportError != null)
                {
                    MessageBox.Show(this, exportError.Message, Squid.Languages.Language.Export, MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // The window closes whether or not the export succeeded.
                Close();
            }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Marshals to the UI thread; Invoke blocks the timer thread until Update has finished.
            this.Dispatcher.Invoke(new Action(Update));
        }

        private void Update()
        {
            lblStatus.Text = mtpxExport.Status;
            proStatus.Value = mtpxExport.Progress;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            timer.Stop();
        }

        private void lstMeasurements_Drop(object sender, DragEventArgs e)
        {
            // Accepts only data offered as a List<GoldfishMeasurement>; anything else gives null,
            // and the drop is left unhandled.
            List<GoldfishMeasurement> newMeasurements = (List<GoldfishMeasurement>)e.Data.GetData(typeof(List<GoldfishMeasurement>));

            if (newMeasurements != null && newMeasurements.Count > 0)
            {
                measurements.AddRange(newMeasurements);

                // Distinct removes repeats using GoldfishMeasurement's equality and builds a new
                // list, so the grid is rebound to that new list.
                measurements = measurements.Distinct().ToList();
                lstMeasurements.ItemsSource = measurements;
                lstMeasurements.Rebind();

                e.Handled = true;

                if (lstMeasurements.Items.Count == 0)
                {
                    btnExport.IsEnabled = false;
                }
                else
                {
                    btnExport.IsEnabled = true;
                }
            }
        }

        private void lstMeasurements_KeyUp(object sender, KeyEventArgs e)
        {
            // Delete removes only the single selected item, then rebinds and re-checks whether
            // Export can stay enabled.
            if (e.Key == Key.Delete && lstMeasurements.SelectedItem != null)
            {
                measurements.Remove((GoldfishMeasurement)lstMeasurements.SelectedItem);
                lstMeasurements.ItemsSource = measurements;
                lstMeasurements.Rebind();

                if (lstMeasurements.Items.Count == 0)
                {
                    btnExport.IsEnabled = false;
                }
                else
                {
                    btnExport.IsEnabled = true;
                }
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Disables Export when the window opens with no measurements.
            if (lstMeasurements.Items.Count == 0)
            {
                btnExport.IsEnabled = false;
            }
            else
            {
                btnExport.IsEnabled = true;
            }
        }


    }
}
