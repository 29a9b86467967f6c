/*
 * Fills and searches the main window's navigation trees, and feeds the Windows Jump List with
 * recent and favourite items. PopulateTrees clears every tree's selection. If the search box has
 * text it reruns the simple search; otherwise it reloads each tree from core, and the recent and
 * favourites trees fill later because their async loaders return at their first await.
 * SimpleSearch puts either matches or a disabled placeholder into each tree, and btnSearch_Click
 * then opens the first tree with hits; clearing the text sends control back to PopulateTrees.
 * Expanding a node raises a LoadOnDemand handler that hands a tree-specific DoWork routine to
 * StartTreeLoad. A loop on a named pipe passes lines sent by other instances to
 * ProcessCommandLineArguments.
 */
#region

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Shell;

using SolvoZo.Betta.Data;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Localisation;
using SolvoZo.SMS.Error;

using Telerik.Windows;
using Telerik.Windows.Controls;

#endregion

namespace SolvoZo.Goldfish.Client {
    public partial class Main : Window {
        #region Methods

        /// <summary>This function runs in a separate thread, and looks for incoming requests from other instances of the program.  These will occur when the user double clicks a different file, or when the program is called from the scheduler.</summary>
        private void CheckNamedPipe() {
            try {
                // Each pass serves exactly one client: create the server, wait, read, hand over
                // the arguments, dispose, then start again while the flag stays set.
                while (namedPipeRunning) {
                    // Inbound-only, message mode and at most one instance of this pipe name. That
                    // limit is why each server must be disposed before the next pass creates a new
                    // one under the same name.
                    var server = new NamedPipeServerStream("SolvoZo_NoiseTools_Pipe", PipeDirection.In, 1, PipeTransmissionMode.Message);
                    // Blocks until a client connects. Clearing namedPipeRunning alone does not end
                    // the loop; the thread wakes only when a client connects, and the check below
                    // then skips the request.
                    server.WaitForConnection();
                    // The flag is read again after waking, so a connection made only to unblock a
                    // stopping loop is not treated as a request.
                    if (namedPipeRunning && server.IsConnected) {
                        var argList = new List<string>();
                        using (var reader = new StreamReader(server)) {
                            // Reads until the sending instance closes its end, so each line it
                            // wrote becomes one entry of the argument array.
                            while (reader.EndOfStream == false) {
                                argList.Add(reader.ReadLine());
                            }
                        }
                        // Called on the listener thread before the next connection is accepted, so
                        // requests from other instances are handled one at a time in arrival
                        // order.
                        ProcessCommandLineArguments(argList.ToArray());
                    }
                    // Frees the pipe name, which the single-instance limit requires before the
                    // next loop pass can create a new server.
                    server.Dispose();
                }
            }
            catch (IOException ex) {
                // Any IOException ends listening for good: the flag is cleared and no new server
                // is created afterwards.
                Logger.Error(ex, LOGGER_CATEGORY_ERROR, "pipe error", null);
                namedPipeRunning = false;
            }
        }

        private void CreateWindows7Taskbar() {
        }

        /// <summary>
        ///     Adds a <see cref="GoldfishMeasurement"/> to the Jump List
        /// </summary>
        /// <param name="item"><see cref="GoldfishMeasurement"/> to add to the Jump List</param>
        private void AddMeasurementRecentToJumplist(GoldfishMeasurement item) {
            string label = null;
            // The jump-list entry points at the item's link file under LINK_PATH, not at the
            // measurement itself.
            label = LINK_PATH + item.LinkFile;
            // Only link files that exist on disk are added, so a missing link file silently adds
            // nothing.
            if (label != null && File.Exists(label)) {
                JumpTask jumptask = new JumpTask {
                    ApplicationPath = label
                };
                try {
                    // Registers the link file path in the Recent category; any failure is
                    // swallowed so a jump-list problem never interrupts the caller.
                    JumpList.AddToRecentCategory(label);
                }
                catch (Exception) {
                    //do nothing
                }
            }
        }

        /// <summary>
        ///     Adds a <see cref="GoldfishGroup"/> to the Jump List
        /// </summary>
        /// <param name="item"><see cref="GoldfishGroup"/> to add to the Jump List</param>
        private void AddGroupRecentToJumplist(GoldfishGroup item) {
            string label = null;
            // Same path rule as for measurements: LINK_PATH plus the group's link file name.
            label = LINK_PATH + item.LinkFile;
            if (label != null && File.Exists(label)) {
                JumpTask jumptask = new JumpTask {
                    ApplicationPath = label
                };
                try {
                    // Exceptions are ignored here for the same reason as in
                    // AddMeasurementRecentToJumplist.
                    JumpList.AddToRecentCategory(label);
                }
                catch (Exception) {
                    //do nothing
                }
            }
        }

