using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using SolvoZo.Betta.Data;
using SolvoZo.Betta.PeriodicCalculation;
using System.Xml.Serialization;
using System.IO;
using System.Windows.Forms;

namespace SolvoZo.Betta.GUI.PeriodicCalculation
{
    /// <summary>
    /// Interaction logic for PeriodicCalculationWizard.xaml
    /// </summary>
    public partial class PeriodicCalculationWizard : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// the stores the available TH types to select
        /// </summary>
        private List<string> availableTHTypes = null;
        /// <summary>
        /// for TH, what availability to display on the results page
        /// </summary>
        public List<string> AvailableTHTypes
        {
            // Null until the four-argument Init supplies a list; the other Init overloads leave it
            // null.
            get { return availableTHTypes; }
        }
        /// <summary>
        /// the stores the available Octave TH types to select
        /// </summary>
        private List<string> availableOctTHTypes = null;
        /// <summary>
        /// for Octave TH, what availability to display on the results page
        /// </summary>
        public List<string> AvailableOctTHTypes
        {
            // Null until the four-argument Init supplies a list; the other Init overloads leave it
            // null.
            get { return availableOctTHTypes; }
        }

        /// <summary>
        /// whether or not the dialog can be closed
        /// </summary>
        public bool CanClose
        {
            // Mirrors the last value given to NavigationEnabled, so it is false while a page has
            // navigation switched off.
            get { return canClose; }
        }

        /// <summary>
        /// whether or not the wizard is loaded
        /// </summary>
        private bool loaded;
        /// <summary>
        /// the page we should be at
        /// </summary>
        private int loadPage = -2;
        /// <summary>
        /// whether or not the dialog can be closed
        /// </summary>
        private bool canClose = true;
        /// <summary>
        /// the pages
        /// </summary>
        private List<Page> pages;
        /// <summary>
        /// the data held in this wizard
        /// </summary>
        private PCWData data;
        /// <summary>
        /// the main core
        /// </summary>
        private Core core;

        /// <summary>
        /// Initializes a new instance of the <see cref="PeriodicCalculationWizard"/> class.
        /// </summary>
        public PeriodicCalculationWizard()
        {
            // Nothing is built here; one of the Init overloads must run before the control loads,
            // or Window_Loaded does nothing.
            InitializeComponent();
        }

        /// <summary>
        /// Initializes the specified core.
        /// </summary>
        /// <param name="core">The main core.</param>
        public void Init(Core core)
        {
            // quick exit if already loaded
            if (loaded)
                return;
            // assign the core
            this.core = core;
            // initialise the data
            data = new PCWData();
            // and the pages
            pages = new List<Page>();
            // The order of this list is the wizard order, and other code reaches pages by index: 0
            // times, 1 markers, 2 data, 3 results.
            pages.Add(new PeriodicCalculationTimes(data, core, this));
            pages.Add(new PeriodicCalculationMarkers(data, core, this));
            pages.Add(new PeriodicCalculationData(data, core, this));
            pages.Add(new PeriodicCalculationResults(data, core, this));
            // handle when we navigate to a new page
            fraPages.Navigated += new System.Windows.Navigation.NavigatedEventHandler(fraPages_Navigated);

            // content
            btnPrevious.Content = SolvoZo.Squid.Languages.Language.Previous;
            // Button text is set in code rather than in XAML so it follows the language tables.
            btnNext.Content = SolvoZo.Squid.Languages.Language.Next;
            btnCreateReport.Content = SolvoZo.Squid.Languages.Language.CreateReport;
            // Stays hidden because the navigated handler never makes it visible again.
            btnCreateReport.Visibility = Visibility.Collapsed;
            // The note is only shown while the results page is current and the first page walk has
            // finished.
            lblResultsNote.Text = SolvoZo.Goldfish.Languages.Language.PCResultsNote;
            bdrResultsNote.Visibility = Visibility.Collapsed;
            // The first page shows load and the results page shows save, so this text changes in
            // the navigated handler.
            btnLoadSave.Content = SolvoZo.Squid.Languages.Language.LoadSettings;

            // we are loaded
            loaded = true;
        }

