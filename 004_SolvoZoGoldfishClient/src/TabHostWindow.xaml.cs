/*
 * Hosts closable tabs that have been moved out of the main window into their own window, each
 * showing measurement or group content. AddTab, RemoveTab and the Closed handler of each tab keep
 * the per-tab maximum width and the window title in step with the tab count. When the last tab
 * goes, the window tells the main window through TabHostWindowClosing and then closes itself. Drag
 * gestures on tabs are forwarded to the main window, and drops of a TabDragDataObject add the
 * dragged tab here. Recombine hands every tab back to the main window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Goldfish.Client.Helper;
using SolvoZo.Goldfish.Client.Measurement;
using SolvoZo.Goldfish.Client.Group;
using SolvoZo.Goldfish.Languages;
using SolvoZo.Goldfish.Data;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for TabHostWindow.xaml
    /// </summary>
    public partial class TabHostWindow : Window
    {
        /// <summary>
        /// Owner window that is told when this window empties, receives recombined tabs and handles
        /// forwarded drag events.
        /// </summary>
        Main mainWindow;
        public TabHostWindow(Main mainWindow)
        {
            InitializeComponent();

            this.mainWindow=mainWindow;
            this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            this.Title = Goldfish.Languages.Language.NoiseTools;
            btnListTabs.ToolTip = Goldfish.Languages.Language.ShowTabs;
            btnCloseAllTabs.ToolTip = Goldfish.Languages.Language.CloseAllTabs;
            btnRecombine.ToolTip = Goldfish.Languages.Language.RecombineTabsWithMainWindow;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// The new tab becomes the selected one. Subscribing to Closed lets this window resize,
        /// retitle or shut down after that tab is closed.
        /// </summary>
        internal void AddTab(ClosableTabItem cti)
        {
            this.tabMeasurements.Items.Add(cti);
            this.tabMeasurements.SelectedItem = cti;
            cti.Closed += new RoutedEventHandler(cti_Closed);
            ResizeTabs();
            RenameWindow();
        }

        /// <summary>
        /// Unsubscribes before the empty check, so a tab handed on to another window no longer
        /// reports its closing here.
        /// </summary>
        internal void RemoveTab(ClosableTabItem cti)
        {
            this.tabMeasurements.Items.Remove(cti);
                cti.Closed -= new RoutedEventHandler(cti_Closed);
            if (this.tabMeasurements.Items.Count == 0)
            {
                mainWindow.TabHostWindowClosing(this);
                // WPF throws InvalidOperationException when Close is called on a window that is
                // already closing, as can happen while Window_Closing is running. The exception is
                // ignored so that path still completes.
                try
                {
                    this.Close();
                }
                catch (InvalidOperationException)
                { }
            }
            else
            {
                ResizeTabs();
                RenameWindow();
            }
        }

        private void RenameWindow()
        {
            // With exactly one tab, the title gets that tab's header appended. For example, the
            // localized NoiseTools text plus " - " plus the measurement's TabHeader. Content of
            // any other type leaves the suffix empty.
            if (this.tabMeasurements.Items.Count == 1)
            {
                string no = "";
                ClosableTabItem cti = (ClosableTabItem)this.tabMeasurements.Items[0];
                if (cti.Content is MeasurementControl)
                    no = ((MeasurementControl)cti.Content).Measurement.TabHeader;
                else if (cti.Content is GroupControl)
                    no = ((GroupControl)cti.Content).Group.TabHeader;

                this.Title = Goldfish.Languages.Language.NoiseTools + " - " + no;
            }
            else
                this.Title = Goldfish.Languages.Language.NoiseTools;
        }

        /// <summary>
        /// Detaches itself from the closed tab, then applies the same empty-window check as
        /// RemoveTab.
        /// </summary>
        void cti_Closed(object sender, RoutedEventArgs e)
        {
            ((ClosableTabItem)sender).Closed -= new RoutedEventHandler(cti_Closed);
            if (this.tabMeasurements.Items.Count == 0)
            {
                mainWindow.TabHostWindowClosing(this);
                try
                {
                    this.Close();
                }
                catch (InvalidOperationException)
                { }
            }
            else
            {
                ResizeTabs();
                RenameWindow();
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            CloseAll();
        }

        private void CloseAll()
        {
            // Tabs are copied to a separate list first so that closing them does not disturb the
            // enumeration of Items. Items that are not ClosableTabItem are left open.
            List<ClosableTabItem> cti = new List<ClosableTabItem>();
            foreach (TabItem t in this.tabMeasurements.Items)
            {
                if (t is ClosableTabItem)
                    cti.Add((ClosableTabItem)t);
            }
            foreach (ClosableTabItem t in cti)
            {
                t.Close();
            }
        }

        #region Tabs Contextmenu

        private void tabMeasurements_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Audio of any measurement tab that loses selection is stopped, so switching tabs
            // halts its playback.
            foreach (var o in e.RemovedItems)
            {
                if (o != null && o is ClosableTabItem && ((ClosableTabItem)o).Content is MeasurementControl)
                    ((MeasurementControl)((ClosableTabItem)o).Content).StopAudio();
            }
            // The tab control background marks the selected content, with one colour for
            // measurements, one for temporary groups and one for other groups. Other content keeps
            // the previous background.
            if (this.tabMeasurements.SelectedItem != null && this.tabMeasurements.SelectedItem is ClosableTabItem)
            {
                if (((ClosableTabItem)this.tabMeasurements.SelectedItem).Content is MeasurementControl)
                    this.tabMeasurements.Background = new SolidColorBrush(Color.FromRgb(204, 230, 255));
                else if (((ClosableTabItem)this.tabMeasurements.SelectedItem).Content is GroupControl)
                {
                    if ((((ClosableTabItem)this.tabMeasurements.SelectedItem).Content as GroupControl).Group.IsTemporary)
                        this.tabMeasurements.Background = new SolidColorBrush(Color.FromRgb(255, 247, 230));
                    else
                        this.tabMeasurements.Background = new SolidColorBrush(Color.FromRgb(255, 229, 204));
                }
            }
        }

        private void tabMeasurements_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ResizeTabs();
        }

        private void btnListTabs_Click(object sender, RoutedEventArgs e)
        {
            ContextMenu cm = new ContextMenu();
            // Each menu entry takes its text from the tab header according to the header's type.
            // The ComboBox case expects the selected item to be a TextBlock, and the fallback
            // calls ToString on the header.
            foreach (TabItem t in this.tabMeasurements.Items)
            {
                MenuItem item = new MenuItem();
                if (t.Header is string)
                    item.Header = t.Header;
                else if (t.Header is GoldfishMeasurement)
                {
                    item.Header = ((GoldfishMeasurement)t.Header).TabHeader;
                    Image img = new Image() { Width = 16, Height = 16, Source = new BitmapImage(new Uri(((GoldfishMeasurement)t.Header).ImagePath)) };
                    item.Icon = img;
                }
                else if (t.Header is GoldfishGroup)
                {
                    item.Header = ((GoldfishGroup)t.Header).TabHeader;
                    Image img = new Image() { Width = 16, Height = 16, Source = new BitmapImage(new Uri(((GoldfishGroup)t.Header).ImagePath)) };
                    item.Icon = img;
                }
                else if (t.Header is ComboBox)
                    item.Header = ((TextBlock)((ComboBox)t.Header).SelectedItem).Text;
                else if (t.Header is TextBlock)
                    item.Header = ((TextBlock)t.Header).Text;
                else
                    item.Header = t.Header.ToString();
                // The tab is kept in Tag so menuItemTab_Click can select it.
                item.Tag = t;
                item.Click += new RoutedEventHandler(menuItemTab_Click);
                cm.Items.Add(item);
            }
            cm.IsOpen = true;
        }
        private void menuItemTab_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            if(menuItem!=null)
            {
                TabItem t = menuItem.Tag as TabItem;
                if(t!= null)
                {
                    t.IsSelected=true;
                }
            }
        }
        private void btnCloseAllTabs_Click(object sender, RoutedEventArgs e)
        {
            // Closing the window raises Window_Closing, which closes every tab through CloseAll.
            this.Close();
        }

        #region Resize code

        private void ResizeTabs()
        {
            double space = this.tabMeasurements.ActualWidth - 40; //40 is voor de margen links en rechts
            int tabc = this.tabMeasurements.Items.Count;
            // Tabs share the space plus half a tab's worth of slack. For example, a tab control
            // 1040 wide with 4 tabs gives 1000 / 4.5 ≈ 222.2 as each tab's maximum width. Only
            // measurement and group tabs receive it.
            double maxw = space / (tabc + 0.5);

            foreach (TabItem window in this.tabMeasurements.Items)
            {
                if (window is ClosableTabItem)
                {
                    if (window.Content is MeasurementControl)
                        ((MeasurementControl)window.Content).Measurement.MaxTabWidth = maxw;
                    else if (window.Content is GroupControl)
                        ((GroupControl)window.Content).Group.MaxTabWidth = maxw;
                }
            }
        }

        #endregion

        #endregion

        #region Drag and Drop

        private void Window_GiveFeedback(object sender, GiveFeedbackEventArgs e)
        {
            // Turns off the default drag cursors and marks the event handled so the feedback is
            // not processed further.
            e.UseDefaultCursors = false;
            e.Handled = true;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            TabDragDataObject tdo = e.Data.GetData(typeof(TabDragDataObject)) as TabDragDataObject;
            if (null != tdo)
            {
                // Setting dragSuccessful on the shared data object tells the drag source that this
                // window took the tab. The drop is ignored when the data is not a
                // TabDragDataObject.
                tdo.dragSuccessful = true;
                this.AddTab(tdo.cti);
            }
        }

        /// <summary>
        /// Drag gestures on tabs here run the main window's drag logic, so both windows share one
        /// implementation.
        /// </summary>
        private void DragSource_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            mainWindow.DragSource_PreviewMouseMove(sender, e);
        }

        private void DragSource_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            mainWindow.DragSource_PreviewMouseLeftButtonDown(sender, e);
        }

        private void DragSource_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            mainWindow.DragSource_QueryContinueDrag(sender, e);
        }

        #endregion

        private void btnRecombine_Click(object sender, RoutedEventArgs e)
        {
            //Move Tabs back
            ClosableTabItem[] items = new ClosableTabItem[tabMeasurements.Items.Count];
            // Items are copied into an array because RemoveTab changes tabMeasurements.Items
            // during the loop, and the copy requires every tab to be a ClosableTabItem. Removing
            // the last tab closes this window, but the loop still passes that tab to the main
            // window.
            tabMeasurements.Items.CopyTo(items, 0);

            foreach(ClosableTabItem cti in items)
            {
                this.RemoveTab(cti);
                mainWindow.AddTab(cti);
            }
        }
    }
}