        /// <summary>
        ///     Adds a recent <see cref="GoldfishGroup" /> or <see cref="GoldfishMeasurement" /> to the Jump List
        /// </summary>
        private void AddRecentToJumplist(object item) {
            string label = null;
            // Chooses by runtime type; an object that is neither a group nor a measurement adds
            // nothing.
            if (item is GoldfishGroup) {
                label = LINK_PATH + ((GoldfishGroup) item).LinkFile;
                if (label != null && File.Exists(label)) {
                    // Unlike the two single-type helpers, this adds a full JumpTask with title,
                    // type description, "/new" argument and an icon. Exceptions from the jump list
                    // are not caught here, so they reach the caller.
                    JumpList.AddToRecentCategory(new JumpTask {
                        ApplicationPath = label,
                        Title = ((GoldfishGroup) item).Name,
                        Description = Squid.Languages.Language.Group,
                        Arguments = "/new",
                        IconResourcePath = ImageManager.GetPath("mtp")
                    });
                    // Stops once the group entry is added; a group whose link file is missing also
                    // ends the method, because the measurement branch is an else.
                    return;
                }
            }
            else if (item is GoldfishMeasurement) {
                // Measurements use the "ntlink" icon and the Measurement description, otherwise
                // mirroring the group case.
                label = LINK_PATH + ((GoldfishMeasurement) item).LinkFile;
                if (label != null && File.Exists(label)) {
                    JumpList.AddToRecentCategory(new JumpTask {
                        ApplicationPath = label,
                        Title = ((GoldfishMeasurement) item).Name,
                        Description = Squid.Languages.Language.Measurement,
                        Arguments = "/new",
                        IconResourcePath = ImageManager.GetPath("ntlink")
                    });
                }
            }
        }

        ///<summary>
        ///     Adds a recent <see cref="GoldfishGroup"/> or <see cref="GoldfishMeasurement"/> to the Jump List under "Favourites"
        ///     category
        ///</summary>
        private void AddFavouritesToJumplist() {
            // Counts only entries actually added, capping the Favourites category at ten.
            int favsAdded = 0;
            // Walks whatever is currently bound to the favourites tree. PopulateFavouritesTree
            // binds its list only after its background load finishes, so a call straight after it
            // may still see the earlier list, and a null source throws here.
            foreach (object itemF in rTreeFav.ItemsSource) {
                string label = null;
                if (itemF is GoldfishGroup) {
                    label = LINK_PATH + ((GoldfishGroup) itemF).LinkFile;
                    if (label != null && File.Exists(label)) {
                        // Favourite entries go into the jumpList field under the Favourites custom
                        // category and carry no Arguments, unlike the entries from
                        // AddRecentToJumplist.
                        var jlItem = new JumpTask {
                            CustomCategory = SolvoZo.Goldfish.Languages.Language.Favourites,
                            Description = Squid.Languages.Language.Group,
                            ApplicationPath = label,
                            Title = ((GoldfishGroup) itemF).Name,
                            IconResourcePath = ImageManager.GetPath("mtp")
                        };
                        // Adds to the field's item collection only; nothing in this method applies
                        // the list.
                        jumpList.JumpItems.Add(jlItem);
                        favsAdded++;
                    }
                }
                else if (itemF is GoldfishMeasurement) {
                    label = LINK_PATH + ((GoldfishMeasurement) itemF).LinkFile;
                    if (label != null && File.Exists(label)) {
                        var jlItem = new JumpTask {
                            CustomCategory = SolvoZo.Goldfish.Languages.Language.Favourites,
                            ApplicationPath = label,
                            Description = Squid.Languages.Language.Measurement,
                            Title = ((GoldfishMeasurement) itemF).Name,
                            IconResourcePath = ImageManager.GetPath("ntlink")
                        };
                        jumpList.JumpItems.Add(jlItem);
                        favsAdded++;
                    }
                }
                // The cap is checked after every item, so items that are skipped do not count. For
                // example, with 11 favourites where one has no link file, the loop stops after the
                // 11th item with 10 entries added.
                if (favsAdded >= 10) {
                    return;
                }
            }
        }

