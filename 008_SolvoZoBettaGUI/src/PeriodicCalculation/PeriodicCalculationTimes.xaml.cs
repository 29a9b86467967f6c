/*
 * A page that edits the timing options of a periodic calculation: period length and unit, a sync
 * flag, optional overriding start and end times, and one of three modes (periods, single period or
 * fixed times). Each control handler writes its choice straight into the data object passed to the
 * constructor, and Refresh loads the controls back from that object. Page_Loaded takes the
 * selectable time span from the measurements, and Page_Unloaded clamps any overriding times into
 * that span. Fixed times are edited in a grid bound to FTPList, and after each edit
 * UpdateDataFixedTimes copies the list into the data object's tsfixed and tsfixedName arrays.
 */
#pragma warning disable 1591

namespace SolvoZo.Betta.GUI.PeriodicCalculation
{
    using System;
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for PeriodicCalculationTimes.xaml
    /// </summary>
    public partial class PeriodicCalculationTimes : Page
    {
        #region Fields (6)

        /// <summary>
        /// Settings object passed in by the caller; handlers write user choices into it and Refresh
        /// reads them back.
        /// </summary>
        private PeriodicCalculationWizard.PCWData data;
        private Core core;
        private PeriodicCalculationWizard wizard;
        /// <summary>
        /// Backing list of the fixed-times grid. Each entry's position decides its fallback name in
        /// Refresh, and its order is the order copied into data.tsfixed.
        /// </summary>
        private List<FixedTimesPeriods> FTPList;
        /// <summary>
        /// Set when the grid creates a new row, so the next time-picker selection change skips its
        /// cell update; that handler clears it again.
        /// </summary>
        private Boolean addingNewRecord;
        /// <summary>
        /// True only while the constructor runs, so time-picker selection changes raised during
        /// construction skip the grid-cell lookup.
        /// </summary>
        private Boolean intial = true;

        #endregion Fields

        #region Constructors (1)

        public PeriodicCalculationTimes(PeriodicCalculationWizard.PCWData data, Core core, PeriodicCalculationWizard wizard)
        {
            this.InitializeComponent();
            this.Resources.Add("RemoveImage", new System.Windows.Media.Imaging.BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("remove"))));
            this.Resources.Add("delToolTip", SolvoZo.Squid.Languages.Language.Delete);
            this.Resources.Add("AddFixedTime", SolvoZo.Goldfish.Languages.Language.AddFixedTime);
            this.data = data;
            this.core = core;
            this.wizard = wizard;

            this.Title = SolvoZo.Goldfish.Languages.Language.PeriodOptions;
            this.label1.Content = SolvoZo.Goldfish.Languages.Language.PeriodDuration;
            this.chkSync.Content = SolvoZo.Goldfish.Languages.Language.SynchroniseTimes;
            this.chkOverride.Content = SolvoZo.Goldfish.Languages.Language.OverrideStartEndTimes;

            this.grpOptions.Header = SolvoZo.Goldfish.Languages.Language.PeriodOptions;
            this.grpFixed.Header = SolvoZo.Goldfish.Languages.Language.FixedTimes;
            this.grpPeriods.Header = SolvoZo.Goldfish.Languages.Language.Periods;
            this.radFixed.Content = SolvoZo.Goldfish.Languages.Language.UseFixedTimes;
            this.radPeriods.Content = SolvoZo.Goldfish.Languages.Language.UsePeriods;
            this.radSingle.Content = SolvoZo.Goldfish.Languages.Language.UseSinglePeriod;

            // define the FixedTimesPeriods
            FTPList = new List<FixedTimesPeriods>();
            // Default fixed times are 07:00, 19:00 and 23:00, named Day, Evening and Night.
            // Refresh replaces them with the stored values.
            FixedTimesPeriods defaultFTP = new FixedTimesPeriods();
            defaultFTP.Name = SolvoZo.Squid.Languages.Language.Day;
            defaultFTP.Times = TimeSpan.FromHours(7);
            FTPList.Add(defaultFTP);

            defaultFTP = new FixedTimesPeriods();
            defaultFTP.Name = SolvoZo.Squid.Languages.Language.Evening;
            defaultFTP.Times = TimeSpan.FromHours(19);
            FTPList.Add(defaultFTP);

