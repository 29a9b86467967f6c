using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Database;
using SolvoZo.SMS.Error;
using SolvoZo.Goldfish.Client.Helper;
using SolvoZo.Goldfish.Client.CustomSummaryView;
using Telerik.Windows.Controls.TreeView;
using SolvoZo.Betta.Instrument;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Data.ImportExport;
using SolvoZo.Goldfish.Client.Group;
using SolvoZo.Goldfish.Client.Measurement;
using SolvoZo.GUILibrary;
using Telerik.Windows.Controls;
using Telerik.Windows.DragDrop;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// The members that Main's other parts name and that no part held: the menu, tab, tree, drag,
    /// search and window handlers, the report task and what the instrument tiles and windows ask of
    /// the main window.
    /// </summary>
    public partial class Main
    {
        #region Command line

        /// <summary>
        /// /task Report: the most recently recorded measurement opens on its Reports tab.
        /// </summary>
        private void DoReportTask()
        {
            // Loads the recent recorded measurements over a span of 36500 days and keeps the one
            // with the latest StartTime; FirstOrDefault gives null when the list is empty.
            GoldfishMeasurement latest = core.LoadMeasurements(GoldfishMeasurementLoadingType.RecentRecorded, TimeSpan.FromDays(36500))
                .OrderByDescending(m => m.StartTime).FirstOrDefault();
            // With no recorded measurement the task ends here: no tab opens and no message is
            // shown.
            if (latest == null)
            {
                return;
            }
            OpenMeasurement(latest);
            // The report is asked of whichever tab is selected after OpenMeasurement; if that
            // tab's content is not a MeasurementControl, control is null and the null-conditional
            // call below does nothing.
            MeasurementControl control = (tabMeasurements.SelectedItem as TabItem)?.Content as MeasurementControl;
            control?.ShowReport(null);
        }

        /// <summary>
        /// The poll started once the core is open: the start page's tiles follow the core's
        /// docks (ContainerBullet), the instruments it has connected that no dock holds
        /// (InstrumentBullet; a docked one shows in its dock's tile) and the remote instruments
        /// (RemoteInstrumentBullet). A new instrument tile may raise the calibration reminder, and
        /// a /task Download or Configure that found no instrument yet runs on the first one.
        /// </summary>
        private void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The core's lists are copied into local arrays on the timer thread, so the UI-thread
            // lambda below compares against fixed snapshots and not against lists that could
            // change while it runs.
            SLM[] connected = core.ConnectedInstrumentsList;
            InstrumentContainer[] containers = core.InstrumentContainers.ToArray();
            // With showInstrumentsInContainers off, docked is empty, so every connected instrument
            // gets its own InstrumentBullet, even one that a dock holds.
            List<InstrumentBase> docked = showInstrumentsInContainers ? containers.SelectMany(c => c.Instruments).ToList() : new List<InstrumentBase>();
            RemoteInstrument[] remotes = core.RemoteInstrumentsList;
            // The tile list is a UI object, so every change goes through the dispatcher;
            // BeginInvoke returns at once, so the timer does not wait. The lambda is async so the
            // calibration checks can be awaited without blocking the dispatcher.
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                // changed collects every add and remove so that ChangeComplete runs once per poll
                // and not once per tile; added keeps only the instruments newly given a tile, for
                // the reminder check at the end.
                bool changed = false;
                List<SLM> added = new List<SLM>();
                // A dock gets a ContainerBullet only when no tile already holds that same
                // Container, so docks tiled in an earlier poll are not tiled twice.
                foreach (InstrumentContainer container in containers.Where(c => !instruments.OfType<ContainerBullet>().Any(b => b.Container == c)))
                {
                    instruments.Add(new ContainerBullet(this, core, container));
                    changed = true;
                }
                // ToList copies the matches first, because removing from instruments while it is
                // being enumerated would break the enumeration.
                foreach (ContainerBullet gone in instruments.OfType<ContainerBullet>().Where(b => !containers.Contains(b.Container)).ToList())
                {
                    instruments.Remove(gone);
                    changed = true;
                }
                // Example: connected {A, B} with B docked: only A can get a tile, and only if no
                // InstrumentBullet for A exists yet.
                foreach (SLM slm in connected.Where(i => !docked.Contains(i)))
                {
                    if (!instruments.OfType<InstrumentBullet>().Any(b => b.Instrument == slm))
                    {
                        instruments.Add(new InstrumentBullet(this, core, slm, plugins));
                        added.Add(slm);
                        changed = true;
                    }
                }
                // Tiles of instruments that are no longer connected are removed outright.
                foreach (InstrumentBullet gone in instruments.OfType<InstrumentBullet>().Where(b => !connected.Contains(b.Instrument)).ToList())
                {
                    instruments.Remove(gone);
                    changed = true;
                }
                // A tiled instrument that has since been docked closes its own tile through Close;
                // this loop does not set changed.
                foreach (InstrumentBullet moved in instruments.OfType<InstrumentBullet>().Where(b => docked.Contains(b.Instrument)).ToList())
                {
                    moved.Close();
                }
                // Remote instruments follow the same pattern: add a tile for each one that has
                // none yet.
                foreach (RemoteInstrument remote in remotes.Where(r => !instruments.OfType<RemoteInstrumentBullet>().Any(b => b.Instrument == r)))
                {
                    instruments.Add(new RemoteInstrumentBullet(this, core, remote));
                    changed = true;
                }
                // A remote that has gone away has its tile closed with Close(false) instead of
                // being removed here; changed is still set, so ChangeComplete runs.
                foreach (RemoteInstrumentBullet gone in instruments.OfType<RemoteInstrumentBullet>().Where(b => !remotes.Contains(b.Instrument)).ToList())
                {
                    gone.Close(false);
                    changed = true;
                }
                // One ChangeComplete per poll lets the list redraw once, after all adds and
                // removes are done.
                if (changed)
                {
                    instruments.ChangeComplete();
                }
                // A /task Download or Configure waiting for an instrument runs on the first poll
                // that sees one connected. The field is cleared before the call, so the task runs
                // only once, and a new task stored by the call itself is kept.
                if (taskOnInstrument != null && connected.Length > 0)
                {
                    Action task = taskOnInstrument;
                    taskOnInstrument = null;
                    task();
                }
                // As a dock tile does for its instruments: the reminder is shown once for all.
                bool shouldRequestCalibration = false;
                // The new instruments are checked in turn. Once one of them makes the flag true,
                // InstrumentAdded returns true at once for the rest. Example: added {A, B} with A
                // due: A gives true, B returns true without a check, and the reminder shows once.
                foreach (SLM slm in added)
                {
                    shouldRequestCalibration = await InstrumentAdded(shouldRequestCalibration, slm);
                }
                if (shouldRequestCalibration)
                {
                    ShowCalibrationReminder();
                }
            }));
        }

        #endregion

        #region Instruments

        /// <summary>
        /// Called for each instrument a tile gains; gives whether the calibration reminder should
        /// be shown: it is once asked for, or when the instrument's calibration is due
        /// (CalibrationReminder.IsDue, read off the UI thread), unless the user chose not to see
        /// it again.
        /// </summary>
        internal async Task<bool> InstrumentAdded(bool shouldRequestCalibration, SLM instrument)
        {
            // The user's choice not to see the reminder again is read from formState as the string
            // "True" under HideCalReminder; a missing key or any other value counts as not hidden.
            bool hidden = formState.State.ContainsKey("HideCalReminder") && formState.State["HideCalReminder"] == "True";
            // Returning the flag unchanged lets the caller fold over several instruments: true
            // stays true, and a null instrument or a hidden reminder leaves false as false.
            if (shouldRequestCalibration || instrument == null || hidden)
            {
                return shouldRequestCalibration;
            }
            // IsDue runs on a pool thread so the UI thread is not held while the instrument is
            // read; today's date is the reference it is judged against.
            return await Task.Run(() => CalibrationReminder.IsDue(instrument, DateTime.Today));
        }

        /// <summary>
        /// The reminder: a task on the start page (TaskCalibrationReminder, which opens it again)
        /// and the reminder window.
        /// </summary>
        internal void ShowCalibrationReminder()
        {
            // The start-page task is added before the modal window opens; ShowDialog then blocks
            // until the reminder is closed. The window gets formState, the same state that
            // InstrumentAdded reads HideCalReminder from.
            SolvoZo.Betta.Extra.CommonTasks.AddSpecialTask("TaskCalibrationReminder", null, SolvoZo.Goldfish.Languages.Language.InstrumentCalibrationInformation, null, "warning");
            CalibrationReminder dialog = new CalibrationReminder(core.ConnectedInstrumentsList, formState);
            dialog.Owner = this;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Takes an instrument tile off the start page; refresh tells the list to redraw at once.
        /// </summary>
        internal void RemoveInstrument(UserControl bullet, bool refresh)
        {
            // Invoke runs the removal on the UI thread and waits for it to finish, so the caller
            // can be on any thread. With refresh false the list is not told, which leaves
            // ChangeComplete to a later call such as the poll's.
            Dispatcher.Invoke(new Action(() =>
            {
                instruments.Remove(bullet);
                if (refresh)
                {
                    instruments.ChangeComplete();
                }
            }));
        }

        /// <summary>
        /// Shows the instrument's measurements in the Instruments tree.
        /// </summary>
        internal void ShowInstrumentMeasurements(string instrument)
        {
            // The panel is opened and currentTree set before the expand, so the upload menu and
            // RefreshAfterDrop then act on the Instruments tree. The instrument string is used as
            // the tree path.
            expInstruments.IsExpanded = true;
            currentTree = rTreeInstruments;
            ExpandTreeByPath(rTreeInstruments, instrument);
        }

        /// <summary>
        /// A measurement's place, person or project link: its tree opens at that node.
        /// </summary>
        internal void ShowPlaceMeasurements(Place place)
        {
            ShowInTree(expPlaces, rTreePlaces, place);
        }

        internal void ShowPersonMeasurements(Person person)
        {
            ShowInTree(expPeople, rTreePeople, person);
        }

        internal void ShowProjectMeasurements(Project project)
        {
            ShowInTree(expProjects, rTreeProjects, project);
        }

        /// <summary>
        /// Shared by the place, person and project links. A null node does nothing; otherwise the
        /// node's ToString is taken as the tree path, so it must match the text that
        /// ExpandTreeByPath looks for.
        /// </summary>
        private void ShowInTree(RadPanelBarItem panel, RadTreeView tree, object node)
        {
            if (node == null)
            {
                return;
            }
            panel.IsExpanded = true;
            currentTree = tree;
            ExpandTreeByPath(tree, node.ToString());
        }

        /// <summary>
        /// A measurement renamed in its tab: the name is stored and the trees show it.
        /// </summary>
        internal void RenameMeasurement(GoldfishMeasurement measurement)
        {
            // One connection per call, disposed by using. LastModified is set on the object before
            // the UPDATE, so the stored value and the in-memory value are the same.
            using (DBConnection connection = core.MainDatabase)
            {
                connection.Open();
                measurement.LastModified = DateTime.UtcNow;
                DBCommand cmd = new DBCommand("UPDATE Measurement SET Name = @Name, LastModified = @Modified WHERE ID = @ID");
                cmd.AddParameter("@Name", measurement.Name);
                cmd.AddParameter("@Modified", measurement.LastModified);
                cmd.AddParameter("@ID", measurement.Id);
                connection.Execute(cmd);
                connection.Close();
            }
            // The trees are redrawn only after the update has run and the connection is closed.
            RefreshMeasurementLists();
        }

        /// <summary>
        /// A popup under the element with the name and the GPS position.
        /// </summary>
        internal static void ShowPopupMap(string name, GpsPosition position, FrameworkElement element)
        {
            // Without a position there is nothing to place, and no popup opens.
            if (position == null)
            {
                return;
            }
            TextBlock text = new TextBlock
            {
                Text = name + Environment.NewLine + position.LatitudeDegMinSec + "  " + position.LongitudeDegMinSec,
                Padding = new Thickness(6)
            };
            // StaysOpen false makes the popup close on the next click outside it; it opens below
            // the element it was asked for.
            Popup popup = new Popup
            {
                PlacementTarget = element,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                Child = new Border { Child = text, Background = System.Windows.SystemColors.InfoBrush, BorderBrush = System.Windows.SystemColors.ActiveBorderBrush, BorderThickness = new Thickness(1) }
            };
            popup.IsOpen = true;
        }

        private void lstInstruments_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The tiles are buttons of their own; the list keeps no selection.
            lstInstruments.SelectedIndex = -1;
        }

        /// <summary>
        /// The dialog gets a new list built from AllInstrumentsDict's values, so adding to or
        /// removing from that list does not change the dictionary.
        /// </summary>
        private void btnRemote_Click(object sender, RoutedEventArgs e)
        {
            RemoteInstrumentList list = new RemoteInstrumentList(core, new List<GoldfishInstrument>(core.AllInstrumentsDict.Values));
            list.Owner = this;
            list.ShowDialog();
        }

        #endregion

        #region Groups and organisation

        /// <summary>
        /// Adds the measurements to the group (a GroupLink row each, unless there is one) and
        /// shows the node dropped on.
        /// </summary>
        private void SetGroup(IEnumerable<GoldfishMeasurement> measurements, GoldfishGroup group, string path)
        {
            using (DBConnection connection = core.MainDatabase)
            {
                connection.Open();
                foreach (GoldfishMeasurement measurement in measurements)
                {
                    // The IF COUNT guard inserts a GroupLink row only when none exists for this
                    // group and measurement, so dropping the same measurement on a group twice
                    // still leaves one row.
                    DBCommand cmd = new DBCommand("IF (SELECT COUNT(GroupID) FROM GroupLink WHERE GroupID = @GID AND Measurement = @MID) = 0 INSERT INTO GroupLink (GroupID, Measurement) VALUES (@GID, @MID)");
                    cmd.AddParameter("@GID", group.Id);
                    cmd.AddParameter("@MID", measurement.Id);
                    connection.Execute(cmd);
                    // The in-memory Groups list is kept in step the same way, without duplicates.
                    if (!measurement.Groups.Contains(group))
                    {
                        measurement.Groups.Add(group);
                    }
                }
                connection.Close();
            }
            // The trees are refreshed once after all the rows are written, not once per
            // measurement.
            RefreshAfterDrop(path);
        }

        /// <summary>
        /// Sets the measurements' place; with a path, shows the node dropped on.
        /// </summary>
        private void SetPlace(IEnumerable<GoldfishMeasurement> measurements, Place place, string path)
        {
            // SetOrganisation writes the Place column and sets m.Place on each object; with a null
            // path the trees are not refreshed here.
            SetOrganisation(measurements, "Place", place.Id, m => m.Place = place);
            if (path != null)
            {
                RefreshAfterDrop(path);
            }
        }

        /// <summary>
        /// Writes one id into the named Measurement column for each measurement on a single
        /// connection and stamps LastModified. column is joined into the command text while the
        /// value is passed as a parameter; the callers here pass "Place", "Person" or "Project".
        /// set runs after Execute, so an update that throws leaves that object and the ones after
        /// it unchanged.
        /// </summary>
        private void SetOrganisation(IEnumerable<GoldfishMeasurement> measurements, string column, int id, Action<GoldfishMeasurement> set)
        {
            using (DBConnection connection = core.MainDatabase)
            {
                connection.Open();
                foreach (GoldfishMeasurement measurement in measurements)
                {
                    measurement.LastModified = DateTime.UtcNow;
                    DBCommand cmd = new DBCommand("UPDATE Measurement SET " + column + " = @Value, LastModified = @Modified WHERE ID = @ID");
                    cmd.AddParameter("@Value", id);
                    cmd.AddParameter("@Modified", measurement.LastModified);
                    cmd.AddParameter("@ID", measurement.Id);
                    connection.Execute(cmd);
                    set(measurement);
                }
                connection.Close();
            }
        }

        private void RefreshAfterDrop(string path)
        {
            // currentTree is read before RefreshMeasurementLists, and the node is then expanded
            // again by path in that same tree. Nothing is expanded when there is no tree or no
            // path.
            RadTreeView tree = currentTree;
            RefreshMeasurementLists();
            if (tree != null && path != null)
            {
                ExpandTreeByPath(tree, path);
            }
        }

        private void rTreePeople_DragDropCompleted(object sender, DragDropCompletedEventArgs e)
        {
            IEnumerable<GoldfishMeasurement> measurements;
            RadTreeViewItem dropTarget;
            TreeViewDragDropOptions options;
            // When GetTreeDragInfo returns false, the drop is ignored and nothing is written.
            if (!GetTreeDragInfo(e.Data, out measurements, out dropTarget, out options))
            {
                return;
            }
            // As the hint says: a group node gives its parent's person and the group, a
            // measurement its person and its group.
            Person person = dropTarget.Item as Person ?? (dropTarget.Item as GoldfishMeasurement)?.Person ?? (dropTarget.Item is GoldfishGroup ? dropTarget.ParentItem?.Item as Person : null);
            // A drop on a measurement takes that measurement's single Group; a drop on a person
            // node leaves group null, so only the person is set.
            GoldfishGroup group = dropTarget.Item as GoldfishGroup ?? (dropTarget.Item as GoldfishMeasurement)?.Group;
            // With no person found, for example a group node whose parent item is not a Person,
            // nothing is written. Example: dragging M onto group G under person P sets M's Person
            // to P, then links M to G; dragging it onto P itself changes only the Person column.
            if (person != null)
            {
                SetOrganisation(measurements, "Person", person.Id, m => m.Person = person);
                if (group != null)
                {
                    SetGroup(measurements, group, dropTarget.FullPath);
                }
                else
                {
                    RefreshAfterDrop(dropTarget.FullPath);
                }
            }
        }

        private void rTreeProjects_DragDropCompleted(object sender, DragDropCompletedEventArgs e)
        {
            IEnumerable<GoldfishMeasurement> measurements;
            RadTreeViewItem dropTarget;
            TreeViewDragDropOptions options;
            if (!GetTreeDragInfo(e.Data, out measurements, out dropTarget, out options))
            {
                return;
            }
            // As the hint says: a group node gives its parent's project and the group, a
            // measurement its project and its group.
            Project project = dropTarget.Item as Project ?? (dropTarget.Item as GoldfishMeasurement)?.Project ?? (dropTarget.Item is GoldfishGroup ? dropTarget.ParentItem?.Item as Project : null);
            // The same choice as the people tree: a group node or a measurement's Group supplies
            // the group; a project node alone gives null.
            GoldfishGroup group = dropTarget.Item as GoldfishGroup ?? (dropTarget.Item as GoldfishMeasurement)?.Group;
            // Without a project nothing is stored. Otherwise the Project column is written first,
            // then the group link if a group was found, and each path ends in one refresh at the
            // dropped-on node.
            if (project != null)
            {
                SetOrganisation(measurements, "Project", project.Id, m => m.Project = project);
                if (group != null)
                {
                    SetGroup(measurements, group, dropTarget.FullPath);
                }
                else
                {
                    RefreshAfterDrop(dropTarget.FullPath);
                }
            }
        }

        /// <summary>
        /// Stores the group's new name and notes (EditGroup) and redraws what shows it.
        /// </summary>
        internal void RenameGroup(GoldfishGroup group)
        {
            using (DBConnection connection = core.MainDatabase)
            {
                connection.Open();
                DBCommand cmd = new DBCommand("UPDATE GroupTab SET Name = @Name, Notes = @Notes WHERE ID = @ID");
                cmd.AddParameter("@Name", group.Name);
                // Null notes are stored as an empty string.
                cmd.AddParameter("@Notes", group.Notes ?? string.Empty);
                cmd.AddParameter("@ID", group.Id);
                connection.Execute(cmd);
                connection.Close();
            }
            RefreshMeasurementLists();
        }

        /// <summary>
        /// Closes the tabs of measurements that have just been deleted.
        /// </summary>
        private void CloseDeletedMeasurement(IList<GoldfishMeasurement> measurements)
        {
            // ExactEquals compares each open tab's measurement with the deleted ones. ToList fixes
            // the set of tabs before any is closed, so closing them does not disturb the
            // enumeration of Items.
            foreach (ClosableTabItem tab in tabMeasurements.Items.OfType<ClosableTabItem>()
                .Where(t => t.Content is MeasurementControl && measurements.Any(m => m.ExactEquals(((MeasurementControl)t.Content).Measurement))).ToList())
            {
                tab.Close();
            }
        }

        /// <summary>
        /// The transfer wizard has closed: measurements may have come in.
        /// </summary>
        internal void TansferWizardFinished()
        {
            RefreshMeasurementLists();
        }

        #endregion

        #region Menus

        private void mnuAuditStore_Click(object sender, RoutedEventArgs e)
        {
            new SolvoZo.Betta.GUI.Instrument.AuditStoreDownload(core, NoiseSystem.Unknown) { Owner = this }.ShowDialog();
        }

        private void mnuTools_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // Calibrate speakers is enabled only while at least one instrument is connected; this
            // is checked each time the Tools menu opens.
            mnuCalSpeakers.IsEnabled = core.ConnectedInstrumentsList.Length > 0;
        }

        private void mnuCombineReport_Click(object sender, RoutedEventArgs e)
        {
            Reports.CombinedReport.Open();
        }

        private void mnuCustomSummary_Click(object sender, RoutedEventArgs e)
        {
            new CustomSummaryViewWizardPage1(this) { Owner = this }.ShowDialog();
        }

        private void mnuImportPeople_Click(object sender, RoutedEventArgs e) { ImportOrganisationCsv("Person"); }

        private void mnuImportPlaces_Click(object sender, RoutedEventArgs e) { ImportOrganisationCsv("Place"); }

        private void mnuImportProjects_Click(object sender, RoutedEventArgs e) { ImportOrganisationCsv("Project"); }

        private void mnuImportDefenders_Click(object sender, RoutedEventArgs e) { ImportOrganisationCsv("Defender"); }

        /// <summary>
        /// Import, People/Places/Projects/Hearing Defenders: a CSV file through CSV2File's column
        /// dialog into the main database (hearing defenders into the settings database, where the
        /// Defender table is); then the core reloads its cached lists and the trees show them.
        /// </summary>
        private void ImportOrganisationCsv(string type)
        {
            // Cancelling the file dialog ends the import before anything is read.
            OpenFileDialog dlg = new OpenFileDialog { Filter = "CSV (*.csv)|*.csv" };
            if (dlg.ShowDialog(this) != true)
            {
                return;
            }
            // The import settings go in as a Hashtable with the keys FileName, Database and Type;
            // Type is the string the menu handler passed, and only "Defender" switches the target
            // to the settings database.
            CSV2File import = new CSV2File();
            import.SetupImport(new Hashtable { { "FileName", dlg.FileName }, { "Database", type == "Defender" ? core.SettingsDatabase : core.MainDatabase }, { "Type", type } });
            import.DoImport(() => Dispatcher.BeginInvoke(new Action(() => { core.QuickReload(false); RefreshOrganisationTrees(); })));
        }

        /// <summary>
        /// Window: one item for each open measurement or group tab, popped-out windows included.
        /// </summary>
        private void mnuWindow_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // SubmenuOpened is a routed event, so the flag stops a second raise while the menu is
            // open from clearing and refilling its items; SubmenuClosed clears the flag.
            if (windowsMenuOpen)
            {
                return;
            }
            windowsMenuOpen = true;
            mnuWindow.Items.Clear();
            foreach (TabItem tab in tabMeasurements.Items.OfType<TabItem>().Where(t => t.Content is MeasurementControl || t.Content is GroupControl))
            {
                TabItem target = tab;
                // Each item's click selects its tab and brings the main window to the front; the
                // item is checked when its tab is the selected one.
                MenuItem item = new MenuItem { Header = tab.Header?.ToString(), IsChecked = tab.IsSelected };
                item.Click += (s, a) => { tabMeasurements.SelectedItem = target; Activate(); };
                mnuWindow.Items.Add(item);
            }
            // Popped-out windows are listed by their title, and clicking one activates that window
            // directly.
            foreach (TabHostWindow window in tabHostWindows)
            {
                TabHostWindow target = window;
                MenuItem item = new MenuItem { Header = window.Title };
                item.Click += (s, a) => target.Activate();
                mnuWindow.Items.Add(item);
            }
            // With no tabs and no windows, a disabled "-" item fills the menu.
            if (mnuWindow.Items.Count == 0)
            {
                mnuWindow.Items.Add(new MenuItem { Header = "-", IsEnabled = false });
            }
        }

        private void mnuWindow_SubmenuClosed(object sender, RoutedEventArgs e)
        {
            windowsMenuOpen = false;
        }

        private void mnuHelp_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            // The upload takes the measurements selected in a tree, with a valid cloud account.
            mnuUpload.IsEnabled = core.CloudAccount != null && core.CloudAccount.IsValid && currentTree != null && currentTree.SelectedItems.OfType<GoldfishMeasurement>().Any();
        }

        /// <summary>Help, error report: shows the error display with the program's state.</summary>
        private void mnuError_Click(object sender, RoutedEventArgs e)
        {
            // The error display is given a new exception built from a language string; nothing was
            // thrown.
            FatalErrorDisplay.Show(new Exception(SolvoZo.Goldfish.Languages.Language.NoiseTools));
        }

        /// <summary>Help, log: opens the folder of the session logs.</summary>
        private void menuLoupe_Click(object sender, RoutedEventArgs e)
        {
            // The folder is Logs under the user's local application data. If it does not exist,
            // nothing opens.
            string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Logs");
            if (System.IO.Directory.Exists(folder))
            {
                System.Diagnostics.Process.Start(folder);
            }
        }

        /// <summary>Help, upload: the measurements selected in the tree to the cloud (Cloud Backup).</summary>
        private void mnuUpload_Click(object sender, RoutedEventArgs e)
        {
            // currentTree is the tree most recently selected in; with no tree, or no measurement
            // selected in it, no window opens.
            List<GoldfishMeasurement> selected = currentTree == null ? new List<GoldfishMeasurement>() : currentTree.SelectedItems.OfType<GoldfishMeasurement>().ToList();
            if (selected.Count == 0)
            {
                return;
            }
            new CloudBackup(core, selected) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// News, Add Custom Feed: a name and an address, stored in the settings database's RSSFeed
        /// table that the feed menu is read from, and added to the menu.
        /// </summary>
        private void mnuAddFeed_Click(object sender, RoutedEventArgs e)
        {
            // Cancelling or leaving either box blank stops before anything is stored.
            string name = AskText(SolvoZo.Goldfish.Languages.Language.AddCustomFeed, "Name");
            if (string.IsNullOrWhiteSpace(name)) return;
            string url = AskText(SolvoZo.Goldfish.Languages.Language.AddCustomFeed, "URL");
            if (string.IsNullOrWhiteSpace(url)) return;
            using (DBConnection connection = core.SettingsDatabase)
            {
                connection.Open();
                DBCommand cmd = new DBCommand("INSERT INTO RSSFeed (Name, Url) VALUES (@Name, @Url)");
                cmd.AddParameter("@Name", name);
                cmd.AddParameter("@Url", url);
                connection.Execute(cmd);
                connection.Close();
            }
            MenuItem feedLink = new MenuItem { Header = name, Tag = url };
            feedLink.Click += FeedMenu_Click;
            // The new item goes in two places before the end of the feed menu, so the menu's last
            // two items stay last; Math.Max keeps the index at 0 when the menu has fewer than two
            // items. Example: 5 items puts it at index 3.
            btnFeed.ContextMenu.Items.Insert(Math.Max(0, btnFeed.ContextMenu.Items.Count - 2), feedLink);
        }

        /// <summary>
        /// Builds a small modal window in code. OK sets DialogResult to true, and Cancel (IsCancel)
        /// closes it with false, so the result is the trimmed text, or null on cancel or close.
        /// </summary>
        private string AskText(string title, string label)
        {
            TextBox box = new TextBox { Margin = new Thickness(4), MinWidth = 300 };
            Button ok = new Button { Content = "OK", IsDefault = true, Margin = new Thickness(4), MinWidth = 75 };
            Button cancel = new Button { Content = "Cancel", IsCancel = true, Margin = new Thickness(4), MinWidth = 75 };
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            buttons.Children.Add(ok);
            buttons.Children.Add(cancel);
            StackPanel panel = new StackPanel { Margin = new Thickness(6) };
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(4) });
            panel.Children.Add(box);
            panel.Children.Add(buttons);
            Window dialog = new Window { Title = title, Content = panel, Owner = this, SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
            ok.Click += (s, a) => dialog.DialogResult = true;
            return dialog.ShowDialog() == true ? box.Text.Trim() : null;
        }

        private void btnFeed_Click(object sender, RoutedEventArgs e)
        {
            // A left click opens the button's context menu, placed against the button.
            btnFeed.ContextMenu.PlacementTarget = btnFeed;
            btnFeed.ContextMenu.IsOpen = true;
        }

        #endregion

        #region Window

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // Both the toolbar popup and the preview adorner are removed when the window loses
            // focus, so neither stays up while another window is active.
            popToolbar.IsOpen = false;
            RemovePreviewAdorner();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Any mouse press on the window closes the toolbar popup; bdrToolbar_MouseLeftButtonUp
            // opens it again.
            popToolbar.IsOpen = false;
        }

        private void Window_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            // During a drag over the window, feedback goes to DragSource_GiveFeedback, which keeps
            // the default cursors.
            DragSource_GiveFeedback(sender, e);
        }

        private void expandBar_Collapsed(object sender, RoutedEventArgs e)
        {
            // One tree stays open: collapsing the last one opens the recent measurements again.
            if (!expandBar.Items.OfType<RadPanelBarItem>().Any(i => i.IsExpanded))
            {
                expRecent.IsExpanded = true;
            }
        }

        /// <summary>Dragging measurements over a closed tree opens it, so they can be dropped there.</summary>
        private void exp_DragEnter(object sender, System.Windows.DragEventArgs e)
        {
            if (sender is RadPanelBarItem item)
            {
                item.IsExpanded = true;
            }
        }

        private void bdrToolbar_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            popToolbar.PlacementTarget = bdrToolbar;
            // Each click on the bar toggles the toolbar popup, placed against the bar.
            popToolbar.IsOpen = !popToolbar.IsOpen;
        }

        private void status_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            new Settings.Databases(core, this).ShowDialog();
        }

        private void lblCuda_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            new Settings.CUDAOptions(core) { Owner = this }.ShowDialog();
        }

        private void lblVersion_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            new About(core, 0).Show();
        }

        /// <summary>A news item's title opens its link.</summary>
        private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The link is taken from the element's Tag. If the shell cannot start it, the
            // exception is swallowed and nothing happens.
            string link = (sender as FrameworkElement)?.Tag as string;
            if (!string.IsNullOrEmpty(link))
            {
                try
                {
                    System.Diagnostics.Process.Start(link);
                }
                catch (Exception)
                {
                }
            }
        }

        #endregion

        #region Tabs

        private void tabMeasurements_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged bubbles up from lists and combo boxes inside the tabs; only a
            // change of tabMeasurements itself updates the pop-out button.
            if (e.OriginalSource != tabMeasurements)
            {
                return;
            }
            // Pop-out is enabled only for measurement and group tabs.
            btnPopOut.IsEnabled = tabMeasurements.SelectedItem is ClosableTabItem tab && (tab.Content is MeasurementControl || tab.Content is GroupControl);
        }

        private void tabMeasurements_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The wheel over the tab headers steps through the tabs.
            if (!(e.OriginalSource is DependencyObject source) || FindParent<TabPanel>(source) == null)
            {
                return;
            }
            // Wheel down (negative Delta) moves to the next tab and wheel up to the previous one;
            // at either end the selection stays. Example: 3 tabs with index 2 selected, wheel down
            // gives 3, out of range, so nothing changes.
            int index = tabMeasurements.SelectedIndex + (e.Delta < 0 ? 1 : -1);
            if (index >= 0 && index < tabMeasurements.Items.Count)
            {
                tabMeasurements.SelectedIndex = index;
            }
            // Handled is set even at the ends, so a wheel over the headers never reaches the
            // controls below.
            e.Handled = true;
        }

        /// <summary>
        /// Walks up the visual tree from child until it finds an element of type T, or null at the
        /// root; child itself counts when it is a T.
        /// </summary>
        private static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null && !(child is T))
            {
                child = System.Windows.Media.VisualTreeHelper.GetParent(child);
            }
            return child as T;
        }

        private void TabItem_Selected(object sender, RoutedEventArgs e)
        {
            ((TabItem)sender).Visibility = Visibility.Visible;
        }

        private void tabStart_Selected(object sender, RoutedEventArgs e)
        {
            // The deleted-measurement count is refreshed each time the start tab is selected.
            ShowDeletedCount();
        }

        /// <summary>Moves the selected measurement or group tab into a window of its own.</summary>
        private void btnPopOut_Click(object sender, RoutedEventArgs e)
        {
            ClosableTabItem tab = tabMeasurements.SelectedItem as ClosableTabItem;
            if (tab == null || !(tab.Content is MeasurementControl || tab.Content is GroupControl))
            {
                return;
            }
            // RemoveTab takes the tab out of tabMeasurements first, because a WPF element can have
            // only one logical parent. The new window then takes it and is kept in tabHostWindows,
            // which the Window menu lists.
            RemoveTab(tab);
            TabHostWindow window = new TabHostWindow(this);
            tabHostWindows.Add(window);
            window.AddTab(tab);
            window.Show();
        }

        private void btnListTabs_Click(object sender, RoutedEventArgs e)
        {
            ContextMenu menu = new ContextMenu { PlacementTarget = btnListTabs };
            foreach (TabItem tab in tabMeasurements.Items.OfType<TabItem>().Where(t => t.Visibility == Visibility.Visible))
            {
                TabItem target = tab;
                MenuItem item = new MenuItem { Header = tab.Header is TextBlock tb ? tb.Text : tab.Header?.ToString(), IsChecked = tab.IsSelected };
                item.Click += (s, a) => tabMeasurements.SelectedItem = target;
                menu.Items.Add(item);
            }
            menu.IsOpen = true;
        }

        #endregion

        #region Dragging tabs out

        internal void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The press point, relative to the window's root, is kept so a later move can be
            // measured against the system drag distance.
            _startPoint = e.GetPosition(null);
        }

        /// <summary>
        /// A measurement or group tab dragged far enough leaves its tab control: a window that
        /// takes it (a TabHostWindow) sets dragSuccessful; dropped anywhere else it opens in a new
        /// TabHostWindow.
        /// </summary>
        internal void DragSource_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // _isDragging stops a second drag from starting while DoDragDrop is still running.
            if (e.LeftButton != MouseButtonState.Pressed || _isDragging)
            {
                return;
            }
            Vector diff = _startPoint - e.GetPosition(null);
            // Below the system drag distance on both axes the press still counts as a click.
            if (Math.Abs(diff.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(diff.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }
            ClosableTabItem tab = FindParent<ClosableTabItem>(e.OriginalSource as DependencyObject);
            // Only a measurement or group tab grabbed by its header, inside a TabPanel, starts a
            // drag.
            if (tab == null || !(tab.Content is MeasurementControl || tab.Content is GroupControl) || FindParent<TabPanel>(e.OriginalSource as DependencyObject) == null)
            {
                return;
            }
            TabControl owner = tab.Parent as TabControl;
            _isDragging = true;
            _dragdropObject = new TabDragDataObject { cti = tab };
            // The tab is taken out of its owner before the drag so a receiving window can add it;
            // owner is kept so the tab can go back if the drag is cancelled.
            owner?.Items.Remove(tab);
            if (owner == tabMeasurements)
            {
                // Only the main tab control has its tab widths recalculated here.
                ResizeTabs();
            }
            try
            {
                // DoDragDrop blocks until the drop ends; the data object carries _dragdropObject,
                // through which a receiving window gets the tab and reports success.
                System.Windows.DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(typeof(TabDragDataObject), _dragdropObject), DragDropEffects.Move);
            }
            finally
            {
                // Three outcomes: a receiving window set dragSuccessful and now holds the tab;
                // Escape set dragCancelled, and the tab goes back to the main tabs through AddTab
                // or to its other owner; any other drop opens the tab in a new TabHostWindow.
                if (!_dragdropObject.dragSuccessful)
                {
                    if (_dragdropObject.dragCancelled)
                    {
                        if (owner == tabMeasurements || owner == null) AddTab(tab);
                        else owner.Items.Add(tab);
                    }
                    else
                    {
                        TabHostWindow window = new TabHostWindow(this);
                        tabHostWindows.Add(window);
                        window.AddTab(tab);
                        window.Show();
                    }
                }
                // Reset in finally, so an exception from DoDragDrop still clears the drag state.
                _isDragging = false;
                _dragdropObject = null;
            }
        }

        private void DragSource_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            e.UseDefaultCursors = true;
        }

        internal void DragSource_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            // Outside one of this window's own tab drags there is no object to mark, and the drag
            // goes on unchanged.
            if (_dragdropObject == null)
            {
                return;
            }
            if (e.EscapePressed)
            {
                // Escape cancels the drag and marks it, so the finally block puts the tab back.
                _dragdropObject.dragCancelled = true;
                e.Action = DragAction.Cancel;
            }
            else if ((e.KeyStates & DragDropKeyStates.LeftMouseButton) == 0)
            {
                // Releasing the button records dragFinished; e.Action is left as it is, so the
                // drop goes ahead.
                _dragdropObject.dragFinished = true;
            }
        }

        #endregion

        #region Trees and search

        private void RadTreeView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Whichever tree changed its selection becomes currentTree, which the upload menu and
            // RefreshAfterDrop use.
            currentTree = (RadTreeView)sender;
            bool measurement = currentTree.SelectedItems.OfType<GoldfishMeasurement>().Any();
            bool group = currentTree.SelectedItems.OfType<GoldfishGroup>().Any();
            // Open and open-as-group need a selected measurement; favourite accepts a measurement
            // or a group; opening a group needs a group.
            btnOpenMeasurement.IsEnabled = measurement;
            btnOpenAsGroup.IsEnabled = measurement;
            btnMarkFavourite.IsEnabled = measurement || group;
            btnOpenGroup.IsEnabled = group;
        }

        /// <summary>
        /// The advanced search: the name, start, end, duration, voice tag and audio conditions
        /// go to the database query; the value filters are checked on each measurement found.
        /// </summary>
        private void btnStartSearch_Click(object sender, RoutedEventArgs e)
        {
            // While a search is running, another click does nothing.
            if (bwAdvSearch != null && bwAdvSearch.IsBusy)
            {
                return;
            }
            List<string> query = new List<string>();
            string searchText = txtSearchName.Text ?? string.Empty;
            if (searchText.Length > 0)
            {
                // Index 1 of cmbNameType is an exact match; any other choice is a LIKE with % on
                // both sides. Example: "park" becomes "%park%".
                query.Add(cmbNameType.SelectedIndex == 1 ? "Name = @SearchText" : "Name LIKE @SearchText");
                if (cmbNameType.SelectedIndex != 1) searchText = "%" + searchText + "%";
            }
            // compare is indexed by each type combo box: 0 gives "<", 1 ">" and 2 "=". A condition
            // is added only when both its value and its combo box are set, and the value itself
            // goes as a parameter.
            string[] compare = { "<", ">", "=" };
            // An unset start or end falls back to DateTime.MinValue or MaxValue; the value is
            // still passed, though no condition uses it.
            DateTime start = dtpStart.SelectedValue ?? DateTime.MinValue;
            if (dtpStart.SelectedValue.HasValue && cmbStartType.SelectedIndex >= 0)
            {
                query.Add("StartTime " + compare[cmbStartType.SelectedIndex] + " @SearchStart");
            }
            DateTime end = dtpEnd.SelectedValue ?? DateTime.MaxValue;
            if (dtpEnd.SelectedValue.HasValue && cmbEndType.SelectedIndex >= 0)
            {
                query.Add("EndTime " + compare[cmbEndType.SelectedIndex] + " @SearchEnd");
            }
            double duration;
            // cmbDuration.Text must parse as a number; otherwise TryParse leaves duration at 0 and
            // no condition is added.
            if (double.TryParse(cmbDuration.Text, out duration) && cmbDurationType.SelectedIndex >= 0)
            {
                query.Add("IntegrationDuration " + compare[cmbDurationType.SelectedIndex] + " @SearchDuration");
            }
            if (chkSearchVoiceTag.IsChecked == true)
            {
                query.Add("VoiceTag IS NOT NULL");
            }
            // The check boxes and value rows are read here on the UI thread; the worker uses only
            // these copies.
            bool audio = chkSearchAudio.IsChecked == true;
            List<AdvancedSearchValue> values = searchValues.ToList();

            btnStartSearch.IsEnabled = false;
            // The old results are cleared before the worker starts, so the grid is empty while it
            // runs.
            gridSearchMeasurements.ItemsSource = null;
            bwAdvSearch = new BackgroundWorker { WorkerSupportsCancellation = true };
            bwAdvSearch.DoWork += (s, a) =>
            {
                List<GoldfishMeasurement> found = new List<GoldfishMeasurement>();
                // The conditions are applied by the database; the audio and value filters run on
                // each candidate in memory.
                IList<GoldfishMeasurement> candidates = core.LoadMeasurementsSearchAdvanced(query, searchText, start, end, duration);
                // possibleSearchResults and searchResultsProcessed are written from the worker
                // thread and hold the total and the count checked so far.
                possibleSearchResults = candidates.Count;
                searchResultsProcessed = 0;
                foreach (GoldfishMeasurement m in candidates)
                {
                    // On cancel, a.Cancel is set and the loop stops; the completed handler then
                    // leaves the grid empty.
                    if (((BackgroundWorker)s).CancellationPending)
                    {
                        a.Cancel = true;
                        break;
                    }
                    // Every candidate examined counts, including those the filters then drop.
                    searchResultsProcessed++;
                    if (audio && !m.HasAudio) continue;
                    if (values.Count > 0 && !core.CheckMeasurementSearchValues(m, values)) continue;
                    found.Add(m);
                }
                a.Result = found;
            };
            bwAdvSearch.RunWorkerCompleted += (s, a) =>
            {
                // The completed handler runs on the UI thread, so it can enable the button and
                // fill the grid; an error is logged and leaves the grid empty.
                btnStartSearch.IsEnabled = true;
                if (a.Error != null)
                {
                    Logger.Error(a.Error, LOGGER_CATEGORY_ERROR, "advanced search", null);
                    return;
                }
                if (!a.Cancelled)
                {
                    gridSearchMeasurements.ItemsSource = (List<GoldfishMeasurement>)a.Result;
                }
            };
            bwAdvSearch.RunWorkerAsync();
        }

        private void gridSearchMeasurements_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter opens and Delete deletes the selected rows, the same as the context menu
                // items.
                mnuOpenSearch_Click(sender, e);
            }
            else if (e.Key == Key.Delete)
            {
                mnuGridDeleteSearch_Click(sender, e);
            }
        }

        private void ContextMenu_Opened_2(object sender, RoutedEventArgs e)
        {
            // Every item of the search context menu needs at least one selected row.
            int count = gridSearchMeasurements.SelectedItems.Count;
            mnuOpenSearch.IsEnabled = count > 0;
            mnuGridGroupSearch.IsEnabled = count > 0;
            mnuGridExportSearch.IsEnabled = count > 0;
            mnuGridDeleteSearch.IsEnabled = count > 0;
        }

        /// <summary>A value filter's Remove button takes its row out.</summary>
        private void btnRem_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is AdvancedSearchValue value)
            {
                // Setting ItemsSource to null and back makes the grid rebuild its rows from
                // searchValues after the removal.
                searchValues.Remove(value);
                grdSearchValues.ItemsSource = null;
                grdSearchValues.ItemsSource = searchValues;
            }
        }

        #endregion
    }
}
