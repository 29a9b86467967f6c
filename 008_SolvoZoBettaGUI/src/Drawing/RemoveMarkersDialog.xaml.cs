/*
 * Shows a list of check boxes, one per marker. On Remove it passes each checked marker to a
 * callback supplied by the caller and then closes; Cancel closes without calling it. Each list
 * item keeps its marker in Tag, and the Remove handler matches those tags against the stored list
 * by reference. The dialog never changes the list itself: what removal does is up to the callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using SolvoZo.Betta.Data;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Squid.Languages;

namespace SolvoZo.Betta.GUI.Drawing
{
    /// <summary>
    /// Interaction logic for RemoveMarkersDialog.xaml
    /// </summary>
    public partial class RemoveMarkersDialog : Window
    {
        /// <summary>
        /// Called once for each checked marker that is found in the stored list.
        /// </summary>
        public delegate void RemoveMethod(Marker marker);
        RemoveMethod remove;
        /// <summary>
        /// Stored by the first constructor; the two-argument constructor sets it to
        /// default(DateTime), which is DateTime.MinValue.
        /// </summary>
        DateTime startDate;
        IList<Marker> markers;

       public RemoveMarkersDialog(IList<Marker> markers, RemoveMethod method, DateTime startDate)
            : base()
        {
            InitializeComponent();
            remove = method;
            this.startDate = startDate;
            this.markers = markers;

            // Each label reads "name - short date long time", built from the marker's Start and
            // formatted with the current culture; every item starts unchecked.
            List<CheckedListBoxItem> data = new List<CheckedListBoxItem>();
            foreach (Marker marker in markers)
            {
                StringBuilder name = new StringBuilder();
                name.Append(marker.Name);
                name.Append(" - ");
                name.Append(marker.Start.ToShortDateString());
                name.Append(" ");
                name.Append(marker.Start.ToLongTimeString());

                CheckedListBoxItem listBoxItem = new CheckedListBoxItem(false, name.ToString());
                // The marker itself goes in Tag so that btnRemove_Click can get it back from a
                // checked item.
                listBoxItem.Tag = marker;
                data.Add(listBoxItem);
            }

            this.lstMarkers.ItemsSource = data;

            this.Icon = BitmapFrame.Create(new Uri(SolvoZo.GUILibrary.Resources.ImageManager.GetPath("window")));
            this.Title = Squid.Languages.Language.RemoveMarker;
            this.btnRemove.Content = Goldfish.Languages.Language.Remove;
            this.btnCancel.Content = Squid.Languages.Language.Cancel;
        }

        /// <summary>
        /// Lists markers by name alone, with no start time, and sets no window icon.
        /// </summary>
        public RemoveMarkersDialog(IList<Marker> markers, RemoveMethod method)
            : base()
        {
            InitializeComponent();
            remove = method;
            this.markers = markers;
            this.startDate = new DateTime();

            List<CheckedListBoxItem> data = new List<CheckedListBoxItem>();
            foreach (Marker marker in markers)
            {
                CheckedListBoxItem listBoxItem = new CheckedListBoxItem(false, marker.Name);
                listBoxItem.Tag = marker;
                data.Add(listBoxItem);
            }

            this.lstMarkers.ItemsSource = data;
            this.Title = Squid.Languages.Language.RemoveMarker;
            this.btnRemove.Content = Goldfish.Languages.Language.Remove;
            this.btnCancel.Content = Squid.Languages.Language.Cancel;
        }

        private void btnRemove_Click(object sender, RoutedEventArgs e)
        {
            // For each checked item, every stored marker that is the same instance as its Tag goes
            // to remove. The cast to object forces reference comparison, so a different object
            // with equal contents never matches.
            foreach (CheckedListBoxItem listItem in this.lstMarkers.ItemsSource)
                if (listItem.IsChecked)
                    foreach (Marker marker in markers)
                        if ((object)marker == listItem.Tag)
                            remove(marker);
            // The dialog closes even when nothing was checked, and remove is then never called.
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
