/*
 * Lets the user build noise-measurement tasks from measurements and their user markers, give each
 * task one or more durations, and then move on through the wizard. The unassigned measurements sit
 * in mamList, which the measurement grid shows, and the marker rows the user selects collect in
 * markers. Adding by button, by drag and drop or by creating a task moves those measurements and
 * markers into a Group and takes them out of the unassigned lists. Removing a group, a measurement
 * or a marker puts it back. Groups is the same collection as spi.ChosenMeasurements, so later
 * wizard pages see every change. The Next button is recomputed after each change and stays
 * disabled until every task meets the rules in ShouldEnableNextButton.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Goldfish.Data;
using SolvoZo.GUILibrary.Resources;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls;
using Mouse = System.Windows.Input.Mouse;
using Rectangle = System.Drawing.Rectangle;
using TextBox = System.Windows.Controls.TextBox;

namespace SolvoZo.AnalysisModules.ISO9612Module
{
    /// <summary>
    /// Interaction logic for TaskBasedMeasurementSelectionPage.xaml
    /// </summary>
    public partial class TaskBasedMeasurementSelectionPage : Page
    {
        /// <summary>
        /// Host wizard, used to go back and to open the page at index 5.
        /// </summary>
        private WizardControl wizard;
        private ObservableCollection<Goldfish.Data.GoldfishMeasurement> measurements;
        /// <summary>
        /// State shared across wizard pages; its ChosenMeasurements collection holds the tasks
        /// built here.
        /// </summary>
        private WizardControl.SharedPageInformation spi;
        /// <summary>
        /// Measurements not yet assigned to any task, each paired with its user markers; this is
        /// the measurement grid's ItemsSource.
        /// </summary>
        private ObservableCollection<MeasurementAndMarkers> mamList;
        private DataManager dataManager;
        /// <summary>
        /// Same instance as spi.ChosenMeasurements, not a copy, so adding or removing here changes
        /// the shared state.
        /// </summary>
        private ObservableCollection<Group> Groups;
        /// <summary>
        /// Marker rows currently selected in the marker grids, kept in step by
        /// gvMarkers_SelectionChanged and emptied after each assignment to a task.
        /// </summary>
        private ObservableCollection<MarkerAndMeasurement> markers;
        /// <summary>
        /// Number appended to default task names; it grows by one per new task and goes back to 1
        /// on load only when there are no tasks.
        /// </summary>
        private int newTaskNo = 1;

        public TaskBasedMeasurementSelectionPage(WizardControl.SharedPageInformation spi, DataManager dataManager, IList<GoldfishMeasurement> list, WizardControl wizard)
        {
            // These keys are added before InitializeComponent so the markup can resolve the
            // localized texts as it loads.
            Resources.Add("NameText", SolvoZo.Squid.Languages.Language.Name);
            Resources.Add("StartTimeText", SolvoZo.Squid.Languages.Language.StartTime);
            Resources.Add("EndTimeText", SolvoZo.Squid.Languages.Language.EndTime);
            Resources.Add("DurationText", SolvoZo.Squid.Languages.Language.Duration);
            Resources.Add("SamplesOfDurationText", Languages.Language.SamplesOfDuration);
            Resources.Add("MarkersText", Goldfish.Languages.Language.Markers);
            Resources.Add("MeasurementsText", SolvoZo.Squid.Languages.Language.Measurements);
            Resources.Add("SelectDurationText", Languages.Language.SelectDuration);
            Resources.Add("ClearText", Goldfish.Languages.Language.Clear);
            Resources.Add("CreateTaskFromText", Languages.Language.CreateTaskFromSelection);

            InitializeComponent();
            btnPrevious.Content = SolvoZo.Squid.Languages.Language.Previous;
            btnNext.Content = SolvoZo.Squid.Languages.Language.Next;
            Title = Languages.Language.TaskBasedMeasurementSelection;
            txtTaskInstructions.Text = Languages.Language.TasksInstructions;
            btnStartAddGroup.Text = Languages.Language.AddANewTask;
            this.wizard = wizard;
            this.spi = spi;
            // Copies the caller's list into a new collection, so later changes to that list do not
            // reach this page.
            measurements = new ObservableCollection<SolvoZo.Goldfish.Data.GoldfishMeasurement>(list);
            this.dataManager = dataManager;

            var img = new Image();
            img.Source = new BitmapImage(new Uri(ImageManager.GetPath("right")));
            btnAdd.Content = img;

            img = new Image();
            // Image resources for the row templates' remove, add and add-duration buttons.
            Resources.Add("RemoveImage", new BitmapImage(new Uri(ImageManager.GetPath("remove"))));
            Resources.Add("AddImage", new BitmapImage(new Uri(ImageManager.GetPath("right"))));
            Resources.Add("AddDuration", new BitmapImage(new Uri(ImageManager.GetPath("add"))));

            // Stays disabled until a task is selected in lvMeasgroups.
            btnAdd.IsEnabled = false;
            Groups = spi.ChosenMeasurements;

            lvMeasgroups.ItemsSource = Groups;

            // Every incoming measurement starts unassigned, each with an empty marker list to fill
            // below.
            mamList = new ObservableCollection<MeasurementAndMarkers>();
            foreach (var measurement in measurements)
            {
                mamList.Add(new MeasurementAndMarkers(measurement, new ObservableCollection<MarkerAndMeasurement>()));
            }

            foreach (var mam in mamList)
            {
                // Each user marker is wrapped with its source measurement, so a marker row keeps
                // the measurement it came from.
                foreach (var mar in dataManager.GetUserMarkersFromMeasurement(mam.Measurement))
                {
                    mam.Markers.Add(new MarkerAndMeasurement(mar, mam.Measurement));
                }
            }

            previousValues = new Dictionary<TextBox, string>();

            gvAllMeasurements.ItemsSource = mamList;
            markers = new ObservableCollection<MarkerAndMeasurement>();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // The flag is raised while the load steps run and lowered once they finish.
            spi.isPreventingNavigation = true;
            // Tasks may have changed on another page, so Next is recomputed on every load.
            btnNext.IsEnabled = ShouldEnableNextButton();

            // Numbering restarts only when the task list is empty; otherwise it goes on, and
            // duplicate names are settled in btnNext_Click.
            if (spi.ChosenMeasurements.Count == 0)
            {
                newTaskNo = 1;
            }
            txtHeader.Text = Languages.Language.Tasks;

            // Clears any drag adorner left from an earlier drag.
            this.RemoveAdorner();


            spi.isPreventingNavigation = false;

        }
        private void btnPrevious_Click(object sender, RoutedEventArgs e)
        {
            wizard.fraPages.GoBack();
        }

        /// <summary>
        /// Moves the selected measurements and selected markers into the selected task; with no
        /// task selected it does nothing.
        /// </summary>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            var chosenGroup = lvMeasgroups.SelectedItem as Group;

            if (chosenGroup == null)
            {
                return;
            }
            foreach (var mam in gvAllMeasurements.SelectedItems)
            {
                chosenGroup.Measurements.Add(((MeasurementAndMarkers)mam).Measurement);
            }

            // The selection is copied first because removing rows from mamList changes the grid's
            // SelectedItems while it would be read.
            List<MeasurementAndMarkers> toRemoveItems = new List<MeasurementAndMarkers>();

            foreach (var mam in gvAllMeasurements.SelectedItems)
            {
                toRemoveItems.Add((MeasurementAndMarkers)mam);
            }

            foreach (var item in toRemoveItems)
            {
                mamList.Remove(item);
            }

            // For each selected marker row, that row object is removed from every remaining
            // measurement that has a user marker with the same ID. Remove goes by
            // MarkerAndMeasurement equality, so it only takes effect where that row is in the
            // list.
            foreach (var mar in markers.ToList())
            {
                chosenGroup.Markers.Add(mar);
                foreach (var mam in mamList)
                {
                    foreach (var marker in dataManager.GetUserMarkersFromMeasurement(mam.Measurement))
                    {
                        if (marker.ID == mar.Marker.ID)
                        {
                            mam.Markers.Remove(mar);
                        }
                    }
                }

            }
            // Empties the selection buffer so the next assignment starts fresh.
            markers.Clear();

            btnNext.IsEnabled = ShouldEnableNextButton();
        }

        private void AddGroupBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Creates an empty task with no measurements, durations or markers, named from the
            // localized prefix and the counter, for example the prefix plus " 3".
            Groups.Add(new Group(SolvoZo.AnalysisModules.ISO9612Module.Languages.Language.NewTask + " " + newTaskNo.ToString(), new ObservableCollection<GoldfishMeasurement>(), new ObservableCollection<double>(), new ObservableCollection<MarkerAndMeasurement>()));
            newTaskNo++;

            // This can only enable the add button, never disable it.
            if (Groups.Count > 0 && lvMeasgroups.SelectedItem != null)
            {
                btnAdd.IsEnabled = true;
            }

            btnNext.IsEnabled = ShouldEnableNextButton();
        }

        /// <summary>
        /// Deletes the clicked task and returns its measurements to the unassigned list.
        /// </summary>
        private void btnRemoveGroup_Click(object sender, RoutedEventArgs e)
        {
            var toRemove = (sender as Button).DataContext as Group;
            Groups.Remove(toRemove);
            foreach (var meas in toRemove.Measurements)
            {
                ObservableCollection<MarkerAndMeasurement> markers = new ObservableCollection<MarkerAndMeasurement>();
                // Marker rows are rebuilt from the data manager, so each returned measurement
                // lists all of its user markers again.
                foreach (var mar in dataManager.GetUserMarkersFromMeasurement(meas))
                {
                    markers.Add(new MarkerAndMeasurement(mar, meas));
                }
                mamList.Add(new MeasurementAndMarkers(meas, markers));
            }





            if (Groups.Count > 0 && lvMeasgroups.SelectedItem != null)
            {
                btnAdd.IsEnabled = true;
            }

            btnNext.IsEnabled = ShouldEnableNextButton();
        }

        /// <summary>
        /// A task is complete when its measurements plus markers number at least 3, it has at least
        /// one duration and its name is not blank. Example: 2 measurements, 1 marker, one duration
        /// and the name "Task 1" passes; with only 1 marker and 1 measurement it fails. With no
        /// tasks at all the result is false.
        /// </summary>
        private bool ShouldEnableNextButton()
        {
            if (Groups.Count > 0)
            {
                // Iterates spi.ChosenMeasurements, which is the same collection as Groups checked
                // above.
                foreach (var group in spi.ChosenMeasurements)
                {
                    if ((group.Measurements.Count + group.Markers.Count < 3) || group.Durations.Count < 1 || string.IsNullOrWhiteSpace(group.GroupName))
                    {
                        return false;
                    }
                }
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Makes repeated task names distinct before moving on by adding a number to each repeat.
        /// </summary>
        private void btnNext_Click(object sender, RoutedEventArgs e)
        {
            var names = new List<string>();
            var dupes = new List<string>();

            foreach (var group in spi.ChosenMeasurements)
            {
                // Example with three tasks named "A": the first keeps "A". The second becomes
                // "A2". The third also becomes "A2" first, finds it in dupes, drops the last
                // character and becomes "A3".
                if (names.Contains(group.GroupName))
                {
                    int no = 2;
                    group.GroupName += no.ToString();
                    while (dupes.Contains(group.GroupName))
                    {
                        group.GroupName = group.GroupName.Substring(0, group.GroupName.Length - 1);
                        no++;
                        group.GroupName += no.ToString();
                    }
                    dupes.Add(group.GroupName);
                    names.Add(group.GroupName);
                }
                else
                {
                    names.Add(group.GroupName);
                }
            }

            // Moves to the wizard page at index 5.
            wizard.fraPages.Navigate(wizard.pages[5]);

        }

        /// <summary>
        /// Takes the clicked measurement out of every task that holds it and returns it to the
        /// unassigned list with rebuilt marker rows.
        /// </summary>
        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            GoldfishMeasurement measurement = new GoldfishMeasurement();
            if (sender as Button != null)
            {
                measurement = (sender as Button).DataContext as GoldfishMeasurement;
            }

            foreach (var group in Groups)
            {
                if (group.Measurements.Contains(measurement))
                {
                    group.Measurements.Remove(measurement);
                }
            }

            ObservableCollection<MarkerAndMeasurement> markers = new ObservableCollection<MarkerAndMeasurement>();

            foreach (var mar in dataManager.GetUserMarkersFromMeasurement(measurement))
            {
                markers.Add(new MarkerAndMeasurement(mar, measurement));
            }

            mamList.Add(new MeasurementAndMarkers(measurement, markers));

            btnNext.IsEnabled = ShouldEnableNextButton();
        }

        /// <summary>
        /// Sets the drag cursor from the allowed effect: cross for copy, pen for move, and "no"
        /// otherwise. Handled stops the default drag cursors.
        /// </summary>
        protected override void OnGiveFeedback(GiveFeedbackEventArgs e)
        {
            base.OnGiveFeedback(e);

            if (e.Effects.HasFlag(DragDropEffects.Copy))
            {
                Mouse.SetCursor(Cursors.Cross);
            }
            else if (e.Effects.HasFlag(DragDropEffects.Move))
            {
                Mouse.SetCursor(Cursors.Pen);
            }
            else
            {
                Mouse.SetCursor(Cursors.No);
            }
            e.Handled = true;
        }


        /// <summary>
        /// Visual that follows the pointer during a drag. It is created in
        /// gvAllMeasurements_PreviewMouseMove and dropped through RemoveAdorner.
        /// </summary>
        private DragDropAdornerMarkers adorner;
        /// <summary>
        /// Set to true by Grid_DragLeave and to false by Grid_DragEnter; true means the pointer has
        /// left the grid during a drag.
        /// </summary>
        private bool leftControl;

        /// <summary>
        /// Cancels the drag if the pointer has left the grid or the key state changes, and frees
        /// the cursor clip set when the drag started.
        /// </summary>
        protected override void OnQueryContinueDrag(QueryContinueDragEventArgs e)
        {
            base.OnQueryContinueDrag(e);

            if (leftControl)
            {
                this.RemoveAdorner();
                e.Action = DragAction.Cancel;
                System.Windows.Forms.Cursor.Clip = Rectangle.Empty;
            }


            // This is an exact comparison, so releasing the button or holding any modifier key as
            // well also cancels the drag.
            if (e.KeyStates != DragDropKeyStates.LeftMouseButton)
            {
                this.RemoveAdorner();
                e.Action = DragAction.Cancel;
                System.Windows.Forms.Cursor.Clip = Rectangle.Empty;
            }
        }

        /// <summary>
        /// Drop cleanup: removes the adorner and frees the cursor clip.
        /// </summary>
        protected override void OnDrop(DragEventArgs e)
        {
            base.OnDrop(e);
            this.RemoveAdorner();
            System.Windows.Forms.Cursor.Clip = Rectangle.Empty;
            e.Handled = true;
        }

        /// <summary>
        /// When a drag enters a task's grid, that task becomes the selected item, so
        /// lvMeasgroups_Drop adds the data to it.
        /// </summary>
        private void gbmeasurementGroups_DragEnter(object sender, DragEventArgs e)
        {
            foreach (var child in (sender as Grid).Children)
            {
                if (child is RadGridView)
                {
                    var data = ((child as RadGridView).DataContext as Group);
                    lvMeasgroups.SelectedItem = data;
                }
            }
        }

        /// <summary>
        /// Can be called any number of times; it does nothing when no adorner is shown.
        /// </summary>
        private void RemoveAdorner()
        {
            if (adorner != null)
            {
                AdornerLayer.GetAdornerLayer(this).Remove(adorner);
                adorner = null;
            }
        }

        private void Grid_DragLeave(object sender, DragEventArgs e)
        {
            leftControl = true;
        }

        private void Grid_DragEnter(object sender, DragEventArgs e)
        {
            leftControl = false;
        }

        /// <summary>
        /// Keeps the adorner at the pointer position relative to this page.
        /// </summary>
        private void Grid_DragOver(object sender, DragEventArgs e)
        {
            if (adorner != null)
            {
                adorner.UpdatePosition(e.GetPosition(this));
            }
        }

        /// <summary>
        /// Enables adding once a task is selected; it never disables the button.
        /// </summary>
        private void lvMeasgroups_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (Groups.Count > 0 && lvMeasgroups.SelectedItem != null)
            {
                btnAdd.IsEnabled = true;
            }
        }

        /// <summary>
        /// Starts a drag of the selected measurements and selected markers while the left button is
        /// held.
        /// </summary>
        private void gvAllMeasurements_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Moves that start on a Thumb (resize or scroll handles) or on a Button do not start a
            // drag, so those controls keep working.
            if (e.OriginalSource.GetType() == typeof(System.Windows.Controls.Primitives.Thumb) || e.OriginalSource.GetType() == typeof(System.Windows.Controls.Button))
            {
                return;
            }

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Confines the cursor to MainGrid in screen coordinates until a drop or cancel
                // path frees it.
                var gridLoc = MainGrid.PointToScreen(new Point(0, 0));
                System.Windows.Forms.Cursor.Clip = new Rectangle((int)gridLoc.X, (int)gridLoc.Y, (int)MainGrid.ActualWidth, (int)MainGrid.ActualHeight);

                List<GoldfishMeasurement> meas = new List<GoldfishMeasurement>();
                foreach (var mam in gvAllMeasurements.SelectedItems)
                {
                    meas.Add((mam as MeasurementAndMarkers).Measurement);
                }

                this.RemoveAdorner();
                adorner = new DragDropAdornerMarkers(this, meas, markers.Select(x => x.Marker).ToList());

                AdornerLayer.GetAdornerLayer(this).Add(adorner);

                var dataObject = new DataObject();
                // The payload is stored under the List<GoldfishMeasurement> type, the same key
                // lvMeasgroups_Drop reads. Markers travel through the markers field, not in the
                // payload.
                dataObject.SetData(meas.GetType(), meas);

                try
                {
                    // DoDragDrop blocks until the drag ends; any exception from it is swallowed.
                    DragDrop.DoDragDrop(this, dataObject, DragDropEffects.Move);
                }
                catch
                {
                }
            }
            else
            {
                // Once the button is up, any adorner that is still shown is removed.
                if (adorner != null)
                {
                    RemoveAdorner();
                }
            }
        }

        /// <summary>
        /// Drop on the task list: adds the dragged measurements and the selected markers to the
        /// selected task, much as btnAdd_Click does.
        /// </summary>
        private void lvMeasgroups_Drop(object sender, DragEventArgs e)
        {
            List<GoldfishMeasurement> meas = (List<GoldfishMeasurement>)e.Data.GetData(typeof(List<GoldfishMeasurement>));
            // If the data has no measurement list, the drop is only marked as handled.
            if (meas == null)
            {
                e.Handled = true;
                return;
            }
            var group = lvMeasgroups.SelectedItem as Group;
            if (group == null)
            {
                // With no target task the drop is dropped, and the adorner and cursor clip are
                // cleared.
                e.Handled = true;
                this.RemoveAdorner();
                System.Windows.Forms.Cursor.Clip = Rectangle.Empty;
                return;
            }
            foreach (var item in meas)
            {
                group.Measurements.Add(item);
            }

            // mamList is copied so rows can be removed from it while the copy is being looped
            // over. Rows are matched by measurement reference.
            List<MeasurementAndMarkers> toRemoveItems = new List<MeasurementAndMarkers>();

            foreach (var mam in mamList)
            {
                toRemoveItems.Add(mam);
            }

            foreach (var item in meas)
            {
                foreach (var itm in toRemoveItems)
                {
                    if (itm.Measurement == item)
                    {
                        mamList.Remove(itm);
                    }
                }
            }

            // Markers are moved the same way as in btnAdd_Click and removed from the remaining
            // unassigned measurements by ID.
            foreach (var mar in markers.ToList())
            {
                group.Markers.Add(mar);
                foreach (var mam in mamList)
                {

                    foreach (var marker in dataManager.GetUserMarkersFromMeasurement(mam.Measurement))
                    {
                        if (marker.ID == mar.Marker.ID)
                        {
                            mam.Markers.Remove(mar);
                        }
                    }
                }
            }


            markers.Clear();

            System.Windows.Forms.Cursor.Clip = Rectangle.Empty;
            RemoveAdorner();

            btnNext.IsEnabled = ShouldEnableNextButton();
            e.Handled = true;
        }

        /// <summary>
        /// Cleanup for a drop on the grid outside the task list.
        /// </summary>
        private void Grid_Drop(object sender, DragEventArgs e)
        {
            RemoveAdorner();
            System.Windows.Forms.Cursor.Clip = Rectangle.Empty;
            e.Handled = true;
        }

        /// <summary>
        /// Keeps the markers buffer in step with a marker grid's selection. The Contains checks
        /// stop duplicate entries when several grids report the same row.
        /// </summary>
        private void gvMarkers_SelectionChanged(object sender, Telerik.Windows.Controls.SelectionChangeEventArgs e)
        {
            foreach (MarkerAndMeasurement item in e.AddedItems)
            {
                if (!markers.Contains(item))
                {
                    markers.Add(item);
                }
            }
            foreach (MarkerAndMeasurement item in e.RemovedItems)
            {
                if (markers.Contains(item))
                {
                    markers.Remove(item);
                }
            }
        }

        /// <summary>
        /// Takes the clicked marker row out of every task that holds it. If it was in any task, the
        /// row is put back in each unassigned measurement that has a user marker with its ID.
        /// </summary>
        private void btnRemoveMarker_Click(object sender, RoutedEventArgs e)
        {
            var markerToRemove = (sender as Button).DataContext as MarkerAndMeasurement;
            bool isFound = false;
            foreach (Group group in lvMeasgroups.ItemsSource)
            {
                if (group != null && group.Markers.Contains(markerToRemove))
                {
                    group.Markers.Remove(markerToRemove);
                    isFound = true;
                }
            }
            if (isFound)
            {
                foreach (var mam in mamList)
                {
                    foreach (var marker in dataManager.GetUserMarkersFromMeasurement(mam.Measurement))
                    {
                        if (marker.ID == markerToRemove.Marker.ID)
                        {
                            bool i = false;
                            // i records whether the measurement's list already has a row with this
                            // marker ID, so the row is not added twice.
                            foreach (var mar in mam.Markers)
                            {
                                if (markerToRemove.Marker.ID == mar.Marker.ID)
                                {
                                    i = true;
                                }
                            }
                            if (!i)
                            {
                                mam.Markers.Add(markerToRemove);
                            }
                        }
                    }
                }
            }
            btnNext.IsEnabled = ShouldEnableNextButton();
        }

        /// <summary>
        /// Adds the time from the picker that sits in the same Grid as the button to the clicked
        /// task. It is stored both as text and as hours, for example 01:30 gives "01:30" and 1.5.
        /// </summary>
        private void btnAddDuration_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            var group = button.DataContext as Group;
            var timeInput = (button.Parent as Grid).FindChildByType<RadTimeSpanPicker>();
            if (group == null)
            {
                return;
            }
            // Nothing is added while the picker is empty.
            if (timeInput.Value != null)
            {
                group.DurationsStrings.Add((timeInput.Value ?? System.TimeSpan.FromHours(8)).ToString(@"hh\:mm"));
                group.Durations.Add((timeInput.Value ?? System.TimeSpan.FromHours(8)).TotalHours);
            }
            btnNext.IsEnabled = ShouldEnableNextButton();
        }

        /// <summary>
        /// Clears both duration lists together so the text and hour lists stay in step.
        /// </summary>
        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            var group = (sender as Button).DataContext as Group;

            group.Durations.Clear();
            group.DurationsStrings.Clear();
            btnNext.IsEnabled = ShouldEnableNextButton();
        }


        /// <summary>
        /// Pressing Enter in a task's time picker adds its value the same way as
        /// btnAddDuration_Click.
        /// </summary>
        private void txtInputDuration_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                var txtBox = sender as RadTimeSpanPicker;
                var group = txtBox.DataContext as Group;
                if (group == null)
                {
                    return;
                }
                if (txtBox.Value != null)
                {

                    group.DurationsStrings.Add((txtBox.Value ?? System.TimeSpan.FromHours(8)).ToString(@"hh\:mm"));
                    group.Durations.Add((txtBox.Value ?? System.TimeSpan.FromHours(8)).TotalHours);
                }

            }

            // This runs after every key, not only Enter.
            btnNext.IsEnabled = ShouldEnableNextButton();
        }

        /// <summary>
        /// Plays the GridAnim storyboard on AnimGrid as a hint while Next is still disabled.
        /// </summary>
        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            if (!btnNext.IsEnabled)
            {
                Storyboard sb = this.FindResource("GridAnim") as Storyboard;
                Storyboard.SetTarget(sb, AnimGrid);
                sb.Begin();
            }
        }

        private Dictionary<TextBox, string> previousValues;

        /// <summary>
        /// Styles the name box as editable while it has focus and flat when it loses focus.
        /// </summary>
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).Background = new SolidColorBrush(Colors.White);
            (sender as TextBox).BorderThickness = new Thickness(2);
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).Background = new SolidColorBrush(Colors.Transparent);
            (sender as TextBox).BorderThickness = new Thickness(0);

        }

        /// <summary>
        /// Editing a task name re-checks Next, since a blank name blocks it.
        /// </summary>
        private void TextBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
            btnNext.IsEnabled = ShouldEnableNextButton();
        }

        /// <summary>
        /// Creates a new task from the current measurement and marker selection in one step, then
        /// removes those items from the unassigned lists.
        /// </summary>
        private void TaskCreate_Click(object sender, RoutedEventArgs e)
        {
            ObservableCollection<GoldfishMeasurement> measurements = new ObservableCollection<GoldfishMeasurement>();

            foreach (var mam in gvAllMeasurements.SelectedItems)
            {
                measurements.Add(((MeasurementAndMarkers)mam).Measurement);
            }

            // The markers are copied into a new collection because this.markers is emptied at the
            // end of this method.
            ObservableCollection<MarkerAndMeasurement> markers = new ObservableCollection<MarkerAndMeasurement>();
            foreach (var marker in this.markers)
            {
                markers.Add(marker);
            }


            Groups.Add(new Group(SolvoZo.AnalysisModules.ISO9612Module.Languages.Language.NewTask + " " + newTaskNo.ToString(), measurements, new ObservableCollection<double>(), markers));
            newTaskNo++;

            if (Groups.Count > 0 && lvMeasgroups.SelectedItem != null)
            {
                btnAdd.IsEnabled = true;
            }


            // The selection is copied before removal because removing from mamList changes
            // SelectedItems.
            List<MeasurementAndMarkers> toRemoveItems = new List<MeasurementAndMarkers>();

            foreach (var mam in gvAllMeasurements.SelectedItems)
            {
                toRemoveItems.Add((MeasurementAndMarkers)mam);
            }

            foreach (var item in toRemoveItems)
            {
                mamList.Remove(item);
            }

            // Each selected marker row is removed from the remaining unassigned measurements that
            // have a user marker with the same ID.
            foreach (var mar in this.markers.ToList())
            {
                foreach (var mam in mamList)
                {
                    foreach (var marker in dataManager.GetUserMarkersFromMeasurement(mam.Measurement))
                    {
                        if (marker.ID == mar.Marker.ID)
                        {
                            mam.Markers.Remove(mar);
                        }
                    }
                }

            }
            this.markers.Clear();

            btnNext.IsEnabled = ShouldEnableNextButton();
        }
    }
}
