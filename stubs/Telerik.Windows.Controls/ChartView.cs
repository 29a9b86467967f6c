// Stand-in for Telerik UI for WPF ChartView (RadCartesianChart, axes, series, series provider,
// behaviours, annotations, legend, data points). A chart renderer is not rebuilt: the chart keeps its
// axes, series and data points as the program sets them, generates series from a provider's source,
// and shows EmptyContent while it has no series.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using Telerik.Charting;
using Telerik.Windows.Controls.ChartView;
using Telerik.Windows.Controls.Legend;

namespace Telerik.Charting
{
    /// <summary>One point of a series.</summary>
    public abstract class DataPoint
    {
        public object DataItem { get; set; }
        public bool IsSelected { get; set; }
        public string Label { get; set; }
    }

    public class CategoricalDataPoint : DataPoint
    {
        public object Category { get; set; }
        public double? Value { get; set; }
    }

    public enum ChartSeriesCombineMode { None, Cluster, Stack, Stack100 }

    public class ScatterDataPoint : DataPoint
    {
        public double XValue { get; set; }
        public double? YValue { get; set; }
    }
}

namespace Telerik.Windows.Controls.ChartView
{
    /// <summary>A collection of chart parts (series, annotations) kept in the order they were added.</summary>
    public class PresenterCollection<T> : ObservableCollection<T> { }

    public class DataPointCollection<T> : ObservableCollection<T> where T : DataPoint { }

    public enum AxisLabelFitMode { None, MultiLine, Rotate }
    public enum ChartPanZoomMode { None, Horizontal, Vertical, Both }
    public enum ChartSelectionMode { None, Single, Multiple }
    public enum TimeInterval { Millisecond, Second, Minute, Hour, Day, Week, Month, Quarter, Year }

    public struct ValueRange<T> where T : IComparable
    {
        public ValueRange(T minimum, T maximum) : this() { Minimum = minimum; Maximum = maximum; }
        public T Minimum { get; set; }
        public T Maximum { get; set; }
    }

    public struct DataTuple
    {
        public DataTuple(object firstValue, object secondValue) : this() { FirstValue = firstValue; SecondValue = secondValue; }
        public object FirstValue { get; set; }
        public object SecondValue { get; set; }
    }

    public enum SeriesPaletteMode { Series, DataPoint, Cycle }

    public class ChartSelectionChangedEventArgs : EventArgs
    {
        public ChartSelectionChangedEventArgs(IList<DataPoint> addedPoints, IList<DataPoint> removedPoints) { AddedPoints = addedPoints; RemovedPoints = removedPoints; }
        public IList<DataPoint> AddedPoints { get; private set; }
        public IList<DataPoint> RemovedPoints { get; private set; }
    }

