/*
 * Handles the main window's tree context menus, toolbar buttons and menu commands: unmarking
 * favourites, removing measurements from the cloud, creating and removing groups, creating people,
 * places and projects, file imports, instrument file import and export, and a display option.
 * Handlers read the selection from the shared currentTree, call into the shared core object, and
 * then rebuild the trees or lists so the view matches. Group links are written straight to the
 * GroupLink table through core.MainDatabase, and the in-memory Groups lists are changed alongside.
 * Import completion callbacks are marshalled to the UI thread. The shared ipm field holds the open
 * progress window, and ddImportQueue runs several DeafDefyImport jobs one after another.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.Goldfish.Client.Group;
using SolvoZo.Goldfish.Client.TransferWizard;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Data.ImportExport;
using SolvoZo.GUILibrary;
using SolvoZo.Squid;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Telerik.Windows.Controls;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for Main.xaml
    /// </summary>
    public partial class Main : Window
    {
        #region Measurement Trees
        #region Measurement Trees context menu
        /// <summary>
        /// Unmarks favourites in the current tree's selection, then rebuilds the favourites tree. A
        /// single selected group is unmarked only when it is a favourite. Any other non-empty
        /// selection unmarks every selected measurement and ignores selected groups, so selecting
        /// two groups changes nothing.
        /// </summary>
        private void menuDeleteFavourite_Click(object sender, RoutedEventArgs e)
        {
            if (currentTree == null)
            {
                return;
            }
            if (currentTree.SelectedItems.Count == 1 && currentTree.SelectedItem is GoldfishGroup)
            {
                GoldfishGroup group = (GoldfishGroup)currentTree.SelectedItem;
                if (group.Favourite)
                {
                    core.SetFavourite(group, false);
                }
            } 
            else if (currentTree.SelectedItems.Count > 0)
            {
                // Measurements are gathered into a separate list first, so SetFavourite is called
                // only after the walk over SelectedItems has finished.
                List<GoldfishMeasurement> toRemove = new List<GoldfishMeasurement>();
                foreach (object obj in currentTree.SelectedItems)
                {
                    if (obj is GoldfishMeasurement)
                    {
                        toRemove.Add((GoldfishMeasurement)obj);
                    }
                }
                foreach (GoldfishMeasurement meas in toRemove)
                {
                    core.SetFavourite(meas, false);
                }
            }
            // Runs on every path past the null check, including when nothing was unmarked.
            PopulateFavouritesTree();
        }

        /// <summary>
        /// Removes from the cloud those selected measurements whose sync status is Manual, after a
        /// Yes/No confirmation. Measurements with any other status are deselected in the tree
        /// before the prompt appears, whether or not the user then confirms.
        /// </summary>
        private async void menuRemoveCloud_Click(object sender, RoutedEventArgs e)
        {
            List<GoldfishMeasurement> toRemove = new List<GoldfishMeasurement>();

            if (currentTree != null && currentTree.SelectedItems.Count > 0)
            {
                foreach (object obj in currentTree.SelectedItems)
                {
                    if (obj is GoldfishMeasurement)
                    {
                        toRemove.Add((GoldfishMeasurement)obj);
                    }
                }
            }

            // The returned statuses are read by index alongside toRemove, and both indexed Where
            // calls below rely on that. Example: statuses Manual, other, Manual for three
            // selections deselect the second item and leave two to confirm, so the prompt counts 2
            // measurements.
            var status = await core.CloudSync.CheckStatus(toRemove);
            // Remove measurements that aren't synced:
            foreach (var meas in toRemove.Where((x,i) => status[i] != CloudSync.FileStatus.Manual))
            {
                currentTree.SelectedItems.Remove(meas);
            }

            // Keeps only the Manual entries. This filter runs over the unfiltered list, so its
            // indexes still match the status list.
            toRemove = toRemove.Where((x, i) => status[i] == CloudSync.FileStatus.Manual).ToList();

            // Nothing is removed when no Manual measurement remains or when the user answers No.
            if (toRemove.Count > 0 &&
                System.Windows.Forms.MessageBox.Show(
                string.Format("These {0} measurements will be removed from Optimus Cloud, you will no longer have a backup.\nAre you sure you want to continue?",
                toRemove.Count),
                Languages.Language.NoiseTools,
                System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Exclamation) == System.Windows.Forms.DialogResult.Yes)
            {
                core.CloudSync.RemoveManual(toRemove);
            }
        }

        /// <summary>
        /// Sets up the cloud tree menu each time it opens. RemoveCloud and BackupCloud start
        /// disabled. RemoveCloud is enabled only when the selection is non-empty, consists entirely
        /// of measurements, and at least one of them has Manual status. Because the status check is
        /// awaited, RemoveCloud can become enabled shortly after the menu is already showing.
        /// </summary>
        private async void rTreeCloud_ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is ContextMenu             && currentTree != null)
            {
                ContextMenu cm = (ContextMenu)sender;
                // Items are found by their Tag string. First throws if no item carries the
                // expected tag, so the menu markup must keep these tags.
                IEnumerable<MenuItem> menus = cm.Items.OfType<MenuItem>();

                menus.First(x => x.Tag.ToString() == "RemoveCloud").IsEnabled = false;
                menus.First(x => x.Tag.ToString() == "BackupCloud").IsEnabled = false;
                if (currentTree.SelectedItems.Count > 0)
                {
                    if (currentTree.SelectedItems.All(x => x is GoldfishMeasurement))
                    {
                        if ((await core.CloudSync.CheckStatus(currentTree.SelectedItems.Select(x => (GoldfishMeasurement)x).ToList())).Contains(CloudSync.FileStatus.Manual))
                        {
                            menus.First(x => x.Tag.ToString() == "RemoveCloud").IsEnabled = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Enables EditPlace and CreatePlace together only when the current tree has at least one
        /// selected item, and disables both otherwise.
        /// </summary>
        private void rTreePlaces_ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is ContextMenu && currentTree != null)
            {
                ContextMenu cm = (ContextMenu)sender;
                IEnumerable<MenuItem> menus = cm.Items.OfType<MenuItem>();
                if (currentTree.SelectedItems.Count == 0)
                {
                    menus.First(x => x.Tag.ToString() == "EditPlace").IsEnabled = false;
                    menus.First(x => x.Tag.ToString() == "CreatePlace").IsEnabled = false;
                }
                else
                {
                    menus.First(x => x.Tag.ToString() == "EditPlace").IsEnabled = true;
                    menus.First(x => x.Tag.ToString() == "CreatePlace").IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Same rule as the places menu, applied to EditPerson and CreatePerson.
        /// </summary>
        private void rTreePeople_ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is ContextMenu && currentTree != null)
            {
                ContextMenu cm = (ContextMenu)sender;
                IEnumerable<MenuItem> menus = cm.Items.OfType<MenuItem>();
                if (currentTree.SelectedItems.Count == 0)
                {
                    menus.First(x => x.Tag.ToString() == "EditPerson").IsEnabled = false;
                    menus.First(x => x.Tag.ToString() == "CreatePerson").IsEnabled = false;
                }
                else
                {
                    menus.First(x => x.Tag.ToString() == "EditPerson").IsEnabled = true;
                    menus.First(x => x.Tag.ToString() == "CreatePerson").IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Same rule as the places menu, applied to EditProject and CreateProject.
        /// </summary>
        private void rTreeProjects_ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is ContextMenu && currentTree != null)
            {
                ContextMenu cm = (ContextMenu)sender;
                IEnumerable<MenuItem> menus = cm.Items.OfType<MenuItem>();
                if (currentTree.SelectedItems.Count == 0)
                {
                    menus.First(x => x.Tag.ToString() == "EditProject").IsEnabled = false;
                    menus.First(x => x.Tag.ToString() == "CreateProject").IsEnabled = false;
                }
                else
                {
                    menus.First(x => x.Tag.ToString() == "EditProject").IsEnabled = true;
                    menus.First(x => x.Tag.ToString() == "CreateProject").IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Enables the Favourite item unless the selection is empty or is exactly one measurement
        /// that is not a favourite. A single group, a single favourite measurement and any
        /// multi-selection all enable it.
        /// </summary>
        private void rTreeFav_ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is ContextMenu && currentTree != null)
            {
                ContextMenu cm = (ContextMenu)sender;
                IEnumerable<MenuItem> menus = cm.Items.OfType<MenuItem>();
                if (currentTree.SelectedItems.Count == 0)
                {
                    menus.First(x => x.Tag.ToString() == "Favourite").IsEnabled = false;
                }
                else if (currentTree.SelectedItems.Count == 1 && currentTree.SelectedItem is GoldfishMeasurement && !((GoldfishMeasurement)currentTree.SelectedItem).Favourite)
                {
                    menus.First(x => x.Tag.ToString() == "Favourite").IsEnabled = false;
                }
                else
                {
                    menus.First(x => x.Tag.ToString() == "Favourite").IsEnabled = true;
                }
            }
        }
        #endregion

        #region Measurement Trees Toolbar
        /// <summary>
        /// The toolbar buttons forward to the same handlers the tree menus use, so both routes
        /// behave the same.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            TreeMenu_OpenMeasurement(sender, e);
        }

        private void btnOpenGroup_Click(object sender, RoutedEventArgs e)
        {
            TreeMenu_OpenGroup(sender, e);
        }

        private void btnCreatePerson_Click(object sender, RoutedEventArgs e)
        {
            CreatePerson();
        }

        private void btnCreatePlace_Click(object sender, RoutedEventArgs e)
        {
            CreatePlace();
        }

        private void btnCreateProject_Click(object sender, RoutedEventArgs e)
        {
            CreateProject();
        }

        private void btnMarkFavourite_Click(object sender, RoutedEventArgs e)
        {
            TreeMenu_Favourite(sender, e);
        }

        private void btnCreateGroup_Click(object sender, RoutedEventArgs e)
        {
            // CreateGroup reads currentTree.SelectedItems, so it is called only when a tree is
            // current.
            if (currentTree != null)
            {
                CreateGroup();
            }
        }
        #endregion
        #endregion

        #region Create
        #region Group
        /// <summary>
        /// Builds a group from the measurements selected in the current tree. When no measurement
        /// is selected, no dialog opens.
        /// </summary>
        private void CreateGroup()
        {
            List<GoldfishMeasurement> measurements = new List<GoldfishMeasurement>();
            foreach (var obj in currentTree.SelectedItems)
            {
                if (obj is GoldfishMeasurement)
                {
                    measurements.Add((GoldfishMeasurement)obj);
                }
            }
            if (measurements.Count > 0)
            {
                // The tree path of the first measurement is captured before the overload below
                // rebuilds the trees with PopulateTrees, so the tree can be expanded back to it
                // afterwards.
                string path = null;
                try
                {
                    // If no container is found for the item, the resulting NullReferenceException
                    // is swallowed, path stays null and the rebuilt tree is left unexpanded.
                    path = currentTree.ContainerFromItemRecursive(measurements[0]).FullPath;
                }
                catch (NullReferenceException) { }

                CreateGroup(measurements);

                if (path != null)
                {
                    ExpandTreeByPath(currentTree, path);
                }
            }
        }

        /// <summary>
        /// Opens the EditGroup dialog. Only when it returns true does this link every listed
        /// measurement to editDlg.Group, in memory and in the GroupLink table, and then rebuild the
        /// trees. Cancelling leaves both the measurements and the database untouched.
        /// </summary>
        internal void CreateGroup(List<GoldfishMeasurement> measurements)
        {
            EditGroup editDlg = new EditGroup(core);
            bool? dialogResult = editDlg.ShowDialog();
            if (dialogResult.HasValue && dialogResult.Value)
            {
                GoldfishGroup group = editDlg.Group;
                DBConnection conn = core.MainDatabase;
                try
                {
                    conn.Open();
                    foreach (GoldfishMeasurement meas in measurements)
                    {
                        // Measurements already in the group are skipped, so a duplicate in the
                        // list or an existing link adds no second GroupLink row.
                        if (!meas.Groups.Contains(group))
                        {
                            // The in-memory list changes before the INSERT runs. A DBException
                            // ends the loop and leaves later measurements unlinked, but the trees
                            // are still rebuilt.
                            meas.Groups.Add(group);
                            DBCommand command = new DBCommand();
                            command.CommandText = "INSERT INTO GroupLink (GroupID, Measurement) VALUES (@Group, @ID)";
                            command.AddParameter("@Group", group.Id);
                            command.AddParameter("@ID", meas.Id);
                            conn.Execute(command);
                        }
                    }
                    conn.Close();
                }
                catch (DBException) { conn.Close(); }
                finally { conn.Close(); conn.Dispose(); }

                PopulateTrees();
            }
        }
        #endregion

        #region Place
        /// <summary>
        /// Opens EditPlace. On OK it expands the places section, reassigns rTreePlaces.ItemsSource
        /// to core.Places and refreshes organisationView so the new place appears. On cancel
        /// nothing changes.
        /// </summary>
        private void CreatePlace()
        {
            Client.Organisation.EditPlace editDlg = new Client.Organisation.EditPlace(core);
            bool? dialogResult = editDlg.ShowDialog();
            if (dialogResult.HasValue && dialogResult.Value)
            {
                expPlaces.IsExpanded = true;
                rTreePlaces.ItemsSource = core.Places;
                organisationView.Refresh();
            }
        }
        #endregion

        #region Project
        /// <summary>
        /// Same flow as CreatePlace, rebinding rTreeProjects to core.TopLevelProjects.
        /// </summary>
        private void CreateProject()
        {
            Client.Organisation.EditProject editDlg = new Client.Organisation.EditProject(core);
            bool? dialogResult = editDlg.ShowDialog();
            if (dialogResult.HasValue && dialogResult.Value)
            {
                expProjects.IsExpanded = true;
                rTreeProjects.ItemsSource = core.TopLevelProjects;
                organisationView.Refresh();
            }
        }
        #endregion

        #region Person
        /// <summary>
        /// Same flow as CreatePlace, rebinding rTreePeople to core.People.
        /// </summary>
        private void CreatePerson()
        {
            Client.Organisation.EditPerson editDlg = new Client.Organisation.EditPerson(core);
            bool? dialogResult = editDlg.ShowDialog();
            if (dialogResult.HasValue && dialogResult.Value)
            {
                expPeople.IsExpanded = true;
                rTreePeople.ItemsSource = core.People;
                organisationView.Refresh();
            }
        }
        #endregion
        #endregion

        #region Remove
        /// <summary>
        /// Wraps the single measurement in an array so both removal paths share one loop.
        /// </summary>
        internal void RemoveFromGroup(GoldfishMeasurement meas, GoldfishGroup group)
        {
            RemoveFromGroup(new GoldfishMeasurement[] { meas }, group);
        }

        internal void RemoveFromGroup(IList<GoldfishMeasurement> measurements, GoldfishGroup group)
        {
            // The group is backed up before any of its links are deleted; a failed backup
            // deletes none.
            DBConnection conn = core.MainDatabase;
            try
            {
                core.CopyAndBackupGroup(group);
                conn.Open();
                foreach (GoldfishMeasurement meas in measurements)
                {
                    DBCommand command = new DBCommand();
                    command.CommandText = "DELETE FROM GroupLink WHERE Measurement = @Measurement AND GroupID = @GroupID";
                    command.AddParameter("@Measurement", meas.Id);
                    command.AddParameter("@GroupID", group.Id);
                    // Each measurement's in-memory Groups entry is removed before its DELETE runs.
                    // A DBException stops the loop at that point and skips the remaining
                    // measurements.
                    meas.Groups.Remove(group);
                    conn.Execute(command);
                }
            }
            catch (DBException) { }
            finally { conn.Close(); conn.Dispose(); }
            
            // Trees are rebuilt whether or not the deletes succeeded.
            PopulateTrees();
        }

        /// <summary>
        /// The removal itself is left to core.RemoveGroup; this only rebuilds the trees afterwards.
        /// </summary>
        internal void RemoveGroup(GoldfishGroup group)
        {
            core.RemoveGroup(group);
            PopulateTrees();
        }
        #endregion

        #region Menu Options
        #region File
        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion

        #region Import

        /// <summary>
        /// Imports a chosen .crdbm file with DBLink, but only if the file still exists when the
        /// dialog closes. The import is started before its progress window is created. It shares
        /// DoseBadgeImportFinished as its completion callback.
        /// </summary>
        private void mnudBLinkImport_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.DefaultExt = "*.crdbm";
            dlg.Filter = "dBlink3 files|*.crdbm";
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK && File.Exists(dlg.FileName))
            {
                // Settings are passed by string key; this import receives only FileName and Core.
                Hashtable settings = new Hashtable();
                settings.Add("FileName", dlg.FileName);
                settings.Add("Core", core);
                DBLink import = new DBLink();
                import.SetupImport(settings);
                import.DoImport(DoseBadgeImportFinished);
                // ipm holds the progress window that the completion callback later closes and
                // clears.
                ipm = new ImportProgressMonitor(import);
                ipm.ImportType = Squid.Languages.Language.Measurements;
                ipm.FileName = dlg.FileName;
                ipm.Show();
            }
        }

        /// <summary>
        /// Imports a .dbd database with DoseBadgeDatabase. When the provider it needs is missing,
        /// the installer dialog is shown and the handler returns without importing. The user must
        /// then choose the menu item again.
        /// </summary>
        private void mnuDoseBadgeDatabase_Click(object sender, RoutedEventArgs e)
        {
            if (!DoseBadgeDatabase.IsACEProviderInstalled)
            {
                AccessEngineInstallation installation = new AccessEngineInstallation();
                installation.ShowDialog();
                return;
            }
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.DefaultExt = "*.dbd";
            dlg.Filter = "doseBadge Database files|*.dbd";
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK && File.Exists(dlg.FileName))
            {
                Hashtable settings = new Hashtable();
                settings.Add("FileName", dlg.FileName);
                settings.Add("Core", core);
                DoseBadgeDatabase import = new DoseBadgeDatabase();
                import.SetupImport(settings);
                import.DoImport(DoseBadgeImportFinished);
                ipm = new ImportProgressMonitor(import);
                ipm.ImportType = Languages.Language.PeoplePlacesMeasurements;
                ipm.FileName = dlg.FileName;
                ipm.Show();
            }
        }

        /// <summary>
        /// Completion callback for the DBLink and DoseBadgeDatabase imports. When called off the UI
        /// thread, it re-invokes itself synchronously through the Dispatcher, so its body runs only
        /// on the UI thread. There it closes and clears the progress window, reloads core,
        /// refreshes the measurement lists and shows the recently imported tree.
        /// </summary>
        private void DoseBadgeImportFinished()
        {
            if (this.Dispatcher.CheckAccess())
            {
                if (ipm != null)
                {
                    ipm.Close();
                    ipm = null;
                }
                core.QuickReload(false);
                RefreshMeasurementLists();
                ShowRecentlyImportedTree();
            }
            else
            {
                this.Dispatcher.Invoke(DoseBadgeImportFinished);
            }
        }

        /// <summary>
        /// Imports every DeafDefyImport database found under a chosen folder. Unlike
        /// mnuDoseBadgeDatabase_Click, this checks the engine again after the installer dialog
        /// closes. If the installation succeeded, the import continues at once.
        /// </summary>
        private void mnuImportDD_Click(object sender, RoutedEventArgs e)
        {
            if (!DeafDefyImport.IsDatabaseEngineInstalled)
            {
                var d = new DeafDefierDatabaseEngineInstall();
                d.ShowDialog();
                if (!DeafDefyImport.IsDatabaseEngineInstalled)
                {
                    return;
                }
            }
            // Preselects a "DeafDefier Database" folder under Documents when it exists; otherwise
            // the browser opens at the computer root.
            string dd = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "DeafDefier Database");
            System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.Description = Languages.Language.SelectDeafDefierDatabase;
            dlg.RootFolder = Environment.SpecialFolder.MyComputer;
            if (Directory.Exists(dd))
            {
                dlg.SelectedPath = dd;
            }
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The queue is cleared and ddImportPath is set before scanning, because
                // StartDeafDefierImport derives each display name from ddImportPath.
                ddImportQueue.Clear();
                ddImportPath = dlg.SelectedPath;
                try
                {
                    // A folder counts as a database when it directly contains DeafDefy.abs.
                    // Subfolders are queued in depth-first order, and the selected folder itself
                    // is queued last.
                    foreach (string d in GetReadableSubdirectories(dlg.SelectedPath))
                    {
                        if (System.IO.File.Exists(d + System.IO.Path.DirectorySeparatorChar + "DeafDefy.abs"))
                        {
                            ddImportQueue.Enqueue(d);
                        }
                    }
                    if (System.IO.File.Exists(dlg.SelectedPath + System.IO.Path.DirectorySeparatorChar + "DeafDefy.abs"))
                    {
                        ddImportQueue.Enqueue(dlg.SelectedPath);
                    }
                }
                catch (DirectoryNotFoundException) { }
                // A DirectoryNotFoundException during the scan is swallowed, and whatever was
                // queued before it is still imported. Only the first import starts here;
                // DeafDefierImportFinished starts the rest one at a time.
                if (ddImportQueue.Count > 0)
                {
                    string path = ddImportQueue.Dequeue();
                    StartDeafDefierImport(path);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show (Languages.Language.NoDeafDefierDatabasesFound, Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk   );
                }
            }
        }

        /// <summary>
        /// Every subfolder at any depth, depth first; below a folder that cannot be read, such as
        /// a system junction under Documents, nothing is listed.
        /// </summary>
        private static List<string> GetReadableSubdirectories(string path)
        {
            List<string> result = new List<string>();
            string[] subdirectories;
            try
            {
                subdirectories = System.IO.Directory.GetDirectories(path);
            }
            catch (UnauthorizedAccessException)
            {
                return result;
            }
            foreach (string d in subdirectories)
            {
                result.Add(d);
                // Example: for Root with children A, which holds C, and B, the result is Root\A,
                // Root\A\C, Root\B.
                result.AddRange(GetReadableSubdirectories(d));
            }
            return result;
        }

        /// <summary>
        /// Starts one import for a database folder. OriginalFileName is the folder path with the
        /// parent of ddImportPath cut off, so the chosen folder's own name stays. Example:
        /// ddImportPath C:\Data\Sites gives the prefix C:\Data\, so the queued path
        /// C:\Data\Sites\North becomes Sites\North, and the selected folder itself becomes Sites.
        /// </summary>
        private void StartDeafDefierImport(string pathContatingDatabase)
        {
            string originalFileName = pathContatingDatabase.Replace(ddImportPath.Substring(0, ddImportPath.LastIndexOf(Path.DirectorySeparatorChar) + 1), "");
            Hashtable settings = new Hashtable();
            settings.Add("Core", core);
            settings.Add("OriginalFileName", originalFileName);
            settings.Add("Path", pathContatingDatabase);
            DeafDefyImport import = new DeafDefyImport();
            import.SetupImport(settings);
            import.DoImport(DeafDefierImportFinished);
            ipm = new ImportProgressMonitor(import);
            ipm.ImportType = Languages.Language.MeasurementsAndCalibrations;
            ipm.FileName = originalFileName;
            ipm.Show();
        }

        /// <summary>
        /// Completion callback for each DeafDefyImport run, marshalled to the UI thread in the same
        /// way as DoseBadgeImportFinished. It closes the finished run's progress window and starts
        /// the next queued folder. Only when the queue is empty does it reload core and refresh the
        /// views, so that happens once per batch rather than once per database.
        /// </summary>
        private void DeafDefierImportFinished()
        {
            if (this.Dispatcher.CheckAccess())
            {
                if (ipm != null)
                {
                    ipm.Close();
                    ipm = null;
                }
                if (ddImportQueue.Count > 0)
                {
                    string path = ddImportQueue.Dequeue();
                    StartDeafDefierImport(path);
                }
                else
                {
                    core.QuickReload(false);
                    RefreshMeasurementLists();
                    ShowRecentlyImportedTree();
                }
            }
            else
            {
                this.Dispatcher.Invoke(DeafDefierImportFinished);
            }
        }
        #endregion

        #region File --> Instruments
        /// <summary>
        /// Reads an instrument file of three lines: serial, type and CPU id, the order
        /// mnuExportInst_Click writes them in. It adds the instrument, marks it remote, updates the
        /// remote instruments and starts a remote search. I/O, argument and access errors are
        /// swallowed without a message.
        /// </summary>
        private void mnuImportInst_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.DefaultExt = "NTRI";
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            dlg.Filter = "NTRI Files|*.ntri";
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    using (StreamReader sReader = new StreamReader(dlg.FileName))
                    {
                        string serial = sReader.ReadLine();
                        string type = sReader.ReadLine();
                        string cpuId = sReader.ReadLine();
                        core.AddInstrument(serial, type, cpuId, false);
                        // The lookup uses the serial just read, so it depends on AddInstrument
                        // having stored an entry under that key.
                        core.AllInstrumentsDict[serial].remote = true;
                    }
                    core.UpdateRemoteInstruments();
                    core.ForceRemoteSearch();
                }
                catch (IOException) { }
                catch (ArgumentException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// Exports one remote instrument, chosen from a list of the instruments flagged remote, to
        /// a three-line file that mnuImportInst_Click can read back.
        /// </summary>
        private void mnuExportInst_Click(object sender, RoutedEventArgs e)
        {
            List<GoldfishInstrument> remotes = new List<GoldfishInstrument>();
            foreach (GoldfishInstrument inst in core.AllInstrumentsDict.Values)
            {
                if (inst.remote)
                {
                    remotes.Add(inst);
                }
            }
            QueryList list = new QueryList();
            bool? dlgRes = list.ShowDialog(Languages.Language.SelectRemoteExport, Languages.Language.NoiseTools, remotes);
            // True for a null or false result, so only a true dialog result continues.
            if (!dlgRes.HasValue || dlgRes.HasValue && !dlgRes.Value)
            {
                return;
            }
            GoldfishInstrument sel = (GoldfishInstrument)list.SelectedItem;
            if (sel == null)
            {
                return;
            }
            System.Windows.Forms.SaveFileDialog dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.DefaultExt = "NTRI";
            dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            dlg.Filter = "NTRI Files|*.ntri";
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    using (StreamWriter sWriter = new StreamWriter(dlg.FileName))
                    {
                        sWriter.WriteLine(sel.serial);
                        sWriter.WriteLine(sel.type);
                        sWriter.WriteLine(sel.cpuId);
                    }
                }
                catch (IOException) { }
                catch (ArgumentException) { }
                catch (UnauthorizedAccessException) { }
            }
            
        }
        #endregion
        #region File --> Create
        /// <summary>
        /// Forwards to the calibration view button handler.
        /// </summary>
        private void MenuItem_Click_7(object sender, RoutedEventArgs e)
        {
            btnCalView_Click(sender, e);
        }
        /// <summary>
        /// Forwards to the organisation view button handler.
        /// </summary>
        private void mnuOrganisation_Click(object sender, RoutedEventArgs e)
        {
            btnOrgView_Click(sender, e);
        }
        #endregion

        #region Search
        /// <summary>
        /// Opens the advanced search through its button handler.
        /// </summary>
        private void mnuSearch_Click(object sender, RoutedEventArgs e)
        {
            btnSearchAdvanced_Click(sender, e);
        }

        #endregion
        #region Help
        private void MenuItem_Click_8(object sender, RoutedEventArgs e)
        {
            About about = new About(core, 0);
            about.Show();
        }
        #endregion

        #region Advanced stuff
        #region Advanced
        /// <summary>
        /// Opens DeletedList modally and refreshes the deleted count only after it closes, so
        /// changes made in the list are counted; btnDeleted_Click does the same.
        /// </summary>
        private void MenuItem_Click_9(object sender, RoutedEventArgs e)
        {
            DeletedList list = new DeletedList(core, this);
            list.ShowDialog();
            ShowDeletedCount();
        }

        private void btnDeleted_Click(object sender, RoutedEventArgs e)
        {
            DeletedList list = new DeletedList(core, this);
            list.ShowDialog();
            ShowDeletedCount();
        }
        #endregion

        #region Transfer
        /// <summary>
        /// The transfer window is modal, so this handler returns only after it closes.
        /// </summary>
        private void mnuTransfer_Click(object sender, RoutedEventArgs e)
        {
            TransferWindow transfer = new TransferWindow(core, this);
            transfer.ShowDialog();
        }
        #endregion

        #region Configure
        /// <summary>
        /// The databases window opens modelessly, so this handler returns at once.
        /// </summary>
        private void mnuDatabases_Click(object sender, RoutedEventArgs e)
        {
            Settings.Databases db = new Settings.Databases(core, this);
            db.Show();
        }
        #endregion
        #endregion

        #region Members
        /// <summary>
        /// Copies the menu's checked state into core. It then sets every measurement in
        /// allMeasurements from this window's Show2DecimalPlaces member. Nothing happens while core
        /// is null, and the loop is skipped while allMeasurements is null.
        /// </summary>
        private void mnuShow2DecimalPlaces_CheckedUnchecked(object sender, RoutedEventArgs e)
        {
            if (core != null)
            {
                core.Show2DecimalPlaces = mnuShow2DecimalPlaces.IsChecked;
                if (allMeasurements != null)
                {
                    foreach (GoldfishMeasurement m in allMeasurements)
                    {
                        m.Show2DecimalPlaces = Show2DecimalPlaces;
                    }
                }
            }
        }
        #endregion
        #endregion
    }
}
