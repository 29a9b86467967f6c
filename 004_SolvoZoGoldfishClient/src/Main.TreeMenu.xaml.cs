/*
 * Handles the context menus of the main window's measurement trees and the edit commands for
 * people, places and projects. Each tree handler reads the selection of currentTree and keeps the
 * measurements, groups or organisation items it needs. It then calls core to load, change or
 * delete data, and calls the window's helpers to open tabs, refresh lists or restore the tree
 * position. Delete and remove-from-group note a node's FullPath before the change and expand the
 * tree back to that path afterwards, so the user's place in the tree comes back after the lists
 * refresh. Share and backup first ask core.CloudSync for a status for each selected measurement,
 * in the same order as the list, and branch on those statuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Telerik.Windows.Controls;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using Ionic.Zip;
using Microsoft.Win32;

using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Goldfish;
using SolvoZo.Goldfish.Data;
using SolvoZo.GUILibrary;
using SolvoZo.Localisation;
using SolvoZo.Betta.Cloud;
using SolvoZo.Goldfish.Client.Organisation;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for Main.xaml
    /// </summary>
    public partial class Main : Window
    {
        #region Context Menus

        /// <summary>
        /// Opens the selection in a tab as a temporary group. With several items selected, only
        /// measurements are kept, sorted by start time. With one item selected, it takes that
        /// measurement, or loads every measurement of a person, place, project, instrument or date
        /// label. Nothing opens unless a group name was set and at least one measurement was found.
        /// </summary>
        private void TreeMenu_OpenAsGroup(object sender, RoutedEventArgs e)
        {
            if (currentTree != null && currentTree.SelectedItems.Count > 0)
            {
                string groupName = null;
                List<GoldfishMeasurement> newGroup = new List<GoldfishMeasurement>();
                // Selected items that are not measurements are dropped, so a multi-selection
                // holding no measurements leaves newGroup empty and opens nothing.
                if (currentTree.SelectedItems.Count > 1)
                {
                    groupName = Languages.Language.TemporaryGroup;
                    foreach (object o in currentTree.SelectedItems)
                        if (o is GoldfishMeasurement)
                            newGroup.Add((GoldfishMeasurement)o);

                    // Selection sort by StartTime. Each pass picks the earliest measurement not
                    // yet placed. Start times 10:00, 08:00, 09:00 come out as 08:00, 09:00, 10:00.
                    // On equal times the earlier one in selection order wins, because the
                    // comparison is strict.
                    List<GoldfishMeasurement> newGroupOrdered = new List<GoldfishMeasurement>();

                    while (newGroupOrdered.Count < newGroup.Count)
                    {
                        GoldfishMeasurement m = null;
                        foreach (GoldfishMeasurement measurement in newGroup)
                        {
                            if (!newGroupOrdered.Contains(measurement))
                            {
                                if (m == null)
                                    m = measurement;
                                else if (m.StartTime > measurement.StartTime)
                                    m = measurement;
                            }
                        }
                        newGroupOrdered.Add(m);
                    }
                    newGroup = newGroupOrdered;
                }
                else if (currentTree.SelectedItems.Count == 1)
                {
                    if (currentTree.SelectedItem is GoldfishMeasurement)
                    {
                        groupName = Languages.Language.TemporaryGroup;
                        newGroup.Add((GoldfishMeasurement)currentTree.SelectedItem);
                    }
                    else if (currentTree.SelectedItem is Person)
                    {
                        Person p = currentTree.SelectedItem as Person;
                        groupName = string.Format(Languages.Language.XGroup, p.FullName);
                        newGroup.AddRange(core.LoadMeasurementsAll(p));
                    }
                    else if (currentTree.SelectedItem is Place)
                    {
                        Place p = currentTree.SelectedItem as Place;
                        groupName = string.Format(Languages.Language.XGroup, p.Name);
                        newGroup.AddRange(core.LoadMeasurementsAll(p));
                    }
                    else if (currentTree.SelectedItem is Project)
                    {
                        Project p = currentTree.SelectedItem as Project;
                        groupName = string.Format(Languages.Language.XGroup, p.Name);
                        newGroup.AddRange(core.LoadMeasurementsAll(p));
                    }
                    else if (currentTree.SelectedItem is string)
                    {
                        // A string node means something different in each tree: an instrument
                        // name, a "day month year" date label, or a relative day label.
                        if (currentTree == rTreeInstruments)
                        {
                            string instrument = (string)currentTree.SelectedItem;
                            groupName = string.Format(Languages.Language.XGroup, instrument);
                            newGroup.AddRange(core.LoadMeasurementsAll(instrument));
                        }
                        else if (currentTree == rTreeAllDate)
                        {
                            #region Date Selected

                            // Parses labels shaped "day monthname year". For "5 March 2021": index
                            // = 1, index3 = 7, monthS = Substring(2, 12 - 2 - 5) = "March", which
                            // matches month 3 in the current culture, and year = "2021", giving 5
                            // March 2021.
                            DateTime cDate = new DateTime();
                            string s = (string)currentTree.SelectedItem;
                            try
                            {
                                int index = s.IndexOf(' ');
                                if (index >= 0)
                                {
                                    int day = int.Parse(s.Substring(0, index));
                                    int index3 =s.IndexOf(' ', index + 1);
                                    string monthS = s.Substring(index + 1, s.Length - (index + 1) - (s.Length - index3));
                                    // If the month name matches none of the culture's MonthNames,
                                    // month stays at 1, January.
                                    int month = 1;
                                    for (int i = 0; i < LocalisationHelper.GetCurrentCulture().DateTimeFormat.MonthNames.Length; i++)
                                    {
                                        if (LocalisationHelper.GetCurrentCulture().DateTimeFormat.MonthNames[i] == monthS)
                                        {
                                            month = i + 1;
                                            break;
                                        }
                                    }
                                    // cDate is only assigned when a year part follows a second
                                    // space.
                                    if (index3 >= 0)
                                    {
                                        int year = int.Parse(s.Substring(index3 + 1, s.Length - (index3 + 1)));
                                        cDate = new DateTime(year, month, day);
                                    }
                                }
                            }
                            catch (FormatException) { }
                            // The default DateTime serves as the "no date parsed" marker. A label
                            // that yields no date opens no group.
                            if (cDate != new DateTime())
                            {
                                groupName = string.Format(Languages.Language.XGroup, cDate.ToShortDateString());
                                newGroup.AddRange(core.LoadMeasurementsAll(cDate));
                            }

                            #endregion
                        }
                        else if (currentTree == rTreeRecentUsed)
                        {
                            #region Date Selected

                            DateTime cDate = new DateTime();
                            string s = (string)currentTree.SelectedItem;
                            // The localised Today and Yesterday labels map to local calendar
                            // dates. Any other label goes to DateTimeFromDayString, and its result
                            // is checked against the default value below.
                            if (s == Languages.Language.Today)
                            {
                                cDate = DateTime.Now.Date;
                            }
                            else if (s == Languages.Language.Yesterday)
                            {
                                cDate = DateTime.Now.AddDays(-1).Date;
                            }
                            else
                            {
                                cDate = DateTimeFromDayString(s, cDate);
                            }

                            if (cDate != new DateTime())
                            {
                                groupName = string.Format(Languages.Language.XGroup, cDate.ToShortDateString());
                                // This tree differs from rTreeRecent only in its loader:
                                // LoadMeasurementsUsedAll here, LoadMeasurementsAll there.
                                newGroup.AddRange(core.LoadMeasurementsUsedAll(cDate));
                            }

                            #endregion
                        }
                        else if (currentTree == rTreeRecent)
                        {
                            #region Date Selected

                            DateTime cDate = new DateTime();
                            string s = (string)currentTree.SelectedItem;
                            if (s == Languages.Language.Today)
                            {
                                cDate = DateTime.Now.Date;
                            }
                            else if (s == Languages.Language.Yesterday)
                            {
                                cDate = DateTime.Now.AddDays(-1).Date;
                            }
                            else
                            {
                                cDate = DateTimeFromDayString(s, cDate);
                            }

                            if (cDate != new DateTime())
                            {
                                groupName = string.Format(Languages.Language.XGroup, cDate.ToShortDateString());
                                newGroup.AddRange(core.LoadMeasurementsAll(cDate));
                            }

                            #endregion
                        }
                    }
                }
                // A group name can be set while the list is empty, for example for a person with
                // no measurements, and then nothing opens.
                if (groupName != null && newGroup.Count > 0)
                    OpenAsTempGroup(groupName, newGroup);
            }
        }

        /// <summary>
        /// Flips the Favourite flag of each selected measurement, or of a single selected group,
        /// relative to its own current value. So a mixed selection is toggled item by item rather
        /// than all being set the same way. With several items selected, the favourites tree is
        /// rebuilt once per measurement toggled.
        /// </summary>
        private void TreeMenu_Favourite(object sender, RoutedEventArgs e)
        {
            if (currentTree != null && currentTree.SelectedItems.Count > 1)
            {
                foreach (object o in currentTree.SelectedItems)
                {
                    if (o is GoldfishMeasurement)
                    {
                        core.SetFavourite((GoldfishMeasurement)o, !((GoldfishMeasurement)o).Favourite);
                        PopulateFavouritesTree();
                    }
                }
            }
            else if (currentTree != null && currentTree.SelectedItems.Count == 1)
            {
                if (currentTree.SelectedItem is GoldfishMeasurement)
                {
                    core.SetFavourite((GoldfishMeasurement)currentTree.SelectedItem, !((GoldfishMeasurement)currentTree.SelectedItem).Favourite);
                    PopulateFavouritesTree();
                }
                else if (currentTree.SelectedItem is GoldfishGroup)
                {
                    core.SetFavourite((GoldfishGroup)currentTree.SelectedItem, !((GoldfishGroup)currentTree.SelectedItem).Favourite);
                    PopulateFavouritesTree();
                }
            }
        }

        /// <summary>
        /// Measurements are deleted without a prompt here. A person, place or project is removed
        /// only after the user confirms with Yes in a WinForms message box, and then the
        /// organisation trees are refreshed.
        /// </summary>
        private void TreeMenu_Delete(object sender, RoutedEventArgs e)
        {

            if (currentTree != null && currentTree.SelectedItems.Count > 1)
            {
                List<GoldfishMeasurement> toDelete = new List<GoldfishMeasurement>();
                foreach (object o in currentTree.SelectedItems)
                {
                    if (o is GoldfishMeasurement)
                        toDelete.Add((GoldfishMeasurement)o);
                }
                if (toDelete.Count > 0)
                {
                    // The path of the first measurement's node is recorded before deletion. If no
                    // container is found, the NullReferenceException from FullPath is caught, the
                    // path stays null and the tree is not re-expanded.
                    string path = null;
                    try
                    {
                        path = currentTree.ContainerFromItemRecursive(toDelete[0]).FullPath;
                    }
                    catch (NullReferenceException) { }
                    DeleteMeasurements(toDelete.ToArray());
                    if (path != null)
                        ExpandTreeByPath(currentTree, path);
                }
            }
            else if (currentTree != null && currentTree.SelectedItems.Count == 1)
            {
                if (currentTree.SelectedItem is GoldfishMeasurement)
                {
                    // Single selection relies on SelectedContainer existing, and reads its path
                    // before the node is deleted.
                    string path = currentTree.SelectedContainer.FullPath;
                    DeleteMeasurements(new[] { (GoldfishMeasurement)currentTree.SelectedItem });
                    ExpandTreeByPath(currentTree, path);
                }
                else if (currentTree.SelectedItem is Person)
                {
                    if (System.Windows.Forms.MessageBox.Show(Languages.Language.DeletePerson, Squid.Languages.Language.Delete, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                    {
                        core.RemovePerson((Person)currentTree.SelectedItem);
                        RefreshOrganisationTrees();
                    }
                }
                else if (currentTree.SelectedItem is Place)
                {
                    if (System.Windows.Forms.MessageBox.Show(Languages.Language.DeletePlace, Squid.Languages.Language.Delete, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                    {
                        core.RemovePlace((Place)currentTree.SelectedItem);
                        RefreshOrganisationTrees();
                    }
                }
                else if (currentTree.SelectedItem is Project)
                {
                    if (System.Windows.Forms.MessageBox.Show(Languages.Language.DeleteProject, Squid.Languages.Language.Delete, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes)
                    {
                        core.RemoveProject((Project)currentTree.SelectedItem);
                        RefreshOrganisationTrees();
                    }
                }
            }
        }

        /// <summary>
        /// Deletes each measurement through core, then closes any views showing the deleted
        /// measurements, then refreshes the measurement lists once for the whole batch. An empty
        /// list returns at once and triggers no refresh. This method is internal, so code outside
        /// this class can call it too.
        /// </summary>
        internal void DeleteMeasurements(IList<GoldfishMeasurement> measurements)
        {
            if (measurements.Count == 0) return;
            foreach (GoldfishMeasurement m in measurements)
            {
                core.DeleteMeasurement(m, true);
            }

            CloseDeletedMeasurement(measurements);

            RefreshMeasurementLists();
        }

        private void TreeMenu_CreateGroup(object sender, RoutedEventArgs e)
        {
            if (currentTree != null)
                CreateGroup();
        }

        /// <summary>
        /// With several items selected, the selected measurements are removed from the group that
        /// is the tree parent of the selected container. With a single group selected, the group
        /// itself is removed. With a single measurement selected, it is removed from its parent
        /// group. In each case the group's open tab, if any, is closed first, and the tree is
        /// expanded back to the recorded path.
        /// </summary>
        private void TreeMenu_RemoveGroup(object sender, RoutedEventArgs e)
        {
            if (currentTree != null)
            {

                if (currentTree.SelectedItems.Count > 1)
                {

                    List<GoldfishMeasurement> items = new List<GoldfishMeasurement>();
                    foreach (object o in currentTree.SelectedItems)
                    {
                        if (o is GoldfishMeasurement)
                            items.Add((GoldfishMeasurement)o);
                    }
                    // The group is read from the tree parent of the selected item, as for a single
                    // measurement below, because a measurement can belong to several groups. All
                    // selected items are removed from that group; under a non-group node nothing
                    // happens.
                    GoldfishGroup parent = currentTree.SelectedContainer?.ParentItem?.Item as GoldfishGroup;
                    if (items.Count > 0 && parent != null)
                    {
                        string path = null;
                        try
                        {
                            path = currentTree.ContainerFromItemRecursive(parent).FullPath;
                        }
                        catch (NullReferenceException) { }

                        // FindTabItem returns the tab showing this group, if one is open. Its
                        // parentWindow output is not used here.
                        ClosableTabItem t = FindTabItem(parent, out Window parentWindow) as ClosableTabItem;
                        if (t != null)
                            t.Close();

                        RemoveFromGroup(items, parent);
                        if (path != null)
                            ExpandTreeByPath(currentTree, path);
                    }

                }
                else
                {

                    if (currentTree.SelectedItem is GoldfishGroup)
                    {
                        GoldfishGroup group = (GoldfishGroup)currentTree.SelectedItem;
                        string path = currentTree.SelectedContainer.FullPath;
                        ClosableTabItem t = FindTabItem(group, out Window parentWindow) as ClosableTabItem;
                        if (t != null)
                            t.Close();
                        RemoveGroup(group);
                        ExpandTreeByPath(currentTree, path);
                    }
                    else if (currentTree.SelectedItem is GoldfishMeasurement)
                    {
                        // A top-level measurement has no ParentItem, or a parent that is not a
                        // group, so parent is null and nothing is removed.
                        GoldfishMeasurement m = (GoldfishMeasurement)currentTree.SelectedContainer.Item;
                        GoldfishGroup parent = currentTree.SelectedContainer.ParentItem?.Item as GoldfishGroup;
                        string path = currentTree.SelectedContainer.FullPath;
                        if (parent != null)
                        {

                            ClosableTabItem t = FindTabItem(parent, out Window parentWindow) as ClosableTabItem;
                            if (t != null)
                                t.Close();
                            RemoveFromGroup(m, parent);
                            ExpandTreeByPath(currentTree, path);
                        }
                    }
                }
            }
        }

        private void TreeMenu_CollapseAll(object sender, RoutedEventArgs e)
        {
            if (currentTree != null)
                currentTree.CollapseAll();
        }

        /// <summary>
        /// Selects all measurement children when a group is selected. When a measurement is
        /// selected, it selects all measurement siblings under the same parent node. A measurement
        /// with no parent node ends with an empty selection, because the selection is cleared
        /// first.
        /// </summary>
        private void TreeMenu_SelectAll(object sender, RoutedEventArgs e)
        {
            if (currentTree != null)
            {
                if (currentTree.SelectedItem is GoldfishGroup)
                {
                    RadTreeViewItem treeItem = currentTree.SelectedContainer;
                    // The group node is expanded so that the measurements being selected are
                    // shown.
                    treeItem.IsExpanded = true;
                    currentTree.SelectedItems.Clear();
                    foreach (object o in treeItem.Items)
                    {
                        if (o is GoldfishMeasurement)
                            currentTree.SelectedItems.Add(o);
                    }
                }
                else
                    if (currentTree.SelectedItem is GoldfishMeasurement)
                    {
                        RadTreeViewItem treeItem = currentTree.SelectedContainer;
                        currentTree.SelectedItems.Clear();
                        if (treeItem.ParentItem != null)
                        {
                            foreach (object o in treeItem.ParentItem.Items)
                            {
                                if (o is GoldfishMeasurement)
                                    currentTree.SelectedItems.Add(o);
                            }
                        }
                    }
            }
        }

        /// <summary>
        /// Opens the export window without blocking, holding only the selected measurements. The
        /// array can be empty if the selection holds none.
        /// </summary>
        private void TreeMenu_Export(object sender, RoutedEventArgs e)
        {
            if (currentTree != null && currentTree.SelectedItems.Count > 0)
            {
                List<GoldfishMeasurement> temp = new List<GoldfishMeasurement>();
                foreach (object o in currentTree.SelectedItems)
                    if (o is GoldfishMeasurement)
                        temp.Add((GoldfishMeasurement)o);

                Export ex = new Export(core, temp.ToArray());
                ex.Show();

            }
        }
        /// <summary>
        /// Shares the selected measurements through a link. The status list lines up index by index
        /// with temp, which the indexed Where and Select overloads depend on. Temporary files get a
        /// later expiry time. Files not found are first uploaded through the backup dialog.
        /// Cancelling that dialog stops the share.
        /// </summary>
        private async void TreeMenu_Share(object sender, RoutedEventArgs e)
        {
            if (currentTree != null && currentTree.SelectedItems.Count > 0)
            {
                List<GoldfishMeasurement> temp = new List<GoldfishMeasurement>();
                foreach (object o in currentTree.SelectedItems)
                    if (o is GoldfishMeasurement)
                        temp.Add((GoldfishMeasurement)o);

                var status = await core.CloudSync.CheckStatus(temp);
                IEnumerable<GoldfishMeasurement> tempAsk = temp.Where((x, i) => status[i] == CloudSync.FileStatus.Temporary);
                if (tempAsk.Count() > 0)
                {
                    foreach (GoldfishMeasurement m in tempAsk)
                    {
                        // The cloud item is named by the measurement's UniqueId plus ".mtp", and
                        // its expiry is set 25 hours past the current UTC time.
                        CloudMeasurementItem cti = new CloudMeasurementItem(null, "" + m.UniqueId + ".mtp", OptimusCloud.FileType.StoredAsTemp, OptimusCloud.FileReason.NowToCurrentBackup, null, "");
                        cti.Expires = DateTime.UtcNow.AddHours(25);
                        OptimusCloud.UpdateExpiry(core.CloudAccount, cti);
                    }
                }

                IEnumerable<GoldfishMeasurement> unstored = temp.Where((x, i) => status[i] == CloudSync.FileStatus.NotFound);
                if (unstored.Count() > 0)
                {
                    CloudBackup back = new CloudBackup(core, unstored.ToArray(), true);
                    bool? back2 = back.ShowDialog();
                    // Both false and null, a dialog closed without a result, cancel the share
                    // before any link is requested.
                    if (back2 == false || back2 == null)
                        return;
                    // Once uploaded, the NotFound entries take Temporary or Manual depending on
                    // how the dialog stored them, so the share info below describes them
                    // correctly.
                    CloudSync.FileStatus statusex = back.StoredAsTemp ? CloudSync.FileStatus.Temporary : CloudSync.FileStatus.Manual;
                    for (int i = 0; i < status.Count; i++)
                        if (status[i] == CloudSync.FileStatus.NotFound)
                            status[i] = statusex;
                }

                // Only Temporary maps to StoredAsTemp. Every other status, including Manual, is
                // sent as OnlyStoredPermanently.
                IEnumerable<OptimusCloud.ShareInfo> info = temp.Select((x, i) => new OptimusCloud.ShareInfo() { Name = x.Name, Time = x.StartTime, UniqueId = x.UniqueId, Type = status[i] == CloudSync.FileStatus.Temporary ? OptimusCloud.FileType.StoredAsTemp : OptimusCloud.FileType.OnlyStoredPermanently });

                var response = await OptimusCloud.GetShareLink(core.CloudAccount, info.ToArray());
                CloudShareLink c = new CloudShareLink(response);
                c.ShowDialog();
            }
        }

        /// <summary>
        /// Treats NotFound and Temporary measurements as not yet backed up, and offers only those
        /// to the backup dialog. If there are none, it shows an information box instead. The
        /// dialog's result is not used.
        /// </summary>
        private async void TreeMenu_Backup(object sender, RoutedEventArgs e)
        {
            if (currentTree != null && currentTree.SelectedItems.Count > 0)
            {
                List<GoldfishMeasurement> temp = new List<GoldfishMeasurement>();
                foreach (object o in currentTree.SelectedItems)
                    if (o is GoldfishMeasurement)
                        temp.Add((GoldfishMeasurement)o);

                var status = await core.CloudSync.CheckStatus(temp);
                IEnumerable<GoldfishMeasurement> unstored = temp.Where((x, i) => status[i] == CloudSync.FileStatus.NotFound || status[i] == CloudSync.FileStatus.Temporary);
                if (unstored.Count() == 0)
                    System.Windows.Forms.MessageBox.Show("These measurements are already stored in Optimus Cloud.", Languages.Language.NoiseTools, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                else
                {
                    CloudBackup back = new CloudBackup(core, unstored.ToArray(), false);
                    back.ShowDialog();
                }
            }
        }

        #endregion

        #region Organisation

        #region People
        private void menuCreatePerson_Click(object sender, RoutedEventArgs e)
        {
            CreatePerson();
        }

        /// <summary>
        /// Finds the Person to edit. It is the selected node itself, the parent of a selected group
        /// or measurement, or the grandparent when the selection sits inside a group under the
        /// person. For example, with Person &gt; Group &gt; Measurement selected, the Person two
        /// levels up is edited. ParentItem is taken as present for group and measurement nodes.
        /// After an OK, the tree items are refreshed to show the edits.
        /// </summary>
        private void menuEditPerson_Click(object sender, RoutedEventArgs e)
        {
            Person editable = null;
            if (rTreePeople.SelectedItem is Person)
            {
                editable = (Person)rTreePeople.SelectedItem;
            }
            else if (rTreePeople.SelectedItem is GoldfishGroup || rTreePeople.SelectedItem is GoldfishMeasurement)
            {
                RadTreeViewItem item = rTreePeople.SelectedContainer;
                if (item.ParentItem.Item is Person)
                {
                    editable = (Person)item.ParentItem.Item;
                }
                else if (item.ParentItem.Item is GoldfishGroup)
                {
                    if (item.ParentItem.ParentItem.Item is Person)
                        editable = (Person)item.ParentItem.ParentItem.Item;
                }
            }

            if (editable != null)
            {
                EditPerson ep = new EditPerson(core, editable);
                bool? result = ep.ShowDialog();
                if (result == true)
                    rTreePeople.Items.Refresh();
            }
        }
        #endregion

        #region Places
        private void menuCreatePlace_Click(object sender, RoutedEventArgs e)
        {
            CreatePlace();
        }

        private void menuEditPlace_Click(object sender, RoutedEventArgs e)
        {
            Place editable = null;
            if (rTreePlaces.SelectedItem is Place)
            {
                editable = (Place)rTreePlaces.SelectedItem;
            }
            else if (rTreePlaces.SelectedItem is GoldfishGroup || rTreePlaces.SelectedItem is GoldfishMeasurement)
            {
                // Unlike the people and projects handlers, this one finds the node with
                // ContainerFromItemRecursive on the selected item rather than SelectedContainer.
                // The search up to two levels is the same.
                RadTreeViewItem item = rTreePlaces.ContainerFromItemRecursive(rTreePlaces.SelectedItem);
                if (item.ParentItem.Item is Place)
                {
                    editable = (Place)item.ParentItem.Item;
                }
                else if (item.ParentItem.Item is GoldfishGroup)
                {
                    if (item.ParentItem.ParentItem.Item is Place)
                        editable = (Place)item.ParentItem.ParentItem.Item;
                }
            }

            if (editable != null)
            {
                EditPlace ep = new EditPlace(core, editable);
                bool? result = ep.ShowDialog();
                if (result == true)
                    rTreePlaces.Items.Refresh();
            }
        }
        #endregion

        #region Projects
        private void menuCreateProject_Click(object sender, RoutedEventArgs e)
        {
            CreateProject();
        }

        private void menuEditProject_Click(object sender, RoutedEventArgs e)
        {
                // Same parent and grandparent search as for people and places. After an OK, the
                // tree is rebound to core.TopLevelProjects instead of calling Items.Refresh.
                Project editable = null;
                if (rTreeProjects.SelectedItem is Project)
                {
                    editable = (Project)rTreeProjects.SelectedItem;
                }
                else if (rTreeProjects.SelectedItem is GoldfishGroup || rTreeProjects.SelectedItem is GoldfishMeasurement)
                {
                    RadTreeViewItem item = rTreeProjects.SelectedContainer;
                    if (item.ParentItem.Item is Project)
                    {
                        editable = (Project)item.ParentItem.Item;
                    }
                    else if (item.ParentItem.Item is GoldfishGroup)
                    {
                        if (item.ParentItem.ParentItem.Item is Project)
                            editable = (Project)item.ParentItem.ParentItem.Item;
                    }
                }

                if (editable != null)
                {
                    EditProject ep = new EditProject(core, editable);
                    bool? result = ep.ShowDialog();
                    if (result == true)
                        rTreeProjects.ItemsSource = core.TopLevelProjects;
                }
            }
        #endregion

        #endregion

    }
}