    public abstract class Axis : Control
    {
        internal RadCartesianChart Owner;
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(object), typeof(Axis));
        public object Title { get { return GetValue(TitleProperty); } set { SetValue(TitleProperty, value); } }
        public DataTemplate LabelTemplate { get; set; }
        public DataTemplate TitleTemplate { get; set; }
        public AxisLabelFitMode LabelFitMode { get; set; }
        public double LabelRotationAngle { get; set; }
        public int LabelInterval { get; set; } = 1;
        public string LabelFormat { get; set; }
        public bool ShowLabels { get; set; } = true;
    }

    public abstract class CartesianAxis : Axis { }

    public abstract class NumericalAxis : CartesianAxis
    {
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(double), typeof(NumericalAxis), new PropertyMetadata(double.NegativeInfinity));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(double), typeof(NumericalAxis), new PropertyMetadata(double.PositiveInfinity));
        public static readonly DependencyProperty MajorStepProperty = DependencyProperty.Register("MajorStep", typeof(double), typeof(NumericalAxis), new PropertyMetadata(0d));
        public double Minimum { get { return (double)GetValue(MinimumProperty); } set { SetValue(MinimumProperty, value); } }
        public double Maximum { get { return (double)GetValue(MaximumProperty); } set { SetValue(MaximumProperty, value); } }
        public double MajorStep { get { return (double)GetValue(MajorStepProperty); } set { SetValue(MajorStepProperty, value); } }
    }

    public class LinearAxis : NumericalAxis { }

    public class LogarithmicAxis : NumericalAxis
    {
        public double LogarithmBase { get; set; } = 10;
    }

    public class CategoricalAxis : CartesianAxis
    {
        public double GapLength { get; set; } = 0.3;
        public int MajorTickInterval { get; set; } = 1;
    }

    public class DateTimeContinuousAxis : CartesianAxis
    {
        public DateTime Minimum { get; set; }
        public DateTime Maximum { get; set; }
        public double MajorStep { get; set; }
        public TimeInterval MajorStepUnit { get; set; }
        public int MaximumTicks { get; set; } = 31;

        /// <summary>The span shown: Minimum to Maximum, or the span of the series' dates when they are not set.</summary>
        public ValueRange<DateTime> ActualVisibleRange
        {
            get
            {
                DateTime min = Minimum, max = Maximum;
                if (min == default(DateTime) || max == default(DateTime))
                {
                    RadCartesianChart chart = this.ParentOfType<RadCartesianChart>() ?? Owner;
                    List<DateTime> dates = new List<DateTime>();
                    if (chart != null)
                        foreach (CartesianSeries s in chart.Series)
                            if (s is CategoricalSeriesBase c)
                                foreach (CategoricalDataPoint p in c.DataPoints)
                                    if (p.Category is DateTime d) dates.Add(d);
                    if (min == default(DateTime) && dates.Count > 0) min = dates.Min();
                    if (max == default(DateTime) && dates.Count > 0) max = dates.Max();
                }
                return new ValueRange<DateTime>(min, max);
            }
        }
        public double GapLength { get; set; }
    }

    public class CartesianChartGrid : Control { }

    /// <summary>Reads one value of a data item for a series: by property name.</summary>
    public abstract class DataPointBinding
    {
        public abstract object GetValue(object instance);
    }

    public class PropertyNameDataPointBinding : DataPointBinding
    {
        public PropertyNameDataPointBinding() { }
        public PropertyNameDataPointBinding(string propertyName) { PropertyName = propertyName; }
        public string PropertyName { get; set; }

        public override object GetValue(object instance)
        {
            return ReadPath(instance, PropertyName);
        }

        internal static object ReadPath(object instance, string path)
        {
            if (instance == null || string.IsNullOrEmpty(path))
                return null;
            PropertyInfo p = instance.GetType().GetProperty(path);
            return p == null ? null : p.GetValue(instance, null);
        }
    }

    public class SeriesLegendSettings
    {
        public object Title { get; set; }
        public Geometry MarkerGeometry { get; set; }
    }

    public abstract class ChartSeries : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(ChartSeries),
            new PropertyMetadata(null, (d, e) => ((ChartSeries)d).OnItemsSourceChanged()));
        public IEnumerable ItemsSource { get { return (IEnumerable)GetValue(ItemsSourceProperty); } set { SetValue(ItemsSourceProperty, value); } }
        public SeriesLegendSettings LegendSettings { get; set; }
        public ChartPalette Palette { get; set; }
        public bool ShowLabels { get; set; }
        public DataTemplate PointTemplate { get; set; }
        public Style DefaultVisualStyle { get; set; }
        public double StrokeThickness { get; set; } = 1;
        public Brush Stroke { get; set; }
        public Brush Fill { get; set; }

        protected virtual void OnItemsSourceChanged() { }
    }

    public abstract class CartesianSeries : ChartSeries
    {
        public CartesianAxis HorizontalAxis { get; set; }
        public CartesianAxis VerticalAxis { get; set; }
    }

    /// <summary>Series of (category, value) points; ItemsSource items become points through the two bindings.</summary>
    public abstract class CategoricalSeriesBase : CartesianSeries
    {
        private readonly DataPointCollection<CategoricalDataPoint> dataPoints = new DataPointCollection<CategoricalDataPoint>();
        public DataPointBinding CategoryBinding { get; set; }
        public DataPointBinding ValueBinding { get; set; }
        public DataPointCollection<CategoricalDataPoint> DataPoints { get { return dataPoints; } }

        /// <summary>
        /// Points are rebuilt only when ItemsSource is replaced; Telerik also follows changes
        /// within a source that raises collection or property change notices.
        /// </summary>
        protected override void OnItemsSourceChanged()
        {
            dataPoints.Clear();
            if (ItemsSource == null)
                return;
            foreach (object item in ItemsSource)
            {
                object value = ValueBinding == null ? null : ValueBinding.GetValue(item);
                dataPoints.Add(new CategoricalDataPoint
                {
                    DataItem = item,
                    Category = CategoryBinding == null ? null : CategoryBinding.GetValue(item),
                    Value = value == null ? (double?)null : Convert.ToDouble(value)
                });
            }
        }
    }

    public class CategoricalSeries : CategoricalSeriesBase { }
    public class LineSeries : CategoricalSeries { }
    public class AreaSeries : CategoricalSeries { }
    public class BarSeries : CategoricalSeries
    {
        public ChartSeriesCombineMode CombineMode { get; set; }
        public SeriesPaletteMode PaletteMode { get; set; }
    }

    /// <summary>Series of (x, y) points; ItemsSource items become points through the two bindings.</summary>
    public class ScatterPointSeries : CartesianSeries
    {
        private readonly DataPointCollection<ScatterDataPoint> dataPoints = new DataPointCollection<ScatterDataPoint>();
        public DataPointBinding XValueBinding { get; set; }
        public DataPointBinding YValueBinding { get; set; }
        public DataPointCollection<ScatterDataPoint> DataPoints { get { return dataPoints; } }

        protected override void OnItemsSourceChanged()
        {
            dataPoints.Clear();
            if (ItemsSource == null)
                return;
            foreach (object item in ItemsSource)
            {
                object x = XValueBinding == null ? null : XValueBinding.GetValue(item);
                object y = YValueBinding == null ? null : YValueBinding.GetValue(item);
                dataPoints.Add(new ScatterDataPoint
                {
                    DataItem = item,
                    XValue = x == null ? 0 : Convert.ToDouble(x),
                    YValue = y == null ? (double?)null : Convert.ToDouble(y)
                });
            }
        }
    }

    public class ScatterLineSeries : ScatterPointSeries { }

    public class PaletteEntry
    {
        public PaletteEntry() { }
        public PaletteEntry(Brush fill) { Fill = fill; }
        public PaletteEntry(Brush fill, Brush stroke) { Fill = fill; Stroke = stroke; }
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
    }

    public class ChartPalette
    {
        private readonly List<PaletteEntry> globalEntries = new List<PaletteEntry>();
        public List<PaletteEntry> GlobalEntries { get { return globalEntries; } }
    }

    public abstract class ChartBehavior : DependencyObject
    {
        public RadChartBase Chart { get; internal set; }
    }

    public class ChartPanAndZoomBehavior : ChartBehavior
    {
        /// <summary>
        /// These modes are only stored; the stub has no pan or zoom by the mouse, unlike Telerik,
        /// so Zoom changes only when code sets it.
        /// </summary>
        public ChartPanZoomMode ZoomMode { get; set; }
        public ChartPanZoomMode PanMode { get; set; }
    }

    public class ChartSelectionBehavior : ChartBehavior
    {
        public ChartSelectionMode DataPointSelectionMode { get; set; }
        public event EventHandler<ChartSelectionChangedEventArgs> SelectionChanged;

        /// <summary>Tells the listeners which points became selected or unselected.</summary>
        protected void OnSelectionChanged(IList<DataPoint> added, IList<DataPoint> removed)
        {
            if (SelectionChanged != null) SelectionChanged(this, new ChartSelectionChangedEventArgs(added, removed));
        }
    }

    public class ChartBehaviorCollection : ObservableCollection<ChartBehavior> { }

    public class ChartZoomChangedEventArgs : RoutedEventArgs
    {
        public ChartZoomChangedEventArgs(Size previousZoom, Size newZoom) { PreviousZoom = previousZoom; NewZoom = newZoom; }
        public Size PreviousZoom { get; private set; }
        public Size NewZoom { get; private set; }
    }

    public abstract class ChartAnnotation : Control { }
    public abstract class CartesianChartAnnotation : ChartAnnotation
    {
        public CartesianAxis HorizontalAxis { get; set; }
        public CartesianAxis VerticalAxis { get; set; }
    }

    public abstract class ChartSeriesDescriptor : DependencyObject
    {
        public string ItemsSourcePath { get; set; }
        public string TypePath { get; set; }
        public Style Style { get; set; }

        /// <summary>Makes the series for one source item: its type from TypePath (else the default), its items from ItemsSourcePath.</summary>
        internal ChartSeries CreateSeries(object item)
        {
            Type type = PropertyNameDataPointBinding.ReadPath(item, TypePath) as Type;
            if (type == null && Style != null)
                type = Style.TargetType;
            ChartSeries series = (ChartSeries)Activator.CreateInstance(type ?? DefaultType);
            if (Style != null && Style.TargetType.IsInstanceOfType(series))
                series.Style = Style;
            Bind(series);
            series.ItemsSource = string.IsNullOrEmpty(ItemsSourcePath) ? item as IEnumerable : PropertyNameDataPointBinding.ReadPath(item, ItemsSourcePath) as IEnumerable;
            return series;
        }

        protected abstract Type DefaultType { get; }
        protected abstract void Bind(ChartSeries series);
    }

    public class CategoricalSeriesDescriptor : ChartSeriesDescriptor
    {
        public string CategoryPath { get; set; }
        public string ValuePath { get; set; }
        protected override Type DefaultType { get { return typeof(BarSeries); } }
        protected override void Bind(ChartSeries series)
        {
            CategoricalSeriesBase s = series as CategoricalSeriesBase;
            if (s == null) return;
            s.CategoryBinding = new PropertyNameDataPointBinding(CategoryPath);
            s.ValueBinding = new PropertyNameDataPointBinding(ValuePath);
        }
    }

    public class ScatterSeriesDescriptor : ChartSeriesDescriptor
    {
        public string XValuePath { get; set; }
        public string YValuePath { get; set; }
        protected override Type DefaultType { get { return typeof(ScatterPointSeries); } }
        protected override void Bind(ChartSeries series)
        {
            ScatterPointSeries s = series as ScatterPointSeries;
            if (s == null) return;
            s.XValueBinding = new PropertyNameDataPointBinding(XValuePath);
            s.YValueBinding = new PropertyNameDataPointBinding(YValuePath);
        }
    }

    /// <summary>Makes one series per item of Source, through the first descriptor, into the chart it belongs to.</summary>
    public class ChartSeriesProvider : DependencyObject
    {
        private readonly ObservableCollection<ChartSeriesDescriptor> seriesDescriptors = new ObservableCollection<ChartSeriesDescriptor>();
        private object source;
        internal RadCartesianChart Chart;

        public ObservableCollection<ChartSeriesDescriptor> SeriesDescriptors { get { return seriesDescriptors; } }

        public object Source
        {
            get { return source; }
            set
            {
                if (source is System.Collections.Specialized.INotifyCollectionChanged oldList)
                    oldList.CollectionChanged -= Source_CollectionChanged;
                source = value;
                if (source is System.Collections.Specialized.INotifyCollectionChanged newList)
                    newList.CollectionChanged += Source_CollectionChanged;
                Refresh();
            }
        }

        private void Source_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            Refresh();
        }

        internal void Refresh()
        {
            if (Chart == null)
                return;
            Chart.Series.Clear();
            IEnumerable items = source as IEnumerable;
            if (items == null || seriesDescriptors.Count == 0)
                return;
            // Only the first descriptor is used for every item; Telerik can pick a different
            // descriptor per item.
            foreach (object item in items)
                Chart.Series.Add((CartesianSeries)seriesDescriptors[0].CreateSeries(item));
        }
    }
}

