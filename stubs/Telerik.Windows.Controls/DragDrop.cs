// Stand-in for Telerik UI for WPF drag and drop (Telerik.Windows.DragDrop, the tree view's drag
// options): hands on to WPF drag and drop. A drag starts when the mouse moves past the system drag
// distance with the left button down; a RadTreeView source puts its selected items in a
// TreeViewDragDropOptions payload, and DragOver on a tree sets the node under the pointer as target.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TreeView;

namespace Telerik.Windows.DragDrop
{
    public delegate void DragInitializeEventHandler(object sender, DragInitializeEventArgs e);
    public delegate void DragEventHandler(object sender, DragEventArgs e);
    public delegate void DragDropCompletedEventHandler(object sender, DragDropCompletedEventArgs e);

    public class DragInitializeEventArgs : RoutedEventArgs
    {
        public object Data { get; set; }
        public DragDropEffects AllowedEffects { get; set; } = DragDropEffects.All;
        public object DragVisual { get; set; }
        public bool Cancel { get; set; }
    }

    /// <summary>The WPF drag event, with Effects and Handled passed through.</summary>
    public class DragEventArgs : RoutedEventArgs
    {
        private readonly System.Windows.DragEventArgs inner;
        public DragEventArgs(System.Windows.DragEventArgs inner) : base(inner.RoutedEvent, inner.OriginalSource) { this.inner = inner; }
        public IDataObject Data { get { return inner.Data; } }
        public DragDropEffects Effects { get { return inner.Effects; } set { inner.Effects = value; } }
        public DragDropEffects AllowedEffects { get { return inner.AllowedEffects; } }
        public new bool Handled { get { return inner.Handled; } set { inner.Handled = value; } }
        public Point GetPosition(IInputElement relativeTo) { return inner.GetPosition(relativeTo); }
    }

    public class DragDropCompletedEventArgs : RoutedEventArgs
    {
        public object Data { get; set; }
        public DragDropEffects Effects { get; set; }
    }

    public static class DragDropPayloadManager
    {
        public static object GetDataFromObject(object draggedData, string format)
        {
            IDataObject data = draggedData as IDataObject;
            return data != null && data.GetDataPresent(format) ? data.GetData(format) : null;
        }
    }

    public static class DragDropManager
    {
        private class Source
        {
            public readonly List<DragInitializeEventHandler> Initialize = new List<DragInitializeEventHandler>();
            public readonly List<DragDropCompletedEventHandler> Completed = new List<DragDropCompletedEventHandler>();
            public Point? Start;
        }

        private static readonly Dictionary<UIElement, Source> sources = new Dictionary<UIElement, Source>();

        private static Source SourceOf(UIElement element)
        {
            Source s;
            if (sources.TryGetValue(element, out s))
                return s;
            s = new Source();
            sources[element] = s;
            element.PreviewMouseLeftButtonDown += (o, e) => s.Start = e.GetPosition(element);
            element.PreviewMouseLeftButtonUp += (o, e) => s.Start = null;
            element.PreviewMouseMove += (o, e) =>
            {
                if (s.Start == null || e.LeftButton != MouseButtonState.Pressed) return;
                Vector moved = e.GetPosition(element) - s.Start.Value;
                if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                s.Start = null;
                StartDrag(element, s, e.OriginalSource);
            };
            return s;
        }

        private static void StartDrag(UIElement element, Source s, object originalSource)
        {
            DragInitializeEventArgs init = new DragInitializeEventArgs { RoutedEvent = null, Source = element };
            DataObject payload = new DataObject();
            RadTreeView tree = element as RadTreeView;
            if (tree != null)
            {
                TreeViewDragDropOptions options = new TreeViewDragDropOptions { DraggedItems = tree.SelectedItems.ToList(), DragVisual = new TreeViewDragVisual() };
                payload.SetData(TreeViewDragDropOptions.Key, options);
                init.Data = payload;
            }
            foreach (DragInitializeEventHandler h in s.Initialize) h(element, init);
            if (init.Cancel || init.Data == null) return;
            object data = init.Data;
            // The DragVisual set by an initialize handler is never shown in this stub, unlike
            // Telerik, which displays it beside the pointer during the drag.
            DragDropEffects effects = System.Windows.DragDrop.DoDragDrop(element, data, init.AllowedEffects);
            DragDropCompletedEventArgs done = new DragDropCompletedEventArgs { Data = data, Effects = effects };
            foreach (DragDropCompletedEventHandler h in s.Completed) h(element, done);
        }

        /// <summary>
        /// handledEventsToo is ignored in this stub, unlike Telerik, where handlers added with it
        /// set to true still run for events already marked handled.
        /// </summary>
        public static void AddDragInitializeHandler(DependencyObject element, DragInitializeEventHandler handler, bool handledEventsToo = false)
        {
            SourceOf((UIElement)element).Initialize.Add(handler);
        }

        public static void AddDragDropCompletedHandler(DependencyObject element, DragDropCompletedEventHandler handler, bool handledEventsToo = false)
        {
            SourceOf((UIElement)element).Completed.Add(handler);
        }

        public static void AddDragOverHandler(DependencyObject element, DragEventHandler handler, bool handledEventsToo = false)
        {
            UIElement target = (UIElement)element;
            target.AllowDrop = true;
            target.AddHandler(System.Windows.DragDrop.DragOverEvent, new System.Windows.DragEventHandler((s, e) => { SetDropTarget(e); handler(s, new DragEventArgs(e)); }), handledEventsToo);
        }

        public static void AddDropHandler(DependencyObject element, DragEventHandler handler, bool handledEventsToo = false)
        {
            UIElement target = (UIElement)element;
            target.AllowDrop = true;
            target.AddHandler(System.Windows.DragDrop.DropEvent, new System.Windows.DragEventHandler((s, e) => { SetDropTarget(e); handler(s, new DragEventArgs(e)); }), handledEventsToo);
        }

        /// <summary>A tree payload learns which tree node is under the pointer.</summary>
        private static void SetDropTarget(System.Windows.DragEventArgs e)
        {
            TreeViewDragDropOptions options = DragDropPayloadManager.GetDataFromObject(e.Data, TreeViewDragDropOptions.Key) as TreeViewDragDropOptions;
            DependencyObject over = e.OriginalSource as DependencyObject;
            // Only DropTargetItem is set here. DropPosition stays Before, unlike Telerik, which
            // sets Before, Inside or After from where the pointer is over the item.
            if (options != null)
                options.DropTargetItem = over as RadTreeViewItem ?? (over == null ? null : over.ParentOfType<RadTreeViewItem>());
        }
    }
}

namespace Telerik.Windows.Controls.TreeView
{
    public enum DropAction { None, Move, Copy, Delete }
    public enum DropPosition { Before, Inside, After }

    /// <summary>The text shown beside a dragged tree item.</summary>
    public class TreeViewDragVisual : ContentControl
    {
        public bool IsDropPossible { get; set; } = true;
        public string DropActionText { get; set; }
    }

    public class TreeViewDragDropOptions
    {
        public const string Key = "TreeViewDragDropOptions";
        public IEnumerable DraggedItems { get; set; }
        public object DropTargetItem { get; set; }
        public DropAction DropAction { get; set; }
        public DropPosition DropPosition { get; set; }
        public object DragVisual { get; set; }

        public void UpdateDragVisual()
        {
            TreeViewDragVisual visual = DragVisual as TreeViewDragVisual;
            if (visual != null) visual.Content = visual.IsDropPossible ? visual.DropActionText : null;
        }
    }
}