        /// <summary>
        /// Initialises the current instance of the wizard with a single measurement
        /// </summary>
        /// <param name="measurement">the measurement</param>
        /// <param name="core">the core</param>
        public void Init(MeasurementBase measurement, Core core)
        {
            // quick exit if already loaded
            if (loaded)
                return;
            // initialise the wizard
            Init(core);
            // set the measurements
            data.measurements = new MeasurementBase[] { measurement };
        }
        /// <summary>
        /// Initialises the current instance of the wizard with the specified list of measurements
        /// </summary>
        /// <param name="measurements">The list of measurements.</param>
        /// <param name="core">The main core.</param>
        public void Init(IList<MeasurementBase> measurements, Core core)
        {
            // quick exit if already loaded
            if (loaded)
                return;
            // initialise the wizard
            Init(core);
            // set the measurements
            data.measurements = measurements;
        }
        /// <summary>
        /// Initialises the specified measurements and core.
        /// </summary>
        /// <param name="measurements">The measurements.</param>
        /// <param name="core">The core.</param>
        /// <param name="availableTHTypes">for TH, what availability to display on the results page</param>
        /// <param name="availableOctTHTypes">for Octave TH what availability to display on the results page</param>
        public void Init(IList<MeasurementBase> measurements, Core core, List<string> availableTHTypes, List<string> availableOctTHTypes)
        {
            // quick exit if already loaded
            if (loaded)
                return;
            // initialise the wizard
            Init(core);
            // set the measurements
            data.measurements = measurements;

            // Stored by reference, so changes the caller makes to these lists later are seen here.
            this.availableTHTypes = availableTHTypes;
            this.availableOctTHTypes = availableOctTHTypes;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [navigation enabled].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [navigation enabled]; otherwise, <c>false</c>.
        /// </value>
        public bool NavigationEnabled
        {
            // Write-only; pages call it to lock the wizard while they are busy.
            set
            {
                // Enabling still depends on the frame journal, so turning navigation back on
                // cannot enable a direction with no page.
                btnPrevious.IsEnabled = value && fraPages.CanGoBack;
                btnNext.IsEnabled = value && fraPages.CanGoForward;
                // assign that we can't close the window if the buttons are disabled
                canClose = value;
            }
        }

        /// <summary>
        /// Handles the Loaded event of the Window control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // quick exit if not loaded
            if (!loaded)
                return;

            // navigate to the first page on load
            if (loadPage == -2)
            {
                // assign
                loadPage = 0;
                // navigate
                fraPages.Navigate(pages[0]);
            }
        }

        /// <summary>
        /// Handles the Navigated event of the fraPages control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="NavigationEventArgs"/> instance containing the event data.</param>
        void fraPages_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            // set whether or not we can navigate
            btnPrevious.IsEnabled = fraPages.CanGoBack;
            // Forward is possible only because the initial walk visits every page and then goes
            // back, which leaves pages 1 to 3 in the forward journal.
            btnNext.IsEnabled = fraPages.CanGoForward;

            // hide the load/save button
            btnLoadSave.Visibility = Visibility.Collapsed;
            // hide the report button
            btnCreateReport.Visibility = Visibility.Collapsed;
            // and the note
            bdrResultsNote.Visibility = Visibility.Collapsed;

            // if our target page is results
            if (loadPage == -1 && fraPages.Content == pages[3])
            {
                ((PeriodicCalculationResults)pages[3]).Refresh();
                // display the save button
                btnLoadSave.Visibility = Visibility.Visible;
                // The same button saves here and loads on page 0; the click handler decides which
                // by the current page.
                btnLoadSave.Content = SolvoZo.Squid.Languages.Language.SaveSettings;
                // display the note
                bdrResultsNote.Visibility = Visibility.Visible;
            }
            else if (loadPage == -1 && fraPages.Content == pages[0])
            {
                // display the load button
                btnLoadSave.Visibility = Visibility.Visible;
                // Load and save are offered only once loadPage is -1, that is, after the initial
                // walk has ended.
                btnLoadSave.Content = SolvoZo.Squid.Languages.Language.LoadSettings;
            }