namespace Telerik.Windows.Controls.Legend
{
    public class LegendItem
    {
        public object Title { get; set; }
        public Brush MarkerFill { get; set; }
        public Brush MarkerStroke { get; set; }
        public Geometry MarkerGeometry { get; set; }
        public object Presenter { get; set; }
        public override string ToString() { return Title == null ? string.Empty : Title.ToString(); }
    }

    public class LegendItemCollection : ObservableCollection<LegendItem> { }
}

namespace Telerik.Windows.Controls
{
    /// <summary>A chart: keeps its series and legend items and shows EmptyContent while it has no series.</summary>
    public abstract class RadChartBase : Control
    {
        public static readonly DependencyProperty EmptyContentProperty = DependencyProperty.Register("EmptyContent", typeof(object), typeof(RadChartBase));
        private readonly LegendItemCollection legendItems = new LegendItemCollection();
        private readonly ChartBehaviorCollection behaviors = new ChartBehaviorCollection();
        private Size zoom = new Size(1, 1);

        protected RadChartBase()
        {
            behaviors.CollectionChanged += (s, e) =>
            {
                if (e.NewItems != null)
                    foreach (ChartBehavior b in e.NewItems) b.Chart = this;
            };
            // This template only ever shows EmptyContent, with or without series; Telerik shows it
            // only while the chart has no data and draws the series otherwise.
            FrameworkElementFactory presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetBinding(ContentPresenter.ContentProperty, new Binding("EmptyContent") { RelativeSource = RelativeSource.TemplatedParent });
            Template = new ControlTemplate(GetType()) { VisualTree = presenter };
        }

