using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.GUI.Triggers;
using SolvoZo.Betta.Instrument;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Client.Group;
using SolvoZo.Goldfish.Client.Measurement;
using SolvoZo.GUILibrary;
using Telerik.Windows.Controls;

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
            if (ReloadDatabase(file, -1))
            {
                PopulateTrees();
            }
        }

        /// <summary>
        /// Opens a database (the file, or when file is null the one of that index in the settings)
        /// once it checks as the start checks it; else shows the language's message for its state.
        /// </summary>
        private bool ReloadDatabase(string file, int database)
        {
            string message = Settings.Databases.Reload(core, file, database);
            if (message != null)
            {
                MessageBox.Show(this, message, SolvoZo.Goldfish.Languages.Language.NoiseTools, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            else
            {
                status.Text = file ?? core.Databases[database].Path;
            }
            return message == null;
        }

        /// <summary>
        /// /task Download or Configure that found no instrument connected (on a cold start the
        /// core's first search runs 5 s after it starts): the start page's poll runs it when it
        /// gets the first instrument.
        /// </summary>
        private System.Action taskOnInstrument;

        /// <summary>
        /// /task Download: the download window of the first connected instrument; with none
        /// connected yet, once one is.
        /// </summary>
        private void DoDownloadTask()
        {
            SLM instrument = core.ConnectedInstrumentsList.FirstOrDefault();
            if (instrument == null)
            {
                taskOnInstrument = DoDownloadTask;
                return;
            }
            Download.ShowWindow(this, core, instrument);
        }

        /// <summary>
        /// /task Configure: the configure window of the first connected instrument (with none
        /// connected yet, once one is), behind the instrument configuration password when one is
        /// set, with the settings page of the plug-in whose type is the instrument's.
        /// </summary>
        private void DoConfigureTask()
        {
            SLM instrument = core.ConnectedInstrumentsList.FirstOrDefault();
            if (instrument == null)
            {
                taskOnInstrument = DoConfigureTask;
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
            Settings.OptimusCloudSettings optimusCloudSettings = new Settings.OptimusCloudSettings(core);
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
        /// A feed of the news menu (its address in the item's Tag) becomes the news shown. An
        /// address that is no URI, or a download still running, is logged as the start's is.
        /// </summary>
        private void FeedMenu_Click(object sender, RoutedEventArgs e)
        {
            currentNewsUrl = (string)((MenuItem)sender).Tag;
            if (wcNews != null)
            {
                try
                {
                    wcNews.DownloadFileAsync(new System.Uri(currentNewsUrl), GoldfishCore.MAIN_PATH + "news.xml.tmp");
                }
                catch (System.Exception ex)
                {
                    SolvoZo.SMS.Error.Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                }
            }
        }

        /// <summary>
        /// The organisation tab, shown and selected; its view gets the core, this window, which
        /// it needs to list and to open what it shows, and every measurement not deleted, which it
        /// sorts under their places, people and projects.
        /// </summary>
        private void ShowOrganisationTab()
        {
            organisationView.Core = core;
            organisationView.MainWindow = this;
            IList<GoldfishMeasurement> deleted = core.GetDeletedMeasurements();
            organisationView.AllMeasurements = core.LoadMeasurements(GoldfishMeasurementLoadingType.All, TimeSpan.Zero)
                .Where(m => !deleted.Any(d => d.Id == m.Id)).ToList();
            tabOrg.Visibility = Visibility.Visible;
            tabMeasurements.SelectedItem = tabOrg;
            organisationView.Refresh();
        }

        /// <summary>
        /// The calibration tab, shown and selected; its view is loaded from the core the first time.
        /// </summary>
        private void ShowCalibrationTab()
        {
            if (tabCalibration.Visibility != Visibility.Visible)
            {
                calibrations.Initialise(core);
            }
            tabCalibration.Visibility = Visibility.Visible;
            tabMeasurements.SelectedItem = tabCalibration;
        }

        /// <summary>
        /// The advanced search tab, shown and selected.
        /// </summary>
        private void ShowAdvancedSearchTab()
        {
            tabSearch.Visibility = Visibility.Visible;
            tabMeasurements.SelectedItem = tabSearch;
        }

        private void btnOrgView_Click(object sender, RoutedEventArgs e)
        {
            ShowOrganisationTab();
        }

        private void btnCalView_Click(object sender, RoutedEventArgs e)
        {
            ShowCalibrationTab();
        }

        /// <summary>
        /// The fixed tabs (organisation, calibration, search) are hidden when closed, not removed,
        /// and the start tab is shown again.
        /// </summary>
        private void tabOrg_Closed(object sender, RoutedEventArgs e)
        {
            tabOrg.Visibility = Visibility.Collapsed;
            tabMeasurements.SelectedItem = tabStart;
        }

        private void tabCalibrations_Closed(object sender, RoutedEventArgs e)
        {
            tabCalibration.Visibility = Visibility.Collapsed;
            tabMeasurements.SelectedItem = tabStart;
        }

        private void tabSearch_Closed(object sender, RoutedEventArgs e)
        {
            tabSearch.Visibility = Visibility.Collapsed;
            tabMeasurements.SelectedItem = tabStart;
        }

        /// <summary>
        /// A common task's link shows the task's text and description.
        /// </summary>
        private void TaskLink_Loaded(object sender, RoutedEventArgs e)
        {
            BulletLinkControl link = (BulletLinkControl)sender;
            if (link.Tag is SolvoZo.Betta.Extra.CommonTasks.Task task)
            {
                link.Text = task.Text;
                link.Description = task.Description;
            }
        }

        /// <summary>
        /// Closes every measurement and group tab of this window, each through its own Close, so
        /// that TabItem_Closed lets go of what it showed.
        /// </summary>
        private void CloseAll()
        {
            foreach (ClosableTabItem tab in tabMeasurements.Items.OfType<ClosableTabItem>().Where(x => x.Content is MeasurementControl || x.Content is GroupControl).ToList())
            {
                tab.Close();
            }
        }

        /// <summary>
        /// Shares the width the fixed tabs leave among the measurement and group tabs, so that
        /// many open tabs stay on one row.
        /// </summary>
        private void ResizeTabs()
        {
            List<TabItem> tabs = tabMeasurements.Items.OfType<TabItem>().Where(x => x.Content is MeasurementControl || x.Content is GroupControl).ToList();
            if (tabs.Count == 0 || tabMeasurements.ActualWidth <= 0)
            {
                return;
            }
            double fixedWidth = tabMeasurements.Items.OfType<TabItem>().Except(tabs).Where(x => x.Visibility == Visibility.Visible).Sum(x => x.ActualWidth);
            double width = System.Math.Max(0, (tabMeasurements.ActualWidth - fixedWidth) / tabs.Count);
            foreach (TabItem tab in tabs)
            {
                tab.MaxWidth = width;
            }
        }

        private void tabMeasurements_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ResizeTabs();
        }

        /// <summary>
        /// Files dropped on the window are handled one by one as a file given on the command line
        /// (a transfer package is imported, a database opened ...).
        /// </summary>
        private void Window_Drop(object sender, DragEventArgs e)
        {
            // A tab dragged out of this window or a pop-out window comes back as a tab here.
            if (e.Data.GetData(typeof(Helper.TabDragDataObject)) is Helper.TabDragDataObject tdo)
            {
                tdo.dragSuccessful = true;
                AddTab(tdo.cti);
                return;
            }
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files)
            {
                foreach (string file in files)
                {
                    ProcessCommandLineArguments(new string[] { file });
                }
            }
        }

        /// <summary>
        /// Recent: the tree of the recorded (0), used (1) or imported (2) measurements.
        /// </summary>
        private void cmbRecentView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (rTreeRecent == null || rTreeRecentUsed == null || rTreeRecentImported == null)
            {
                return;
            }
            rTreeRecent.Visibility = cmbRecentView.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            rTreeRecentUsed.Visibility = cmbRecentView.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
            rTreeRecentImported.Visibility = cmbRecentView.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// After an import the recently imported measurements are shown.
        /// </summary>
        private void ShowRecentlyImportedTree()
        {
            expRecent.IsExpanded = true;
            cmbRecentView.SelectedIndex = 2;
        }

        /// <summary>
        /// All measurements: the tree by date (0) or by group (1).
        /// </summary>
        private void cmbAllView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (rTreeAllDate == null || rTreeAllGroup == null)
            {
                return;
            }
            rTreeAllDate.Visibility = cmbAllView.SelectedIndex == 1 ? Visibility.Collapsed : Visibility.Visible;
            rTreeAllGroup.Visibility = cmbAllView.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Enter in the search box runs the simple search.
        /// </summary>
        private void txtSearch_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                btnSearch_Click(sender, null);
            }
        }

        /// <summary>
        /// Help, Knowledgebase: the manual's web page (the address the command-line help names).
        /// </summary>
        private void mnuManual_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("https://vendor.example/support");
            }
            catch (System.Exception ex)
            {
                SolvoZo.SMS.Error.Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
            }
        }

        /// <summary>
        /// Help, Check for Updates: the update program QuanoVia, installed beside this one, which
        /// checks the registered software (this program registers itself in Load).
        /// </summary>
        private void MenuCheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "QuanoVia.exe"));
            }
            catch (System.Exception ex)
            {
                SolvoZo.SMS.Error.Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
            }
        }

        /// <summary>
        /// After measurements were added, deleted or moved: the trees and the deleted counter are
        /// filled again.
        /// </summary>
        internal void RefreshMeasurementLists()
        {
            PopulateTrees();
            ShowDeletedCount();
        }

        /// <summary>
        /// Opens the tree along a node's path (its FullPath: the headers from the top, joined by
        /// '\'), so that the branch the user worked in stays open after the trees are refilled.
        /// It stops where a level has no such node.
        /// </summary>
        private void ExpandTreeByPath(RadTreeView tree, string path)
        {
            ItemsControl parent = tree;
            foreach (string header in path.Split('\\'))
            {
                tree.UpdateLayout();
                RadTreeViewItem item = parent.Items.Cast<object>()
                    .Select(x => parent.ItemContainerGenerator.ContainerFromItem(x) as RadTreeViewItem)
                    .FirstOrDefault(x => x != null && System.Convert.ToString(x.Header) == header);
                if (item == null)
                {
                    return;
                }
                item.IsExpanded = true;
                parent = item;
            }
        }

        private void btnOpenAsGroup_Click(object sender, RoutedEventArgs e)
        {
            TreeMenu_OpenAsGroup(sender, e);
        }

        /// <summary>
        /// Tools, Export: the export window with the measurements selected in the current tree.
        /// </summary>
        private void mnuExport_Click(object sender, RoutedEventArgs e)
        {
            IList<GoldfishMeasurement> measurements = currentTree == null ? new List<GoldfishMeasurement>() : currentTree.SelectedItems.OfType<GoldfishMeasurement>().ToList();
            Export export = new Export(core, measurements);
            export.Owner = this;
            export.ShowDialog();
        }

        /// <summary>
        /// The measurements selected in the advanced search results.
        /// </summary>
        private List<GoldfishMeasurement> SelectedSearchMeasurements()
        {
            return gridSearchMeasurements.SelectedItems.OfType<GoldfishMeasurement>().ToList();
        }

        private void mnuOpenSearch_Click(object sender, RoutedEventArgs e)
        {
            foreach (GoldfishMeasurement measurement in SelectedSearchMeasurements())
            {
                OpenMeasurement(measurement);
            }
        }

        private void gridSearchMeasurements_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            mnuOpenSearch_Click(sender, e);
        }

        private void mnuGridGroupSearch_Click(object sender, RoutedEventArgs e)
        {
            List<GoldfishMeasurement> measurements = SelectedSearchMeasurements();
            if (measurements.Count > 0)
            {
                OpenAsTempGroup(SolvoZo.Goldfish.Languages.Language.AdvancedSearch, measurements);
            }
        }

        private void mnuGridExportSearch_Click(object sender, RoutedEventArgs e)
        {
            Export export = new Export(core, SelectedSearchMeasurements());
            export.Owner = this;
            export.ShowDialog();
        }

        private void mnuGridDeleteSearch_Click(object sender, RoutedEventArgs e)
        {
            List<GoldfishMeasurement> measurements = SelectedSearchMeasurements();
            if (measurements.Count > 0)
            {
                DeleteMeasurements(measurements);
            }
        }

        /// <summary>
        /// A new value filter row starts as LAeq above 0 dB.
        /// </summary>
        private void grdSearchValues_AddingNewDataItem(object sender, Telerik.Windows.Controls.GridView.GridViewAddingNewEventArgs e)
        {
            e.NewObject = new AdvancedSearchValue() { Type = "LAeq", Constraint = SearchValueConstraint.GreaterThan, Value = 0 };
        }

        /// <summary>
        /// Clears the advanced search: the criteria go back to the choices Load made and the
        /// results are emptied.
        /// </summary>
        private void btnClearSearch_Click(object sender, RoutedEventArgs e)
        {
            txtSearchName.Text = "";
            cmbNameType.SelectedIndex = 0;
            cmbStartType.SelectedIndex = 1;
            cmbEndType.SelectedIndex = 0;
            cmbDurationType.SelectedIndex = 2;
            dtpStart.SelectedValue = null;
            dtpEnd.SelectedValue = null;
            chkSearchVoiceTag.IsChecked = false;
            chkSearchAudio.IsChecked = false;
            searchValues.Clear();
            grdSearchValues.ItemsSource = null;
            grdSearchValues.ItemsSource = searchValues;
            gridSearchMeasurements.ItemsSource = null;
            lblSearchCount.Content = "";
            lblSearchProgress.Content = "";
        }

        private void btnSearchCancel_Click(object sender, RoutedEventArgs e)
        {
            if (bwAdvSearch != null && bwAdvSearch.IsBusy)
            {
                bwAdvSearch.CancelAsync();
            }
        }

        /// <summary>
        /// File menu: Switch Database lists the databases of the settings, the open one ticked and
        /// the disabled ones greyed; picking another opens it.
        /// </summary>
        private void mnuFile_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource != mnuFile)
            {
                return;
            }
            mnuSwitch.Items.Clear();
            for (int i = 0; i < core.Databases.Length; i++)
            {
                MenuItem item = new MenuItem() { Header = core.Databases[i].Path, Tag = i, IsChecked = i == core.CurrentDatabase, IsEnabled = core.Databases[i].Enabled };
                item.Click += mnuSwitchDatabase_Click;
                mnuSwitch.Items.Add(item);
            }
        }

        private void mnuSwitchDatabase_Click(object sender, RoutedEventArgs e)
        {
            int database = (int)((MenuItem)sender).Tag;
            if (database != core.CurrentDatabase && ReloadDatabase(null, database))
            {
                RefreshMeasurementLists();
            }
        }
    }
}
