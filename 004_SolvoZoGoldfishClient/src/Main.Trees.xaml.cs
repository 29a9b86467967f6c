/*
 * Fills the main window's lazily loaded tree views and opens measurements from them. StartTreeLoad
 * gives each expanded node a fresh BackgroundWorker that runs one of the tree-specific DoWork
 * handlers. Each handler reads the node from a BackgroundLoadData argument, asks core for the
 * children that match the node's type and parent, and stores them on that same object, which it
 * also passes through as e.Result. bwTreeLoad_RunWorkerCompleted then sets the list as the node's
 * ItemsSource and switches off further loading for that node. Mouse and key handlers keep the last
 * used tree in currentTree and send double clicks or Enter to OpenMeasurement or OpenGroup. Those
 * two methods share the openMeasurements and allMeasurements lists with the tab methods.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolvoZo.Goldfish.Data;
using SolvoZo.GUILibrary;
using SolvoZo.Localisation;
using SolvoZo.SMS.Error;
using Telerik.Windows;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// GoldFish main window.
    /// </summary>
    public partial class Main : Window
    {
        #region Background worker for tree load

        /// <summary>
        /// Runs on a worker thread for the recent-imported tree, where a node's Item is a path
        /// string. A non-string or empty item leaves results unset, so the completed handler
        /// assigns a null ItemsSource. When the path gives no measurements, a one-element string
        /// array holding the NoDataImported text is used instead, and
        /// rTreeRecentImported_ItemPrepared stops that placeholder from being expanded.
        /// </summary>
        private void bwTreeLoad_RecentImported_DoWork(object sender, DoWorkEventArgs e)
        {
            RadTreeViewItem item = ((BackgroundLoadData)e.Argument).item;
            // e.Result is the very BackgroundLoadData object passed as the argument, so results
            // written to the argument below reach bwTreeLoad_RunWorkerCompleted without setting
            // e.Result again.
            e.Result = e.Argument;

            // Object should be a path
            if (item.Item is string)
            {
                string strCompletePath = (string)item.Item;
                if (string.IsNullOrEmpty(strCompletePath) == false)
                {
                    IList<GoldfishMeasurement> results = core.LoadRecentImportedMeasurements(strCompletePath);
                    if (results.Count > 0)
                        ((BackgroundLoadData)e.Argument).results = results;
                    else
                        ((BackgroundLoadData)e.Argument).results = new string[] { Languages.Language.NoDataImported };
                }
            }
        }

        /// <summary>
        /// Favourite tree: only group nodes load children. A default DateTime (DateTime.MinValue)
        /// is passed together with the Favourite loading type; any other item type leaves results
        /// unset.
        /// </summary>
        private void bwTreeLoad_Favourite_DoWork(object sender, DoWorkEventArgs e)
        {
            RadTreeViewItem item = ((BackgroundLoadData)e.Argument).item;
            e.Result = e.Argument;

            // Load all measurements below a group
            if (item.Item is GoldfishGroup)
                ((BackgroundLoadData)e.Argument).results = core.LoadMeasurements((GoldfishGroup)item.Item, GoldfishMeasurementLoadingType.Favourite,new DateTime());
        }

        #region Load instruments & groups
        /// <summary>
        /// Instrument tree: an instrument node lists its groups first, then its ungrouped
        /// measurements, both looked up by the instrument's Serial. A group node whose parent is an
        /// instrument loads that group's measurements limited to the parent's serial; a group with
        /// no parent or any other parent gets no results.
        /// </summary>
        private void bwTreeLoad_Instruments_DoWork(object sender, DoWorkEventArgs e)
        {
            RadTreeViewItem item = ((BackgroundLoadData)e.Argument).item;
            e.Result = e.Argument;

            if(item.Item is SelectorConverter.InstrumentTreeItem it)
            {
                List<object> lResults = new List<object>();
                lResults.AddRange(core.LoadGroups(it.Serial));
                lResults.AddRange(core.LoadMeasurementsUngrouped(it.Serial));
                ((BackgroundLoadData)e.Argument).results = lResults;
            }

            // ParentItem is checked for null before its Item is read, so a group shown at the top
            // level does not throw here.
            if (item.Item is GoldfishGroup && item.ParentItem != null && item.ParentItem.Item is SelectorConverter.InstrumentTreeItem parentinstrument)
            {
                ((BackgroundLoadData)e.Argument).results = core.LoadMeasurements((GoldfishGroup)item.Item, parentinstrument.Serial);
            }
        }
        #endregion

        #region Load Projects & groups

        /// <summary>
        /// Project tree: a project node lists sub-projects, then groups, then ungrouped
        /// measurements, in that order, so child projects appear above groups. A group node under a
        /// project loads only that group's measurements for that project.
        /// </summary>
        private void bwTreeLoad_Projects_DoWork(object sender, DoWorkEventArgs e)
        {
            RadTreeViewItem item = ((BackgroundLoadData)e.Argument).item;
            e.Result = e.Argument;

            // Load all projects & measurements without project or group
            if (item.Item is Project)
            {
                List<object> lResults = new List<object>();
                lResults.AddRange(core.LoadProjects((Project)item.Item));
                lResults.AddRange(core.LoadGroups((Project)item.Item));
                lResults.AddRange(core.LoadMeasurementsUngrouped((Project)item.Item));
                ((BackgroundLoadData)e.Argument).results = lResults;
            }

            // Load all measurements below a group
            if (item.Item is GoldfishGroup && item.ParentItem != null && item.ParentItem.Item is Project)
                ((BackgroundLoadData)e.Argument).results = core.LoadMeasurements((GoldfishGroup)item.Item, (Project)item.ParentItem.Item);
        }

        #endregion

        #region Load Places & groups

        /// <summary>
        /// Place tree: a place node lists its groups, then its ungrouped measurements; unlike the
        /// project tree, no child places are loaded. A group under a place loads its measurements
        /// filtered by that place.
        /// </summary>
        private void bwTreeLoad_Places_DoWork(object sender, DoWorkEventArgs e)
        {
            RadTreeViewItem item = ((BackgroundLoadData)e.Argument).item;
            e.Result = e.Argument;

            // Load all places & measurements without place & groups
            if (item.Item is Place)
            {
                List<object> lResults = new List<object>();
                lResults.AddRange(core.LoadGroups((Place)item.Item));
                lResults.AddRange(core.LoadMeasurementsUngrouped((Place)item.Item));
                ((BackgroundLoadData)e.Argument).results = lResults;
            }

            // Load all measurements below a group
            if (item.Item is GoldfishGroup && item.ParentItem != null && item.ParentItem.Item is Place)
                ((BackgroundLoadData)e.Argument).results = core.LoadMeasurements((GoldfishGroup)item.Item, (Place)item.ParentItem.Item);
        }

        #endregion

        #region Person

        /// <summary>
        /// Person tree: same shape as the place tree, with groups first and then ungrouped
        /// measurements, and group nodes filtered by the parent person.
        /// </summary>
        private void bwTreeLoad_People_DoWork(object sender, DoWorkEventArgs e)
        {
            RadTreeViewItem item = ((BackgroundLoadData)e.Argument).item;
            e.Result = e.Argument;

            // Load all people & measurements with no person
            if (item.Item is Person)
            {
                List<object> lResults = new List<object>();
                lResults.AddRange(core.LoadGroups((Person)item.Item));
                lResults.AddRange(core.LoadMeasurementsUngrouped((Person)item.Item));
                ((BackgroundLoadData)e.Argument).results = lResults;
            }

            // Load all measurements below a group
            if (item.Item is GoldfishGroup && item.ParentItem != null && item.ParentItem.Item is Person)
                ((BackgroundLoadData)e.Argument).results = core.LoadMeasurements((GoldfishGroup)item.Item, (Person)item.ParentItem.Item);
        }

        #endregion

        #region All Date branch

        /// <summary>
        /// All-by-date tree, whose string nodes encode one level of a date hierarchy in the current
        /// culture. "&lt;Year label&gt; 2021" lists months, "&lt;month name&gt; 2021" lists days,
        /// and "&lt;day&gt; &lt;month name&gt; &lt;year&gt;" lists that day's groups and ungrouped
        /// measurements. Each level builds its labels in the exact format the next level parses
        /// back, so label formats here must change together. Group nodes load all of their
        /// measurements.
        /// </summary>
        private void bwTreeLoad_AllDate_DoWork(object sender, DoWorkEventArgs e)
        {
            RadTreeViewItem item = ((BackgroundLoadData)e.Argument).item;
            e.Result = e.Argument;

            //Load Measurements for a group
            if (item.Item is GoldfishGroup)
            {
                ((BackgroundLoadData)e.Argument).results = core.LoadMeasurements((GoldfishGroup)item.Item);
            }
            // Load Days in month
            else if (item.Item is string)
            {
                string strItem = (string)item.Item;
                DateTimeFormatInfo dtfi = LocalisationHelper.GetCurrentCulture().DateTimeFormat;
                // Year nodes start with the localised Year text, and the year is whatever follows
                // the last space. For example, a label ending in " 2021" gives iYear 2021, and
                // month 3 from LoadMonths becomes GetMonthName(3) + " 2021". A non-numeric tail
                // makes int.Parse throw, and the worker then reports that through e.Error.
                if (strItem.StartsWith(Languages.Language.Year))
                {
                    int iPos = strItem.LastIndexOf(' ');
                    if (iPos >= 0)
                    {
                        int iYear = int.Parse(strItem.Substring(iPos + 1, strItem.Length - (iPos + 1)));
                        IList<int> times = core.LoadMonths(iYear);
                        List<string> strTimes = new List<string>();
                        foreach (int month in times)
                        {
                            // GetMonthName accepts only 1 to 12 and throws for any other value, so
                            // LoadMonths must return month numbers in that range.
                            strTimes.Add(dtfi.GetMonthName(month) + " " + iYear.ToString());
                        }
                        ((BackgroundLoadData)e.Argument).results = strTimes;
                    }
                }
                else if (IsMonthAndYear(strItem))
                {
                    // Everything before the last space is taken as the month name, so a culture
                    // whose month names contain spaces still splits correctly.
                    int pos = strItem.LastIndexOf(' ');
                    if (pos >= 0)
                    {
                        string strMonth = strItem.Substring(0, pos);
                        int iYear = int.Parse(strItem.Substring(pos + 1, strItem.Length - (pos + 1)));

                        // iMonth falls back to 1 when the name is not found among MonthNames.
                        // Index k maps to month k + 1; with "March" at index 2, iMonth becomes 3.
                        int iMonth = 1;
                        for (int k = 0; k < dtfi.MonthNames.Length; k++)
                        {
                            if (dtfi.MonthNames[k] == strMonth)
                            {
                                iMonth = k + 1;
                                break;
                            }
                        }

                        IList<int> times = core.LoadDays(iYear, iMonth);
                        List<string> strTimes = new List<string>();
                        foreach (int day in times)
                        {
                            // Day labels take the form "<day> <month name> <year>", for example "5
                            // March 2021". The final branch below parses this form.
                            strTimes.Add(day.ToString() + " " + dtfi.GetMonthName(iMonth) + " " + iYear.ToString());
                        }
                        ((BackgroundLoadData)e.Argument).results = strTimes;
                    }
                }
                else
                {
                    // The default DateTime marks "not parsed": a label with no space leaves dt at
                    // its default, the check below fails and results stay unset.
                    DateTime dt = new DateTime();
                    int iPos = strItem.IndexOf(' ');
                    if (iPos >= 0)
                    {
                        // The day is the text before the first space, the month the text between
                        // the first and last spaces, and the year the text after the last space.
                        // Tracing "5 March 2021": iPos 1, iPosFinal 7, length 12. The month
                        // substring starts at 2 with length 12 - 2 - (12 - 7) = 5, giving "March";
                        // the year is the substring from 8, "2021".
                        int iDay = int.Parse(strItem.Substring(0, iPos));
                        int iPosFinal = strItem.LastIndexOf(' ');
                        string strMonth = strItem.Substring(iPos + 1, strItem.Length - (iPos + 1) - (strItem.Length - iPosFinal));
                        int iMonth = 1;
                        for (int k = 0; k < dtfi.MonthNames.Length; k++)
                        {
                            if (dtfi.MonthNames[k] == strMonth)
                            {
                                iMonth = k + 1;
                                break;
                            }
                        }
                        if (iPosFinal >= 0)
                        {
                            int iYear = int.Parse(strItem.Substring(iPosFinal + 1, strItem.Length - (iPosFinal + 1)));
                            // The DateTime constructor throws for an impossible date, such as day
                            // 31 in a 30-day month, and that surfaces through e.Error in the
                            // completed handler.
                            dt = new DateTime(iYear, iMonth, iDay);
                        }
                    }
                    if (dt != new DateTime())
                    {
                        List<object> lResults = new List<object>();
                        lResults.AddRange(core.LoadGroups(dt));
                        lResults.AddRange(core.LoadMeasurementsUngrouped(dt));
                        ((BackgroundLoadData)e.Argument).results = lResults;
                    }
                }
            }
        }

        /// <summary>
        /// Accepts "&lt;month name&gt; &lt;year&gt;" in the current culture. The text before the
        /// last space must be one of the culture's MonthNames, and the text after it must parse as
        /// an int; a string without a space returns false. A day label such as "5 March 2021" fails
        /// because "5 March" is not a month name, which sends it on to the day branch.
        /// </summary>
        private bool IsMonthAndYear(string strDate)
        {
            int pos = strDate.LastIndexOf(' ');

            if (pos >= 0)
            {
                List<string> monthNames = new List<string>(LocalisationHelper.GetCurrentCulture().DateTimeFormat.MonthNames);
                bool isMonth = monthNames.Contains(strDate.Substring(0, pos));
                int year;
                bool isInt = int.TryParse(strDate.Substring(pos + 1), out year);
                return (isMonth && isInt);
            }
            return false;
        }
        #endregion

        #region All Group branch
        /// <summary>
        /// All-group tree: a group node loads every measurement in the group with no further
        /// filter; other node types get no results.
        /// </summary>
        private void bwTreeLoad_AllGroup_DoWork(object sender, DoWorkEventArgs e)
        {
            RadTreeViewItem item = ((BackgroundLoadData)e.Argument).item;
            e.Result = e.Argument;

            // Load Measurements for a group
            if (item.Item is GoldfishGroup)
                ((BackgroundLoadData)e.Argument).results = core.LoadMeasurements((GoldfishGroup)item.Item);
        }

        #endregion

        #region Search All Branch

        /// <summary>
        /// Search tree. Each item type has its own if rather than else if, but an object matches
        /// only one runtime type, so one block writes results. Person, place, project and
        /// date-string nodes all list groups first, then ungrouped measurements. For a group node,
        /// the parent's type picks which LoadMeasurements overload filters the group, and any other
        /// parent type falls back to the unfiltered overload.
        /// </summary>
        private void bwTreeLoad_AllSearch_DoWork(object sender, DoWorkEventArgs e)
        {
            RadTreeViewItem item = ((BackgroundLoadData)e.Argument).item;
            e.Result = e.Argument;

            // Load all measurements & groups that belong to the given person
            if (item.Item is Person)
            {
                List<object> lResults = new List<object>();
                lResults.AddRange(core.LoadGroups((Person)item.Item));
                lResults.AddRange(core.LoadMeasurementsUngrouped((Person)item.Item));
                ((BackgroundLoadData)e.Argument).results = lResults;
            }

            // Load all measurements & groups that belong to the given place
            if (item.Item is Place)
            {
                List<object> lResults = new List<object>();
                lResults.AddRange(core.LoadGroups((Place)item.Item));
                lResults.AddRange(core.LoadMeasurementsUngrouped((Place)item.Item));
                ((BackgroundLoadData)e.Argument).results = lResults;
            }

            // Load all measurements & groups that belong to the given project
            if (item.Item is Project)
            {
                List<object> lResults = new List<object>();
                lResults.AddRange(core.LoadGroups((Project)item.Item));
                lResults.AddRange(core.LoadMeasurementsUngrouped((Project)item.Item));
                ((BackgroundLoadData)e.Argument).results = lResults;
            }

            // Load all measurements & groups that belong to the given date
            if (item.Item is string)
            {
                List<object> lResults = new List<object>();
                lResults.AddRange(core.LoadGroups((string)item.Item));
                lResults.AddRange(core.LoadMeasurementsUngrouped((string)item.Item));
                ((BackgroundLoadData)e.Argument).results = lResults;
            }

            // Load all measurements below a group
            if (item.Item is GoldfishGroup)
            {
                if (item.ParentItem != null)
                {
                    if (item.ParentItem.Item is Person)
                        ((BackgroundLoadData)e.Argument).results = core.LoadMeasurements((GoldfishGroup)item.Item, (Person)item.ParentItem.Item);
                    else if (item.ParentItem.Item is Place)
                        ((BackgroundLoadData)e.Argument).results = core.LoadMeasurements((GoldfishGroup)item.Item, (Place)item.ParentItem.Item);
                    else if (item.ParentItem.Item is Project)
                        ((BackgroundLoadData)e.Argument).results = core.LoadMeasurements((GoldfishGroup)item.Item, (Project)item.ParentItem.Item);
                    else if (item.ParentItem.Item is string)
                        ((BackgroundLoadData)e.Argument).results = core.LoadMeasurements((GoldfishGroup)item.Item, (string)item.ParentItem.Item);
                    else
                        ((BackgroundLoadData)e.Argument).results = core.LoadMeasurements((GoldfishGroup)item.Item);
                }
                else
                {
                    // This instance should never happen since all groups should belong to a project but who knows
                    IList<GoldfishMeasurement> results = core.LoadMeasurements((GoldfishGroup)item.Item);
                    // When a parentless group loads nothing, LoadMeasurementsOldGroup is tried as
                    // a second lookup, and its result is used even if it is empty as well.
                    if (results.Count == 0)
                        results = core.LoadMeasurementsOldGroup((GoldfishGroup)item.Item);
                    ((BackgroundLoadData)e.Argument).results = results;
                }
            }
        }

        #endregion

        #region Cloud Branch
        /// <summary>
        /// Cloud tree: the node's localised label picks which CloudSync file status to load, and
        /// the Favourites and Manual labels both ask for FileStatus.Manual. A label matching none
        /// of the three leaves results unset, so the node gets a null ItemsSource.
        /// </summary>
        private void bwTreeLoad_Cloud_DoWork(object sender, DoWorkEventArgs e)
        {
            RadTreeViewItem item = ((BackgroundLoadData)e.Argument).item;
            e.Result = e.Argument;

            if (item.Item is string && (string)item.Item == Languages.Language.Favourites)
            {
                ((BackgroundLoadData)e.Argument).results = core.LoadMeasurementsCloud(CloudSync.FileStatus.Manual);
                return;
            }

            if (item.Item is string && (string)item.Item == Languages.Language.Manual)
            {
                ((BackgroundLoadData)e.Argument).results = core.LoadMeasurementsCloud(CloudSync.FileStatus.Manual);
                return;
            }

            if (item.Item is string && (string)item.Item == Languages.Language.Temporary)
            {
                ((BackgroundLoadData)e.Argument).results = core.LoadMeasurementsCloud(CloudSync.FileStatus.Temporary);
                return;
            }
        }

        #endregion
        /// <summary>
        /// Starts a lazy load for the node that raised the load-on-demand event. A new
        /// BackgroundWorker is created for each expansion, runs the given tree-specific doWork
        /// handler off the UI thread, and hands over to the shared completion handler. The node
        /// travels inside a BackgroundLoadData so that the completion handler knows which item to
        /// fill.
        /// </summary>
        private void StartTreeLoad(RadRoutedEventArgs e, DoWorkEventHandler doWork)
        {
            RadTreeViewItem tvi = e.OriginalSource as RadTreeViewItem;
            if (tvi != null)
            {
                BackgroundWorker bwTreeLoad = new BackgroundWorker();
                bwTreeLoad.DoWork += doWork;
                bwTreeLoad.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bwTreeLoad_RunWorkerCompleted);
                // Each expansion gets its own worker and its own BackgroundLoadData, so loads
                // running at the same time for different nodes never share a results slot.
                bwTreeLoad.RunWorkerAsync(new BackgroundLoadData { item = tvi });
            }
            else
                tvi.IsLoadOnDemandEnabled = false;
        }

        private void bwTreeLoad_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Reading e.Result when e.Error is set throws, so the early return is required. On
            // failure the node keeps load on demand enabled, because the line that disables it is
            // skipped.
            if (e.Error != null)
            {
                Logger.Exception(e.Error, LOGGER_CATEGORY_ERROR);
                return;
            }
            RadTreeViewItem item = ((BackgroundLoadData)e.Result).item;
            // results may be null when the DoWork handler matched no case, and the node then shows
            // no children.
            item.ItemsSource = ((BackgroundLoadData)e.Result).results;

            // Switching off load on demand after filling stops the tree from asking for the same
            // node again, so each node is fetched once.
            item.IsLoadOnDemandEnabled = false;

            item.BringIntoView();
        }
        #endregion

        /// <summary>
        /// Measurement nodes are leaves, so their containers are prepared with load on demand
        /// switched off, and expanding one never starts a background load.
        /// </summary>
        private void RadTreeView_ItemPrepared(object sender, RadTreeViewItemPreparedEventArgs e)
        {
            RadTreeViewItem item = e.PreparedItem;

            if (item.Item is GoldfishMeasurement)
                item.IsLoadOnDemandEnabled = false;
        }

        private void rTreeRecentImported_ItemPrepared(object sender, RadTreeViewItemPreparedEventArgs e)
        {
            RadTreeViewItem item = e.PreparedItem;

            // The NoDataImported placeholder is a string, so without this check
            // bwTreeLoad_RecentImported_DoWork would treat it as a path if the user expanded it.
            if (item.Item is string && (string)item.Item == Languages.Language.NoDataImported)
            {
                item.IsLoadOnDemandEnabled = false;
            }
            else if (item.Item is GoldfishMeasurement)
            {
                item.IsLoadOnDemandEnabled = false;
            }
        }


        /// <summary>
        /// Return the date from a date string XXX, XXX YYYY where X is the day string.
        /// </summary>
        /// <param name="strDate"></param>
        /// <param name="date"></param>
        /// <returns></returns>
        private static DateTime DateTimeFromDayString(string strDate, DateTime date)
        {
            // Only the number after the last space is used; the month-and-year text before it is
            // split off but ignored, and the month and year come from the clock. If the day is
            // past the current month's length, the previous month is used. If the date is still
            // later than now, it moves back one month, and AddMonths clamps the day to that
            // month's length.
            int pos = strDate.LastIndexOf(' ');
            if (pos >= 0)
            {
                string strMonthAndYear = strDate.Substring(0, pos);
                int iDay = int.Parse(strDate.Substring(pos + 1, strDate.Length - (pos + 1)));

                try
                {
                    int currentYear = DateTime.Now.Year;
                    int currentMonth = DateTime.Now.Month;

                    //  GDF-560 - Prevent date that is in the future
                    if (iDay > DateTime.DaysInMonth(currentYear, currentMonth))
                    {
                        // Example on 15 February of a non-leap year: day 30 is greater than 28, so
                        // January is used, giving 30 January. Day 20 gives 20 February, which is
                        // later than now, so it becomes 20 January.
                        currentMonth--;
                        if (currentMonth == 0)
                        {
                            currentMonth = 12;
                            currentYear--;
                        }
                    }

                    date = new DateTime(currentYear, currentMonth, iDay);
                    if (date.Subtract(DateTime.Now).TotalDays > 0)
                        date = date.AddMonths(-1);
                }
                catch (ArgumentException ae)
                {
                    // An impossible day such as 0 or 40 makes the constructor throw
                    // ArgumentException. The exception is logged and the date passed in is
                    // returned unchanged. A non-numeric day throws from int.Parse above the try,
                    // and that exception reaches the caller.
                    Logger.Exception(ae, LOGGER_CATEGORY_ERROR);
                }
            }
            return date;
        }

        /// <summary>
        /// Select the tree item under the mouse when the right button is pressed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public static void OnTreeViewItemMouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // A right click selects the clicked item. If exactly one item was selected, that
                // selection is cleared first so the clicked item replaces it; a larger
                // multi-selection is kept and the item is added to it. Marking the event handled
                // stops it from bubbling to parent items. A sender that is not a RadTreeViewItem,
                // or an item with no parent tree, raises NullReferenceException, which the catch
                // below ends silently.
                RadTreeViewItem tvScope = sender as RadTreeViewItem;
                if (e.RightButton == MouseButtonState.Pressed)
                {
                    RadTreeView tv = tvScope.ParentTreeView;
                    if (tv.SelectedItems.Count == 1)
                    {
                        tv.SelectedItems.Clear();
                    }
                    tvScope.IsSelected = true;
                    e.Handled = true;
                }
            }
            catch (NullReferenceException)
            { }
        }

        /// <summary>
        /// Double click in the tree.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RadTreeView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            RadTreeView tv = sender as RadTreeView;
            if (tv == null)
            {
                return;
            }
            // A measurement opens in a tab with the busy popup shown. A group node is expanded and
            // opened as a group. Any other node has its expansion toggled.
            if (tv.SelectedItem is GoldfishMeasurement)
            {
                GoldfishMeasurement gfm = (GoldfishMeasurement)tv.SelectedItem;
                OpenMeasurement(gfm, true, true);
            }
            else if (tv.SelectedItem is GoldfishGroup)
            {
                tv.SelectedContainer.IsExpanded = true;
                GoldfishGroup gfg = (GoldfishGroup)tv.SelectedItem;
                OpenGroup(gfg, true, true);
            }
            else
            {
                if (tv.SelectedContainer != null)
                {
                    tv.SelectedContainer.IsExpanded = !tv.SelectedContainer.IsExpanded;
                }
            }
        }

        private void RadTreeView_GotFocus(object sender, RoutedEventArgs e)
        {
            // currentTree records the tree the user last used. RadTreeView_KeyUp acts on it rather
            // than on the key event's sender, so this handler and RadTreeView_PreviewMouseDown
            // must keep it current.
            currentTree = (RadTreeView)sender;
        }
        private void rTreeFav_KeyUp(object sender, KeyEventArgs e)
        {
            // In the favourites tree, Delete goes to the favourite-removal menu handler; every
            // other key goes to the shared tree key handler.
            if (e.Key == Key.Delete)
                menuDeleteFavourite_Click(sender, e);
            else
                RadTreeView_KeyUp(sender, e);
        }

        private void RadTreeView_KeyUp(object sender, KeyEventArgs e)
        {
            // The equality test on Modifiers accepts only Ctrl on its own, so Ctrl+Shift+A does
            // not select all.
            if (e.Key == Key.A && e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                TreeMenu_SelectAll(sender, e);
                return;
            }
            if ((e.Key == Key.Return) || (e.Key == Key.Return) )
            {
                if (currentTree != null && currentTree.SelectedItem != null)
                {
                    // A multi-selection goes through the tree menu's open handler; the code below
                    // handles a single selected item.
                    if (currentTree.SelectedItems.Count > 1)
                    {
                        TreeMenu_OpenMeasurement(sender, e);
                        return;
                    }
                    object selectedItem = currentTree.SelectedItem;

                    if (selectedItem is GoldfishMeasurement)
                    {
                        OpenMeasurement((GoldfishMeasurement)selectedItem, true, true);
                    }
                    else if (selectedItem is GoldfishGroup)
                    {
                        OpenGroup((GoldfishGroup)selectedItem, true, true);
                    }
                    else
                    {
                        // Nodes that are neither measurements nor groups are expanded here, not
                        // toggled as on double click.
                        currentTree.SelectedContainer.IsExpanded = true;
                    }
                }
            }
        }

        private void RadTreeView_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            currentTree = (RadTreeView)sender;
        }

        /// <summary>
        /// Open a measurement in a new tab.
        /// </summary>
        /// <param name="measurement">Measurement to open.</param>
        /// <param name="view">TRUE if we want to display the measurement.</param>
        /// <param name="showBusy">TRUE show busy.</param>
        public void OpenMeasurement(GoldfishMeasurement measurement, bool view = true, bool showBusy = false)
        {
            Logger.Information("Data.Trace", "Opening Measurement", measurement.ToString());
            // Contains uses Equals, so an equal measurement that is already open only brings its
            // tab forward, and no second tab is created.
            if (openMeasurements.Contains(measurement))
            {
                if (view)
                {
                    GoToTab(measurement);
                }
                return;
            }

            //  Check if clone is open already
            if (openMeasurements.Exists(delegate (GoldfishMeasurement m) { return measurement.ExactEquals(m); }))
            {
                // When a clone is found, this instance is recorded in allMeasurements and
                // openMeasurements, but no tab is built for it; the existing tab is shown instead.
                if (view)
                {
                    GoToTab(measurement);
                }
                if (allMeasurements.Contains(measurement) == false)
                {
                    allMeasurements.Add(measurement);
                }
                openMeasurements.Add(measurement);
                return;
            }

            // switch to hourglass and message
            if (showBusy)
            {
                Mouse.SetCursor(Cursors.Wait);
                BusyPopup.Show(Languages.Language.OpeningMeasurements, this);
            }

            // IndexOf also uses Equals, so an equal instance already in allMeasurements replaces
            // the argument. The tab and both lists then share that one stored object.
            int index = allMeasurements.IndexOf(measurement);
            if (index >= 0)
            {
                measurement = allMeasurements[index];
            }
            else
            {
                allMeasurements.Add(measurement);
            }

            openMeasurements.Add(measurement);

            measurement.Show2DecimalPlaces = Show2DecimalPlaces;

            //Create tab to view measurement
            ClosableTabItem tab = new ClosableTabItem();
            tab.Header = measurement;
            tab.HeaderTemplate = (DataTemplate)Resources["measurementTabHeader"];
            tab.Style = (Style)TryFindResource("ClosableTabStyleMeas");

            Measurement.MeasurementControl mControl =
                    new Measurement.MeasurementControl(this, measurement, core, analysisMenuModules, analysisTabModules);
            mControl.SmallScreenMode = mnuSmallScreen.IsChecked;
            tab.Content = mControl;
            tab.Closed += new RoutedEventHandler(TabItem_Closed);

            // called the redraw first to eleminate the unused tiny tab when putting up the donate tab.
            Application.Current.MainWindow.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new ThreadStart(delegate { }));

            tabMeasurements.Items.Add(tab);
            if (view)
            {
                tabMeasurements.SelectedItem = tab;
            }

            // The link file and jump list entries are built from the measurement only after its
            // tab is in place. Errors from the first jump list call are ignored so that they
            // cannot stop the measurement from opening.
            CreateLinkFile(measurement);
            try
            {
                AddMeasurementRecentToJumplist(measurement);
            }
            catch (Exception)
            {
                //  Jump list throws exception for imaginary file name (new measurement)
            }

            if (showBusy)
            {
                BusyPopup.Hide();
                Mouse.SetCursor(Cursors.Arrow);
            }

            AddRecentToJumplist(measurement);

            ResizeTabs();
        }

        private void GoToTab(GoldfishMeasurement measurement)
        {
            Window win;
            // FindTabItem reports which window hosts the tab, either this window or a detached
            // TabHostWindow. That window is activated, restored if minimised, and has the tab
            // selected. If neither window matches, nothing happens.
            TabItem ti = FindTabItem(measurement, out win);

            if (win == this)
            {
                Activate();
                if (WindowState == WindowState.Minimized)
                {
                    WindowState = WindowState.Normal;
                }
                tabMeasurements.SelectedItem = ti;
            }
            else if (win is TabHostWindow)
            {
                win.Activate();
                if (win.WindowState == WindowState.Minimized)
                {
                    win.WindowState = WindowState.Normal;
                }
                ((TabHostWindow)win).tabMeasurements.SelectedItem = ti;
            }
        }

        internal void AddTab(ClosableTabItem cti)
        {
            // Appends the tab and selects it; ResizeTabs runs after every change to the tab list
            // so tab widths stay in step.
            tabMeasurements.Items.Add(cti);
            tabMeasurements.SelectedItem = cti;
            ResizeTabs();
        }

        internal void AddTab(ClosableTabItem cti, ClosableTabItem addBefore)
        {
            // addBefore must be in Items. Otherwise IndexOf returns -1 and Insert throws
            // ArgumentOutOfRangeException. The new tab takes addBefore's index, pushing addBefore
            // one place right, and is selected.
            int index = tabMeasurements.Items.IndexOf(addBefore);
            tabMeasurements.Items.Insert(index, cti);
            tabMeasurements.SelectedIndex = index;
            ResizeTabs();
        }

        private void RemoveTab(ClosableTabItem cti)
        {
            tabMeasurements.Items.Remove(cti);
            ResizeTabs();
        }

        public void TabHostWindowClosing(TabHostWindow thw)
        {
            // Drops a closing detached window from tabHostWindows, so that list holds only windows
            // that are still open.
            tabHostWindows.Remove(thw);
        }

        private void OpenMeasurement(int id, bool view = true, bool showBusy = false)
        {
            // An id with no matching measurement returns null here, and nothing is opened.
            GoldfishMeasurement gm = core.LoadMeasurement(id);
            if (gm != null)
            {
                OpenMeasurement(gm, view, showBusy);
            }
        }

        internal void OpenMeasurement(string instrument, DateTime startTime)
        {
            // Looks up a measurement by instrument and start time. A match opens with the
            // defaults: the tab is shown and no busy popup appears.
            GoldfishMeasurement gm = core.LoadMeasurement(instrument, startTime);
            if (gm != null)
            {
                OpenMeasurement(gm);
            }
        }

        internal void OpenGroup(int groupId)
        {
            // Create the group used by analysis window
            GoldfishGroup gf = core.FindGroup(groupId);
            if (gf != null)
            {
                OpenGroup(gf);
            }
        }

    }
}