        public object EmptyContent { get { return GetValue(EmptyContentProperty); } set { SetValue(EmptyContentProperty, value); } }
        /// <summary>
        /// LegendItems is never filled here; Telerik builds it from the series' LegendSettings.
        /// </summary>
        public LegendItemCollection LegendItems { get { return legendItems; } }
        public ChartBehaviorCollection Behaviors { get { return behaviors; } }
        public ChartPalette Palette { get; set; }
        public Point PanOffset { get; set; }

        public Size Zoom
        {
            get { return zoom; }
            set
            {
                Size old = zoom;
                zoom = value;
                if (old != value && ZoomChanged != null)
                    ZoomChanged(this, new ChartZoomChangedEventArgs(old, value));
            }
        }

        public event EventHandler<ChartZoomChangedEventArgs> ZoomChanged;
    }

    public class RadCartesianChart : RadChartBase
    {
        private readonly PresenterCollection<CartesianSeries> series = new PresenterCollection<CartesianSeries>();
        private readonly PresenterCollection<CartesianChartAnnotation> annotations = new PresenterCollection<CartesianChartAnnotation>();
        private ChartSeriesProvider seriesProvider;

        private CartesianAxis horizontalAxis, verticalAxis;
        public CartesianAxis HorizontalAxis { get { return horizontalAxis; } set { horizontalAxis = value; if (value != null) value.Owner = this; } }
        public CartesianAxis VerticalAxis { get { return verticalAxis; } set { verticalAxis = value; if (value != null) value.Owner = this; } }
        public CartesianChartGrid Grid { get; set; }

