/*
 * Lets the user move audio storage to one of three modes and hands the choice back to the caller.
 * The caller reads it from NewSettings after DialogResult becomes true. The constructor takes the
 * current settings, the audio size and two candidate paths. Window_Loaded uses them to label the
 * controls and preselect the current mode, and the radio handlers keep the path box, browse button
 * and compression option in step with the selected mode. On OK, the path in the text box is
 * checked for a network location and for free space, and then the settings are built from
 * whichever radio button is selected.
 */
using static SolvoZo.Betta.Audio.AudioManager;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Squid.Languages;
using System;
using System.IO;
using System.Windows;

using CGL = SolvoZo.Goldfish.Languages;
using CSL = SolvoZo.Squid.Languages;
using Forms = System.Windows.Forms;
namespace SolvoZo.Goldfish.Client.Settings
{
    public partial class ConvertAudioStorage : Window
    {
        /// <summary>
        /// This class assigns it only when OK accepts a mode, so after Cancel it keeps whatever
        /// value it had before.
        /// </summary>
        public AMSettings NewSettings { get; set; }
        private AMSettings oldSettings;
        /// <summary>
        /// It is compared against free space in mebibytes, so it has to be in that unit; OK asks
        /// for at least 20% more free space than this.
        /// </summary>
        private double audioSize;
        private string sharedFolderPath;
        private string defaultLocalPath;


        public ConvertAudioStorage(AMSettings oldSettings, double audioSize, string sharedFolderPath, string defaultLocalPath)
        {
            InitializeComponent();
            this.oldSettings = oldSettings;
            this.audioSize = audioSize;
            this.sharedFolderPath = sharedFolderPath;
            this.defaultLocalPath = defaultLocalPath;
        }

        /// <summary>
        /// Only the Full mode shows the stored path. Shared and Linked show defaultLocalPath with
        /// the path box and browse button disabled, and Shared also disables the compression group.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            this.Title = CGL.Language.StorageManager;
            this.btnOK.Content = CSL.Language.OK;
            this.btnCancel.Content = CSL.Language.Cancel;
            this.btnBrowse.Content = CSL.Language.Browse;
            this.lblSelectAudioLocation.Text = CGL.Language.SelectAudioLocation;
            this.radShared.Content = CGL.Language.MultipleFiles + " - " + CGL.Language.SharedFolder;
            this.lblSharedDescription.Text = CGL.Language.SharedFolderDescription;
            this.radLocal.Content = CGL.Language.SingleFile + " - " + CGL.Language.LinkedToDatabase;
            this.lblLocalDescription.Text = CGL.Language.LinkedToDatabaseDescription;
            this.radExact.Content = CGL.Language.SingleFile + " - " + CGL.Language.OtherFolder;
            this.lblExactDescription.Text = CGL.Language.OtherFolderDescription;
            this.chkCompression.Content = CGL.Language.EnableCompression;
            this.lblCompressionDescription.Text = CGL.Language.EnableCompressionDescription;