        private void MouseUpHandler(object sender, MouseButtonEventArgs e) {
            // A click anywhere inside a measurement or group preview keeps the preview open. Any
            // other click removes it, including a click whose source is not a DependencyObject.
            if (e.OriginalSource is DependencyObject over && (FindParent<MeasurementPreview>(over) != null || FindParent<GroupPreview>(over) != null)) {
                return;
            }
            RemovePreviewAdorner();
        }

        /// <summary>Populates all the treeviews</summary>
        private void PopulateTrees() {
            // Selections are cleared before any item source changes, including on the search path,
            // so no tree keeps a selection pointing into a list it no longer shows.
            rTreeAllDate.SelectedItems.Clear();
            rTreeAllGroup.SelectedItems.Clear();
            rTreeFav.SelectedItems.Clear();
            rTreeInstruments.SelectedItems.Clear();
            rTreePeople.SelectedItems.Clear();
            rTreePlaces.SelectedItems.Clear();
            rTreeProjects.SelectedItems.Clear();
            rTreeRecent.SelectedItems.Clear();
            rTreeRecentUsed.SelectedItems.Clear();
            rTreeRecentImported.SelectedItems.Clear();
            rTreeCloud.SelectedItems.Clear();
            // With text in the search box, the search results are rebuilt instead of the full
            // trees. This does not recurse, because SimpleSearch calls back here only when the
            // text is empty.
            if (txtSearch.Text != null && txtSearch.Text.Length > 0) {
                btnSearch_Click(null, null);
                return;
            }
            // populate the recent trees
            PopulateRecentTrees();
            // populate Favourites Tree
            PopulateFavouritesTree();
            //populate projects - this is top level and there shouldn't be too many
            rTreeProjects.ItemsSource = core.TopLevelProjects;
            //populate people and places - these aren't likely to be huge lists
            rTreePeople.ItemsSource = core.People;
            rTreePlaces.ItemsSource = core.Places;
            //populate instruments
            rTreeInstruments.ItemsSource = core.GetUsedInstruments().Select(x => GetInstrumentTreeInfo(x));
            //populate all/date tree
            var years = new List<string>();
            // Each year with data becomes one top-level label. If Language.Year is "Year", a year
            // value of 2023 becomes "Year 2023".
            foreach (int year in core.LoadYears()) {
                years.Add(SolvoZo.Goldfish.Languages.Language.Year + " " + year.ToString());
            }
            rTreeAllDate.ItemsSource = years;
            // databaseEmpty is true only when no year at all is returned.
            databaseEmpty = years.Count == 0;
            //populate all/group tree
            rTreeAllGroup.ItemsSource = core.Groups;
            // populate cloud
            PopulateCloudTree();
            // Hides the clear-search control; this runs before the async recent and favourites
            // loads have bound their trees.
            cvsClearSearch.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Reloads only the people, places and projects trees, clearing their selections first so
        /// none points into a replaced list.
        /// </summary>
        internal void RefreshOrganisationTrees() {
            rTreePeople.SelectedItems.Clear();
            rTreePlaces.SelectedItems.Clear();
            rTreeProjects.SelectedItems.Clear();
            rTreePeople.ItemsSource = core.People;
            rTreePlaces.ItemsSource = core.Places;
            rTreeProjects.ItemsSource = core.TopLevelProjects;
            organisationView.Refresh();
        }

        private async void PopulateRecentTrees() {
            // Re-enables the Recent expander, which SimpleSearch disables while search results are
            // shown.
            expRecent.IsEnabled = true;
            // Today and yesterday are fixed once, before the background loops run. A returned date
            // matches only when its time of day is midnight.
            DateTime today = DateTime.Now.Date;
            DateTime yesterday = DateTime.Now.AddDays(-1).Date;
            //populate Recent/Date Measured tree
            var rdDates = new List<string>();
            await Task.Run(() => {
                // The TimeSpan is 10 days, 0 hours, 0 minutes, 0 seconds, so the window covers the
                // last ten days.
                foreach (DateTime date in core.LoadRecentDownloadDates(new TimeSpan(10, 0, 0, 0))) {
                    if (date == today) {
                        rdDates.Add(SolvoZo.Goldfish.Languages.Language.Today);
                    }
                    else if (date == yesterday) {
                        rdDates.Add(SolvoZo.Goldfish.Languages.Language.Yesterday);
                    }
                    else {
                        // Older days become weekday name plus day of month, for example "Monday 3"
                        // in an English culture. Within ten days two dates with the same weekday
                        // are seven days apart, so each label is unique. The on-demand loaders
                        // turn these strings back into dates.
                        rdDates.Add(LocalisationHelper.GetCurrentCulture().DateTimeFormat.GetDayName(date.DayOfWeek) + " " + date.Day.ToString());
                    }
                }
            });
            // Set after the await, which resumes on the calling context, so the tree is touched
            // only after the list is complete.
            rTreeRecent.ItemsSource = rdDates;
            //populate Recent/Date Used tree
            var ruDates = new List<string>();
            // Same labelling as above, using last-used dates in place of download dates.
            await Task.Run(() => {
                foreach (DateTime date in core.LoadRecentUsedDates(new TimeSpan(10, 0, 0, 0))) {
                    if (date == today) {
                        ruDates.Add(SolvoZo.Goldfish.Languages.Language.Today);
                    }
                    else if (date == yesterday) {
                        ruDates.Add(SolvoZo.Goldfish.Languages.Language.Yesterday);
                    }
                    else {
                        ruDates.Add(LocalisationHelper.GetCurrentCulture().DateTimeFormat.GetDayName(date.DayOfWeek) + " " + date.Day.ToString());
                    }
                }
            });
            rTreeRecentUsed.ItemsSource = ruDates;
            //populate Recent/Imported tree
            var riDates = await Task.Run(() => core.LoadRecentImportedCategories());
            rTreeRecentImported.ItemsSource = riDates;
        }

        internal async void PopulateFavouritesTree() {
            // Favourite groups (or groups holding a favourite), then favourite measurements in no group,
            // as the instruments tree lists them; a group's favourites load on demand.
            var favourites = new List<object>();
            await Task.Run(() => {
                favourites.AddRange(core.LoadGroups(GoldfishMeasurementLoadingType.Favourite, TimeSpan.Zero));
                favourites.AddRange(core.LoadMeasurementsUngrouped(GoldfishMeasurementLoadingType.Favourite, TimeSpan.Zero));
            });
            // Bound only after both background loads finish, so the tree keeps its earlier content
            // until then.
            rTreeFav.ItemsSource = favourites;
        }

        internal void PopulateCloudTree() {
        }

        private object GetInstrumentTreeInfo(string serial) {
            // A null dictionary or an unknown serial leaves the generic "instruments" image and a
            // null Model.
            Dictionary<string, GoldfishInstrument> dict = core.AllInstrumentsDict;
            string imagesPath = "instruments";
            string model = null;
            if (dict != null && dict.ContainsKey(serial)) {
                model = dict[serial].type;
                if (model != null) {
                    // Prefix tests run in order and the first match wins. For example "CR:171"
                    // maps to "optimus" and "CR:110" to "doseBadge", while "CR:2" catches any
                    // model starting that way, such as "CR:260".
                    if (model.StartsWith("CR:15") || model.StartsWith("CR:16") || model.StartsWith("CR:17") || model.StartsWith("CR:18") || model.StartsWith("CR:19")) {
                        imagesPath = "optimus";
                    }
                    else if (model.StartsWith("CR:8") || model.StartsWith("CR:2")) {
                        imagesPath = "cr800";
                    }
                    else if (model.StartsWith("CR:11")) {
                        imagesPath = "doseBadge";
                    }
                    else if (model.StartsWith("CR:12")) {
                        imagesPath = "doseBadge2";
                    }
                    else if (model.StartsWith("RC") || model.StartsWith("Model 22")) {
                        imagesPath = "reader";
                    }
                    else if (model.StartsWith("Model 4")) {
                        imagesPath = "nova";
                    }
                    else if (model.StartsWith("Model 26")) {
                        imagesPath = "noisepen";
                    }
                }
            }
            // Binds the serial, model and the image path for the chosen key; the model text is
            // only used to pick the image.
            return new SelectorConverter.InstrumentTreeItem {
                Serial = serial,
                Model = model,
                ImagePath = ImageManager.GetPath(imagesPath)
            };
        }
        #endregion
        #region Simple search

        private void cvsClearSearch_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            // Emptying the text makes the search call below run SimpleSearch's empty branch, which
            // reloads all trees through PopulateTrees.
            txtSearch.Text = "";
            btnSearch_Click(sender, e);
        }