            defaultFTP = new FixedTimesPeriods();
            defaultFTP.Name = SolvoZo.Squid.Languages.Language.Night;
            defaultFTP.Times = TimeSpan.FromHours(23);
            FTPList.Add(defaultFTP);

            this.grdFixedTimes.ItemsSource = FTPList;

            this.cmbPeriodType.Items.Add(SolvoZo.Squid.Languages.Language.Minutes);
            this.cmbPeriodType.Items.Add(SolvoZo.Squid.Languages.Language.Hours);

            // Default period is 15 with unit index 0, which SetPeriod reads as 15 minutes.
            this.numPeriod.Value = 15;
            this.cmbPeriodType.SelectedIndex = 0;

            this.chkSync.IsChecked = true;

            this.radPeriods.IsChecked = true;
            intial = false;
        }

        #endregion Constructors

        #region Methods (22)

        // Private Methods (21) 

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Starting at the extreme values lets the first measurement set both bounds. With no
            // measurements, start stays DateTime.MaxValue and end stays DateTime.MinValue.
            DateTime minStart = DateTime.MaxValue;
            DateTime maxEnd = DateTime.MinValue;
            foreach (Betta.Data.MeasurementBase measurement in this.data.measurements)
            {
                if (measurement.StartTime < minStart)
                {
                    minStart = measurement.StartTime;
                }
                if (measurement.EndTime > maxEnd)
                {
                    maxEnd = measurement.EndTime;
                }
            }
            // The span is saved in data and also limits both date pickers, so choices stay inside
            // the measurements' span.
            this.data.start = minStart;
            this.data.end = maxEnd;
            this.dateStart.SelectableDateStart = minStart;
            this.dateStart.SelectableDateEnd = maxEnd;
            this.dateEnd.SelectableDateStart = minStart;
            this.dateEnd.SelectableDateEnd = maxEnd;

            // set overriden datetimes
            if (this.data.overridenStartTime != default(System.DateTime) && this.data.overridenEndTime != default(System.DateTime))
            {
                // Both stored override times are set here, so the pickers show the saved override.
                // Otherwise they fall back to the full measurement span.
                this.dateStart.SelectedValue = this.data.overridenStartTime != default(System.DateTime) ? this.data.overridenStartTime : minStart;
                this.dateEnd.SelectedValue = this.data.overridenEndTime != default(System.DateTime) ? this.data.overridenEndTime : maxEnd;
            }
            else
            {
                this.dateStart.SelectedValue = this.data.start;
                this.dateEnd.SelectedValue = this.data.end;
            }
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clamping applies only while override is on. For example, with a selectable start of
            // 08:00 and a stored start of 07:00, the stored start becomes 08:00.
            if (this.data.overrideTimes)
            {
                if (this.dateStart.SelectableDateStart.HasValue)
                {
                    if (this.data.overridenStartTime < this.dateStart.SelectableDateStart.Value)
                    {
                        this.data.overridenStartTime = this.dateStart.SelectableDateStart.Value;
                    }
                    else
                    {
                        // A cleared picker keeps the stored time, as SetTimes does.
                        this.data.overridenStartTime = this.dateStart.SelectedValue ?? this.data.overridenStartTime;
                    }
                }

                // Mirrors the start check: an end time later than the last selectable date is
                // pulled back to it. Otherwise the picker's value is used if it has one.
                if (this.dateEnd.SelectableDateEnd.HasValue)
                {
                    if (this.data.overridenEndTime > this.dateEnd.SelectableDateEnd.Value)
                    {
                        this.data.overridenEndTime = this.dateEnd.SelectableDateEnd.Value;
                    }
                    else
                    {
                        this.data.overridenEndTime = this.dateEnd.SelectedValue ?? this.data.overridenEndTime;
                    }
                }
            }
        }

        private void numPeriod_ValueChanged(object sender, Telerik.Windows.Controls.RadRangeBaseValueChangedEventArgs e)
        {
            this.SetPeriod();
        }

        /// <summary>
        /// Converts the numeric box and unit combo into data.period. Index 0 means minutes and
        /// index 1 means hours. The cast truncates, so 15.7 with minutes gives 15 minutes. When no
        /// value is entered, data.period keeps its previous value.
        /// </summary>
        private void SetPeriod()
        {
            if (this.numPeriod.Value.HasValue)
            {
                if (this.cmbPeriodType.SelectedIndex == 0)
                {
                    this.data.period = new TimeSpan(0, (Int32)this.numPeriod.Value.Value, 0);
                }
                else if (this.cmbPeriodType.SelectedIndex == 1)
                {
                    this.data.period = new TimeSpan((Int32)this.numPeriod.Value.Value, 0, 0);
                }
            }
        }

        private void cmbPeriodType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.SetPeriod();
        }

        private void checkBox1_Checked(object sender, RoutedEventArgs e)
        {
            // A null (indeterminate) check state counts as false.
            this.data.sync = this.chkSync.IsChecked.HasValue && this.chkSync.IsChecked.Value;
        }

        private void chkOverride_Checked(object sender, RoutedEventArgs e)
        {
            this.data.overrideTimes = this.chkOverride.IsChecked.HasValue && this.chkOverride.IsChecked.Value;
            // The date pickers can be edited only while override is on. SetTimes then copies their
            // current values so the stored override matches what is shown.
            this.dateStart.IsEnabled = this.data.overrideTimes;
            this.dateEnd.IsEnabled = this.data.overrideTimes;
            this.SetTimes();
        }

        private void dateStart_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.SetTimes();
        }

        private void dateEnd_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.SetTimes();
        }

        /// <summary>
        /// Stores the override times only when both pickers hold a value. If either is cleared, the
        /// previous stored times stay.
        /// </summary>
        private void SetTimes()
        {
            // set the times
            if (this.dateStart.SelectedValue.HasValue && this.dateEnd.SelectedValue.HasValue)
            {
                this.data.overridenStartTime = this.dateStart.SelectedValue.Value;
                this.data.overridenEndTime = this.dateEnd.SelectedValue.Value;
            }
        }

        /// <summary>
        /// Loads the controls from data. A period with a zero minutes component is shown in hours:
        /// 2 h shows as 2 with Hours, while 90 min (Minutes = 30) shows as 90 with Minutes.
        /// </summary>
        internal void Refresh()
        {
            if (this.data.period.Minutes == 0)
            {
                this.numPeriod.Value = (Double)(Int32)this.data.period.TotalHours;
                this.cmbPeriodType.SelectedIndex = 1;
            }
            else
            {
                this.numPeriod.Value = (Double)(Int32)this.data.period.TotalMinutes;
                this.cmbPeriodType.SelectedIndex = 0;
            }

            this.chkSync.IsChecked = this.data.sync;

            this.FTPList.Clear();
            // Rebuilds FTPList from the stored arrays. Entries whose string form is empty are not
            // added, and names come from tsfixedName only when that array exists.
            for (int i = 0; i < this.data.tsfixed.Length; i++)
            {
                FixedTimesPeriods ftp = new FixedTimesPeriods();
                if (this.data.tsfixedName != null) { ftp.Name = this.data.tsfixedName[i]; }

                if (this.data.tsfixed[i].ToString() != "")
                { 
                    ftp.Times = TimeSpan.Parse(this.data.tsfixed[i].ToString());
                    this.FTPList.Add(ftp);
                }
            }

            // Unnamed entries are named by position: 0 is Day, 1 is Evening, 2 is Night, and any
            // later entry gets DENextra.
            for (int i = 0; i < this.FTPList.Count; i++)
            {
                if (this.FTPList[i].Name == null)
                {
                    if (i == 0)
                    {
                        this.FTPList[i].Name = SolvoZo.Squid.Languages.Language.Day;
                    }
                    else if (i == 1)
                    {
                        this.FTPList[i].Name = SolvoZo.Squid.Languages.Language.Evening;
                    }
                    else if (i == 2)
                    {
                        this.FTPList[i].Name = SolvoZo.Squid.Languages.Language.Night;
                    }
                    else
                    {
                        this.FTPList[i].Name = SolvoZo.Goldfish.Languages.Language.DENextra;
                    }
                }
            }

            // A List raises no change notifications, so the grid is cleared and rebound to make it
            // show the rebuilt list.
            this.grdFixedTimes.ItemsSource = null;
            this.grdFixedTimes.ItemsSource = this.FTPList;

            // Fixed mode takes priority over single mode. When neither flag is set, periods mode
            // is selected.
            if (this.data.useFixed)
            {
                this.radFixed.IsChecked = true;
            }
            else if (this.data.useSingle)
            {
                this.radSingle.IsChecked = true;
            }
            else
            {
                this.radPeriods.IsChecked = true;
            }

            this.chkOverride.IsChecked = this.data.overrideTimes;
        }

        /// <summary>
        /// Periods mode enables grid2 and disables grid1, and clears both mode flags in data.
        /// </summary>
        private void radPeriods_Checked(object sender, RoutedEventArgs e)
        {
            this.radFixed.IsChecked = false;
            this.radSingle.IsChecked = false;
            this.grid1.IsEnabled = false;
            this.grid2.IsEnabled = true;

            this.data.useFixed = false;
            this.data.useSingle = false;
        }

        /// <summary>
        /// Single-period mode disables both grid1 and grid2, and sets only useSingle.
        /// </summary>
        private void radSingle_Checked(object sender, RoutedEventArgs e)
        {
            this.radFixed.IsChecked = false;
            this.radPeriods.IsChecked = false;
            this.grid1.IsEnabled = false;

            this.grid2.IsEnabled = false;
            this.data.useFixed = false;
            this.data.useSingle = true;
        }

        /// <summary>
        /// Fixed-times mode enables grid1 only and sets only useFixed, matching the priority order
        /// Refresh uses.
        /// </summary>
        private void radFixed_Checked(object sender, RoutedEventArgs e)
        {
            this.radPeriods.IsChecked = false;
            this.radSingle.IsChecked = false;
            this.grid2.IsEnabled = false;

            this.grid1.IsEnabled = true;
            this.data.useFixed = true;
            this.data.useSingle = false;
        }

        /// <summary>
        /// Removes the row whose delete button was clicked; the button's DataContext is that row's
        /// item. Any row still in edit mode is committed first. Inserting is switched back on
        /// because the grid now has fewer rows than the cap applied after edits.
        /// </summary>
        private void btnRemoveFixedTime_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            Object item = button.DataContext;
            Telerik.Windows.Controls.RadGridView grid = Telerik.Windows.Controls.ParentOfTypeExtensions.ParentOfType<Telerik.Windows.Controls.RadGridView>(button);
            if (grid.RowInEditMode != null)
            {
                grid.RowInEditMode.CommitEdit();
            }
            this.grdFixedTimes.CanUserInsertRows = true;
            this.grdFixedTimes.Items.Remove(item);
            this.UpdateDataFixedTimes();
        }

        private void grdCustmLn2_AddingNewDataItem(object sender, Telerik.Windows.Controls.GridView.GridViewAddingNewEventArgs e)
        {
            addingNewRecord = true;
            FixedTimesPeriods newLine = new FixedTimesPeriods();
            newLine.Name = SolvoZo.Goldfish.Languages.Language.DENextra;
            e.NewObject = newLine;
        }

        /// <summary>
        /// After a cell edit ends, the follow-up runs on a BackgroundWorker and not inside the edit
        /// event.
        /// </summary>
        private void grdCustmLn2_CellEditEnded(object sender, Telerik.Windows.Controls.GridViewCellEditEndedEventArgs e)
        {
            System.ComponentModel.BackgroundWorker bw = new System.ComponentModel.BackgroundWorker();
            bw.DoWork += new System.ComponentModel.DoWorkEventHandler(this.bw_DoWork5);
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Waits 10 ms on the worker thread, then runs the grid work through Dispatcher.Invoke,
        /// because WPF controls may only be touched on their own thread. At 10 or more rows, adding
        /// new rows is turned off. The rebind shows the edited list, and the arrays are then
        /// updated.
        /// </summary>
        private void bw_DoWork5(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            System.Threading.Thread.Sleep(10);
            this.Dispatcher.Invoke(new System.Windows.Forms.MethodInvoker(delegate
            {
                if (this.grdFixedTimes.Items.Count >= 10)
                {
                    this.grdFixedTimes.CanUserInsertRows = false;
                }
                this.grdFixedTimes.ItemsSource = null;
                this.grdFixedTimes.ItemsSource = this.FTPList;
            }));
            this.UpdateDataFixedTimes();
        }

        /// <summary>
        /// Clears every slot of both arrays, then writes FTPList in order, so removed entries leave
        /// nulls at the end. If either array is null, the NullReferenceException is caught and
        /// copying stops with no error shown.
        /// </summary>
        private void UpdateDataFixedTimes()
        {
            try
            {
                for (int i = 0; i < this.data.tsfixed.Length; i++)
                {
                    this.data.tsfixedName[i] = null;
                    this.data.tsfixed[i] = null;
                }

                for (int i = 0; i < this.FTPList.Count; i++)
                {
                    this.data.tsfixedName[i] = this.FTPList[i].Name;
                    this.data.tsfixed[i] = this.FTPList[i].Times;
                }
            }
            catch (NullReferenceException)
            {
            }
        }

        /// <summary>
        /// When a picker is bound to a row that has a selected time, the row takes that time and
        /// the picker's text is set from it. The arrays are then updated.
        /// </summary>
        private void RadTimePicker_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Telerik.Windows.Controls.RadTimePicker Rdtime = (Telerik.Windows.Controls.RadTimePicker)sender;
            FixedTimesPeriods RowContext = (FixedTimesPeriods)Rdtime.DataContext;
            if (RowContext != null)
            {
                if (Rdtime.SelectedTime.HasValue)
                {
                    RowContext.Times = Rdtime.SelectedTime.Value;
                    Rdtime.DataContext = RowContext;

                    Rdtime.DateTimeText = RowContext.Times.ToString();
                }
            }
            this.UpdateDataFixedTimes();
        }

        private void RadTimePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the first selection change after a new row is added. The flag is cleared at
            // the end either way, so later changes are handled.
            if (!addingNewRecord) // ignore when selection change when add add new is clicked
            {
                Telerik.Windows.Controls.RadTimePicker Rdtime = (Telerik.Windows.Controls.RadTimePicker)sender;

                //for first initial selection do not need below content, and currentgridviewcell is null
                if (!intial)
                {
                    // Writes the new time into the TextBlock of the grid cell that templates this
                    // picker, then into the bound row, the same way as the DataContext handler.
                    Telerik.Windows.Controls.GridView.GridViewCell currentgridviewcell = ((Telerik.Windows.Controls.GridView.GridViewCell)((System.Windows.FrameworkElement)Rdtime.TemplatedParent));
                    ((TextBlock)currentgridviewcell.Content).Text = Rdtime.SelectedTime.ToString();
                    FixedTimesPeriods RowContext = (FixedTimesPeriods)Rdtime.DataContext;
                    if (RowContext != null)
                    {
                        if (Rdtime.SelectedTime.HasValue)
                        {
                            RowContext.Times = Rdtime.SelectedTime.Value;
                            Rdtime.DataContext = RowContext;

                            Rdtime.DateTimeText = RowContext.Times.ToString();
                        }
                    }
                }
                // LnValue always shows the picker's latest selected time, even during
                // construction.
                this.LnValue.DataContext = Rdtime.SelectedTime;
            }
            addingNewRecord = false;
            this.UpdateDataFixedTimes();
        }

        /// <summary>
        /// Sets the picker's time from the row it is bound to. This expects a FixedTimesPeriods row
        /// as DataContext when the picker is initialized.
        /// </summary>
        private void RadTimePicker_Initialized(object sender, EventArgs e)
        {
            Telerik.Windows.Controls.RadTimePicker Rdtime = (Telerik.Windows.Controls.RadTimePicker)sender;
            FixedTimesPeriods RowContext = (FixedTimesPeriods)Rdtime.DataContext;
            Rdtime.SelectedTime = RowContext.Times;
        }

        #endregion Methods
    }
}

#pragma warning restore 1591
