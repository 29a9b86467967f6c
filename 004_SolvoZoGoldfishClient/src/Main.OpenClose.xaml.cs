/*
 * Opens saved groups of measurements and temporary groups as closable tabs, and brings an already
 * open group's tab to the front instead of opening it twice. It keeps the shared lists openGroups,
 * allMeasurements and openMeasurements in step with the tabs, both when tabs open and when they
 * close. Tabs are searched first in the main window's tabMeasurements and then in every window in
 * tabHostWindows. Link files and custom-scheme URLs are turned into open or import calls. When the
 * window closes, its layout and the ids of open items are written to formState before tabs, host
 * windows and core are torn down. CreateTreeMenu builds the tree's context menu.
 */
using System.ComponentModel;
using Gibraltar.Agent;
using System;
using System.Collections.Generic;
using SolvoZo.Betta.Extra;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Goldfish.Client.Group;
using SolvoZo.Goldfish.Client.Measurement;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Squid;
using SolvoZo.SMS.Error;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Telerik.Windows.Data;
using System.ServiceModel;
using System.ServiceModel.Discovery;
using System.Windows.Threading;
using SolvoZo.Goldfish.Client.Settings;
using Microsoft.Win32;
using SolvoZo.Betta.Cloud;
using Telerik.Windows.Media.Imaging;
using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for Main.xaml
    /// </summary>
    public partial class Main : Window
    {
        public void OpenGroup(GoldfishGroup group, bool view = true, bool showBusy = false)
        {
            // The group's ToString text is logged before anything else, so the trace shows the
            // call even when it returns early.
            Logger.Information("Data.Trace", "Opening Group", group.ToString());
            // When the group already has a tab, no measurements are loaded: the existing tab is
            // only brought forward, and only when view is true.
            if (openGroups.Contains(group)) //Is it open?
            {
                //We find it, we don't open it
                if (view) //We show it?
                {
                    Window parent;
                    // parent comes back as this window, as a TabHostWindow, or as null when no tab
                    // matches; in the null case nothing is activated and the method still returns.
                    TabItem find = FindTabItem(group, out parent); //Make sure we know where it is
                    if (parent == this) //We activate ourself
                    {
                        Activate();
                        // Activate alone leaves a minimized window on the taskbar, so the state is
                        // restored to Normal before the tab is selected.
                        if (WindowState == WindowState.Minimized)
                        {
                            WindowState = System.Windows.WindowState.Normal;
                        }
                        tabMeasurements.SelectedItem = find;
                    }
                    else if (parent is TabHostWindow) //Activate the other window
                    {
                        parent.Activate();
                        if (parent.WindowState == WindowState.Minimized)
                        {
                            parent.WindowState = System.Windows.WindowState.Normal;
                        }
                        ((TabHostWindow)parent).tabMeasurements.SelectedItem = find;
                    }
                }
                return;
            }

            if (showBusy)
            {
                Mouse.SetCursor(Cursors.Wait);
                // The busy popup and wait cursor are shown only on request; every later exit path
                // that shows them checks showBusy again to hide them.
                BusyPopup.Show(Languages.Language.OpeningMeasurements, this);
            }


            //this goes and gets all the measurements.
            IList<GoldfishMeasurement> measurements = core.LoadMeasurements(group);
            // An empty result from the current loader triggers a second attempt with the old-style
            // group loader.
            if (measurements.Count == 0) //try and load old style!
            {
                measurements = core.LoadMeasurementsOldGroup(group);
                // When both loaders return nothing, no tab is created and the group is not added
                // to openGroups, so a later call will try loading again.
                if (measurements.Count == 0)
                {
                    if (showBusy)
                    {
                        BusyPopup.Hide();
                        Mouse.SetCursor(Cursors.Arrow);
                    }
                    return;
                }
            }
            // The group is registered in openGroups before the merge loop below runs, as its
            // comment requires.
            openGroups.Add(group); //before combining!

            for (int i = 0; i < measurements.Count; i++)
            {
                // IndexOf matches by the measurement's Equals, which is looser than the
                // ExactEquals used by FindTabItem and TabItem_Closed.
                int index = allMeasurements.IndexOf(measurements[i]);
                if (index >= 0)
                {
                    // A match that is already a GroupedMeasurement is another open group's copy;
                    // that instance replaces the freshly loaded one, so both group tabs share one
                    // object.
                    if (allMeasurements[index] is GroupedMeasurement) //already grouped
                    {
                        measurements[i] = (GroupedMeasurement)allMeasurements[index];
                    }
                    else
                    {
                        // A match that is not grouped is open on its own; its standalone tab is
                        // closed and the loaded copy is added, so the measurement is shown inside
                        // the group.
                        Window parent;
                        ClosableTabItem ctab = FindTabItem(allMeasurements[index], out parent) as ClosableTabItem;
                        if (ctab != null)
                        {
                            ctab.Close();
                        }
                        allMeasurements.Add(measurements[i]);
                    }
                }
                else //not found so add
                {
                    allMeasurements.Add(measurements[i]);
                }
                // The current decimal-place setting is applied to every entry, including instances
                // reused from other groups.
                measurements[i].Show2DecimalPlaces = Show2DecimalPlaces; //make sure we get the correct settings
            }

            ClosableTabItem tabItem = new ClosableTabItem();
            tabItem.Header = group;
            // The header content is the group object itself, rendered by the window's
            // groupTabHeader template; the indexer looks in this window's own resources.
            tabItem.HeaderTemplate = (DataTemplate)Resources["groupTabHeader"];
            // TryFindResource returns null when the style is missing, and the cast then leaves the
            // default tab style in place.
            tabItem.Style = (Style)TryFindResource("ClosableTabStyleGroup");
            GroupControl control = new GroupControl(this, core, group, measurements, analysisMenuModules, analysisTabModules);
            control.SmallScreenMode = mnuSmallScreen.IsChecked;
            tabItem.Content = control;
            // TabItem_Closed removes this group and its measurements from the shared lists when
            // the tab is closed.
            tabItem.Closed += TabItem_Closed;
            tabMeasurements.Items.Add(tabItem);
            if (view)
            {
                // With view false the tab is still added but does not take the selection.
                tabMeasurements.SelectedItem = tabItem;
            }

            CreateLinkFile(group);
            // A failure while adding the group to the recent jump list is swallowed so that
            // opening still completes.
            try
            {
                AddGroupRecentToJumplist(group);
            }
            catch (Exception)
            {
                //ignore
            }
            if (showBusy)
            {
                BusyPopup.Hide();
                Mouse.SetCursor(Cursors.Arrow);
            }
            // This jump-list call runs after the busy popup is hidden and is not wrapped in a try.
            AddRecentToJumplist(group);
            ResizeTabs();
        }

        /// <summary>
        /// Wraps a list of measurements in a new temporary group and opens it in a selected tab.
        /// openGroups is not checked first, so each call produces a separate tab.
        /// </summary>
        public void OpenAsTempGroup(string name, IList<GoldfishMeasurement> measurements)
        {
            Mouse.SetCursor(Cursors.Wait);
            BusyPopup.Show(Languages.Language.OpeningMeasurements, this);
            Logger.Information("Data.Trace", "Opening Temporary Group", name);

            // Only IsTemporary and Name are set on the new group; the temporary tab style and the
            // group header template distinguish it in the tab strip.
            GoldfishGroup temp = new GoldfishGroup();
            temp.IsTemporary = true;
            temp.Name = name;

            GroupedMeasurement[] newMeasurements = new GroupedMeasurement[measurements.Count];
            for (int i = 0; i < newMeasurements.Length; i++)
            {
                // Each measurement is wrapped in a GroupedMeasurement tied to the temporary group;
                // the merge loop below may swap a wrapper for an instance already held by another
                // group.
                newMeasurements[i] = new GroupedMeasurement(measurements[i], temp);
            }
            //before combining
            openGroups.Add(temp);
            for (int i = 0; i < newMeasurements.Length; i++)
            {
                // Same merge rules as OpenGroup: reuse an existing grouped instance, or close the
                // measurement's standalone tab and add the wrapper.
                int index = allMeasurements.IndexOf(newMeasurements[i]);
                if (index >= 0)
                {
                    if (allMeasurements[index] is GroupedMeasurement) //already grouped
                    {
                        newMeasurements[i] = (GroupedMeasurement)allMeasurements[index];
                    }
                    else
                    {
                        Window parent;
                        ClosableTabItem ctab = FindTabItem(allMeasurements[index], out parent) as ClosableTabItem;
                        if (ctab != null)
                        {
                            ctab.Close();
                        }
                        allMeasurements.Add(newMeasurements[i]);
                    }
                }
                else //not found so add
                {
                    allMeasurements.Add(newMeasurements[i]);
                }
                newMeasurements[i].Show2DecimalPlaces = Show2DecimalPlaces; //make sure we  get correct settings
            }

            ClosableTabItem tabItem = new ClosableTabItem();
            tabItem.Header = temp;
            tabItem.HeaderTemplate = (DataTemplate)Resources["groupTabHeader"];
            tabItem.Style = (Style)TryFindResource("ClosableTabStyleTempGroup");

            GroupControl control = new GroupControl(this, core, temp, newMeasurements, analysisMenuModules, analysisTabModules);
            control.SmallScreenMode = mnuSmallScreen.IsChecked;
            tabItem.Content = control;
            tabItem.Closed += TabItem_Closed;
            tabMeasurements.Items.Add(tabItem);
            // Unlike OpenGroup, the tab is always selected and the busy popup is always shown and
            // hidden.
            tabMeasurements.SelectedItem = tabItem;
            BusyPopup.Hide();
            Mouse.SetCursor(Cursors.Arrow);
            ResizeTabs();
        }

        /// <summary>
        /// Resolves a group id through core; an id with no matching group is ignored without any
        /// message.
        /// </summary>
        private void OpenGroup(int id, bool view, bool showBusy)
        {
            GoldfishGroup group = core.FindGroup(id);
            if (group != null)
            {
                OpenGroup(group, view, showBusy);
            }
        }

        private void CreateLinkFile(GoldfishMeasurement measurement)
        {
        }

        private void CreateLinkFile(GoldfishGroup group)
        {
        }

        /// <summary>
        /// Reads a two-line link file: the first line is "M" or "G" and the second is the integer
        /// id. For example, a file holding "G" and then "42" calls OpenGroup(42, true, true).
        /// </summary>
        private void OpenFromNTLink(string fileName)
        {
            // A missing file is ignored.
            if (File.Exists(fileName))
            {
                StreamReader reader = new StreamReader(fileName);
                string type = reader.ReadLine();
                string id = reader.ReadLine();
                reader.Close();
                reader.Dispose();
                try
                {
                    // A second line that is not a number throws FormatException; a file with only
                    // one line leaves id null, and int.Parse then throws ArgumentNullException,
                    // which the ArgumentException handler catches.
                    int findId = int.Parse(id);
                    // Any type other than "M" or "G" falls through the switch, and nothing is
                    // opened.
                    switch (type)
                    {
                        case "M":
                            OpenMeasurement(findId, true, true);
                            break;
                        case "G":
                            OpenGroup(findId, true, true);
                            break;
                    }
                }
                catch (FormatException)
                {
                    //Just ignore?
                }
                catch (ArgumentException)
                {
                    //Just ignore?
                }
            }
        }

        /// <summary>
        /// Handles a URL delivered to the application through its custom scheme. The URL host picks
        /// between login, multi-file share and single-file share.
        /// </summary>
        private async Task ProcessCloudUrl(string urlString)
        {
            // Oauth URL: noisetools://oauth_login?access_token=<token>
            //            noisetools://oauth_login?code=<code>&session_state=<state>

            //            Share URL:  noisetools://opensharedfiles/...
            //            Share URL:  noisetools://optimus_cloud/...

            var url = new Uri(urlString);

            // Confirm it is our cloud scheme, ignore other calls to us
            if (url.Scheme != "noisetools")
            {
                // URLs with any other scheme are logged as warnings and dropped.
                Logger.Warning("Warning.CommandLine.Cloud", "Invalid url. Scheme not noisetools:", urlString);
                return;
            }

            // The raw query string, including its leading '?', goes to the authorisation callback,
            // if one is set; with no callback the URL is ignored.
            if (url.Host == "oauth_login") 
            {
                // This is the login part of the url generated by active directory
                OptimusCloudSettings.AuthoriseCallback?.Invoke(url.Query);
            }
            else if (url.Host == "opensharedfiles")
            {
                // Shows a simple progress popup instead of the downloader window.
                var pp = new ProgressPopup("Optimus Cloud") {Status = "Downloading Files"};
                // The popup is shown before the await, so it stays open while the files download.
                pp.Show();
                // The popup starts indeterminate and switches to determinate on the first progress
                // report, so a download that reports nothing keeps the indeterminate bar.
                var fileNames = await OptimusCloud.GetSharedFiles(url, (x) =>
                {
                    pp.IsIndeterminate = false;
                    pp.Progress        = x;
                });
                // The popup closes only when the download returns normally.
                pp.Close();
                
                // Import them to the nice standard way
                DoMTPImport(fileNames,true,"Optimus Cloud - Shared");
            }
            else
            {
                // Any host other than oauth_login or opensharedfiles is treated as a single shared
                // file.
                var pp = new ProgressPopup("Optimus Cloud") {Status = "Downloading Files"};
                pp.Show();
                var fileName = await OptimusCloud.GetSharedFile(url, (x) =>
                {
                    pp.IsIndeterminate = false;
                    pp.Progress        = x;
                });
                pp.Close();
                DoMTPImport(fileName, true, "Optimus Cloud - Shared");
            }
        }


        #region Menu or Button
        /// <summary>
        /// Handles the close of a tab in any window: its control is closed and its entries are
        /// removed from the shared lists.
        /// </summary>
        private void TabItem_Closed(object sender, RoutedEventArgs e)
        {
            ClosableTabItem tab = (ClosableTabItem)sender;
            // The handler is detached first so the closed tab no longer holds a reference back to
            // this window.
            tab.Closed -= TabItem_Closed;
            if (tab.Content is MeasurementControl)
            {
                MeasurementControl obj = (MeasurementControl)tab.Content;
                obj.Close();
                GoldfishMeasurement m = obj.Measurement;
                // Removal uses ExactEquals and removes every matching entry, so duplicates of the
                // same measurement are dropped from both lists.
                openMeasurements.RemoveAll((GoldfishMeasurement gm) =>
                {
                    return m.ExactEquals(gm);
                });
                allMeasurements.RemoveAll((GoldfishMeasurement gm) =>
                {
                    return m.ExactEquals(gm);
                });
            }
            else if (tab.Content is GroupControl)
            {
                GroupControl obj = (GroupControl)tab.Content;
                obj.Close();
                GoldfishGroup g = obj.Group;
                // openGroups.Remove drops only the first entry that equals the group.
                openGroups.Remove(g);
                // Matches are gathered in a separate list before removal, because removing from
                // allMeasurements inside the foreach would invalidate the enumerator.
                List<GoldfishMeasurement> toRemove = new List<GoldfishMeasurement>();
                foreach (GoldfishMeasurement m in allMeasurements)
                {
                    // Measurements are matched on group Id, not on group reference, and entries
                    // with no group are skipped.
                    if (m.Group != null && m.Group.Id == g.Id)
                    {
                        toRemove.Add(m);
                    }
                }
                foreach (GoldfishMeasurement m in toRemove)
                {
                    allMeasurements.Remove(m);
                }
            }
            ResizeTabs();
            // If the selection ends on the last remaining tab, it moves to the first tab; with
            // three tabs left and index 2 selected, index 0 becomes selected.
            if (tabMeasurements.SelectedIndex == tabMeasurements.Items.Count - 1)
            {
                tabMeasurements.SelectedIndex = 0;
            }
        }

        

        /// <summary>
        /// Looks for the tab showing a measurement, first in this window and then in each tab host
        /// window, and returns the first ExactEquals match. If none is found, both the result and
        /// parent are null.
        /// </summary>
        private TabItem FindTabItem(GoldfishMeasurement measurement, out Window parent)
        {
            foreach (TabItem tab in tabMeasurements.Items)
            {
                if (tab is ClosableTabItem)
                {
                    if (tab.Content is MeasurementControl)
                    {
                        if (((MeasurementControl)tab.Content).Measurement.ExactEquals(measurement))
                        {
                            parent = this;
                            return tab;
                        }
                    }
                }
            }
            foreach (TabHostWindow window in tabHostWindows)
            {
                foreach (TabItem tab in window.tabMeasurements.Items)
                {
                    if (tab is ClosableTabItem)
                    {
                        if (tab.Content is MeasurementControl)
                        {
                            if (((MeasurementControl)tab.Content).Measurement.ExactEquals(measurement))
                            {
                                parent = window;
                                return tab;
                            }
                        }
                    }
                }
            }
            parent = null;
            return null;
        }

        /// <summary>
        /// Same search as the measurement overload, but it matches GroupControl tabs by the group's
        /// Equals.
        /// </summary>
        private TabItem FindTabItem(GoldfishGroup group, out Window parent)
        {
            foreach (TabItem tab in tabMeasurements.Items)
            {
                if (tab is ClosableTabItem)
                {
                    if (tab.Content is GroupControl)
                    {
                        if (((GroupControl)tab.Content).Group.Equals(group))
                        {
                            parent = this;
                            return tab;
                        }
                    }
                }
            }
            foreach (TabHostWindow window in tabHostWindows)
            {
                foreach (TabItem tab in window.tabMeasurements.Items)
                {
                    if (tab is ClosableTabItem)
                    {
                        if (tab.Content is GroupControl)
                        {
                            if (((GroupControl)tab.Content).Group.Equals(group))
                            {
                                parent = window;
                                return tab;
                            }
                        }
                    }
                }
            }
            parent = null;
            return null;
        }

        /// <summary>
        /// Finds which window holds a given tab by reference identity, searching this window first;
        /// it returns null when no window holds it.
        /// </summary>
        private Window FindTabParent(ClosableTabItem tab)
        {
            foreach (TabItem t in tabMeasurements.Items)
            {
                if (t is ClosableTabItem)
                {
                    if (t == tab)
                    {
                        return this;
                    }
                }
            }
            foreach (TabHostWindow window in tabHostWindows)
            {
                foreach (TabItem t in window.tabMeasurements.Items)
                {
                    if (t is ClosableTabItem)
                    {
                        if (t == tab)
                        {
                            return window;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Saves layout and open items, closes all tabs and host windows, then disposes core.
        /// Because the handler is async void, the close continues once the await is reached and
        /// does not wait for the disposal.
        /// </summary>
        private async void Window_Closing(object sender, CancelEventArgs e)
        {
            // Static SystemEvents keep references to their handlers, so they are detached to let
            // the window be collected.
            SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
            SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
            timer?.Stop();
            //Save the settings!
            try
            {
                // Open ids are joined with a trailing comma; measurements 5 and 9 are saved as
                // "5,9,".
                StringBuilder sb = new StringBuilder();
                foreach (GoldfishMeasurement m in openMeasurements)
                {
                    sb.Append(m.Id);
                    sb.Append(',');
                }
                formState.State["OpenMeasurements"] = sb.ToString();
                sb = new StringBuilder();
                foreach (GoldfishGroup g in openGroups)
                {
                    sb.Append(g.Id);
                    sb.Append(',');
                }
                formState.State["OpenGroups"] = sb.ToString();
                formState.State["WindowState"] = WindowState.ToString();
                // Position and size are saved only in the Normal state, so maximized or minimized
                // bounds never replace the restored size.
                if (WindowState == WindowState.Normal)
                {
                    formState.State["Top"] = Top.ToString();
                    formState.State["Left"] = Left.ToString();
                    formState.State["Width"] = Width.ToString();
                    formState.State["Height"] = Height.ToString();
                }
                formState.State["DateGroupView"] = cmbAllView.SelectedIndex.ToString();
                formState.State["RecentView"] = cmbRecentView.SelectedIndex.ToString();

                formState.State["CurrentTree2"] = (expandBar.SelectedItem as RadPanelBarItem)?.Name;
                formState.State["NewsFeed2"] = currentNewsUrl;
                formState.State["Show2DecimalPlaces"] = Show2DecimalPlaces.ToString();
                // The tree column width is saved only when small-screen mode is off.
                if(!mnuSmallScreen.IsChecked)
                {
                    formState.State["TreeWidth2"] = gridMain.ColumnDefinitions[0].Width.ToString();
                }
                // Start-page column widths are saved as whole numbers by the "0" format.
                formState.State["StartWidth0"] = gridStart.ColumnDefinitions[0].Width.Value.ToString("0");
                formState.State["StartWidth2"] = gridStart.ColumnDefinitions[2].Width.Value.ToString("0");
                formState.State["SmallScreenMode"] = mnuSmallScreen.IsChecked.ToString();
                formState.State["WelcomeShown2"] = "True";
                // The date is stored as year, month and day digits.
                formState.State["LastStart"] = DateTime.Now.ToString("yyyyMMdd");
                formState.Save();
                commonTasks.Save();
            }
            catch (NullReferenceException)
            {

            }
            try
            {
                CloseAll();
                // The host windows are copied to an array so the loop is unaffected if closing a
                // host changes tabHostWindows.
                foreach (TabHostWindow tabHost in tabHostWindows.ToArray())
                {
                    tabHost.Close();
                }
            }
            catch (NullReferenceException)
            {
                //Ignore
            }
            if (core != null)
            {
                try
                {
                    // core is disposed on a worker thread, away from the UI thread.
                    await Task.Run(() => core.Dispose()); 
                }
                catch (NullReferenceException)
                {
                    //ignore
                }
            }
            // namedPipeRunning is cleared only after the disposal has finished.
            namedPipeRunning = false;
            namedPipeThread?.Abort();
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // wcfhost is cleared before closing so the host is closed at most once; any error from
            // the close is ignored.
            if (wcfhost)
            {
                wcfhost = false;
                try
                {
                    host.Close();
                }
                catch (Exception)
                {
                    //ignore
                }
            }
            // The whole application is shut down, so tab host windows and other open windows end
            // along with this one.
            System.Windows.Application.Current.Shutdown();
        }

        private void mnuStartDatabases_Click(object sender, RoutedEventArgs e)
        {
            // The databases window is opened without blocking this window.
            Databases d = new Databases(core, this);
            d.Show();
        }

        private void btnCloseAllTabs_Click(object sender, RoutedEventArgs e)
        {
            CloseAll();
        }

        /// <summary>
        /// Builds the tree's context menu. Each item and separator carries a string Tag, and
        /// several items start Collapsed.
        /// </summary>
        private ContextMenu CreateTreeMenu()
        {
            ContextMenu cm = new ContextMenu();
            // TreeMenu_Opened runs each time the menu opens.
            cm.Opened += TreeMenu_Opened;
            MenuItem mi1 = new MenuItem();
            mi1.Tag = "OpenMeasurement";
            mi1.Header = Languages.Language.OpenMeasurement;
            mi1.Click += TreeMenu_OpenMeasurement;
            // Each icon is a 16 by 16 image whose path comes from ImageManager.
            Image image = new Image { Width = 16, Height = 16};
            image.Source = new BitmapImage(new Uri(ImageManager.GetPath("open_measurement")));
            mi1.Icon = image;
            cm.Items.Add(mi1);
            mi1 = new MenuItem();
            mi1.Tag = "OpenGroup";
            mi1.Header = Languages.Language.OpenGroup;
            mi1.Click += TreeMenu_OpenGroup;
            image = new Image { Width = 16, Height = 16 };
            image.Source = new BitmapImage(new Uri(ImageManager.GetPath("open_group")));
            mi1.Icon = image;
            cm.Items.Add(mi1);
            mi1 = new MenuItem();
            mi1.Tag = "OpenAsGroup";
            mi1.Header = Languages.Language.OpenAsGroup;
            mi1.Click += TreeMenu_OpenAsGroup;
            image = new Image { Width = 16, Height = 16 };
            image.Source = new BitmapImage(new Uri(ImageManager.GetPath("open_tempgroup")));
            mi1.Icon = image;
            cm.Items.Add(mi1);


            // Separators are tagged as well, so they can be found by Tag like the menu items.
            cm.Items.Add(new Separator(){Tag="SeperatorOpen"});

            // The Share item has no click handler; it only holds the export and cloud-share
            // subitems.
            MenuItem miShare = new MenuItem();
            miShare.Tag = "Share";
            miShare.Header = SolvoZo.Squid.Languages.Language.Share;
            cm.Items.Add(miShare);

            mi1 = new MenuItem();
            mi1.Tag = "ExportFile";
            // The "…" added to the header follows the convention for commands that ask for more
            // input.
            mi1.Header = Languages.Language.ExportToFile + "…";
            mi1.Click += TreeMenu_Export;
            miShare.Items.Add(mi1);

            mi1 = new MenuItem();
            mi1.Tag = "ShareCloud";
            mi1.Header = Languages.Language.ShareWithCloud + "…";
            mi1.Click += TreeMenu_Share;
            miShare.Items.Add(mi1);
            // The cloud-share subitem starts hidden.
            mi1.Visibility = Visibility.Collapsed;

            mi1 = new MenuItem();
            mi1.Tag = "BackupCloud";
            mi1.Header = Languages.Language.BackupToCloud + "…";
            mi1.Click += TreeMenu_Backup;
            // Backup is added to the top level of the menu, not to the Share submenu, and starts
            // hidden.
            cm.Items.Add(mi1);
            mi1.Visibility = Visibility.Collapsed;

            mi1 = new MenuItem();
            mi1.Tag = "Favourite";
            mi1.Header = Languages.Language.AddToFavourites;
            mi1.Click += TreeMenu_Favourite;
            image = new Image { Width = 16, Height = 16 };
            image.Source = new BitmapImage(new Uri(ImageManager.GetPath("favourites")));
            mi1.Icon = image;
            cm.Items.Add(mi1);
            // The favourites item starts hidden.
            mi1.Visibility = Visibility.Collapsed;
            mi1 = new MenuItem();
            mi1.Tag = "CreateGroup";
            mi1.Header = Languages.Language.CreateGroupFromSelected;
            mi1.Click += TreeMenu_CreateGroup;
            image = new Image { Width = 16, Height = 16 };
            image.Source = new BitmapImage(new Uri(ImageManager.GetPath("create_group")));
            mi1.Icon = image;
            cm.Items.Add(mi1);
            mi1 = new MenuItem();
            mi1.Tag = "RemoveGroup";
            mi1.Header = Languages.Language.RemoveGroup;
            mi1.Click += TreeMenu_RemoveGroup;
            image = new Image { Width = 16, Height = 16 };
            image.Source = new BitmapImage(new Uri(ImageManager.GetPath("remove")));
            mi1.Icon = image;
            cm.Items.Add(mi1);
            mi1 = new MenuItem();
            mi1.Tag = "Delete";
            mi1.Header = SolvoZo.Squid.Languages.Language.Delete;
            mi1.Click += TreeMenu_Delete;
            image = new Image { Width = 16, Height = 16 };
            image.Source = new BitmapImage(new Uri(ImageManager.GetPath("delete")));
            mi1.Icon = image;
            cm.Items.Add(mi1);

            cm.Items.Add(new Separator(){Tag="SeperatorShareGroup"});
            mi1 = new MenuItem();
            mi1.Tag = "SelectAll";
            mi1.Header = Languages.Language.SelectAll;
            mi1.Click += TreeMenu_SelectAll;
            cm.Items.Add(mi1);

            mi1 = new MenuItem();
            mi1.Tag = "CollapseAll";
            mi1.Header = Languages.Language.CollapseAll;
            mi1.Click += TreeMenu_CollapseAll;
            cm.Items.Add(mi1);

            return cm;
        }
        #endregion

    }
}