        /// <summary>The axis values at a point of the chart, reading each axis linearly across the chart's size.</summary>
        public DataTuple ConvertPointToData(Point position)
        {
            // Here the whole control's size is used, and Zoom and PanOffset are ignored; Telerik
            // maps through the plot area as zoomed and panned. A numerical axis without both
            // Minimum and Maximum gives null here, where Telerik uses the range computed from the
            // data. A LogarithmicAxis is read linearly here.
            double fx = ActualWidth > 0 ? position.X / ActualWidth : 0;
            double fy = ActualHeight > 0 ? 1 - position.Y / ActualHeight : 0;
            return new DataTuple(AxisValue(horizontalAxis, fx), AxisValue(verticalAxis, fy));
        }

        private static object AxisValue(CartesianAxis axis, double fraction)
        {
            if (axis is DateTimeContinuousAxis d)
            {
                ValueRange<DateTime> r = d.ActualVisibleRange;
                return r.Minimum + TimeSpan.FromTicks((long)((r.Maximum - r.Minimum).Ticks * fraction));
            }
            if (axis is NumericalAxis n && !double.IsInfinity(n.Minimum) && !double.IsInfinity(n.Maximum))
                return n.Minimum + (n.Maximum - n.Minimum) * fraction;
            return null;
        }
        public PresenterCollection<CartesianSeries> Series { get { return series; } }
        public PresenterCollection<CartesianChartAnnotation> Annotations { get { return annotations; } }

        public ChartSeriesProvider SeriesProvider
        {
            get { return seriesProvider; }
            set
            {
                seriesProvider = value;
                if (value != null)
                {
                    value.Chart = this;
                    value.Refresh();
                }
            }
        }
    }

    /// <summary>A legend: lists the legend items given to it (not bound to any chart).</summary>
    public class RadLegend : ItemsControl
    {
        public static readonly new DependencyProperty ItemsProperty = DependencyProperty.Register("Items", typeof(LegendItemCollection), typeof(RadLegend),
            new PropertyMetadata(null, (d, e) => ((RadLegend)d).ItemsSource = (LegendItemCollection)e.NewValue));

        public new LegendItemCollection Items { get { return (LegendItemCollection)GetValue(ItemsProperty); } set { SetValue(ItemsProperty, value); } }
    }
}