            // next page logic
            if (loadPage == 0)
            {
                // assign
                loadPage = 1;
                // move to the next page
                fraPages.Navigate(pages[1]);
            }
            // next page logic
            else if (loadPage == 1)
            {
                // assign
                loadPage = 2;
                // move to the next page
                fraPages.Navigate(pages[2]);
            }
            // next page logic
            else if (loadPage == 2)
            {
                // assign
                loadPage = 3;
                // move to the next page
                fraPages.Navigate(pages[3]);
            }
            // next page logic
            else if (loadPage == 3)
            {
                // assign
                loadPage = -1;
                // move back to the first page
                fraPages.GoBack();
                // Three steps back from the results page returns to page 0; Navigated fires again
                // each time with loadPage at -1, so this chain runs only once.
                fraPages.GoBack();
                fraPages.GoBack();
            }
        }

        /// <summary>
        /// Handles the Click event of the btnPrevious control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void btnPrevious_Click(object sender, RoutedEventArgs e)
        {
            // if we can go back
            if (fraPages.CanGoBack)
                fraPages.GoBack();
        }

        /// <summary>
        /// Handles the Click event of the btnNext control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            // if we can go forward
            if (fraPages.CanGoForward)
                fraPages.GoForward();
        }
        /// <summary>
        /// Moves to the next page in the navigation
        /// </summary>
        internal void Next()
        {
            // if we can go forward
            if (fraPages.CanGoForward)
                fraPages.GoForward();
        }
        /// <summary>
        /// Moves to the previous page in the navigation
        /// </summary>
        internal void Previous()
        {
            // we need to run this from the dispatcher
            this.Dispatcher.Invoke(() => {
                // if we can go back
                if (fraPages.CanGoBack)
                    fraPages.GoBack();
            });
        }

        /// <summary>
        /// Handles the Click event of the btnLoadSave control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void btnLoadSave_Click(object sender, RoutedEventArgs e)
        {
            // IO, serializer and argument errors are swallowed, so a failed load or save gives no
            // message and leaves the data partly changed.
            try
            {
                // create the serializer
                XmlSerializer xs = new XmlSerializer(typeof(PCWXML));

                // if we are on the settings page
                if (fraPages.Content == pages[0])
                {
                    // we are about to load a file so create our open dialog
                    OpenFileDialog dialog = new OpenFileDialog();
                    // set that we want a .xml
                    dialog.DefaultExt = "xml";
                    // set the filter
                    dialog.Filter = "XML Files (*.xml)|*.xml";

                    // if we loaded a new file
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        // read the data from the file
                        PCWXML fileContents;
                        // Opened read-only with shared read, so a file that another program has
                        // open for reading can still be loaded.
                        using (FileStream stream = File.Open(dialog.FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                            fileContents = (PCWXML)xs.Deserialize(stream);
                        // Period is stored as ticks; for example 9000000000 ticks is 15 minutes.
                        data.period = new TimeSpan(fileContents.period);
                        data.sync = fileContents.sync;
                        data.useSingle = fileContents.useSingle;
                        data.useFixed = fileContents.useFixed;
                        // The name array replaces the default 10-entry array as a whole, so its
                        // length is whatever the file held; a file without names gives an empty
                        // array as long as the times.
                        data.tsfixedName = fileContents.tsfixedNames ?? new string[data.tsfixed.Length];
                        // Copies only as many slots as both arrays have; slots beyond the file's
                        // length keep their current values.
                        for (int i = 0; i < data.tsfixed.Length && i < fileContents.tsfixed.Length; i++)
                            if (fileContents.tsfixed[i] >= 0)
                                data.tsfixed[i] = TimeSpan.FromTicks(fileContents.tsfixed[i]);
                            else
                                data.tsfixed[i] = null;
                        // Loaded calculations replace the current list entirely.
                        data.calculations.Clear();
                        // the calculation history distiguishes between data types with just a space,
                        // errors that might be in earlier code, fix these errors
                        foreach (Calculation cal in fileContents.calculations)
                        {
                            // A space before the unit marks a data type already in the current
                            // form, and it is added unchanged.
                            if (cal.DataType.Contains(" "))
                                data.calculations.Add(cal);
                            else
                            {
                                // The longer suffixes are tested first so that "kHz3" is not
                                // matched as "Hz3" or "kHz"; for example "31.5kHz3" becomes "31.5
                                // kHz3". Replace changes every occurrence, not only the suffix.
                                if (cal.DataType.EndsWith("kHz3")) cal.DataType = cal.DataType.Replace("kHz3", " kHz3");
                                else if (cal.DataType.EndsWith("kHz")) cal.DataType = cal.DataType.Replace("kHz", " kHz");
                                else if (cal.DataType.EndsWith("Hz3")) cal.DataType = cal.DataType.Replace("Hz3", " Hz3");
                                else if (cal.DataType.EndsWith("Hz")) cal.DataType = cal.DataType.Replace("Hz", " Hz");
                                // A data type with no space and none of these suffixes is still
                                // added, unchanged.
                                data.calculations.Add(cal);
                            }
                        }
                        // Markers and data are refreshed after every field is set, so the pages
                        // read a complete state.
                        data.markerUse = fileContents.markerUse;

                        // refresh times page
                        ((PeriodicCalculationTimes)pages[0]).Refresh();
                        // refresh markers page
                        ((PeriodicCalculationMarkers)pages[1]).Refresh();
                        // refresh the data page
                        ((PeriodicCalculationData)pages[2]).Reset();
                    }
                }
                // if we are on the report page
                else if (fraPages.Content == pages[3])
                {
                    // we are about to save the file so create our save dialog
                    SaveFileDialog dialog = new SaveFileDialog();
                    // set that we want a .xml
                    dialog.DefaultExt = "xml";
                    // set the filter
                    dialog.Filter = "XML Files (*.xml)|*.xml";

                    // if we saved a new file
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        // write the save file
                        PCWXML fileContents = new PCWXML();
                        // Stored as ticks to match the new TimeSpan(long) used when loading.
                        fileContents.period = data.period.Ticks;
                        fileContents.sync = data.sync;
                        fileContents.useSingle = data.useSingle;
                        fileContents.useFixed = data.useFixed;
                        // The saved array always has the same length as data.tsfixed.
                        fileContents.tsfixed = new long[data.tsfixed.Length];
                        fileContents.tsfixedNames = data.tsfixedName;
                        // -1 stands for an unset slot; loading maps any negative value back to
                        // null.
                        for (int i = 0; i < fileContents.tsfixed.Length; i++)
                            if (data.tsfixed[i].HasValue)
                                fileContents.tsfixed[i] = data.tsfixed[i].Value.Ticks;
                            else
                                fileContents.tsfixed[i] = -1;
                        // The live list is handed to the serializer, with no copy made.
                        fileContents.calculations = data.calculations;
                        fileContents.markerUse = data.markerUse;

                        // delete the existing file if there
                        try
                        {
                            // Deleting first matters because FileMode.OpenOrCreate does not
                            // truncate, so a shorter file would keep old trailing bytes. A failed
                            // delete is ignored.
                            File.Delete(dialog.FileName);
                        }
                        catch (Exception) { }

                        // create the new file
                        using (FileStream stream = File.Open(dialog.FileName, FileMode.OpenOrCreate))
                            xs.Serialize(stream, fileContents);
                    }
                }
            }
            catch (IOException) { }
            catch (InvalidOperationException) { }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// Handles the Click event of the btnCreateReport control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void btnCreateReport_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Holds the data for this wizard
        /// </summary>
        public class PCWData
        {
            /// <summary>
            /// the measurements
            /// </summary>
            public IList<MeasurementBase> measurements;
            /// <summary>
            /// whether or not to use fixed times
            /// </summary>
            public bool useFixed;
            /// <summary>
            /// whether or not to use a single fixed time only
            /// </summary>
            public bool useSingle;
            /// <summary>
            /// the time period
            /// </summary>
            public TimeSpan period;
            /// <summary>
            /// whether or not to sync to the intervals
            /// </summary>
            public bool sync;
            /// <summary>
            /// the start time
            /// </summary>
            public DateTime start;
            /// <summary>
            /// the end time
            /// </summary>
            public DateTime end;
            /// <summary>
            /// whether or not to overide start and end times
            /// </summary>
            public bool overrideTimes;
            /// <summary>
            /// the new overriden start point
            /// </summary>
            public DateTime overridenStartTime;
            /// <summary>
            /// the new overriden end point
            /// </summary>
            public DateTime overridenEndTime;
            /// <summary>
            /// whether or not to create new measurements
            /// </summary>
            public bool createMeasurements;
            /// <summary>
            /// the fixed times to use
            /// </summary>
            public TimeSpan?[] tsfixed = new TimeSpan?[10];
            /// <summary>
            /// the names of the fixed times
            /// </summary>
            public string[] tsfixedName = new string[10];
            /// <summary>
            /// the calculations to run
            /// </summary>
            public List<Calculation> calculations = new List<Calculation>();
            /// <summary>
            /// what markers to use
            /// </summary>
            public MarkerUsage markerUse;
            /// <summary>
            /// whether or not we should exclude unmarked measurements
            /// </summary>
            public bool excludeUnmarked;
            /// <summary>
            /// the list of markers
            /// </summary>
            public List<MarkerGroup> markers;
        }
        /// <summary>
        /// Holds the saved settings of this wizard
        /// </summary>
        public class PCWXML
        {
            /// <summary>
            /// the time period
            /// </summary>
            public long period;
            /// <summary>
            /// whether or not to sync to the intervals
            /// </summary>
            public bool sync;
            /// <summary>
            /// whether or not to use fixed times
            /// </summary>
            public bool useFixed;
            /// <summary>
            /// whether or not to use a single fixed time only
            /// </summary>
            public bool useSingle;
            /// <summary>
            /// the fixed times to use
            /// </summary>
            public long[] tsfixed;
            /// <summary>
            /// Names of the fixed times
            /// </summary>
            public string[] tsfixedNames; 
            /// <summary>
            /// the calculations to run
            /// </summary>
            public List<Calculation> calculations;
            /// <summary>
            /// what markers to use
            /// </summary>
            public MarkerUsage markerUse;
        }
    }
}