        private void SimpleSearch() {
            if (string.IsNullOrEmpty(txtSearch.Text)) {
                //search text is empty, chuck out search and repopulate trees
                showingSimpleSearchResults = false;
                PopulateTrees();
            }
            else {
                // Both the search text and every field compared against it are upper-cased
                // invariantly, which makes matching case-insensitive substring matching.
                string search = txtSearch.Text.ToUpperInvariant();
                cvsClearSearch.Visibility = Visibility.Visible;
                //search for internal ID - needs to be exactly 15 characters for speed
                if (search.Length == 15 && (search.StartsWith("M") || search.StartsWith("G"))) {
                    try {
                        // An ID is a type letter, six database characters and eight hex digits.
                        // For example, a final "0000001A" parses to 26, and "FFFFFFFF" parses to
                        // -1 under AllowHexSpecifier.
                        string type = search.Substring(0, 1);
                        string database = search.Substring(1, 6);
                        int id = Int32.Parse(search.Substring(7, 8), System.Globalization.NumberStyles.AllowHexSpecifier);
                        bool otherDatabase = database != core.Databases[core.CurrentDatabase].ID;
                        if (type == "M") {
                            // A found measurement replaces only the all-date tree, with the combo
                            // switched to view 0 and the All expander opened.
                            GoldfishMeasurement m = core.FindMeasurement(id);
                            if (m != null) {
                                rTreeAllDate.ItemsSource = new GoldfishMeasurement[] {m};
                                cmbAllView.SelectedIndex = 0;
                                expAll.IsExpanded = true;
                            }
                        }
                        else if (type == "G") {
                            GoldfishGroup group = core.FindGroup(id);
                            if (group != null) {
                                rTreeAllGroup.ItemsSource = new GoldfishGroup[] {group};
                                cmbAllView.SelectedIndex = 1;
                                expAll.IsExpanded = true;
                            }
                            else {
                                // A group ID not found among current groups is tried once more
                                // through FindOldGroup.
                                group = core.FindOldGroup(id);
                                if (group != null) {
                                    rTreeAllGroup.ItemsSource = new GoldfishGroup[] {group};
                                    cmbAllView.SelectedIndex = 1;
                                    expAll.IsExpanded = true;
                                }
                            }
                        }
                        // Returns even when nothing is found, leaving the other trees and
                        // showingSimpleSearchResults unchanged. Only an ArgumentException or
                        // FormatException, such as non-hex final characters, drops through to the
                        // text search.
                        return;
                    }
                    catch (ArgumentException) {
                        //this bit intentionally left blank
                    }
                    catch (FormatException) {
                        //this bit intentionally left blank
                    }
                }
                //no, not an ID, do a search across all the things
                //search places
                var places = new List<Place>();
                foreach (Place place in core.Places) {
                    // A place matches if any of its name, building, site or notes contains the
                    // text.
                    if (place.Name.ToUpperInvariant().Contains(search) || place.Building.ToUpperInvariant().Contains(search) || place.Site.ToUpperInvariant().Contains(search) || place.Notes.ToUpperInvariant().Contains(search)) {
                        places.Add(place);
                    }
                }
                if (places.Count > 0) {
                    rTreePlaces.ItemsSource = places;
                }
                else {
                    // No match shows a single disabled placeholder item, whose text
                    // btnSearch_Click compares against to skip empty trees.
                    rTreePlaces.ItemsSource = new RadTreeViewItem[] {new RadTreeViewItem {Header = SolvoZo.Goldfish.Languages.Language.NoItemsMatchFilter, IsEnabled = false}};
                }
                //search people
                var people = new List<Person>();
                foreach (Person person in core.People) {
                    if (person.Identifier.ToUpperInvariant().Contains(search) || person.FullName.ToUpperInvariant().Contains(search) || person.Department.ToUpperInvariant().Contains(search) || person.Notes.ToUpperInvariant().Contains(search)) {
                        people.Add(person);
                    }
                }
                if (people.Count > 0) {
                    rTreePeople.ItemsSource = people;
                }
                else {
                    rTreePeople.ItemsSource = new RadTreeViewItem[] {new RadTreeViewItem {Header = SolvoZo.Goldfish.Languages.Language.NoItemsMatchFilter, IsEnabled = false}};
                }
                //search projects
                var projects = new List<Project>();
                // Searches every project from core.Projects, not just the top-level list used when
                // the trees are populated.
                foreach (Project project in core.Projects) {
                    if (project.Name.ToUpperInvariant().Contains(search) || project.Notes.ToUpperInvariant().Contains(search)) {
                        projects.Add(project);
                    }
                }
                if (projects.Count > 0) {
                    rTreeProjects.ItemsSource = projects;
                }
                else {
                    rTreeProjects.ItemsSource = new RadTreeViewItem[] {new RadTreeViewItem {Header = SolvoZo.Goldfish.Languages.Language.NoItemsMatchFilter, IsEnabled = false}};
                }
                //search instruments
                var instruments = new List<string>();
                // Here the instruments tree gets plain serial strings, not the items that
                // GetInstrumentTreeInfo builds.
                foreach (string serial in core.AllInstruments) {
                    if (serial.ToUpperInvariant().Contains(search)) {
                        instruments.Add(serial);
                    }
                }
                if (instruments.Count > 0) {
                    rTreeInstruments.ItemsSource = instruments;
                }
                else {
                    rTreeInstruments.ItemsSource = new RadTreeViewItem[] {new RadTreeViewItem {Header = SolvoZo.Goldfish.Languages.Language.NoItemsMatchFilter, IsEnabled = false}};
                }
                //search measurements
                var measurements = new List<GoldfishMeasurement>();
                // Measurement matching is left to core, which receives the already upper-cased
                // text.
                measurements.AddRange(core.LoadMeasurementsSearch(search));
                if (measurements.Count > 0) {
                    rTreeAllDate.ItemsSource = measurements;
                }
                else {
                    rTreeAllDate.ItemsSource = new RadTreeViewItem[] {new RadTreeViewItem {Header = SolvoZo.Goldfish.Languages.Language.NoItemsMatchFilter, IsEnabled = false}};
                }
                //search groups
                var groups = new List<GoldfishGroup>();
                foreach (GoldfishGroup group in core.Groups) {
                    if (group.Name.ToUpperInvariant().Contains(search) || group.Notes.ToUpperInvariant().Contains(search)) {
                        groups.Add(group);
                    }
                }
                if (groups.Count > 0) {
                    rTreeAllGroup.ItemsSource = groups;
                }
                else {
                    rTreeAllGroup.ItemsSource = new RadTreeViewItem[] {new RadTreeViewItem {Header = SolvoZo.Goldfish.Languages.Language.NoItemsMatchFilter, IsEnabled = false}};
                }
                //clear recent and favourites results
                expRecent.IsEnabled = false;
                // Recent and favourites cannot be filtered, so both expanders are disabled while
                // results are shown; PopulateRecentTrees re-enables Recent.
                expFavourites.IsEnabled = false;
                //auto expand the most important results thingumy
                if (expRecent.IsExpanded || expFavourites.IsExpanded) {
                    // If a disabled section was open, Places is opened so some results stay
                    // visible.
                    expPlaces.IsExpanded = true;
                }
                // Set only at the end of the text search; the ID path returns earlier without
                // touching it.
                showingSimpleSearchResults = true;
            }
        }

