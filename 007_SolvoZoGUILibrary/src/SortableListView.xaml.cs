/*
 * A ListView that sorts when a column header is clicked, switches to a "no data" template when it
 * is empty, and can remove a column when its header glyph is clicked. ListView_Loaded stores the
 * normal template so that RefreshView can switch between it and the NoData resource. RefreshView
 * must be called after the items change; it also resets the sort state. Header clicks toggle the
 * direction for each column and record the last header and direction in fields that RefreshView
 * clears. The Export and Copy menu items only raise events, and each is enabled only when it has a
 * subscriber.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Threading;
using SolvoZo.GUILibrary;
using System.Timers;
using Timer = System.Timers.Timer;
using SolvoZo.GUILibrary.Languages;

namespace SolvoZo.GUILibrary
{
    /// <summary>
    /// Interaction logic for SortableListView.xaml
    /// </summary>
    public partial class SortableListView : ListView
    {
        /// <summary>
        /// These hold the header and direction of the last sort. A repeated click uses them to
        /// toggle the direction and to clear the old arrow.
        /// </summary>
        GridViewColumnHeader lastHeaderClicked;
        ListSortDirection lastDirection;
        /// <summary>
        /// Both templates are set in ListView_Loaded, and RefreshView relies on them already being
        /// there.
        /// </summary>
        ControlTemplate viewTemplate;
        ControlTemplate nodataTemplate;
        bool columnHiding;
        /// <summary>
        /// A new one-shot timer is created on each RefreshView call while column hiding is on.
        /// </summary>
        Timer tmrResizeColumns;

        public SortableListView()
        {
            InitializeComponent();
            columnHiding = false;
            menuExport.Header = Languages.Language.Export;
            menuCopy.Header = Languages.Language.Copy;

            // The Message setter replaces this resource entry later.
            this.Resources.Add("displayMessage", Languages.Language.NoDataFound);
        }

        public bool ColumnHiding
        {
            get{ return columnHiding; }
            set{ columnHiding = value; }
        }

        private void ListView_Loaded(object sender, RoutedEventArgs e)
        {
            this.nodataTemplate = this.Resources["NoData"] as System.Windows.Controls.ControlTemplate;
            this.viewTemplate = this.Template;
        }

        public void RefreshView()
        {
            // An empty list swaps in the NoData template instead of the grid.
            if (this.Items.Count > 0)
                this.Template = this.viewTemplate;
            else
                this.Template = this.nodataTemplate;

            if (columnHiding)
            {
                ((GridView)this.View).ColumnHeaderTemplate = this.Resources["HeaderTemplate"] as DataTemplate;
                // A width of NaN means auto-size, so each column fits its content before the timer
                // reads ActualWidth.
                foreach (GridViewColumn column in ((GridView)this.View).Columns)
                    column.Width = double.NaN;

                // The 50 ms one-shot delay lets layout compute the auto widths before
                // ResizeColumns adds its margin.
                tmrResizeColumns = new Timer(50);
                tmrResizeColumns.Elapsed += new ElapsedEventHandler(tmrResizeColumns_Elapsed);
                tmrResizeColumns.AutoReset = false;
                tmrResizeColumns.Start();   
            }

            lastHeaderClicked = null;
            lastDirection = ListSortDirection.Ascending;
            this.Items.SortDescriptions.Clear();
            this.Items.Refresh();
        }

        private void tmrResizeColumns_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed runs on a thread-pool thread, so the resize is marshalled to the UI thread,
            // which owns the columns.
            this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Normal, new Action(ResizeColumns));
        }

        private void ResizeColumns()
        {
            // Adds 30 to each width to leave room for the close glyph. RefreshView first resets
            // widths to auto, so repeated refreshes do not accumulate.
            foreach (GridViewColumn column in ((GridView)View).Columns)
                column.Width = column.ActualWidth + 30;
        }

        private void viewResults_Click(object sender, RoutedEventArgs e)
        {
            // The padding header past the last column has no Column, so clicks on it are ignored.
            GridViewColumnHeader clickedHeader = e.OriginalSource as GridViewColumnHeader;
            if (clickedHeader != null && clickedHeader.Column != null)
            {
                if (columnHiding)
                {
                    // With hiding on, a click that lands on a Path or Rectangle inside the header
                    // template removes the column instead of sorting.
                    if (Mouse.DirectlyOver is System.Windows.Shapes.Path || Mouse.DirectlyOver is System.Windows.Shapes.Rectangle)
                    {
                        ((GridView)this.View).Columns.Remove(clickedHeader.Column);
                        return;
                    }
                }

                ListSortDirection direction;
                // For example, the first click on Name sorts ascending, a second click on Name
                // sorts descending, and a click on Age then sorts ascending again.
                if (clickedHeader != lastHeaderClicked)
                {
                    direction = ListSortDirection.Ascending;
                }
                else
                {
                    if (lastDirection == ListSortDirection.Ascending)
                        direction = ListSortDirection.Descending;
                    else
                        direction = ListSortDirection.Ascending;
                }

                if (lastHeaderClicked != null)
                {
                    // Removes the arrow from the previously sorted header so that only one header
                    // shows an arrow.
                    lastHeaderClicked.Column.HeaderTemplate = null;
                }

                if (direction == ListSortDirection.Ascending)
                {
                    clickedHeader.Column.HeaderTemplate = this.Resources["HeaderTemplateArrowUp"] as DataTemplate;
                }
                else
                {
                    clickedHeader.Column.HeaderTemplate = this.Resources["HeaderTemplateArrowDown"] as DataTemplate;
                }

                // Only columns with a DisplayMemberBinding sort, using the binding path as the
                // property name. Other columns get the arrow but no sort.
                if (clickedHeader.Column.DisplayMemberBinding != null)
                {
                    string sortBy = ((Binding)clickedHeader.Column.DisplayMemberBinding).Path.Path;
                    this.Sort(sortBy, direction);
                }

                lastHeaderClicked = clickedHeader;
                lastDirection = direction;
            }
        }

        public void Sort(string sortBy, ListSortDirection direction)
        {
            // The sort descriptions are cleared first so that only one sort key is active.
            this.Items.SortDescriptions.Clear();
            SortDescription sd = new SortDescription(sortBy, direction);
            try
            {
                this.Items.SortDescriptions.Add(sd);
            }
            catch (System.InvalidOperationException)
            {
                // If the view rejects the sort key, the descriptions are cleared so the list stays
                // unsorted instead of half-configured.
                this.Items.SortDescriptions.Clear();
            }
            this.Items.Refresh();
        }

        public string Message
        {
            // The property is write-only and updates the text used by the no-data view.
            set { this.Resources["displayMessage"] = value; }
        }

        public int Count
        {
            get { return Items.Count; }
        }

        public event EventHandler ExportData;
        private void menuExport_Click(object sender, RoutedEventArgs e)
        {
            if (ExportData != null)
                ExportData(this, EventArgs.Empty);
        }

        public event EventHandler CopyItems;
        private void menuCopy_Click(object sender, RoutedEventArgs e)
        {
            if (CopyItems != null)
                CopyItems(this, EventArgs.Empty);
        }

        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // Each menu item is greyed out unless a handler is subscribed to its event.
            menuCopy.IsEnabled = (CopyItems != null);
            menuExport.IsEnabled = (ExportData != null);
        }

    }
}
