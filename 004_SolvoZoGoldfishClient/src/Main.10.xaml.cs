using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.GUI.Triggers;
using SolvoZo.Betta.Instrument;
using SolvoZo.Goldfish.Client.Group;
using SolvoZo.Goldfish.Client.Measurement;
using SolvoZo.GUILibrary;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// The jobs that the command line (Program, then ProcessCommandLineArguments), the common tasks
    /// and the cloud links hand to the main window, which its other parts call and no part holds.
    /// </summary>
    public partial class Main
    {
        /// <summary>
        /// Imports the measurements of a transfer package (/import, a bare .mtp file, a shared cloud
        /// file, the sample data) through the import window. deleteAfterImport removes the file
        /// once imported (a downloaded copy); recentDisplayNameOverride names the import in the
        /// recently imported tree.
        /// </summary>
        internal void DoMTPImport(string file, bool deleteAfterImport, string recentDisplayNameOverride = null)
        {
            DoMTPImport(new List<string> { file }, deleteAfterImport, recentDisplayNameOverride);
        }

        internal void DoMTPImport(IList<string> files, bool deleteAfterImport, string recentDisplayNameOverride = null)
        {
            Import import = new Import(core, files, deleteAfterImport, recentDisplayNameOverride);
            import.Owner = this;
            import.ShowDialog();
            PopulateTrees();
        }

        /// <summary>
        /// Opens the given database file (/open, a bare database file, or the database of a .crnta
        /// audio store) in place of the current one and fills the trees from it.
        /// </summary>
        private void OpenDatabaseFile(string file)
        {
            core.Reload(file, null);
            PopulateTrees();
        }

        /// <summary>
        /// /task Download: the download window of the first connected instrument; none is shown
        /// when no instrument is connected.
        /// </summary>
        private void DoDownloadTask()
        {
            Download.ShowWindow(this, core, core.ConnectedInstrumentsList.FirstOrDefault());
        }

        /// <summary>
        /// /task Configure: the configure window of the first connected instrument, behind the
        /// instrument configuration password when one is set, with the settings page of the plug-in
        /// whose type is the instrument's.
        /// </summary>
        private void DoConfigureTask()
        {
            SLM instrument = core.ConnectedInstrumentsList.FirstOrDefault();
            if (instrument == null)
            {
                return;
            }
            if (!string.IsNullOrEmpty(core.Settings.InstrumentConfigPassword))
            {
                PasswordInputBox pwdInput = new PasswordInputBox();
                pwdInput.ShowDialog(SolvoZo.Goldfish.Languages.Language.EnterPassword_, SolvoZo.Goldfish.Languages.Language.NoiseTools);
                if (pwdInput.Password != core.Settings.InstrumentConfigPassword)
                {
                    return;
                }
            }
            InstrumentSettings configDialog = plugins.InstrumentSettingsPlugins.Where(x => x.Type == instrument.InstrumentTypeName).Select(x => x.Create(core, instrument)).FirstOrDefault();
            if (configDialog != null)
            {
                InstrumentConfigure.ShowWindow(core, instrument, configDialog);
            }
        }

        /// <summary>
        /// File, Open: a database, audio store, transfer package or link file, handled as the same
        /// file given on the command line.
        /// </summary>
        private void mnuOpen_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = Squid.Languages.Language.Open + " (*.piapd;*.crnta;*.mtp;*.ntlink)|*.piapd;*.crnta;*.mtp;*.ntlink";
            if (dialog.ShowDialog(this) == true)
            {
                ProcessCommandLineArguments(new string[] { dialog.FileName });
            }
        }

        private void mnuImportMTP_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Multiselect = true;
            dialog.Filter = new SolvoZo.Betta.Data.ImportExport.MtpImportExport().Name + " (*.mtp;*." + GoldfishCore.TRANSFER_FILE_EXTENSION + ")|*.mtp;*." + GoldfishCore.TRANSFER_FILE_EXTENSION;
            if (dialog.ShowDialog(this) == true)
            {
                DoMTPImport(dialog.FileNames, false);
            }
        }

        private void mnuLanguage_Click(object sender, RoutedEventArgs e)
        {
            Settings.ChangeLanguage dialog = new Settings.ChangeLanguage(core);
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        private void mnuTStorage_Click(object sender, RoutedEventArgs e)
        {
            Settings.StorageManager storageManager = new Settings.StorageManager(core, this);
            storageManager.ShowDialog();
        }

        private void mnuCloud_Click(object sender, RoutedEventArgs e)
        {
            OptimusCloudSettings optimusCloudSettings = new OptimusCloudSettings(core);
            optimusCloudSettings.ShowDialog();
        }

        private void mnuTemplateEditor_Click(object sender, RoutedEventArgs e)
        {
            TriggerTemplateLibrary.Show(core, NoiseSystem.Unknown);
        }

        private void mnuSampleData_Click(object sender, RoutedEventArgs e)
        {
            ExampleData exampleData = new ExampleData(this);
            exampleData.ShowDialog();
        }

        private void mnuCalSpeakers_Click(object sender, RoutedEventArgs e)
        {
            CalibrateSpeakers calibrateSpeakers = new CalibrateSpeakers(core);
            calibrateSpeakers.Owner = this;
            calibrateSpeakers.ShowDialog();
        }

        /// <summary>
        /// View menu: the ticks show the current modes.
        /// </summary>
        private void mnuView_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            mnuShow2DecimalPlaces.IsChecked = Show2DecimalPlaces;
        }

        /// <summary>
        /// Small screen mode (the item's tick, set by the user or at start on a small screen) goes
        /// to every open measurement and group and is kept for the next start.
        /// </summary>
        private void mnuSmallScreen_Click(object sender, RoutedEventArgs e)
        {
            formState.State["SmallScreenMode"] = mnuSmallScreen.IsChecked.ToString();
            foreach (TabItem tab in tabMeasurements.Items.OfType<TabItem>())
            {
                if (tab.Content is MeasurementControl measurementControl)
                {
                    measurementControl.SmallScreenMode = mnuSmallScreen.IsChecked;
                }
                else if (tab.Content is GroupControl groupControl)
                {
                    groupControl.SmallScreenMode = mnuSmallScreen.IsChecked;
                }
            }
        }

        /// <summary>
        /// The number of deleted measurements on the counter of the deleted button, hidden when
        /// there are none.
        /// </summary>
        private void ShowDeletedCount()
        {
            int count = core.GetDeletedMeasurements().Count;
            lblDeleted.Text = count.ToString();
            bdrDeleted.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A feed of the news menu (its address in the item's Tag) becomes the news shown.
        /// </summary>
        private void FeedMenu_Click(object sender, RoutedEventArgs e)
        {
            currentNewsUrl = (string)((MenuItem)sender).Tag;
            if (wcNews != null)
            {
                wcNews.DownloadFileAsync(new System.Uri(currentNewsUrl), GoldfishCore.MAIN_PATH + "news.xml.tmp");
            }
        }
    }
}