        private void btnSearch_Click(object sender, RoutedEventArgs e) {
            // After searching, trees are checked in the order places, people, projects,
            // instruments, then all-date. The first whose first item text is not the placeholder
            // becomes currentTree and is expanded; the groups tree is never picked here.
            SimpleSearch();
            try {
                // With empty search text, SimpleSearch has just rebound the full trees, so this
                // usually selects and opens Places.
                if (rTreePlaces.Items[0].ToString() != SolvoZo.Goldfish.Languages.Language.NoItemsMatchFilter) {
                    currentTree = rTreePlaces;
                    expPlaces.IsExpanded = true;
                }
                else if (rTreePeople.Items[0].ToString() != SolvoZo.Goldfish.Languages.Language.NoItemsMatchFilter) {
                    currentTree = rTreePeople;
                    expPeople.IsExpanded = true;
                }
                else if (rTreeProjects.Items[0].ToString() != SolvoZo.Goldfish.Languages.Language.NoItemsMatchFilter) {
                    currentTree = rTreeProjects;
                    expProjects.IsExpanded = true;
                }
                else if (rTreeInstruments.Items[0].ToString() != SolvoZo.Goldfish.Languages.Language.NoItemsMatchFilter) {
                    currentTree = rTreeInstruments;
                    expInstruments.IsExpanded = true;
                }
                else if (rTreeAllDate.Items[0].ToString() != SolvoZo.Goldfish.Languages.Language.NoItemsMatchFilter) {
                    currentTree = rTreeAllDate;
                    expAll.IsExpanded = true;
                }
            }
            catch (IndexOutOfRangeException) {
                //intentionally left blank
            }
            catch (ArgumentOutOfRangeException) {
                //intentionally left blank
            }
        }

