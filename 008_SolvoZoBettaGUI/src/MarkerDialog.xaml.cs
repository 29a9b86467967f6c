/*
 * A WPF dialog for entering or adjusting a marker: its name, description, colour and a start and
 * end date-time kept inside a given range. The second constructor fills the controls from a marker
 * and offers a list of existing markers whose name and colour can be copied. The date and time
 * picker handlers keep the start no later than the end. They also keep each time inside the bounds
 * set for its chosen day. The OK handler sets DialogResult only when both date-times are filled
 * and ordered, after which the caller reads the Marker property to get a new manual marker built
 * from the controls.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using SolvoZo.Betta.Data;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Squid;

namespace SolvoZo.Betta.GUI
{
    /// <summary>
    /// Interaction logic for MarkerDialog.xaml
    /// </summary>
    public partial class MarkerDialog : Window
    {
        /// <summary>
        /// The incoming marker's start and end, kept so the date handlers can bound the time
        /// pickers on those two days. They stay at default values when only the parameterless
        /// constructor runs.
        /// </summary>
        private DateTime start;
        private DateTime end;

        public MarkerDialog()
        {
            InitializeComponent();

            Icon = (ImageSource)System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));

            // Every caption comes from the language resources, so the window's text follows the
            // selected language.
            Title = SolvoZo.Squid.Languages.Language.AddMarker;
            grbChangeTime.Header = SolvoZo.Squid.Languages.Language.AdjustMarkerTime;
            grbEnterMarkerDesc.Header = SolvoZo.Squid.Languages.Language.EnterMarkerDescription;
            lblName.Content = SolvoZo.Squid.Languages.Language.Name;
            txtCustomColour.Text = SolvoZo.Squid.Languages.Language.CustomColour;
            expNewType.Header = SolvoZo.Squid.Languages.Language.OrCreateNewMarkerType;
            txtExistingMarker.Text = SolvoZo.Squid.Languages.Language.SelectExistingMarker;
            grbMarkerType.Header = SolvoZo.Squid.Languages.Language.MarkerType;
            lblStart.Content = SolvoZo.Squid.Languages.Language.StartTime;
            lblEnd.Content = SolvoZo.Squid.Languages.Language.EndTime;
            btnOK.Content = SolvoZo.Squid.Languages.Language.OK;
            btnCancel.Content = SolvoZo.Squid.Languages.Language.Cancel;

            // The existing-marker list stays disabled unless the second constructor receives a
            // non-empty list.
            cmbExistingMarker.IsEnabled = false;
        }

        /// <summary>
        /// The marker is read without a null check, so a marker must be passed. Its start and end
        /// also set the time bounds used later by the date handlers.
        /// </summary>
        public MarkerDialog(System.Collections.Generic.IList<Marker> markers, Marker marker, DateTime minStart, DateTime maxEnd)
            : this()
        {
            if (markers != null && markers.Count > 0)
            {
                cmbExistingMarker.IsEnabled = true;
	            cmbExistingMarker.ItemsSource = markers;
	        }
	        else
	        {
	            // With no markers to choose from, the section for a new marker type is opened and
	            // the name box gets focus.
	            expNewType.IsExpanded = true;
	            txtName.Focus();
	        }

	        start = marker.Start;
	        end = marker.End;

	        txtName.Text = marker.Name;
	        txtDescription.Text = marker.Description;
            // The colour is only copied when name and description are set and the colour is not
            // transparent. Otherwise the picker keeps its own default.
            if (marker.Name != null && marker.Description != null && (System.Drawing.Color)marker.Colour != System.Drawing.Color.Transparent)
                colourPicker.Colour = marker.Colour;

            radDatePicker.SelectedDate = start.Date;
            radTimePicker.SelectedTime = start.TimeOfDay;

            radDatePicker1.SelectedDate = end.Date;
            radTimePicker1.SelectedTime = end.TimeOfDay;

            // Both date pickers allow only the days from minStart to maxEnd.
            radDatePicker.SelectableDateStart = minStart.Date;
            radDatePicker1.SelectableDateStart = minStart.Date;

            radDatePicker.SelectableDateEnd = maxEnd.Date;
            radDatePicker1.SelectableDateEnd = maxEnd.Date;

	        // The length of the allowed range picks the time step. For example, a 3-hour range
	        // fails the 1-hour test and passes the 6-hour test, so the time pickers step by 15
	        // minutes.
	        TimeSpan span = maxEnd.Subtract(minStart);

	        if (span.TotalHours <= 1)
	        {
	            radTimePicker.TimeInterval = new TimeSpan(0, 5, 0);
	            radTimePicker1.TimeInterval = new TimeSpan(0, 5, 0);
	        }
                else if (span.TotalHours <= 6)
	        {
	            radTimePicker.TimeInterval = new TimeSpan(0, 15, 0);
	            radTimePicker1.TimeInterval = new TimeSpan(0, 15, 0);
	        }
                else
                {
	            radTimePicker.TimeInterval = new TimeSpan(0, 30, 0);
	            radTimePicker1.TimeInterval = new TimeSpan(0, 30, 0);
	        }

	        // When the whole range falls on one day, only the times can change.
	        if (minStart.Date == maxEnd.Date)
	        {
	            radDatePicker.IsEnabled = false;
	            radDatePicker1.IsEnabled = false;
	        }
	    }

        /// <summary>
        /// Builds a new Manual marker from the controls on every read, instead of returning the one
        /// passed in. It reads the pickers' values directly, so read it only after OK has closed
        /// the dialog with true.
        /// </summary>
        public Marker Marker
        {
            get
            {
                // Converts the picker's WPF colour channel by channel into a System.Drawing colour
                // for the marker.
                System.Drawing.Color colour = System.Drawing.Color.FromArgb(colourPicker.Colour.A, colourPicker.Colour.R, colourPicker.Colour.G, colourPicker.Colour.B);

                Marker marker = new Marker();
                marker.MarkerType = Marker.Type.Manual;
                marker.Start = radDatePicker.SelectedDate.Value.Add(radTimePicker.SelectedTime.Value);
                marker.End = radDatePicker1.SelectedDate.Value.Add(radTimePicker1.SelectedTime.Value);
                marker.Name = txtName.Text;
                marker.Description = txtDescription.Text;
                if (marker.Description == null)
                    marker.Description = "";
                marker.Colour = colour;

                return marker;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// OK handler. If a picker is empty or the start is after the end, it returns and leaves
        /// the dialog open with no message. An equal start and end is accepted.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            if (radDatePicker.SelectedDate == null || radDatePicker1.SelectedDate == null ||
                radTimePicker.SelectedTime == null || radTimePicker1.SelectedTime == null)
                return;

            DateTime start = radDatePicker.SelectedDate.Value.Add(radTimePicker.SelectedTime.Value);
            DateTime end = radDatePicker1.SelectedDate.Value.Add(radTimePicker1.SelectedTime.Value);

            if (start > end)
                return;

            this.DialogResult = true;
            Close();
        }

        private void cmbExistingMarker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the name and colour are copied from the chosen marker. The times and
            // description stay as they are.
            if (cmbExistingMarker.SelectedItem != null && cmbExistingMarker.SelectedItem is Marker)
            {
                Marker marker = cmbExistingMarker.SelectedItem as Marker;
                txtName.Text = marker.Name;
                colourPicker.Colour = marker.Colour;
            }
        }

        /// <summary>
        /// Clears every swatch highlight, then highlights the clicked swatch in blue and loads its
        /// fill colour into the picker.
        /// </summary>
        private void uniformGrid1_MouseUp(object sender, MouseButtonEventArgs e)
        {
            ClearColourBorders();

            if (e.Source is Border)
            {
                Border border = e.Source as Border;
                colourPicker.Colour = (border.Background as SolidColorBrush).Color;
                border.BorderBrush = Brushes.Blue;
            }
        }

        private void radDatePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // A start date later than the end date is pulled back to the end date.
                if (radDatePicker.SelectedDate > radDatePicker1.SelectedDate)
                    radDatePicker.SelectedDate = radDatePicker1.SelectedDate;
            }
            catch (NullReferenceException)
            {
            }

            if (radDatePicker.SelectedDate == null)
                return;

            // On the original start day the earliest selectable time is the original start time,
            // and on the original end day the latest is the original end time. Other days allow
            // 00:00:00 to 23:59:59. For a marker from 10:00 to 14:00 on one day, both limits apply
            // to that day.
            if (radDatePicker.SelectedDate.Value.Date == start.Date)
            {
                radTimePicker.StartTime = start.TimeOfDay;
            }
            else
            {
                radTimePicker.StartTime = new TimeSpan(0, 0, 0);
            }

            if (radDatePicker.SelectedDate.Value.Date == end.Date)
            {
                radTimePicker.EndTime = end.TimeOfDay;
            }
            else
            {
                radTimePicker.EndTime = new TimeSpan(23, 59, 59);
            }
        }

        private void radDatePicker1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Mirrors the start-date handler: an end date earlier than the start date is
                // raised to the start date, and then the end time picker's bounds are reset the
                // same way.
                if (radDatePicker1.SelectedDate < radDatePicker.SelectedDate)
                    radDatePicker1.SelectedDate = radDatePicker.SelectedDate;
            }
            catch (NullReferenceException)
            {
            }

            if (radDatePicker1.SelectedDate == null)
                return;

            if (radDatePicker1.SelectedDate.Value.Date == start.Date)
            {
                radTimePicker1.StartTime = start.TimeOfDay;
            }
            else
            {
                radTimePicker1.StartTime = new TimeSpan(0, 0, 0);
            }

            if (radDatePicker1.SelectedDate.Value.Date == end.Date)
            {
                radTimePicker1.EndTime = end.TimeOfDay;
            }
            else
            {
                radTimePicker1.EndTime = new TimeSpan(23, 59, 59);
            }
        }

        private void radTimePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // On a single-day range, the start time is not allowed past the end time. After
                // that, the picker that raised the event has its time clamped into its own
                // StartTime..EndTime window.
                if (radDatePicker.SelectedDate.Value.Date == radDatePicker1.SelectedDate.Value.Date)
                    if (radTimePicker.SelectedTime > radTimePicker1.SelectedTime)
                        radTimePicker.SelectedTime = radTimePicker1.SelectedTime;
            }
            catch (NullReferenceException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            Telerik.Windows.Controls.RadTimePicker rtp = sender as Telerik.Windows.Controls.RadTimePicker;
            if (rtp.SelectedTime < rtp.StartTime)
                rtp.SelectedTime = rtp.StartTime;
            else if (rtp.SelectedTime > rtp.EndTime)
                rtp.SelectedTime = rtp.EndTime;
        }

        private void radTimePicker1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Mirrors the start-time handler: on the same day, the end time is raised to the
                // start time if it falls below it, then clamped to its own bounds.
                if (radDatePicker.SelectedDate.Value.Date == radDatePicker1.SelectedDate.Value.Date)
                    if (radTimePicker1.SelectedTime < radTimePicker.SelectedTime)
                        radTimePicker1.SelectedTime = radTimePicker.SelectedTime;
            }
            catch (NullReferenceException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            Telerik.Windows.Controls.RadTimePicker rtp = sender as Telerik.Windows.Controls.RadTimePicker;
            if (rtp.SelectedTime < rtp.StartTime)
                rtp.SelectedTime = rtp.StartTime;
            else if (rtp.SelectedTime > rtp.EndTime)
                rtp.SelectedTime = rtp.EndTime;
        }

        /// <summary>
        /// Resets the custom swatch and each child of the swatch grid to the grey border, treating
        /// every child as a Border.
        /// </summary>
        private void ClearColourBorders()
        {
            bdrCustom.BorderBrush = Brushes.DimGray;

            foreach (var ap in uniformGrid1.Children)
                (ap as Border).BorderBrush = Brushes.DimGray;
        }

        /// <summary>
        /// Loads the custom swatch's current colour into the picker and opens the popup so it can
        /// be edited there.
        /// </summary>
        private void Border_MouseUp_1(object sender, MouseButtonEventArgs e)
        {
            colourPicker.Colour = (bdrCustom.Background as SolidColorBrush).Color;
            popColour.IsOpen = true;
        }

        private void popColour_Closed(object sender, EventArgs e)
        {
            // Clears all highlights first so that only the custom swatch ends up highlighted once
            // it shows the picked colour.
            ClearColourBorders();
            bdrCustom.Background = new SolidColorBrush(colourPicker.Colour);
            bdrCustom.BorderBrush = Brushes.Blue;
        }

        private void button2_Click(object sender, RoutedEventArgs e)
        {
            // Cancel closes with a false DialogResult, so the caller should not read Marker.
            this.DialogResult = false;
            Close();
        }
    }
}
