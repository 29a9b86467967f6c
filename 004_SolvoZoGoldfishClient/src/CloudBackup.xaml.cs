/*
 * Dialog that lists the given measurements and sends them to cloud storage with or without their
 * audio, following the checkbox. The normal button queues them on core.CloudSync and closes at
 * once. In share mode a second button awaits a temporary upload and closes only when it succeeds.
 * StoredAsTemp tells the caller which of the two paths ran when DialogResult is true, and Cancel
 * closes with false.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Goldfish.Data;
using System.Windows.Threading;

namespace SolvoZo.Goldfish.Client
{
    public partial class CloudBackup : Window
    {
        /// <summary>
        /// False after a queued backup and true after a temporary upload; the caller should read it
        /// only when DialogResult is true.
        /// </summary>
        public bool StoredAsTemp { get; set; }

        private GoldfishCore core;
        private IList<GoldfishMeasurement> measurements;
        private bool shareMode;

        public CloudBackup(GoldfishCore core, IList<GoldfishMeasurement> measurements, bool shareMode = false)
        {
            InitializeComponent();
            this.core = core;
            this.measurements = measurements;
            this.shareMode = shareMode;
        }

        /// <summary>
        /// The temporary-upload button is hidden unless the dialog is in share mode, where the main
        /// button is also relabelled as a backup.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = Languages.Language.BackupToCloud;
            Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            lblDescription.Content = Languages.Language.CloudBackupDescription;
            chkAudio.Content = Languages.Language.IncludeAudio;
            btnOk.Content = Squid.Languages.Language.OK;
            btnOk_Temp.Content = Languages.Language.Temporary;
            btnOk_Temp.Visibility = Visibility.Hidden;
            btnCancel.Content = Squid.Languages.Language.Cancel;
            proStatus.IsIndeterminate = true;
            lblStatus.Text = Languages.Language.Uploading;

            lstMeasurements.ItemsSource = measurements;

            if (shareMode == true)
            {
                btnOk.Content = Squid.Languages.Language.Backup;
                btnOk_Temp.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// AddManual only queues the upload, so the dialog closes without waiting for the transfer
        /// to finish.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            core.CloudSync.AddManual(measurements, chkAudio.IsChecked.Value);

            System.Windows.Forms.MessageBox.Show("These Measurements are now being uploaded to Optimus Cloud.\nThe status is shown on the cloud icon in the bottom right corner.",
                Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            this.StoredAsTemp = false;
            this.DialogResult = true;
            this.Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Every button is disabled and the progress panel shown until AddTemporary completes, so
        /// the dialog cannot be closed or started again during the upload.
        /// </summary>
        private async void btnOk_Temp_Click(object sender, RoutedEventArgs e)
        {
            // disable buttons whilst the long process of uploading temporarily takes place
            grdProgress.Visibility = Visibility.Visible;
            btnOk.IsEnabled = false;
            btnOk_Temp.IsEnabled = false;
            btnCancel.IsEnabled = false;

            // upload
            try
            {
                await core.CloudSync.AddTemporary(measurements, chkAudio.IsChecked.Value);
            }
            catch (Exception ex)
            {
                // On failure the controls are restored and the message shown, and the dialog stays
                // open so the user can retry or cancel.
                grdProgress.Visibility = Visibility.Collapsed;
                btnOk.IsEnabled = true;
                btnOk_Temp.IsEnabled = true;
                btnCancel.IsEnabled = true;
                System.Windows.Forms.MessageBox.Show(ex.Message,
                    Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            // done
            this.StoredAsTemp = true;
            this.DialogResult = true;
            this.Close();
        }
    }
}