        private void btnSearchAdvanced_Click(object sender, RoutedEventArgs e) {
            // The advanced tab is shown and cleared first, so the name copied below is set after
            // btnClearSearch_Click has run.
            ShowAdvancedSearchTab();
            btnClearSearch_Click(sender, e);
            if (!string.IsNullOrEmpty(txtSearch.Text)) {
                // The simple text is copied before the box is cleared two lines later; reversing
                // the order would lose it.
                txtSearchName.Text = txtSearch.Text;
                btnStartSearch_Click(sender, e);
                txtSearch.Text = "";
                if (showingSimpleSearchResults) {
                    // With the box now empty, this rerun restores the full trees through
                    // PopulateTrees instead of leaving stale simple-search results.
                    btnSearch_Click(sender, e);
                }
            }
        }
        #endregion

        #region OnDemandLoaderHandlers
        private void rTreeRecent_LoadOnDemand(object sender, RadRoutedEventArgs e) {
            // Each LoadOnDemand handler only pairs its event args with the DoWork routine for its
            // own tree; StartTreeLoad does the rest.
            StartTreeLoad(e, bwTreeLoad_Recent_DoWork);
        }

        private void rTreeRecentUsed_LoadOnDemand(object sender, RadRoutedEventArgs e) {
            StartTreeLoad(e, bwTreeLoad_RecentUsed_DoWork);
        }

