// Stand-in for Telerik UI for WPF GridView (RadGridView, its columns, events and export): RadGridView
// is a WPF DataGrid; columns are DataGrid columns that show DataMemberBinding or their cell template;
// sort and group descriptors go to the grid's collection view; Export writes the shown columns as CSV
// or as a SpreadsheetML (Excel XML) sheet.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using Telerik.Windows.Controls.GridView;
using Telerik.Windows.Data;

namespace Telerik.Windows.Controls
{
    public class SelectionChangeEventArgs : RadRoutedEventArgs
    {
        public SelectionChangeEventArgs(RoutedEvent routedEvent, IList removedItems, IList addedItems) : base(routedEvent)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }
        public IList AddedItems { get; private set; }
        public IList RemovedItems { get; private set; }
    }

    public enum GridViewEditAction { Commit, Cancel }
    public enum GridViewEditOperationType { None, Insert, Edit }
    public enum ExportFormat { Csv, ExcelML, Html, Text }
    public enum ExportElement { HeaderRow, HeaderCell, Row, Cell, FooterRow, FooterCell, GroupHeaderRow, GroupHeaderCell, GroupFooterRow, GroupFooterCell, Table }

    public class GridViewCellEditEndedEventArgs : RadRoutedEventArgs
    {
        public GridViewCell Cell { get; internal set; }
        public GridViewEditAction EditAction { get; internal set; }
        public object NewData { get; internal set; }
        public object OldData { get; internal set; }
    }

    public class GridViewRowEditEndedEventArgs : RadRoutedEventArgs
    {
        public GridViewEditAction EditAction { get; internal set; }
        public GridViewEditOperationType EditOperationType { get; internal set; }
        public object NewData { get; internal set; }
        public IDictionary<string, object> OldValues { get; internal set; }
    }

    public class GridViewElementExportingEventArgs : EventArgs
    {
        public ExportElement Element { get; internal set; }
        public object Context { get; internal set; }
        public object Value { get; set; }
        public bool Cancel { get; set; }
    }

    public class GridViewExportOptions
    {
        public ExportFormat Format { get; set; }
        public bool ShowColumnHeaders { get; set; } = true;
        public bool ShowColumnFooters { get; set; }
        public bool ShowGroupFooters { get; set; }
        public Encoding Encoding { get; set; } = Encoding.UTF8;
    }

    public class GridViewCsvExportOptions : GridViewExportOptions
    {
        public GridViewCsvExportOptions() { Format = ExportFormat.Csv; }
        public string ColumnDelimiter { get; set; } = ",";
        public string RowDelimiter { get; set; } = "\r\n";
    }

    /// <summary>A width given as pixels.</summary>
    public struct GridViewLength
    {
        public GridViewLength(double value) : this() { Value = value; }
        public double Value { get; private set; }
        public static implicit operator DataGridLength(GridViewLength length) { return new DataGridLength(length.Value); }
    }

    public class GridViewColumnGroup
    {
        public string Name { get; set; }
        public object Header { get; set; }
    }

    /// <summary>A grid column: shows CellTemplate (or, for a data column, its DataMemberBinding as text).</summary>
    [RuntimeNameProperty("Name")]
    public class GridViewColumn : DataGridTemplateColumn
    {
        private readonly AggregateFunctionCollection aggregateFunctions = new AggregateFunctionCollection();
        private Style cellStyle;

        public string Name { get; set; }
        public string UniqueName { get; set; }
        public string ColumnGroupName { get; set; }
        public DataTemplate GroupFooterTemplate { get; set; }
        public AggregateFunctionCollection AggregateFunctions { get { return aggregateFunctions; } }
        public DataTemplate CellEditTemplate { get { return CellEditingTemplate; } set { CellEditingTemplate = value; } }
        public bool IsVisible { get { return Visibility == Visibility.Visible; } set { Visibility = value ? Visibility.Visible : Visibility.Collapsed; } }
        public bool IsFilterable { get; set; }
        public bool IsGroupable { get; set; }
        public object Footer { get; set; }

        /// <summary>A cell style may target GridViewCell: it is applied to the grid's cells as a DataGridCell style.</summary>
        public new Style CellStyle
        {
            get { return cellStyle; }
            set
            {
                cellStyle = value;
                if (value == null) { base.CellStyle = null; return; }
                Style s = new Style(typeof(DataGridCell));
                foreach (SetterBase setter in value.Setters) s.Setters.Add(setter);
                foreach (TriggerBase trigger in value.Triggers) s.Triggers.Add(trigger);
                base.CellStyle = s;
            }
        }

        public StyleSelector CellStyleSelector { get; set; }

        internal virtual object ExportValue(object item) { return item; }
    }

    public class GridViewDataColumn : GridViewColumn
    {
        public Binding DataMemberBinding { get; set; }
        public string DataFormatString { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public TextAlignment HeaderTextAlignment { get; set; }
        public object DataContext { get; set; }
        public Type DataType { get; set; }

        private BindingBase DisplayBinding()
        {
            Binding b = DataMemberBinding == null ? new Binding() : new Binding { Path = DataMemberBinding.Path, Converter = DataMemberBinding.Converter, ConverterParameter = DataMemberBinding.ConverterParameter, Mode = BindingMode.OneWay };
            if (!string.IsNullOrEmpty(DataFormatString)) b.StringFormat = DataFormatString;
            return b;
        }

        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            if (CellTemplate != null)
                return base.GenerateElement(cell, dataItem);
            TextBlock text = new TextBlock();
            text.SetBinding(TextBlock.TextProperty, DisplayBinding());
            return text;
        }

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem)
        {
            if (CellEditingTemplate != null)
                return base.GenerateEditingElement(cell, dataItem);
            if (CellTemplate != null)
                return base.GenerateElement(cell, dataItem);
            TextBox box = new TextBox();
            if (DataMemberBinding != null)
                box.SetBinding(TextBox.TextProperty, new Binding { Path = DataMemberBinding.Path, Converter = DataMemberBinding.Converter, Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
            return box;
        }

        internal override object ExportValue(object item)
        {
            if (DataMemberBinding == null || DataMemberBinding.Path == null || item == null)
                return item;
            object value = item;
            foreach (string part in DataMemberBinding.Path.Path.Split('.'))
            {
                if (value == null) break;
                PropertyInfoOrNull(value, part, out value);
            }
            if (DataMemberBinding.Converter != null)
                value = DataMemberBinding.Converter.Convert(value, typeof(object), DataMemberBinding.ConverterParameter, CultureInfo.CurrentCulture);
            return value;
        }

        private static void PropertyInfoOrNull(object target, string name, out object value)
        {
            var p = target.GetType().GetProperty(name);
            value = p == null ? null : p.GetValue(target, null);
        }
    }

    public class GridViewComboBoxColumn : GridViewDataColumn
    {
        public IEnumerable ItemsSource { get; set; }
        public string DisplayMemberPath { get; set; }
        public string SelectedValueMemberPath { get; set; }
    }

    /// <summary>A column of buttons that show or hide each row's details.</summary>
    public class GridViewToggleRowDetailsColumn : GridViewColumn
    {
        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem)
        {
            System.Windows.Controls.Primitives.ToggleButton toggle = new System.Windows.Controls.Primitives.ToggleButton { Content = "+" };
            toggle.Click += (s, e) =>
            {
                DataGridRow row = DataGridRow.GetRowContainingElement(cell);
                if (row != null)
                    row.DetailsVisibility = toggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            };
            return toggle;
        }
    }

    public class GridViewCellInfo
    {
        public GridViewCellInfo(object item, GridViewColumn column) { Item = item; Column = column; }
        public object Item { get; private set; }
        public GridViewColumn Column { get; private set; }
    }

    /// <summary>Lists the results of a column's aggregate functions (bound to the column footer's data).</summary>
    public class AggregateResultsList : ItemsControl { }

    public class GridViewColumnCollection : ObservableCollection<GridViewColumn> { }

    public class GridViewTableDefinition
    {
        public object Relation { get; set; }
    }

    /// <summary>The data grid. Its Columns, selection, editing and row events carry the forms the program uses.</summary>
    public class GridViewDataControl : DataGrid
    {
        private readonly GridViewColumnCollection columns = new GridViewColumnCollection();
        private readonly SortDescriptorCollection sortDescriptors = new SortDescriptorCollection();
        private readonly GroupDescriptorCollection groupDescriptors = new GroupDescriptorCollection();
        private readonly ObservableCollection<GridViewColumnGroup> columnGroups = new ObservableCollection<GridViewColumnGroup>();
        private readonly ObservableCollection<GridViewTableDefinition> childTableDefinitions = new ObservableCollection<GridViewTableDefinition>();
        public static readonly new RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent("SelectionChanged", RoutingStrategy.Bubble, typeof(EventHandler<SelectionChangeEventArgs>), typeof(GridViewDataControl));
        private static readonly RoutedEvent CellEditEndedEvent = EventManager.RegisterRoutedEvent("CellEditEnded", RoutingStrategy.Bubble, typeof(EventHandler<GridViewCellEditEndedEventArgs>), typeof(GridViewDataControl));

        /// <summary>
        /// The selected items as a generic collection, as the callers count and query them (the
        /// DataGrid's own list of them is one).
        /// </summary>
        public new ObservableCollection<object> SelectedItems { get { return (ObservableCollection<object>)base.SelectedItems; } }

        public GridViewDataControl()
        {
            AutoGenerateColumns = true;
            columns.CollectionChanged += Columns_CollectionChanged;
            sortDescriptors.CollectionChanged += (s, e) => ApplyDescriptors();
            groupDescriptors.CollectionChanged += (s, e) => ApplyDescriptors();
            base.SelectionChanged += (s, e) =>
            {
                if (e.OriginalSource != this) return;
                e.Handled = true;
                RaiseEvent(new SelectionChangeEventArgs(SelectionChangedEvent, e.RemovedItems, e.AddedItems) { Source = this });
            };
            base.AddingNewItem += (s, e) =>
            {
                GridViewAddingNewEventArgs args = new GridViewAddingNewEventArgs { OwnerGridViewItemsControl = this };
                // Cancel is never read in this stub, so a handler cannot stop the new row. In
                // Telerik, setting Cancel prevents the item from being added.
                if (AddingNewDataItem != null) AddingNewDataItem(this, args);
                if (args.NewObject != null) e.NewItem = args.NewObject;
            };
            base.CellEditEnding += (s, e) =>
            {
                object item = e.Row.Item;
                // Cell is always null and OldData is never set in this stub. Telerik's
                // CellEditEnded gives the edited cell and its value before the edit.
                Dispatcher.BeginInvoke(new Action(() => RaiseEvent(new GridViewCellEditEndedEventArgs
                {
                    RoutedEvent = CellEditEndedEvent,
                    EditAction = e.EditAction == DataGridEditAction.Commit ? GridViewEditAction.Commit : GridViewEditAction.Cancel,
                    NewData = item,
                    Cell = null
                })));
            };
            base.RowEditEnding += (s, e) =>
            {
                object item = e.Row.Item;
                // OldValues is never filled in this stub, unlike Telerik, which gives the row's
                // values from before the edit.
                GridViewRowEditEndedEventArgs args = new GridViewRowEditEndedEventArgs
                {
                    EditAction = e.EditAction == DataGridEditAction.Commit ? GridViewEditAction.Commit : GridViewEditAction.Cancel,
                    EditOperationType = e.Row.IsNewItem ? GridViewEditOperationType.Insert : GridViewEditOperationType.Edit,
                    NewData = item
                };
                Dispatcher.BeginInvoke(new Action(() => { if (RowEditEnded != null) RowEditEnded(this, args); }));
            };
            base.LoadingRow += (s, e) => { if (RowLoaded != null) RowLoaded(this, new RowLoadedEventArgs(e.Row, e.Row.Item)); };
            base.SelectedCellsChanged += (s, e) => { if (SelectedCellsChanged != null) SelectedCellsChanged(this, new GridViewSelectedCellsChangedEventArgs(e.AddedCells, e.RemovedCells)); };
        }

        public new GridViewColumnCollection Columns { get { return columns; } }
        public SortDescriptorCollection SortDescriptors { get { return sortDescriptors; } }
        public GroupDescriptorCollection GroupDescriptors { get { return groupDescriptors; } }
        public ObservableCollection<GridViewColumnGroup> ColumnGroups { get { return columnGroups; } }
        public ObservableCollection<GridViewTableDefinition> ChildTableDefinitions { get { return childTableDefinitions; } }
        public DataTemplate HierarchyChildTemplate { get; set; }
        public DataTemplate GroupHeaderTemplate { get; set; }
        public bool ShowGroupPanel { get; set; }
        public bool ShowColumnFooters { get; set; }
        public bool ShowGroupFooters { get; set; }
        public bool CanUserInsertRows { get { return CanUserAddRows; } set { CanUserAddRows = value; } }
        public bool ShowInsertRow { get { return CanUserAddRows; } set { CanUserAddRows = value; } }
        public object NewRowContent { get; set; }
        public int MinRows { get; set; }
        public Visibility RowIndicatorVisibility { get { return HeadersVisibility.HasFlag(DataGridHeadersVisibility.Row) ? Visibility.Visible : Visibility.Collapsed; } set { HeadersVisibility = value == Visibility.Visible ? DataGridHeadersVisibility.All : DataGridHeadersVisibility.Column; } }

        /// <summary>Single, Multiple or Extended (Multiple selects as Extended does).</summary>
        public new SelectionMode SelectionMode
        {
            // Multiple is mapped to Extended in this stub. In Telerik, Multiple adds or removes a
            // row from the selection on each click, with no modifier key.
            get { return base.SelectionMode == DataGridSelectionMode.Single ? SelectionMode.Single : SelectionMode.Extended; }
            set { base.SelectionMode = value == SelectionMode.Single ? DataGridSelectionMode.Single : DataGridSelectionMode.Extended; }
        }

        public new event EventHandler<SelectionChangeEventArgs> SelectionChanged
        {
            add { AddHandler(SelectionChangedEvent, value); }
            remove { RemoveHandler(SelectionChangedEvent, value); }
        }
        public event EventHandler<GridViewCellEditEndedEventArgs> CellEditEnded
        {
            add { AddHandler(CellEditEndedEvent, value); }
            remove { RemoveHandler(CellEditEndedEvent, value); }
        }
        public event EventHandler<GridViewAddingNewEventArgs> AddingNewDataItem;
        public event EventHandler<GridViewRowEditEndedEventArgs> RowEditEnded;
        public event EventHandler<RowLoadedEventArgs> RowLoaded;
        public new event EventHandler<GridViewSelectedCellsChangedEventArgs> SelectedCellsChanged;
        public event EventHandler<GridViewElementExportingEventArgs> ElementExporting;

        public void Rebind() { Items.Refresh(); }

        public new IList<GridViewCellInfo> SelectedCells { get { return base.SelectedCells.Select(c => new GridViewCellInfo(c.Item, c.Column as GridViewColumn)).ToList(); } }

        /// <summary>The row being edited, or null.</summary>
        public GridViewRow RowInEditMode
        {
            get
            {
                foreach (object item in Items)
                    if (ItemContainerGenerator.ContainerFromItem(item) is GridViewRow row && row.IsEditing) return row;
                return null;
            }
        }

        public GridViewRow GetRowForItem(object item) { return ItemContainerGenerator.ContainerFromItem(item) as GridViewRow; }

        /// <summary>Groups are always shown expanded here.</summary>
        public void ExpandAllGroups() { }

        /// <summary>Shows the details of every row.</summary>
        public void ExpandAllHierarchyItems()
        {
            foreach (object item in Items)
                if (ItemContainerGenerator.ContainerFromItem(item) is DataGridRow row) row.DetailsVisibility = Visibility.Visible;
        }

        protected override DependencyObject GetContainerForItemOverride() { return new GridViewRow(); }

        /// <summary>
        /// A bound collection may be changed from another thread: the grid's view takes each change
        /// on the grid's own thread (WPF collection synchronisation).
        /// </summary>
        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            if (newValue is INotifyCollectionChanged) BindingOperations.EnableCollectionSynchronization(newValue, new object());
            base.OnItemsSourceChanged(oldValue, newValue);
        }

        /// <summary>
        /// The defined columns come first; AutoGenerateColumns stays as set, and the DataGrid's own
        /// generated columns stay beside them.
        /// </summary>
        private void Columns_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (DataGridColumn c in base.Columns.Where(c => !c.IsAutoGenerated).ToList()) base.Columns.Remove(c);
            for (int i = 0; i < columns.Count; i++) base.Columns.Insert(i, columns[i]);
        }

        private void ApplyDescriptors()
        {
            Items.SortDescriptions.Clear();
            foreach (SortDescriptor d in sortDescriptors)
                Items.SortDescriptions.Add(new SortDescription(d.Member, d.SortDirection));
            Items.GroupDescriptions.Clear();
            // The group descriptor's SortDirection is ignored here, unlike Telerik, which orders
            // the groups by it.
            foreach (GroupDescriptor d in groupDescriptors)
                Items.GroupDescriptions.Add(new PropertyGroupDescription(d.Member.Trim('[', ']')));
        }

        /// <summary>Writes the shown data columns and the rows (as sorted) to the stream.</summary>
        public void Export(Stream stream, GridViewExportOptions options)
        {
            List<GridViewColumn> shown = columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).ToList();
            List<string> headers = new List<string>();
            List<GridViewColumn> kept = new List<GridViewColumn>();
            foreach (GridViewColumn c in shown)
            {
                GridViewElementExportingEventArgs h = Exporting(ExportElement.HeaderCell, c, c.Header);
                if (h.Cancel) continue;
                kept.Add(c);
                headers.Add(Convert.ToString(h.Value, CultureInfo.CurrentCulture));
            }
            List<List<string>> rows = new List<List<string>>();
            foreach (object item in Items)
            {
                if (item == CollectionView.NewItemPlaceholder) continue;
                List<string> row = new List<string>();
                foreach (GridViewColumn c in kept)
                {
                    GridViewElementExportingEventArgs a = Exporting(ExportElement.Cell, c, c.ExportValue(item));
                    GridViewDataColumn dc = c as GridViewDataColumn;
                    string text = a.Value is IFormattable f && dc != null && !string.IsNullOrEmpty(dc.DataFormatString)
                        ? string.Format(CultureInfo.CurrentCulture, dc.DataFormatString, f)
                        : Convert.ToString(a.Value, CultureInfo.CurrentCulture);
                    row.Add(a.Cancel ? string.Empty : text);
                }
                rows.Add(row);
            }

            StreamWriter w = new StreamWriter(stream, options.Encoding ?? Encoding.UTF8);
            // ShowColumnFooters and ShowGroupFooters are ignored in this stub. Telerik writes the
            // footers when they are set.
            if (options.Format == ExportFormat.ExcelML)
            {
                w.WriteLine("<?xml version=\"1.0\"?>");
                w.WriteLine("<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\"><Worksheet ss:Name=\"Sheet1\"><Table>");
                if (options.ShowColumnHeaders) WriteXmlRow(w, headers);
                foreach (List<string> r in rows) WriteXmlRow(w, r);
                w.WriteLine("</Table></Worksheet></Workbook>");
            }
            else
            {
                // Html and Text also take this branch, so they come out as delimited rows. For
                // Html, Telerik writes an HTML table.
                GridViewCsvExportOptions csv = options as GridViewCsvExportOptions;
                string delimiter = csv == null ? "," : csv.ColumnDelimiter;
                string rowDelimiter = csv == null ? "\r\n" : csv.RowDelimiter;
                if (options.ShowColumnHeaders) w.Write(string.Join(delimiter, headers.Select(t => Quote(t, delimiter))) + rowDelimiter);
                foreach (List<string> r in rows) w.Write(string.Join(delimiter, r.Select(t => Quote(t, delimiter))) + rowDelimiter);
            }
            w.Flush();
        }

        /// <summary>
        /// Only HeaderCell and Cell are ever raised in this stub. Telerik also raises
        /// ElementExporting for rows, header and footer rows, and the table.
        /// </summary>
        private GridViewElementExportingEventArgs Exporting(ExportElement element, object context, object value)
        {
            GridViewElementExportingEventArgs a = new GridViewElementExportingEventArgs { Element = element, Context = context, Value = value };
            if (ElementExporting != null) ElementExporting(this, a);
            return a;
        }

        private static string Quote(string text, string delimiter)
        {
            text = text ?? string.Empty;
            return text.Contains(delimiter) || text.Contains("\"") || text.Contains("\n") ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }

        private static void WriteXmlRow(StreamWriter w, IEnumerable<string> cells)
        {
            w.Write("<Row>");
            foreach (string c in cells) w.Write("<Cell><Data ss:Type=\"String\">" + SecurityElement.Escape(c ?? string.Empty) + "</Data></Cell>");
            w.WriteLine("</Row>");
        }
    }

    public class RadGridView : GridViewDataControl { }
}

