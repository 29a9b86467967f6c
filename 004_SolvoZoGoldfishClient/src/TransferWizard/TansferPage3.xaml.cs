/*
 * Shows one step of the transfer wizard, where measurements are found by date range, person, place
 * or project and then picked from a list. When the source chosen on the first wizard page is not
 * Wcf, the FilterListBaseOn methods append matching GoldfishMeasurement objects from the core to
 * the shared meas list. Otherwise the matching service call returns FakeMeasurement records, which
 * are rebuilt into WcfFakeMeasurement rows with a single start time and duration. Picks are kept
 * as objects in selectedMeas for local sources and as ids in WcfMeasIds for Wcf, and Next is true
 * only while that collection is non-empty. Completed searches, filter changes and selection
 * changes end by raising changed, so a listener can reread Next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Squid.Languages;
using Telerik.Windows.Controls;

namespace SolvoZo.Goldfish.Client.TransferWizard
{
    /// <summary>
    /// Interaction logic for TansferPage3.xaml
    /// </summary>
    public partial class TansferPage3 : System.Windows.Controls.Page
    {
        /// <summary>
        /// Reference to the main core
        /// </summary>
        private GoldfishCore core;

        /// <summary>
        /// Selected wcf meas.
        /// </summary>
        public List<int> WcfMeasIds;

        /// <summary>
        /// Selected meas.
        /// </summary>
        public List<GoldfishMeasurement> selectedMeas;

        /// <summary>
        /// meas list
        /// </summary>
        private List<GoldfishMeasurement> meas;

        /// <summary>
        /// Is the user can select more pages
        /// </summary>
        public bool Next { get; set;}

        /// <summary>
        /// Transfer window.
        /// </summary>
        private TransferWindow tw;

        /// <summary>
        /// Used to turn on and off the search.
        /// </summary>
        private bool searching;

        /// <summary>
        /// Updates the screen which is not in the same thread - allows it to change in real time.
        /// </summary>
        public event EventHandler<EventArgs> changed;

        /// <summary>
        /// The size of the icon smaller the number the smaller the icons.
        /// </summary>
        private Int32 iconHieght = 25;

        /// <summary>
        /// The width of the icon.
        /// </summary>
        private Int32 iconWidth = 25;

        /// <summary>
        /// Initializes a new instance of the <see cref="TansferPage3"/> class.
        /// </summary>
        /// <param name="core">Reference to the main core.</param>
        /// <param name="tw">Transfer window.</param>
        public TansferPage3(GoldfishCore core, TransferWindow tw)
        {
            // InitializeComponent has to run first because it creates the named controls
            // (txtTitle, the images, grids and columns) that every following line sets.
            InitializeComponent();

            this.txtTitle.Text = SolvoZo.Squid.Languages.Language.Measurements;

            // Nothing is selected yet, so the wizard cannot advance until
            // listMeasurements_SelectionChanged sees at least one pick.
            this.Next = false;

            // The id list exists before any search so the selection handler can add to it at once;
            // each Wcf search in SearchAndFilter replaces it with a new empty list.
            this.WcfMeasIds = new List<int>();

            // The localised search-criteria texts are stored as page resources under these keys,
            // so they can be looked up by key.
            this.Resources.Add("personSearchCiteria", SolvoZo.Goldfish.Languages.Language.PersonSearchCiteria);
            this.Resources.Add("placeSearchCiteria", SolvoZo.Goldfish.Languages.Language.PlaceSearchCiteria);
            this.Resources.Add("projectSearchCiteria", SolvoZo.Goldfish.Languages.Language.ProjectSearchCiteria);


            // core provides the people, places, projects and measurements for local filtering,
            // while tw provides the selected source (tw.p1.source) and the service client
            // (tw.wcf).
            this.core = core;
            this.tw = tw;

            //intalise the lists for the selcted meas
            this.selectedMeas = new List<GoldfishMeasurement>();

            // Each image is loaded from the path ImageManager returns for the given name, and all
            // eight images share the 25 by 25 size held in iconWidth and iconHieght.
            this.imgDate.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("date")));
            this.imgDate.Width = this.iconWidth;
            this.imgDate.Height = this.iconHieght;

            this.imgPerson.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("people")));
            this.imgPerson.Width = this.iconWidth;
            this.imgPerson.Height = this.iconHieght;

            this.imgPlace.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("places")));
            this.imgPlace.Width = this.iconWidth;
            this.imgPlace.Height = this.iconHieght;

            this.imgProject.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("projects")));
            this.imgProject.Width = this.iconWidth;
            this.imgProject.Height = this.iconHieght;

            // All four search buttons reuse the same search icon.
            this.imgSearchDate.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("search")));
            this.imgSearchDate.Width = this.iconWidth;
            this.imgSearchDate.Height = this.iconHieght;

            this.imgSearchPerson.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("search")));
            this.imgSearchPerson.Width = this.iconWidth;
            this.imgSearchPerson.Height = this.iconHieght;

            this.imgSearchProject.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("search")));
            this.imgSearchProject.Width = this.iconWidth;
            this.imgSearchProject.Height = this.iconHieght;

            this.imgSearchPlace.Source = new BitmapImage(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("search")));
            this.imgSearchPlace.Width = this.iconWidth;
            this.imgSearchPlace.Height = this.iconHieght;

            // Labels and column headers take their text from both language classes, Squid for
            // generic terms and Goldfish for person, place and project.
            this.rbDateText.Text = SolvoZo.Squid.Languages.Language.Date;
            this.rbPersonText.Text = SolvoZo.Goldfish.Languages.Language.Person;
            this.rbPlacetext.Text = SolvoZo.Goldfish.Languages.Language.Place;
            this.rbProjectText.Text = SolvoZo.Goldfish.Languages.Language.Project;

            this.lblStartdate.Text = SolvoZo.Squid.Languages.Language.StartDate;
            this.lblEndDate.Text = SolvoZo.Squid.Languages.Language.EndDate;

            this.colTime.Header = SolvoZo.Squid.Languages.Language.Time;
            this.colDuration.Header = SolvoZo.Squid.Languages.Language.Duration;
            this.colName.Header = SolvoZo.Squid.Languages.Language.Name;
            this.colInstrument.Header = SolvoZo.Squid.Languages.Language.Instrument;
            this.colPerson.Header = SolvoZo.Goldfish.Languages.Language.Person;
            this.colPlace.Header = SolvoZo.Goldfish.Languages.Language.Place;
            this.colProject.Header = SolvoZo.Goldfish.Languages.Language.Project;
        }

        /// <summary>
        /// Search for measurements
        /// </summary>
        private void SearchAndFilter()
        {
            // While a search runs, the searching flag makes a nested call return without clearing
            // the list or raising changed. An example is a changed listener calling LoadingPage
            // during the event raised below.
            if (!searching)
            {
                try
                {
                    this.searching = true;

                    // Next is cleared and the list emptied before new results load, so a selection
                    // from the old results cannot leave the wizard able to advance.
                    this.Next = false;

                    this.listMeasurements.ItemsSource = null;

                    if (tw.p1.source != DatabaseType.Wcf)
                    {
                        // The local path starts from an empty meas list, and exactly one filter
                        // method appends to it, chosen by the checked radio button; if none is
                        // checked the list stays empty.
                        this.meas = new List<GoldfishMeasurement>();

                        if (this.rbDates.IsChecked.Value)
                        {
                            this.FilterListBaseOnDate();
                        }
                        else if (this.rbPerson.IsChecked.Value)
                        {
                            this.FilterListBaseOnPeople();
                        }
                        else if (this.rbPlace.IsChecked.Value)
                        {
                            this.FilterListBaseOnPlace();
                        }
                        else if (this.rbProject.IsChecked.Value)
                        {
                            this.FilterListBaseOnProject();
                        }

                        this.listMeasurements.ItemsSource = this.meas;
                    }
                    else
                    {
                        // The Wcf path starts from an empty array, so with no radio button checked
                        // the loop adds nothing. Replacing WcfMeasIds drops ids picked from the
                        // previous results.
                        FakeMeasurement[] fakeMeas = new FakeMeasurement[0];
                        this.WcfMeasIds = new List<int>();

                        if (this.rbDates.IsChecked.Value)
                        {
                            // The date search sends the two pickers' DisplayDate values; the text
                            // searches below send the typed text upper-cased.
                            DateTime a = this.dtStartDate.DisplayDate;
                            DateTime b = this.dtEndDate.DisplayDate;
                            fakeMeas = this.tw.wcf.ListBoxMeasurementDetailsDates(a, b);
                        }
                        else if (this.rbPerson.IsChecked.Value)
                        {
                            fakeMeas = this.tw.wcf.ListBoxMeasurementDetailsPerson(this.txtFirstName.Text.ToUpper());
                        }
                        else if (this.rbPlace.IsChecked.Value)
                        {
                            fakeMeas = this.tw.wcf.ListBoxMeasurementDetailsPlace(this.txtPlaceName.Text.ToUpper());
                        }
                        else if (this.rbProject.IsChecked.Value)
                        {
                            fakeMeas = this.tw.wcf.ListBoxMeasurementDetailsProject(this.txtProjectName.Text.ToUpper());
                        }

                        // The service records carry date and duration as separate integer parts,
                        // so each one is rebuilt into a row with one DateTime and one TimeSpan for
                        // display.
                        List<WcfFakeMeasurement> newFakeMeas = new List<WcfFakeMeasurement>();

                        foreach (FakeMeasurement m in fakeMeas)
                        {
                            WcfFakeMeasurement wfm = new WcfFakeMeasurement();
                            wfm.measId = m.measId;
                            wfm.Instrument = m.Instrument;
                            wfm.Name = m.Name;
                            wfm.Person = m.Person;
                            wfm.Place = m.Place;
                            wfm.Project = m.Project;
                            // A part out of range, such as month 13, makes the DateTime
                            // constructor throw ArgumentOutOfRangeException, and the catch below
                            // then leaves the whole list empty.
                            wfm.StartTime = new DateTime(m.StartTimeYear, m.StartTimeMonth, m.StartTimeDay, m.StartTimeHour, m.StartTimeMinute, m.StartTimeSecond);
                            // Milliseconds are always 0; for example DurationDay 0, DurationHour
                            // 1, DurationMinute 30 and DurationSecond 15 give 01:30:15.
                            wfm.Duration = new TimeSpan(m.DurationDay, m.DurationHour, m.DurationMinute, m.DurationSecond, 0);

                            newFakeMeas.Add(wfm);
                        }

                        this.listMeasurements.ItemsSource = newFakeMeas;
                    }
                }
                catch (Exception)
                {
                    // Any failure in either path, whether a filter, the service call or the
                    // conversion, shows an empty list rather than partial results, and Next stays
                    // false.
                    this.listMeasurements.ItemsSource = null;
                }

                // changed is raised after both success and failure, and searching is cleared only
                // afterwards, so calls back into SearchAndFilter made during the event are
                // ignored.
                this.UpdatedScreen();

                this.searching = false;
            }
        }

        /// <summary>
        /// Function that is called when the user loads this page in the wizard.
        /// </summary>
        public void LoadingPage()
        {
            // Re-entering the page reruns the search with the current criteria and source,
            // replacing whatever list was shown before.
            this.SearchAndFilter();
        }

        /// <summary>
        /// The search button.
        /// </summary>
        /// <param name="sender">The button that is sending the request.</param>
        /// <param name="e">Arguments.</param>
        private void btnSearch_Click(object sender, RoutedEventArgs e)
        {
            // A click reruns the full search with the criteria currently entered in the visible
            // grid.
            this.SearchAndFilter();
        }

        /// <summary>
        /// A radio button has change or is selected
        /// </summary>
        /// <param name="sender">The radio button that is sending the request.</param>
        /// <param name="e">Arguments.</param>
        private void rbFilter_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                // Changing criterion cancels the ability to advance until a new selection is made
                // from the new results.
                this.Next = false;

                // All four criteria grids are hidden first and at most one is shown again below,
                // so only the grid of the checked button stays visible.
                this.datesGrid.Visibility = Visibility.Hidden;
                this.personGrid.Visibility = Visibility.Hidden;
                this.placeGrid.Visibility = Visibility.Hidden;
                this.projectGrid.Visibility = Visibility.Hidden;

                // This handler fills the grid through the local filter methods, and leaves a
                // remote source to SearchAndFilter.
                this.meas = new List<GoldfishMeasurement>();

                // The filter methods return early on blank text or a reversed date range, so
                // switching to a criterion whose box is empty shows an empty list.
                if (this.rbDates.IsChecked.Value)
                {
                    this.datesGrid.Visibility = Visibility.Visible;
                    this.FilterListBaseOnDate();
                }
                else if (this.rbPerson.IsChecked.Value)
                {
                    this.personGrid.Visibility = Visibility.Visible;
                    this.FilterListBaseOnPeople();
                }
                else if (this.rbPlace.IsChecked.Value)
                {
                    this.placeGrid.Visibility = Visibility.Visible;
                    this.FilterListBaseOnPlace();
                }
                else if (this.rbProject.IsChecked.Value)
                {
                    this.projectGrid.Visibility = Visibility.Visible;
                    this.FilterListBaseOnProject();
                }

                // Local results are shown directly from meas, while the Wcf case hands over to
                // SearchAndFilter, which queries the service and sets ItemsSource itself.
                this.listMeasurements.ItemsSource = null;
                if (tw.p1.source != DatabaseType.Wcf)
                {
                    this.listMeasurements.ItemsSource = this.meas;
                }
                else
                {
                    this.SearchAndFilter();
                }
            }
            catch (Exception)
            {
                // Clearing the list in the catch is itself guarded, so this handler never throws
                // and UpdatedScreen below still runs.
                try
                {
                    this.listMeasurements.ItemsSource = null;
                }
                catch (Exception)
                {
                }
            }

            // changed is raised even when filtering failed, so a listener sees Next is false.
            this.UpdatedScreen();
        }

        /// <summary>
        /// Filter the measurements for a specfic person.
        /// </summary>
        private void FilterListBaseOnPeople()
        {
            // Blank or whitespace-only text returns before meas is touched. The Trim only affects
            // this check, so leading or trailing spaces stay part of the text matched below.
            if (this.txtFirstName.Text.ToUpper().Trim().Length < 1)
            {
                return;
            }

            List<Person> ppl = new List<Person>();

            foreach (Person p in this.core.People)
            {
                // Matching is a case-insensitive substring test on first names or last name; for
                // example "an" matches any person whose upper-cased names contain "AN". A person
                // matching both fields is added once, because of the "or".
                if (p.FirstNames.ToUpper().Contains(this.txtFirstName.Text.ToUpper()) || p.LastName.ToUpper().Contains(this.txtFirstName.Text.ToUpper()))
                {
                    ppl.Add(p);
                }
            }

            foreach (Person p in ppl)
            {
                // Each matching person's measurements are loaded from the core and appended in the
                // order the people appear in core.People.
                foreach (GoldfishMeasurement gf in this.core.LoadMeasurementsAll(p))
                {
                    meas.Add(gf);
                }
            }
        }

        /// <summary>
        /// filter the list on place
        /// </summary>
        private void FilterListBaseOnPlace()
        {
            // Same rule as the person filter: blank text leaves meas empty, and matching is a
            // case-insensitive substring test, here on the place name only.
            if (this.txtPlaceName.Text.ToUpper().Trim().Length < 1)
            {
                return;
            }

            List<Place> ppl = new List<Place>();

            foreach (Place p in this.core.Places)
            {
                if (p.Name.ToUpper().Contains(this.txtPlaceName.Text.ToUpper()))
                {
                    ppl.Add(p);
                }
            }

            foreach (Place p in ppl)
            {
                // Measurements are appended place by place, in the order of core.Places.
                foreach (GoldfishMeasurement gf in this.core.LoadMeasurementsAll(p))
                {
                    meas.Add(gf);
                }
            }
        }

        /// <summary>
        /// filter the list based on project
        /// </summary>
        private void FilterListBaseOnProject()
        {
            // Same rule as the person filter: blank text leaves meas empty, and matching is a
            // case-insensitive substring test on the project name.
            if (this.txtProjectName.Text.ToUpper().Trim().Length < 1)
            {
                return;
            }

            List<Project> ppl = new List<Project>();

            foreach (Project p in this.core.Projects)
            {
                if (p.Name.ToUpper().Contains(this.txtProjectName.Text.ToUpper()))
                {
                    ppl.Add(p);
                }
            }

            foreach (Project p in ppl)
            {
                // Measurements are appended project by project, in the order of core.Projects.
                foreach (GoldfishMeasurement gf in this.core.LoadMeasurementsAll(p))
                {
                    meas.Add(gf);
                }
            }
        }

        /// <summary>
        /// Select measurements based on date
        /// </summary>
        private void FilterListBaseOnDate()
        {
            // A start date after the end date returns before meas is touched, so the list shows
            // nothing.
            if (this.dtStartDate.DisplayDate > this.dtEndDate.DisplayDate)
            {
                return;
            }

            List<DateTime> dts = new List<DateTime>();

            DateTime st = this.dtStartDate.DisplayDate;
            DateTime ends = this.dtEndDate.DisplayDate;

            // Both ends are included, one day apart; for example a start on the 10th and an end on
            // the 12th give the 10th, 11th and 12th. The do-while keeps the start day when both
            // dates are equal.
            do
            {
                dts.Add(st);
                st = st.AddDays(1);
            }
            while (st <= ends);

            foreach (DateTime t in dts)
            {
                // One LoadMeasurementsAll call is made per day, so the three-day range above makes
                // three calls, and the results are appended in date order.
                foreach (GoldfishMeasurement gf in this.core.LoadMeasurementsAll(t))
                {
                    meas.Add(gf);
                }
            }
        }

        /// <summary>
        /// The user has changed the measurements selected.
        /// </summary>
        /// <param name="sender">The listbox sending the request.</param>
        /// <param name="e">Arguments.</param>
        private void listMeasurements_SelectionChanged(object sender, Telerik.Windows.Controls.SelectionChangeEventArgs e)
        {
            // Next is cleared and recomputed from the collection for the current source after this
            // change.
            this.Next = false;

            // Items are cast to the row type the current source put into ItemsSource:
            // GoldfishMeasurement for local sources, WcfFakeMeasurement for Wcf.
            if (tw.p1.source != DatabaseType.Wcf)
            {
                // SearchAndFilter does not clear selectedMeas itself, so picks are dropped only
                // when they arrive here as removed items.
                foreach (GoldfishMeasurement m in e.RemovedItems)
                {
                    this.selectedMeas.Remove(m);
                }

                foreach (GoldfishMeasurement m in e.AddedItems)
                {
                    this.selectedMeas.Add(m);
                }

                if (this.selectedMeas.Count > 0)
                {
                    this.Next = true;
                }
            }
            else
            {
                foreach (WcfFakeMeasurement m in e.RemovedItems)
                {
                    // List.Remove deletes the first equal id and does nothing if the id is absent.
                    this.WcfMeasIds.Remove(m.measId);
                }

                foreach (WcfFakeMeasurement m in e.AddedItems)
                {
                    this.WcfMeasIds.Add(m.measId);
                }

                // Next becomes true as soon as one id is held; for example, picking two rows and
                // removing one leaves one id and Next true.
                if (this.WcfMeasIds.Count > 0)
                {
                    this.Next = true;
                }
            }

            this.UpdatedScreen();
        }

        /// <summary>
        /// Update the event handler which will update the main thread to allow it to move to next page.
        /// </summary>
        private void UpdatedScreen()
        {
            // With no subscribers the null-conditional call does nothing. Listeners receive null
            // instead of EventArgs, so they must read the page's state rather than the event
            // argument.
            this.changed?.Invoke(this, null);
        }
    }

    /// <summary>
    /// Internal class used to store the wcf measurement in to be displayed in the listbox
    /// </summary>
    class WcfFakeMeasurement
    {
        /// <summary>
        /// gets or sets the meas id
        /// </summary>
        public int measId { get; set; }

        /// <summary>
        /// gets or sets the startTime.
        /// </summary>
        public DateTime StartTime { get; set; }

        /// <summary>
        /// gets or sets the Duration.
        /// </summary>
        public TimeSpan Duration { get; set; }

        /// <summary>
        /// gets or sets the name.
        /// </summary>
        public String Name { get; set; }

        /// <summary>
        /// gets or sets the Instrument.
        /// </summary>
        public String Instrument { get; set; }

        /// <summary>
        /// gets or sets the person.
        /// </summary>
        public String Person { get; set; }

        /// <summary>
        /// gets or sets the place.
        /// </summary>
        public String Place { get; set; }

        /// <summary>
        /// gets or sets the project.
        /// </summary>
        public String Project { get; set; }
    }
}
