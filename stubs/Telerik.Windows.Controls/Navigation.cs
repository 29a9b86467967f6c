// Stand-in for Telerik UI for WPF navigation and layout controls (RadTreeView, RadPanelBar,
// RadExpander, RadMenu, RadContextMenu, RadToolBar, RadDesktopAlert) and the visual-tree helpers
// ParentOfType/ChildrenOfType/FindChildByType: each derives from the WPF control that does the same job.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace Telerik.Windows.Controls
{
    public static class ParentOfTypeExtensions
    {
        /// <summary>The nearest ancestor of type T in the visual (or else logical) tree, or null.</summary>
        public static T ParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            DependencyObject current = element;
            while (current != null)
            {
                DependencyObject parent = current is Visual || current is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(current) : null;
                current = parent ?? LogicalTreeHelper.GetParent(current);
                if (current is T found)
                    return found;
            }
            return null;
        }
    }

    public static class ChildrenOfTypeExtensions
    {
        /// <summary>All descendants of type T in the visual tree, nearest first.</summary>
        public static IEnumerable<T> ChildrenOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            List<T> found = new List<T>();
            Queue<DependencyObject> queue = new Queue<DependencyObject>();
            queue.Enqueue(element);
            while (queue.Count > 0)
            {
                DependencyObject current = queue.Dequeue();
                int count = current is Visual ? VisualTreeHelper.GetChildrenCount(current) : 0;
                for (int i = 0; i < count; i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(current, i);
                    if (child is T t) found.Add(t);
                    queue.Enqueue(child);
                }
            }
            return found;
        }

        /// <summary>The nearest descendant of type T in the visual tree, or null.</summary>
        public static T FindChildByType<T>(this DependencyObject element) where T : DependencyObject
        {
            return element.ChildrenOfType<T>().FirstOrDefault();
        }
    }

    public class RadTreeViewItemPreparedEventArgs : RadRoutedEventArgs
    {
        public RadTreeViewItemPreparedEventArgs(RadTreeViewItem item) { PreparedItem = item; }
        public RadTreeViewItem PreparedItem { get; private set; }
    }

    /// <summary>A tree view. SelectionChanged tells the added and removed items; with IsDragDropEnabled its
    /// items can be dragged (see DragDropManager).</summary>
    public class RadTreeView : System.Windows.Controls.TreeView
    {
        public static readonly RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent("SelectionChanged", RoutingStrategy.Bubble, typeof(SelectionChangedEventHandler), typeof(RadTreeView));
        public static readonly RoutedEvent PreviewSelectionChangedEvent = EventManager.RegisterRoutedEvent("PreviewSelectionChanged", RoutingStrategy.Tunnel, typeof(SelectionChangedEventHandler), typeof(RadTreeView));

        private readonly System.Collections.ObjectModel.ObservableCollection<object> selectedItems = new System.Collections.ObjectModel.ObservableCollection<object>();

        public RadTreeView()
        {
            SelectedItemChanged += (s, e) =>
            {
                // SelectedItems holds at most one item in this stub, since a single selection
                // replaces it; the Telerik tree view can select several items.
                selectedItems.Clear();
                if (e.NewValue != null) selectedItems.Add(e.NewValue);
                var removed = e.OldValue == null ? new List<object>() : new List<object> { e.OldValue };
                var added = e.NewValue == null ? new List<object>() : new List<object> { e.NewValue };
                RaiseEvent(new SelectionChangedEventArgs(PreviewSelectionChangedEvent, removed, added));
                RaiseEvent(new SelectionChangedEventArgs(SelectionChangedEvent, removed, added));
            };
        }

        public static readonly RoutedEvent LoadOnDemandEvent = EventManager.RegisterRoutedEvent("LoadOnDemand", RoutingStrategy.Bubble, typeof(EventHandler<RadRoutedEventArgs>), typeof(RadTreeView));

        /// <summary>Raised (from the item) when an item whose children load on demand is expanded.</summary>
        public event EventHandler<RadRoutedEventArgs> LoadOnDemand { add { AddHandler(LoadOnDemandEvent, value); } remove { RemoveHandler(LoadOnDemandEvent, value); } }

        /// <summary>The container of an item at any depth, or null when it is not generated.</summary>
        public RadTreeViewItem ContainerFromItemRecursive(object item)
        {
            return FindContainer(this, item);
        }

        private static RadTreeViewItem FindContainer(ItemsControl parent, object item)
        {
            if (parent.ItemContainerGenerator.ContainerFromItem(item) is RadTreeViewItem found)
                return found;
            foreach (object child in parent.Items)
                if (parent.ItemContainerGenerator.ContainerFromItem(child) is RadTreeViewItem c && (found = FindContainer(c, item)) != null)
                    return found;
            return null;
        }

        public void CollapseAll()
        {
            foreach (RadTreeViewItem item in this.ChildrenOfType<RadTreeViewItem>()) item.IsExpanded = false;
        }

        /// <summary>
        /// These three flags are only stored and nothing in this stub reads them, whereas the
        /// Telerik tree view uses them to enable dragging, expanding on one click and drawing
        /// lines.
        /// </summary>
        public bool IsDragDropEnabled { get; set; }
        public bool IsExpandOnSingleClickEnabled { get; set; }
        public bool IsLineEnabled { get; set; }
        public System.Collections.ObjectModel.ObservableCollection<object> SelectedItems { get { return selectedItems; } }

        /// <summary>The selected item; setting it selects that item's container (null clears the selection).</summary>
        public new object SelectedItem
        {
            get { return base.SelectedItem; }
            set
            {
                if (value == null)
                {
                    if (SelectedContainer != null) SelectedContainer.IsSelected = false;
                }
                else
                {
                    TreeViewItem container = value as TreeViewItem ?? ContainerFromItemRecursive(value);
                    if (container != null) container.IsSelected = true;
                }
            }
        }

        public RadTreeViewItem SelectedContainer { get { return SelectedItem as RadTreeViewItem ?? (RadTreeViewItem)ItemContainerGenerator.ContainerFromItem(SelectedItem ?? new object()); } }

        public event SelectionChangedEventHandler SelectionChanged { add { AddHandler(SelectionChangedEvent, value); } remove { RemoveHandler(SelectionChangedEvent, value); } }
        public event SelectionChangedEventHandler PreviewSelectionChanged { add { AddHandler(PreviewSelectionChangedEvent, value); } remove { RemoveHandler(PreviewSelectionChangedEvent, value); } }
        public event EventHandler<RadTreeViewItemPreparedEventArgs> ItemPrepared;

        protected override DependencyObject GetContainerForItemOverride() { return new RadTreeViewItem(); }
        protected override bool IsItemItsOwnContainerOverride(object item) { return item is RadTreeViewItem; }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            if (ItemPrepared != null && element is RadTreeViewItem i) ItemPrepared(this, new RadTreeViewItemPreparedEventArgs(i));
        }
    }

    public class RadTreeViewItem : TreeViewItem
    {
        public static readonly DependencyProperty DefaultImageSrcProperty = DependencyProperty.Register("DefaultImageSrc", typeof(object), typeof(RadTreeViewItem));
        public object DefaultImageSrc { get { return GetValue(DefaultImageSrcProperty); } set { SetValue(DefaultImageSrcProperty, value); } }
        public RadTreeViewItem ParentItem { get { return ItemsControlFromItemContainer(this) as RadTreeViewItem; } }
        public RadTreeView ParentTreeView { get { return this.ParentOfType<RadTreeView>(); } }
        public bool IsLoadOnDemandEnabled { get; set; }

        /// <summary>The data item this container shows (the container itself when it is its own item).</summary>
        public object Item
        {
            get
            {
                ItemsControl owner = ItemsControlFromItemContainer(this);
                object item = owner == null ? DependencyProperty.UnsetValue : owner.ItemContainerGenerator.ItemFromContainer(this);
                return item == DependencyProperty.UnsetValue ? this : item;
            }
        }

        protected override void OnExpanded(RoutedEventArgs e)
        {
            base.OnExpanded(e);
            if (IsLoadOnDemandEnabled)
                RaiseEvent(new RadRoutedEventArgs(RadTreeView.LoadOnDemandEvent, this));
        }

        public string FullPath { get { RadTreeViewItem p = ParentItem; return (p == null ? "" : p.FullPath + "\\") + Convert.ToString(Header); } }

        protected override DependencyObject GetContainerForItemOverride() { return new RadTreeViewItem(); }
        protected override bool IsItemItsOwnContainerOverride(object item) { return item is RadTreeViewItem; }
    }

    /// <summary>A panel bar: a list of expandable headed items.</summary>
    public class RadPanelBar : System.Windows.Controls.TreeView
    {
        protected override DependencyObject GetContainerForItemOverride() { return new RadPanelBarItem(); }
        protected override bool IsItemItsOwnContainerOverride(object item) { return item is RadPanelBarItem; }

        /// <summary>The selected item; setting it selects that item's container.</summary>
        public new object SelectedItem
        {
            get { return base.SelectedItem; }
            set
            {
                TreeViewItem container = value as TreeViewItem ?? ItemContainerGenerator.ContainerFromItem(value ?? new object()) as TreeViewItem;
                if (container != null) container.IsSelected = true;
            }
        }
    }

    public class RadPanelBarItem : TreeViewItem
    {
        protected override DependencyObject GetContainerForItemOverride() { return new RadPanelBarItem(); }
        protected override bool IsItemItsOwnContainerOverride(object item) { return item is RadPanelBarItem; }
    }

    public class RadExpander : Expander { }

    public class RadMenu : Menu
    {
        private Orientation orientation = Orientation.Horizontal;

        public Orientation Orientation
        {
            get { return orientation; }
            set
            {
                orientation = value;
                FrameworkElementFactory panel = new FrameworkElementFactory(typeof(StackPanel));
                panel.SetValue(StackPanel.OrientationProperty, value);
                ItemsPanel = new ItemsPanelTemplate(panel);
            }
        }

        protected override DependencyObject GetContainerForItemOverride() { return new RadMenuItem(); }
        protected override bool IsItemItsOwnContainerOverride(object item) { return item is MenuItem || item is Separator; }
    }

    public class RadMenuItem : MenuItem
    {
        public static readonly new RoutedEvent ClickEvent = EventManager.RegisterRoutedEvent("Click", RoutingStrategy.Bubble, typeof(RadRoutedEventHandler), typeof(RadMenuItem));

        public new event RadRoutedEventHandler Click { add { AddHandler(ClickEvent, value); } remove { RemoveHandler(ClickEvent, value); } }

        protected override void OnClick()
        {
            base.OnClick();
            RaiseEvent(new RadRoutedEventArgs(ClickEvent, this));
        }

        protected override DependencyObject GetContainerForItemOverride() { return new RadMenuItem(); }
        protected override bool IsItemItsOwnContainerOverride(object item) { return item is MenuItem || item is Separator; }
    }

    public class RadContextMenu : ContextMenu
    {
        protected override DependencyObject GetContainerForItemOverride() { return new RadMenuItem(); }
        protected override bool IsItemItsOwnContainerOverride(object item) { return item is MenuItem || item is Separator; }
    }

    public class RadToolBar : ToolBar { }

    /// <summary>A small note shown at the corner of the screen for ShowDuration milliseconds.</summary>
    public class RadDesktopAlert : ContentControl
    {
        public object Header { get; set; }
        public object Icon { get; set; }
        public double IconColumnWidth { get; set; }
        public Thickness IconMargin { get; set; }
        public int ShowDuration { get; set; } = 5000;
        public bool CanAutoClose { get; set; } = true;
    }

    public class RadDesktopAlertManager
    {
        private readonly List<Window> shown = new List<Window>();

        /// <summary>
        /// The useAnimation argument is ignored, so the alert always appears and closes without the
        /// animation the Telerik manager plays.
        /// </summary>
        public void ShowAlert(RadDesktopAlert alert, bool useAnimation = true)
        {
            StackPanel header = new StackPanel { Orientation = Orientation.Horizontal };
            if (alert.Icon is UIElement icon) { header.Children.Add(new ContentControl { Content = icon, Width = alert.IconColumnWidth > 0 ? alert.IconColumnWidth : double.NaN, Margin = alert.IconMargin }); }
            StackPanel text = new StackPanel();
            text.Children.Add(new TextBlock { Text = Convert.ToString(alert.Header), FontWeight = FontWeights.Bold });
            text.Children.Add(alert);
            header.Children.Add(text);
            Window w = new Window
            {
                Content = header, SizeToContent = SizeToContent.WidthAndHeight, WindowStyle = WindowStyle.ToolWindow,
                Topmost = true, ShowInTaskbar = false, ShowActivated = false, ResizeMode = ResizeMode.NoResize
            };
            w.Loaded += (s, e) =>
            {
                w.Left = SystemParameters.WorkArea.Right - w.ActualWidth - 8;
                w.Top = SystemParameters.WorkArea.Bottom - w.ActualHeight - 8;
            };
            shown.Add(w);
            w.Closed += (s, e) => shown.Remove(w);
            w.Show();
            if (alert.CanAutoClose && alert.ShowDuration > 0)
            {
                DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(alert.ShowDuration) };
                timer.Tick += (s, e) => { timer.Stop(); w.Close(); };
                timer.Start();
            }
        }

        /// <summary>
        /// The useAnimation argument is ignored here as well.
        /// </summary>
        public void CloseAllAlerts(bool useAnimation = true)
        {
            foreach (Window w in shown.ToList()) w.Close();
        }
    }

    /// <summary>A content host that is disabled while IsBusy is set, with BusyContent as its tool tip.</summary>
    public class RadBusyIndicator : ContentControl
    {
        public static readonly DependencyProperty IsBusyProperty = DependencyProperty.Register("IsBusy", typeof(bool), typeof(RadBusyIndicator),
            new FrameworkPropertyMetadata(false, (d, e) => ((RadBusyIndicator)d).Update()));
        public static readonly DependencyProperty BusyContentProperty = DependencyProperty.Register("BusyContent", typeof(object), typeof(RadBusyIndicator),
            new FrameworkPropertyMetadata(null, (d, e) => ((RadBusyIndicator)d).Update()));

        public bool IsBusy { get { return (bool)GetValue(IsBusyProperty); } set { SetValue(IsBusyProperty, value); } }
        public object BusyContent { get { return GetValue(BusyContentProperty); } set { SetValue(BusyContentProperty, value); } }

        private void Update()
        {
            IsEnabled = !IsBusy;
            ToolTip = IsBusy ? BusyContent : null;
        }
    }
}