namespace Telerik.Windows.Controls.GridView
{
    public class GridViewAddingNewEventArgs : EventArgs
    {
        public GridViewDataControl OwnerGridViewItemsControl { get; internal set; }
        public object NewObject { get; set; }
        public bool Cancel { get; set; }
    }

    public class GridViewRow : DataGridRow
    {
        public void CommitEdit()
        {
            DataGrid grid = this.ParentOfType<DataGrid>();
            if (grid != null) grid.CommitEdit(DataGridEditingUnit.Row, true);
        }
    }

    public class GridViewCell : DataGridCell
    {
        public new GridViewColumn Column { get { return base.Column as GridViewColumn; } }
    }

    public class RowLoadedEventArgs : EventArgs
    {
        public RowLoadedEventArgs(FrameworkElement row, object dataElement) { Row = row; DataElement = dataElement; }
        public FrameworkElement Row { get; private set; }
        public object DataElement { get; private set; }
    }

    public class GridViewSelectedCellsChangedEventArgs : EventArgs
    {
        public GridViewSelectedCellsChangedEventArgs(IList<DataGridCellInfo> addedCells, IList<DataGridCellInfo> removedCells) { AddedCells = addedCells; RemovedCells = removedCells; }
        public IList<DataGridCellInfo> AddedCells { get; private set; }
        public IList<DataGridCellInfo> RemovedCells { get; private set; }
    }
}