        private void rTreeRecentImported_LoadOnDemand(object sender, RadRoutedEventArgs e) {
            StartTreeLoad(e, bwTreeLoad_RecentImported_DoWork);
        }

        private void rTreeFav_LoadOnDemand(object sender, RadRoutedEventArgs e) {
            StartTreeLoad(e, bwTreeLoad_Favourite_DoWork);
        }

        private void rTreeInstruments_LoadOnDemand(object sender, RadRoutedEventArgs e) {
            StartTreeLoad(e, bwTreeLoad_Instruments_DoWork);
        }

        private void rTreeProjects_LoadOnDemand(object sender, RadRoutedEventArgs e) {
            StartTreeLoad(e, bwTreeLoad_Projects_DoWork);
        }

        private void rTreePlaces_LoadOnDemand(object sender, RadRoutedEventArgs e) {
            StartTreeLoad(e, bwTreeLoad_Places_DoWork);
        }

        private void rTreePeople_LoadOnDemand(object sender, RadRoutedEventArgs e) {
            StartTreeLoad(e, bwTreeLoad_People_DoWork);
        }

        private void rTreeAllDate_LoadOnDemand(object sender, RadRoutedEventArgs e) {
            StartTreeLoad(e, bwTreeLoad_AllDate_DoWork);
        }

        private void rTreeAllGroup_LoadOnDemand(object sender, RadRoutedEventArgs e) {
            StartTreeLoad(e, bwTreeLoad_AllGroup_DoWork);
        }

        private void rTreeAllSearch_LoadOnDemand(object sender, RadRoutedEventArgs e) {
            StartTreeLoad(e, bwTreeLoad_AllSearch_DoWork);
        }

        private void rTreeCloud_LoadOnDemand(object sender, RadRoutedEventArgs e) {
            StartTreeLoad(e, bwTreeLoad_Cloud_DoWork);
        }
        #endregion
        #region OnDemandLoaderBackgroundWorkers

