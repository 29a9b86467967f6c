/*
 * Runs a modal dialog where the user picks an output CSV path, optionally narrows the export time
 * range, and optionally builds an ordered list of data types to export. The caller passes six
 * grouped type lists to the constructor and calls SetMinMaxTimes and sets StartTime/EndTime before
 * showing it, because Window_Loaded reads all of these to build the type tree, seed the pickers
 * and limit the selectable dates. The date and time picker handlers cross-check each other so the
 * chosen start stays within the allowed range and not after the end. The chosen list is restored
 * from, and saved back to, a FormStateStore as JSON, so a previous selection comes back when the
 * dialog next opens. Results are read back from FileName, OpenAfterSaving, StartTime, EndTime and
 * ExportDataTypes after DialogResult is true.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using SolvoZo.Goldfish.Client.Measurement;
using SolvoZo.Goldfish.Data;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Squid.Languages;
using Telerik.Windows.Controls;
using System.IO;
using Newtonsoft.Json.Linq;
using Language = SolvoZo.Goldfish.Languages.Language;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GUI;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// A form for managing advanced export options.
    /// </summary>
    internal partial class AdvancedExport
    {
        #region Fields

        /// <summary>
        /// Backs lstSelected. It is created in Window_Loaded, so the add, remove, move and OK
        /// handlers depend on the window having loaded first.
        /// </summary>
        private ObservableCollection<THDataItem> selected;
        /// <summary>
        /// These six lists are the caller's own instances, not copies, and CreateTypeTreeItem sorts
        /// them in place, so the caller sees the new order.
        /// </summary>
        private List<TimeHistoryGraphDataType> leqTypes;
        private List<TimeHistoryGraphDataType> splTypes;
        private List<TimeHistoryGraphDataType> peakTypes;
        private List<TimeHistoryGraphDataType> movAvgTypes;
        private List<TimeHistoryGraphDataType> octaveTypes;
        private List<TimeHistoryGraphDataType> thirdTypes;
        /// <summary>
        /// Data range bounds set through SetMinMaxTimes. Window_Loaded reads them for the date
        /// limits and the time-picker step, so they must be set before the window loads.
        /// </summary>
        private DateTime minStart, maxEnd;
        /// <summary>
        /// Created and loaded in Window_Loaded, then written by btnOK_Click when a custom data
        /// selection is confirmed.
        /// </summary>
        private FormStateStore formState;

        #endregion

        #region Constructors

        /// <summary>
        /// Only stores the list references. Building the UI waits until Window_Loaded.
        /// </summary>
        public AdvancedExport(List<TimeHistoryGraphDataType> leqTypes, List<TimeHistoryGraphDataType> splTypes,
            List<TimeHistoryGraphDataType> peakTypes, List<TimeHistoryGraphDataType> movAvgTypes, List<TimeHistoryGraphDataType> octaveTypes,
            List<TimeHistoryGraphDataType> thirdTypes)
        {
            InitializeComponent();

            this.leqTypes = leqTypes;
            this.splTypes = splTypes;
            this.peakTypes = peakTypes;
            this.movAvgTypes = movAvgTypes;
            this.octaveTypes = octaveTypes;
            this.thirdTypes = thirdTypes;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets the selected file name.
        /// </summary>
        public string FileName
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether to open the file after saving.
        /// </summary>
        public bool OpenAfterSaving
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets or sets the start time.
        /// </summary>
        public DateTime StartTime
        {
            // Read at load to seed the first pickers and by the date handlers to bound the time
            // pickers. btnOK_Click overwrites it only when custom times are checked.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the end time.
        /// </summary>
        public DateTime EndTime
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the data types to export.
        /// </summary>
        public List<THDataItem> ExportDataTypes
        {
            // Assigned only by btnOK_Click when custom data types are checked, otherwise it keeps
            // whatever value the caller gave it.
            get;
            set;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Must run before the window loads, because Window_Loaded uses these values for the date
        /// picker limits, the time step and whether the date pickers are enabled.
        /// </summary>
        internal void SetMinMaxTimes(DateTime minStart, DateTime maxEnd)
        {
            this.minStart = minStart;
            this.maxEnd = maxEnd;
        }

        /// <summary>
        /// Fills in the localized text and images, builds the available-types tree, limits the
        /// pickers to the data range, and restores the previously saved type selection.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = Languages.Language.ExportTimeHistory;
            Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));

            btnBrowse.Content = Squid.Languages.Language.Browse;

            lblAvailable.Content = Languages.Language.AvailableDataTypes;
            lblSelected.Content = Languages.Language.SelectedDataTypes;

            chkOpenAfter.Content = Languages.Language.OpenAfterSaving;

            btnAdd.Content = new System.Windows.Controls.Image { Width = 24, Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("right"))) };
            btnRemove.Content = new System.Windows.Controls.Image { Width = 16, Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("remove"))) };
            btnUp.Content = new System.Windows.Controls.Image { Width = 16, Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("up"))) };
            btnDown.Content = new System.Windows.Controls.Image { Width = 16, Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("down"))) };
            btnAdd.ToolTip = Squid.Languages.Language.Add;
            btnRemove.ToolTip = Languages.Language.Remove;
            btnUp.ToolTip = Squid.Languages.Language.Up;
            btnDown.ToolTip = Squid.Languages.Language.Down2;

            pnlWeighting.ToolTip = Languages.Language.FrequencyWeighting;
            radFreqZ.Content = Languages.Language.Unweighted;

            btnOK.Content = Squid.Languages.Language.OK;
            btnCancel.Content = Squid.Languages.Language.Cancel;

            // Default target is a localized "time history" CSV file in the last export directory
            // used by ExportHelper.
            txtFileName.Text = ExportHelper.LastExportDirectory + Path.DirectorySeparatorChar + Squid.Languages.Language.TimeHistory + ".csv";

            chkOpenAfter.IsChecked = true;

            chkCustomTime.Content = Languages.Language.ChangeTimes;
            // The handler ignores its arguments, so calling it with nulls collapses the time row
            // and the dialog opens with default times hidden.
            chkCustomTime_Unchecked(null, null);

            lblStart.Content = Squid.Languages.Language.StartTime;
            lblEnd.Content = Squid.Languages.Language.EndTime;

            // Start pickers get StartTime and end pickers get EndTime, each split into a date part
            // and a time-of-day part.
            radDatePicker.SelectedDate = StartTime.Date;
            radTimePicker.SelectedTime = StartTime.TimeOfDay;
            radDatePicker1.SelectedDate = EndTime.Date;
            radTimePicker1.SelectedTime = EndTime.TimeOfDay;

            // Both date pickers share the same bounds, the calendar days from minStart through
            // maxEnd.
            radDatePicker.SelectableDateStart = minStart.Date;
            radDatePicker1.SelectableDateStart = minStart.Date;
            radDatePicker.SelectableDateEnd = maxEnd.Date;
            radDatePicker1.SelectableDateEnd = maxEnd.Date;

            chkCustomData.Content = Languages.Language.ChangeDataTypes;
            radCustom_Unchecked(null, null);

            // A fresh collection on every load, so restored entries never pile up on top of an
            // earlier list.
            selected = new ObservableCollection<THDataItem>();
            lstSelected.ItemsSource = selected;

            treeAvailable.Items.Clear();

            // Collects every leaf item created for the tree. The state restore below looks up
            // saved types in it.
            var allTypes = new List<THDataItem>();
            // A group is added only when its list is non-empty. The order of these blocks sets the
            // top-level order in the tree.
            if (leqTypes.Count > 0)
            {
                var item = CreateTypeTreeItem("Leq", leqTypes, allTypes);
                treeAvailable.Items.Add(item);
            }

            if (peakTypes.Count > 0)
            {
                var item = CreateTypeTreeItem(Languages.Language.Peak, peakTypes, allTypes);
                treeAvailable.Items.Add(item);
            }

            if (splTypes.Count > 0)
            {
                var item = CreateTypeTreeItem("SPL", splTypes, allTypes);
                treeAvailable.Items.Add(item);
            }

            if (movAvgTypes.Count > 0)
            {
                var item = CreateTypeTreeItem(Languages.Language.MovingAverage, movAvgTypes, allTypes);
                treeAvailable.Items.Add(item);
            }

            if (octaveTypes.Count > 0)
            {
                var item = CreateTypeTreeItem(Languages.Language._11Octave, octaveTypes, allTypes);
                treeAvailable.Items.Add(item);
            }

            if (thirdTypes.Count > 0)
            {
                var item = CreateTypeTreeItem(Languages.Language._13Octave, thirdTypes, allTypes);
                treeAvailable.Items.Add(item);
            }

            // Picker step follows the data span. A span of exactly 1 hour gives 5-minute steps, 3
            // hours gives 15 minutes, and 10 hours gives 30 minutes.
            var totalLength = maxEnd.Subtract(minStart);
            if (totalLength.TotalHours <= 1)
            {
                radTimePicker.TimeInterval = new TimeSpan(0, 5, 0);
                radTimePicker1.TimeInterval = new TimeSpan(0, 5, 0);
            }
            else if (totalLength.TotalHours <= 6)
            {
                radTimePicker.TimeInterval = new TimeSpan(0, 15, 0);
                radTimePicker1.TimeInterval = new TimeSpan(0, 15, 0);
            }
            else
            {
                radTimePicker.TimeInterval = new TimeSpan(0, 30, 0);
                radTimePicker1.TimeInterval = new TimeSpan(0, 30, 0);
            }

            // When all the data falls on one calendar day there is no date to choose, so only the
            // times stay editable.
            if (minStart.Date == maxEnd.Date)
            {
                radDatePicker.IsEnabled = false;
                radDatePicker1.IsEnabled = false;
            }

            formState = new FormStateStore("AdvancedExport", GoldfishCore.MAIN_PATH);
            formState.Load();

            if (formState.State.ContainsKey("Types"))
            {
                // Expects a JSON array of objects with "DataType" and an optional "FreqWeight", in
                // the shape btnOK_Click writes.
                JArray types = JArray.Parse(formState.State["Types"]);
                foreach (var item in types)
                {
                    string dataType = item.Value<string>("DataType");
                    string freq = item.Value<string>("FreqWeight");
                    // Matching is by DataType only, taking the first hit. Saved types no longer
                    // offered by the current lists are dropped silently.
                    var match = allTypes.Find(x => x.DataType == dataType);
                    if (match != null)
                    {
                        // For band items with a saved weighting, a new item carrying that
                        // weighting is added, so the shared tree item stays unweighted. All other
                        // matches add the tree instance itself.
                        if (match.DisplayName.EndsWith("Hz") || match.DisplayName.EndsWith("Hz3"))
                        {
                            if (!string.IsNullOrEmpty(freq))
                            {
                                var newItem = new THDataItem { DataType = match.DataType, DisplayName = match.DisplayName, FrequencyWeighting = freq };
                                selected.Add(newItem);
                                continue;
                            }
                        }

                        selected.Add(match);
                    }
                }
            }
        }

        /// <summary>
        /// Sorts the given list in place by DataType using SortHelper.CompareValues, wraps each
        /// entry as an unweighted THDataItem, and makes those the node's children. Each wrapper is
        /// also appended to allTypes, so the tree and the restore lookup share the same instances.
        /// </summary>
        private static RadTreeViewItem CreateTypeTreeItem(string name, List<TimeHistoryGraphDataType> types, List<THDataItem> allTypes)
        {
            types.Sort((x, y) => SortHelper.CompareValues(x.DataType, y.DataType));
            var tvi = new RadTreeViewItem();
            tvi.Header = name;

            var children = new List<THDataItem>();
            foreach (var t in types)
            {
                var dataItem = new THDataItem { DataType = t.DataType, DisplayName = t.DisplayName };
                children.Add(dataItem);
                allTypes.Add(dataItem);
            }

            tvi.ItemsSource = children;
            return tvi;
        }

        /// <summary>
        /// Opens a save dialog starting from the current path. Only a confirmed choice replaces the
        /// text box value.
        /// </summary>
        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.DefaultExt = "csv";
            dlg.Filter = string.Format(Squid.Languages.Language.ExportFilter, "CSV");
            dlg.InitialDirectory = Path.GetDirectoryName(txtFileName.Text);
            dlg.FileName = Path.GetFileName(txtFileName.Text);

            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                txtFileName.Text = dlg.FileName;
            }
        }

        /// <summary>
        /// Keeps the start date from passing the end date, then limits the start time picker. On
        /// StartTime's date the earliest time is StartTime's time of day, and on EndTime's date the
        /// latest time is EndTime's. Other days allow 00:00:00 to 23:59:59. For example, with
        /// StartTime on day 1 at 10:30 and EndTime on day 3, picking day 1 allows 10:30 to
        /// 23:59:59.
        /// </summary>
        private void radDatePicker_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                // Comparing nullable dates gives false when either side is empty, so nothing is
                // pulled back then.
                if (radDatePicker.SelectedDate > radDatePicker1.SelectedDate)
                {
                    radDatePicker.SelectedDate = radDatePicker1.SelectedDate;
                }
            }
            catch (NullReferenceException)
            { }

            // With no date chosen there is no day to bound the times by, so the time limits are
            // left as they were.
            if (radDatePicker.SelectedDate == null)
            {
                return;
            }

            if (radDatePicker.SelectedDate.Value.Date == StartTime.Date)
            {
                radTimePicker.StartTime = StartTime.TimeOfDay;
            }
            else
            {
                radTimePicker.StartTime = new TimeSpan(0, 0, 0);
            }

            if (radDatePicker.SelectedDate.Value.Date == EndTime.Date)
            {
                radTimePicker.EndTime = EndTime.TimeOfDay;
            }
            else
            {
                radTimePicker.EndTime = new TimeSpan(23, 59, 59);
            }
        }

        /// <summary>
        /// Mirror of the start handler: the end date is pushed up to the start date if needed, then
        /// the end time picker's limits are set the same way.
        /// </summary>
        private void radDatePicker1_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                if (radDatePicker1.SelectedDate < radDatePicker.SelectedDate)
                {
                    radDatePicker1.SelectedDate = radDatePicker.SelectedDate;
                }
            }
            catch (NullReferenceException)
            { }

            if (radDatePicker1.SelectedDate == null)
            {
                return;
            }

            if (radDatePicker1.SelectedDate.Value.Date == StartTime.Date)
            {
                radTimePicker1.StartTime = StartTime.TimeOfDay;
            }
            else
            {
                radTimePicker1.StartTime = new TimeSpan(0, 0, 0);
            }

            if (radDatePicker1.SelectedDate.Value.Date == EndTime.Date)
            {
                radTimePicker1.EndTime = EndTime.TimeOfDay;
            }
            else
            {
                radTimePicker1.EndTime = new TimeSpan(23, 59, 59);
            }
        }

        /// <summary>
        /// When both dates are the same day, the start time is pulled down to the end time. If
        /// either date is empty, .Value throws InvalidOperationException, which is caught so the
        /// clamp below still runs.
        /// </summary>
        private void radTimePicker_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                if (radDatePicker.SelectedDate.Value.Date == radDatePicker1.SelectedDate.Value.Date)
                {
                    if (radTimePicker.SelectedTime > radTimePicker1.SelectedTime)
                    {
                        radTimePicker.SelectedTime = radTimePicker1.SelectedTime;
                    }
                }
            }
            catch (NullReferenceException)
            { }
            catch (System.InvalidOperationException)
            { }

            // Clamps to the StartTime/EndTime limits the date handlers set. Assigning SelectedTime
            // can fire this handler again, but by then the value is already in range.
            var picker = sender as RadTimePicker;
            if (picker.SelectedTime < picker.StartTime)
            {
                picker.SelectedTime = picker.StartTime;
            }
            else if (picker.SelectedTime > picker.EndTime)
            {
                picker.SelectedTime = picker.EndTime;
            }
        }

        /// <summary>
        /// Mirror of the start time handler: on the same day the end time is raised to the start
        /// time, then clamped to its own picker's limits.
        /// </summary>
        private void radTimePicker1_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                if (radDatePicker.SelectedDate.Value.Date == radDatePicker1.SelectedDate.Value.Date)
                {
                    if (radTimePicker1.SelectedTime < radTimePicker.SelectedTime)
                    {
                        radTimePicker1.SelectedTime = radTimePicker.SelectedTime;
                    }
                }
            }
            catch (NullReferenceException)
            { }
            catch (System.InvalidOperationException)
            { }

            var picker = sender as RadTimePicker;
            if (picker.SelectedTime < picker.StartTime)
            {
                picker.SelectedTime = picker.StartTime;
            }
            else if (picker.SelectedTime > picker.EndTime)
            {
                picker.SelectedTime = picker.EndTime;
            }
        }

        /// <summary>
        /// Row 1 of the XAML grid holds the time pickers. A height of 65 shows them and 0 hides
        /// them, so these indices must follow the layout.
        /// </summary>
        private void chkCustomTime_Checked(object sender, RoutedEventArgs e)
        {
            grid.RowDefinitions[1].Height = new GridLength(65);
        }

        private void chkCustomTime_Unchecked(object sender, RoutedEventArgs e)
        {
            grid.RowDefinitions[1].Height = new GridLength(0);
        }

        /// <summary>
        /// Row 3 holds the data type tree and list, shown at 250 and hidden at 0.
        /// </summary>
        private void radCustom_Checked(object sender, RoutedEventArgs e)
        {
            grid.RowDefinitions[3].Height = new GridLength(250);
        }

        private void radCustom_Unchecked(object sender, RoutedEventArgs e)
        {
            grid.RowDefinitions[3].Height = new GridLength(0);
        }

        /// <summary>
        /// Every change resets the weighting to unweighted and disables the weighting panel. It is
        /// enabled again only for either octave group header or for a band item whose display name
        /// ends in "Hz" or "Hz3".
        /// </summary>
        private void treeAvailable_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            pnlWeighting.IsEnabled = false;
            radFreqZ.IsChecked = true;

            if (treeAvailable.SelectedItem == null)
            {
                return;
            }

            if (treeAvailable.SelectedItem is RadTreeViewItem)
            {
                // Group headers were set from the same Language strings in Window_Loaded, so
                // comparing against them identifies the octave groups.
                string key = (string)((RadTreeViewItem)treeAvailable.SelectedItem).Header;
                if (key == Languages.Language._11Octave || key == Languages.Language._13Octave)
                {
                    pnlWeighting.IsEnabled = true;
                }
            }
            else if (treeAvailable.SelectedItem is THDataItem)
            {
                var item = (THDataItem)treeAvailable.SelectedItem;
                if (item.DisplayName.EndsWith("Hz") || item.DisplayName.EndsWith("Hz3"))
                {
                    pnlWeighting.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Double-clicking a tree entry does the same as pressing Add.
        /// </summary>
        private void treeAvailable_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            btnAdd_Click(sender, e);
        }

        /// <summary>
        /// A group header adds all of its children and a leaf adds itself, each passed through the
        /// current weighting. Contains uses THDataItem equality on DataType plus
        /// FrequencyWeighting, so one band can be listed once per weighting, for example unweighted
        /// and "A", but never twice with the same one.
        /// </summary>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            if (treeAvailable.SelectedItem == null)
            {
                return;
            }

            if (treeAvailable.SelectedItem is RadTreeViewItem)
            {
                // Only group nodes are RadTreeViewItems, and their ItemsSource is the THDataItem
                // list built by CreateTypeTreeItem.
                var childItems = ((RadTreeViewItem)treeAvailable.SelectedItem).ItemsSource;
                foreach (THDataItem item in childItems)
                {
                    var itemToAdd = GetDataItemWithFreq(item);

                    if (!selected.Contains(itemToAdd))
                    {
                        selected.Add(itemToAdd);
                    }
                }
            }
            else if (treeAvailable.SelectedItem is THDataItem)
            {
                var itemToAdd = GetDataItemWithFreq((THDataItem)treeAvailable.SelectedItem);
                if (!selected.Contains(itemToAdd))
                {
                    selected.Add(itemToAdd);
                }
            }
        }

        /// <summary>
        /// Returns the tree item unchanged unless it is a band item and "Z" is not checked. In that
        /// case it returns a copy with weighting "A" or "C", so the shared tree item is never
        /// changed. With neither radio checked, the copy has no weighting and equals the original.
        /// </summary>
        private THDataItem GetDataItemWithFreq(THDataItem item)
        {
            if (item.DisplayName.EndsWith("Hz") || item.DisplayName.EndsWith("Hz3"))
            {
                if (radFreqZ.IsChecked.Value == false)
                {
                    var newItem = new THDataItem { DataType = item.DataType, DisplayName = item.DisplayName };
                    if (radFreqA.IsChecked.Value == true)
                    {
                        newItem.FrequencyWeighting = "A";
                    }
                    else if (radFreqC.IsChecked.Value == true)
                    {
                        newItem.FrequencyWeighting = "C";
                    }

                    return newItem;
                }
            }

            return item;
        }

        /// <summary>
        /// Selects whatever now sits at the removed item's index, which is the item that followed
        /// it.
        /// </summary>
        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            var selItem = lstSelected.SelectedItem as THDataItem;
            if (selItem != null)
            {
                int iSelectedIndex = selected.IndexOf(selItem);
                selected.Remove(selItem);
                lstSelected.SelectedIndex = iSelectedIndex;
            }
        }

        /// <summary>
        /// Swaps the chosen item with the one before it, then selects the moved item again so
        /// repeated clicks keep moving the same entry. An item at index 0 is left where it is.
        /// </summary>
        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            var selItem = lstSelected.SelectedItem as THDataItem;
            if (selItem != null)
            {
                int iSelectedIndex = selected.IndexOf(selItem);
                if (iSelectedIndex > 0 && iSelectedIndex < selected.Count)
                {
                    var prevItem = selected[iSelectedIndex - 1];
                    selected[iSelectedIndex - 1] = selected[iSelectedIndex];
                    selected[iSelectedIndex] = prevItem;
                    lstSelected.SelectedItem = selItem;
                }
            }
        }

        /// <summary>
        /// Swaps the chosen item with the one after it. The last item stays put because the index
        /// must be below Count - 1.
        /// </summary>
        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            var selItem = lstSelected.SelectedItem as THDataItem;
            if (selItem != null)
            {
                int iSelectedIndex = selected.IndexOf(selItem);
                if (iSelectedIndex >= 0 && iSelectedIndex < selected.Count - 1)
                {
                    var prevItem = selected[iSelectedIndex + 1];
                    selected[iSelectedIndex + 1] = selected[iSelectedIndex];
                    selected[iSelectedIndex] = prevItem;
                    lstSelected.SelectedItem = selItem;
                }
            }
        }

        /// <summary>
        /// With custom times on, all four pickers must hold values and the combined start must not
        /// be after the end. Otherwise the click returns and the dialog stays open. Each bound is
        /// date plus time of day, so day 2 with 14:15 gives day 2 at 14:15.
        /// </summary>
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (chkCustomTime.IsChecked.HasValue && chkCustomTime.IsChecked.Value)
            {
                if (!(radDatePicker.SelectedDate.HasValue && radDatePicker1.SelectedDate.HasValue &&
                    radTimePicker.SelectedTime.HasValue && radTimePicker1.SelectedTime.HasValue))
                {
                    return;
                }

                var start = radDatePicker.SelectedDate.Value.Add(radTimePicker.SelectedTime.Value);
                var end = radDatePicker1.SelectedDate.Value.Add(radTimePicker1.SelectedTime.Value);
                if (start > end)
                {
                    return;
                }

                StartTime = radDatePicker.SelectedDate.Value.Add(radTimePicker.SelectedTime.Value);
                EndTime = radDatePicker1.SelectedDate.Value.Add(radTimePicker1.SelectedTime.Value);
            }

            FileName = txtFileName.Text;
            // An indeterminate checkbox is treated as unchecked.
            OpenAfterSaving = chkOpenAfter.IsChecked.HasValue ? chkOpenAfter.IsChecked.Value : false;

            // State is saved only when a custom selection is confirmed. Clearing it first leaves
            // "Types" as the only key. "FreqWeight" is written only for weighted items, and the
            // restore code treats a missing key as no weighting.
            if (chkCustomData.IsChecked.HasValue && chkCustomData.IsChecked.Value)
            {
                ExportDataTypes = selected.ToList();

                formState.State.Clear();
                JArray types = new JArray();
                foreach (var item in selected)
                {
                    JObject type = new JObject();
                    type.Add("DataType", item.DataType);
                    if (item.FrequencyWeighting != null)
                    {
                        type.Add("FreqWeight", item.FrequencyWeighting);
                    }

                    types.Add(type);
                }

                formState.State.Add("Types", types.ToString());

                formState.Save();
            }
            
            // Setting DialogResult closes the dialog and reports success to the caller.
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // The properties keep their earlier values, so the caller should check the dialog
            // result before reading them.
            DialogResult = false;
        }

        #endregion

        #region Inner Classes

        /// <summary>
        /// A data item for advanced exporting.
        /// </summary>
        public class THDataItem : IEquatable<THDataItem>
        {
            public string DataType
            {
                get;
                set;
            }

            public string DisplayName
            {
                get;
                set;
            }

            public string FrequencyWeighting
            {
                get;
                set;
            }

            /// <summary>
            /// Text shown in the selected list. For example, a display name "X" with weighting "A"
            /// shows as "X A", and an unweighted item shows its display name alone.
            /// </summary>
            public override string ToString()
            {
                if (string.IsNullOrEmpty(FrequencyWeighting))
                {
                    return DisplayName;
                }
                else
                {
                    return DisplayName + " " + FrequencyWeighting;
                }
            }

            /// <summary>
            /// Hashes the same two fields that Equals compares, DataType and FrequencyWeighting.
            /// DisplayName is left out, and unchecked lets the multiply-add wrap around on
            /// overflow.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    int hash = 17;

                    hash = hash * 23 + (DataType != null ? DataType.GetHashCode() : 0);
                    hash = hash * 23 + (FrequencyWeighting != null ? FrequencyWeighting.GetHashCode() : 0);
                    return hash;
                }
            }

            /// <summary>
            /// Two items are equal when their DataType and FrequencyWeighting both match, with null
            /// equal to null. Contains relies on this to reject duplicates in the selected list.
            /// </summary>
            public bool Equals(THDataItem other)
            {
                if (other == null)
                {
                    return false;
                }

                if (ReferenceEquals(this, other))
                {
                    return true;
                }

                return object.Equals(DataType, other.DataType)
                    && object.Equals(FrequencyWeighting, other.FrequencyWeighting);
            }

            /// <summary>
            /// Any non-THDataItem argument becomes null through the cast, so the comparison returns
            /// false.
            /// </summary>
            public override bool Equals(object obj)
            {
                return Equals(obj as THDataItem);
            }
        }

        #endregion
    }
}