            switch (oldSettings.Mode)
            {
                case AudioStorageMode.Shared:
                    this.radShared.IsChecked = true;
                    this.grdCompression.IsEnabled = false;
                    this.txtPath.Text = defaultLocalPath;
                    this.txtPath.IsEnabled = false;
                    this.btnBrowse.IsEnabled = false;
                    break;
                case AudioStorageMode.Linked:
                    this.radLocal.IsChecked = true;
                    this.grdCompression.IsEnabled = true;
                    this.txtPath.Text = defaultLocalPath;
                    this.txtPath.IsEnabled = false;
                    this.btnBrowse.IsEnabled = false;
                    break;
                case AudioStorageMode.Full:
                    this.radExact.IsChecked = true;
                    this.txtPath.Text = oldSettings.Path;
                    this.grdCompression.IsEnabled = true;
                    break;
            }
            // Setting the radio buttons above can run their Checked handlers, which change the
            // checkbox; assigning it last makes the stored value win.
            this.chkCompression.IsChecked = oldSettings.IsCompressed;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // For a UNC path such as \\server\share\a.crnta the root is \\server\share and the
            // network branch runs; for C:\x\a.crnta the root is C:\.
            string root = Path.GetPathRoot(txtPath.Text);
            // UNC paths get only the warning, and the free-space check below is skipped for them.
            // Button2 makes No the default, and answering No returns while the window stays open
            // for another choice.
            if (root.StartsWith(@"\\"))
            {
                // Network drive
                if (Forms.MessageBox.Show(CGL.Language.AudioNetworkDriveWarning, CGL.Language.NoiseTools, Forms.MessageBoxButtons.YesNo, Forms.MessageBoxIcon.Warning, Forms.MessageBoxDefaultButton.Button2) == Forms.DialogResult.No)
                    return;
            }
            else
            {
                // Local drive
                try
                {
                    // If the root is empty (a relative path gives "") or the drive cannot be
                    // queried, the exceptions caught below skip both checks and the settings are
                    // still built.
                    DriveInfo drive = new DriveInfo(root);
                    if (drive.DriveType == DriveType.Network)
                    {
                        if (Forms.MessageBox.Show(CGL.Language.AudioNetworkDriveWarning, CGL.Language.NoiseTools, Forms.MessageBoxButtons.YesNo, Forms.MessageBoxIcon.Warning, Forms.MessageBoxDefaultButton.Button2) == Forms.DialogResult.No)
                            return;
                    }
                    // Bytes become mebibytes, so with audioSize 1000 the drive needs more than
                    // 1200; a drive with 1100 free shows the error and OK does nothing more.
                    double availableFreeSpace = (double)(drive.AvailableFreeSpace) / 1024 / 1024;
                    if (audioSize * 1.2 > availableFreeSpace)
                    {
                        Forms.MessageBox.Show(CGL.Language.AudioDiskSpaceWarning, CGL.Language.NoiseTools, Forms.MessageBoxButtons.OK, Forms.MessageBoxIcon.Error);
                        return;
                    }
                }
                catch (ArgumentException) { }
                catch (IOException) { }
            }
            // Shared ignores the text box and compression and uses sharedFolderPath uncompressed;
            // Linked uses defaultLocalPath; only Full takes the typed path. If no button is
            // checked, DialogResult stays unset and the window stays open.
            if (this.radShared.IsChecked.Value)
            {
                NewSettings = new AMSettings() { Mode = AudioStorageMode.Shared, Path = sharedFolderPath, IsCompressed = false };
                this.DialogResult = true;
            }
            else if (this.radLocal.IsChecked.Value)
            {
                NewSettings = new AMSettings() { Mode = AudioStorageMode.Linked, Path = defaultLocalPath, IsCompressed = this.chkCompression.IsChecked.Value };
                this.DialogResult = true;
            }
            else if (this.radExact.IsChecked.Value)
            {
                NewSettings = new AMSettings() { Mode = AudioStorageMode.Full, Path = txtPath.Text, IsCompressed = this.chkCompression.IsChecked.Value };
                this.DialogResult = true;
            }
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            // Opens in the folder and with the file name of defaultLocalPath. A chosen name that
            // does not end in the exact lowercase ".crnta" leaves the text box unchanged.
            Forms.SaveFileDialog dlg = new Forms.SaveFileDialog();
            dlg.DefaultExt = "crnta";
            dlg.Filter = "NoiseTools Audio files|*.crnta";
            dlg.FileName = Path.GetFileName(defaultLocalPath);
            dlg.InitialDirectory = Path.GetDirectoryName(defaultLocalPath);
            if (dlg.ShowDialog() == Forms.DialogResult.OK && dlg.FileName.EndsWith(".crnta"))
            {
                txtPath.Text = dlg.FileName;
            }
        }

        /// <summary>
        /// Only the Full mode allows editing the path; unchecking it disables the box again, but
        /// its text stays.
        /// </summary>
        private void radExact_Checked(object sender, RoutedEventArgs e)
        {
            this.txtPath.IsEnabled = true;
            this.btnBrowse.IsEnabled = true;
        }

        private void radExact_Unchecked(object sender, RoutedEventArgs e)
        {
            this.txtPath.IsEnabled = false;
            this.btnBrowse.IsEnabled = false;
        }

        /// <summary>
        /// Shared storage is never compressed, so the option is cleared and locked; leaving Shared
        /// turns compression back on as the default.
        /// </summary>
        private void radShared_Checked(object sender, RoutedEventArgs e)
        {
            this.grdCompression.IsEnabled = false;
            this.chkCompression.IsChecked = false;
        }

        private void radShared_Unchecked(object sender, RoutedEventArgs e)
        {
            this.grdCompression.IsEnabled = true;
            this.chkCompression.IsChecked = true;
        }
    }
}