        private void bwTreeLoad_Recent_DoWork(object sender, DoWorkEventArgs e) {
            var bwArgs = (BackgroundLoadData) e.Argument;
            RadTreeViewItem item = bwArgs.item;
            // The argument is returned as the result before anything else, so the completion side
            // gets it back even when nothing is loaded and results stays unset.
            e.Result = e.Argument;
            //is the thing being loaded a group?
            if (item.Item is GoldfishGroup) {
                if (item.ParentItem != null && item.ParentItem.Item is string) {
                    string dayString = (string) item.ParentItem.Item;
                    DateTime date = new DateTime();
                    // The day is worked out again at load time. A "Today" label built before
                    // midnight and expanded after it therefore maps to the new day.
                    if (dayString == SolvoZo.Goldfish.Languages.Language.Today) {
                        date = DateTime.Now.Date;
                    }
                    else if (dayString == SolvoZo.Goldfish.Languages.Language.Yesterday) {
                        date = DateTime.Now.AddDays(-1).Date;
                    }
                    else {
                        // Other labels are converted by DateTimeFromDayString, which is handed the
                        // default DateTime.
                        date = DateTimeFromDayString(dayString, date);
                    }
                    // The default DateTime signals an unresolved label; nothing is loaded and the
                    // group branch falls out without results.
                    if (date != new DateTime()) {
                        bwArgs.results = core.LoadMeasurements((GoldfishGroup) item.Item, GoldfishMeasurementLoadingType.RecentRecorded, date);
                        return;
                    }
                }
            }
            else {
                //must be a string, so loading a collection
                if (item.Item is string) {
                    // A day label node is filled with that day's groups first, then measurements
                    // that belong to no group.
                    string dayString = (string) item.Item;
                    DateTime date1 = new DateTime();
                    if (dayString == SolvoZo.Goldfish.Languages.Language.Today) {
                        date1 = DateTime.Now.Date;
                    }
                    else if (dayString == SolvoZo.Goldfish.Languages.Language.Yesterday) {
                        date1 = DateTime.Now.AddDays(-1).Date;
                    }
                    else {
                        date1 = DateTimeFromDayString(dayString, date1);
                    }
                    if (date1 != new DateTime()) {
                        //add the groups
                        var coll = new List<object>();
                        // The date passed in is the one resolved above; groups and ungrouped
                        // measurements are combined into one list in that order.
                        coll.AddRange(core.LoadGroups(date1));
                        //add measurements without a group
                        coll.AddRange(core.LoadMeasurementsUngrouped(date1));
                        //populate the item
                        bwArgs.results = coll;
                    }
                }
            }
        }

        private void bwTreeLoad_RecentUsed_DoWork(object sender, DoWorkEventArgs e) {
            // Mirrors the recent-download loader, but for last-used dates with the RecentUsed
            // loading type.
            var bwArgs = (BackgroundLoadData) e.Argument;
            RadTreeViewItem item = bwArgs.item;
            e.Result = e.Argument;
            //is the thing being loaded a group?
            if (item.Item is GoldfishGroup) {
                if (item.ParentItem != null && item.ParentItem.Item is string) {
                    string dayString = (string) item.ParentItem.Item;
                    DateTime date = new DateTime();
                    if (dayString == SolvoZo.Goldfish.Languages.Language.Today) {
                        date = DateTime.Now.Date;
                    }
                    else if (dayString == SolvoZo.Goldfish.Languages.Language.Yesterday) {
                        date = DateTime.Now.AddDays(-1).Date;
                    }
                    else {
                        date = DateTimeFromDayString(dayString, date);
                    }
                    if (date != new DateTime()) {
                        // The group's measurements are filtered by when they were used on the
                        // resolved day, not by when they were recorded.
                        bwArgs.results = core.LoadMeasurements((GoldfishGroup) item.Item, GoldfishMeasurementLoadingType.RecentUsed, date);
                        return;
                    }
                }
            }
            else {
                // must be a string, so loadign a collection
                if (item.Item is string) {
                    string dayString = (string) item.Item;
                    DateTime date1 = new DateTime();
                    if (dayString == SolvoZo.Goldfish.Languages.Language.Today) {
                        date1 = DateTime.Now.Date;
                    }
                    else if (dayString == SolvoZo.Goldfish.Languages.Language.Yesterday) {
                        date1 = DateTime.Now.AddDays(-1).Date;
                    }
                    else {
                        date1 = DateTimeFromDayString(dayString, date1);
                    }
                    // An unresolved label leaves results unset, so the node gets nothing from this
                    // load.
                    if (date1 != new DateTime()) {
                        //add the groups
                        var coll = new List<object>();
                        // Uses the used-date variants for both groups and ungrouped measurements,
                        // keeping groups before measurements.
                        coll.AddRange(core.LoadGroupsUsed(date1));
                        //add measurements without a group
                        coll.AddRange(core.LoadMeasurementsUsedUngrouped(date1));
                        //populate the item
                        bwArgs.results = coll;
                    }
                }
            }
        }
        #endregion
    }
}
