/*
 * Wraps a Telerik RadCartesianChart in a user control that draws bar series built from
 * NameValueTypeSeriesItem collections and places a legend beside the chart. Static brushes, shared
 * by all instances, supply the bar fills, the bar outlines and the matching legend markers.
 * Write-only properties pass titles, label settings and the data source on to the axes and the
 * series provider declared in XAML, while Minimum and Maximum also read back the vertical range.
 * Setting LegendPosition or ShowLegend reruns ChangeLegendPosition, which moves the legend and the
 * chart between rows and columns 0 to 2 of the hosting grid, and Loaded applies the same state
 * once more. Destroy tears the control down and must be the last call made on it.
 */
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using System.Windows.Media;
using System.Collections.ObjectModel;
using Telerik.Windows.Controls.Legend;
using Telerik.Windows.Controls.ChartView;

namespace SolvoZo.GUILibrary.Graphs
{
	/// <summary>
	/// Interaction logic for BarGraph.xaml
	/// </summary>
	public partial class BarGraph :UserControl
	{
		/// <summary>
		/// The fill colors are keyed by the _Z, _A and _C suffixes; the third-octave set differs
		/// from the octave set only in its _Z color.
		/// </summary>
		static readonly Color OctaveBarColor_Z = System.Windows.Media.Colors.CornflowerBlue;
		static readonly Color OctaveBarColor_A = System.Windows.Media.Colors.SandyBrown;
		static readonly Color OctaveBarColor_C = System.Windows.Media.Colors.Plum;

		static readonly Color ThirdOctaveBarColor_Z = System.Windows.Media.Colors.LimeGreen;
		static readonly Color ThirdOctaveBarColor_A = System.Windows.Media.Colors.SandyBrown;
		static readonly Color ThirdOctaveBarColor_C = System.Windows.Media.Colors.Plum;

		static readonly Color NRBarColor = System.Windows.Media.Colors.LightSkyBlue;
		static readonly Color NCBarColor = System.Windows.Media.Colors.LightSkyBlue;

		static readonly Color CompareBarColor_A = System.Windows.Media.Colors.CornflowerBlue;
		static readonly Color CompareBarColor_B = System.Windows.Media.Colors.Firebrick;

		/// <summary>
		/// These are the outline colors; the Highest and Tone colors are also mixed together in
		/// BarStroke_Tone_Highest below.
		/// </summary>
		static readonly Color BarStrokeColor_Highest = System.Windows.Media.Colors.OrangeRed;
		static readonly Color BarStrokeColor_Tone = System.Windows.Media.Colors.DodgerBlue;
		static readonly Color BarStrokeColor = System.Windows.Media.Colors.DimGray;

		/// <summary>
		/// The brushes are static, so every BarGraph and every data point given one of them shares
		/// the same instance; changing a brush's Color at run time would recolor all of them
		/// together.
		/// </summary>
		public static readonly System.Windows.Media.Brush BarStroke = new System.Windows.Media.SolidColorBrush(BarStrokeColor);
		public static readonly System.Windows.Media.Brush BarStroke_Highest = new System.Windows.Media.SolidColorBrush(BarStrokeColor_Highest);
		public static readonly System.Windows.Media.Brush BarStroke_Tone = new System.Windows.Media.SolidColorBrush(BarStrokeColor_Tone);
		/// <summary>
		/// With angle 0 the gradient runs horizontally: it is solid Highest color up to 30% of the
		/// width and blends into the Tone color by 70%, so a single outline can show both marks.
		/// </summary>
		public static readonly System.Windows.Media.Brush BarStroke_Tone_Highest = new LinearGradientBrush(new GradientStopCollection(new GradientStop[] { new GradientStop() { Color = BarStrokeColor_Highest, Offset = 0.3 }, new GradientStop() { Color = BarStrokeColor_Tone, Offset = 0.7 } }), 0);

		public static readonly System.Windows.Media.Brush OctaveBarBrush_Z = new System.Windows.Media.SolidColorBrush(OctaveBarColor_Z);
		public static readonly System.Windows.Media.Brush OctaveBarBrush_A = new System.Windows.Media.SolidColorBrush(OctaveBarColor_A);
		public static readonly System.Windows.Media.Brush OctaveBarBrush_C = new System.Windows.Media.SolidColorBrush(OctaveBarColor_C);
		public static readonly System.Windows.Media.Brush ThirdOctaveBarBrush_Z = new System.Windows.Media.SolidColorBrush(ThirdOctaveBarColor_Z);
		public static readonly System.Windows.Media.Brush ThirdOctaveBarBrush_A = new System.Windows.Media.SolidColorBrush(ThirdOctaveBarColor_A);
		public static readonly System.Windows.Media.Brush ThirdOctaveBarBrush_C = new System.Windows.Media.SolidColorBrush(ThirdOctaveBarColor_C);

		public static readonly System.Windows.Media.Brush NRBarBrush = new System.Windows.Media.SolidColorBrush(NRBarColor);
		public static readonly System.Windows.Media.Brush NCBarBrush = new System.Windows.Media.SolidColorBrush(NCBarColor);

		public static readonly System.Windows.Media.Brush CompareBarBrush_A = new System.Windows.Media.SolidColorBrush(CompareBarColor_A);
		public static readonly System.Windows.Media.Brush CompareBarBrush_B = new System.Windows.Media.SolidColorBrush(CompareBarColor_B);

		/// <summary>
		/// Brushes.Black is a shared, frozen system brush, so it cannot be modified through this
		/// field.
		/// </summary>
		public static readonly System.Windows.Media.SolidColorBrush LegendMarkerStroke = Brushes.Black;
		/// <summary>
		/// The legend brushes reuse the bar colors but are separate instances from the bar brushes,
		/// so a legend marker matches its bars by color only.
		/// </summary>
		public static readonly System.Windows.Media.Brush OctaveLegendBrush_Z = new System.Windows.Media.SolidColorBrush(OctaveBarColor_Z);
		public static readonly System.Windows.Media.Brush OctaveLegendBrush_A = new System.Windows.Media.SolidColorBrush(OctaveBarColor_A);
		public static readonly System.Windows.Media.Brush OctaveLegendBrush_C = new System.Windows.Media.SolidColorBrush(OctaveBarColor_C);
		public static readonly System.Windows.Media.Brush ThirdOctaveLegendBrush_Z = new System.Windows.Media.SolidColorBrush(ThirdOctaveBarColor_Z);
		public static readonly System.Windows.Media.Brush ThirdOctaveLegendBrush_A = new System.Windows.Media.SolidColorBrush(ThirdOctaveBarColor_A);
		public static readonly System.Windows.Media.Brush ThirdOctaveLegendBrush_C = new System.Windows.Media.SolidColorBrush(ThirdOctaveBarColor_C);

		public static readonly System.Windows.Media.Brush NRLegendBrush = new System.Windows.Media.SolidColorBrush(NRBarColor);
		public static readonly System.Windows.Media.Brush NCLegendBrush = new System.Windows.Media.SolidColorBrush(NRBarColor);

		public static readonly System.Windows.Media.Brush CompareLegendBrush_A = new System.Windows.Media.SolidColorBrush(CompareBarColor_A);
		public static readonly System.Windows.Media.Brush CompareLegendBrush_B = new System.Windows.Media.SolidColorBrush(CompareBarColor_B);


		/// <summary>
		/// These are write-only pass-throughs to the named axis and text elements; the value is not
		/// kept here, so there is nothing to read back.
		/// </summary>
		public string XAxisTitle
		{
			set
			{
				axisHor.Title = value;
			}
		}

		public string YAxisTitle
		{
			set
			{
				axisVert.Title = value;
			}
		}

		public string NoDataText
		{
			set
			{
				txtNoData.Text = value;
			}
		}

		public System.Windows.DataTemplate LabelTemplate
		{
			set
			{
				axisHor.LabelTemplate = value;
			}
		}

		/// <summary>
		/// Hands the collection to seriesProvider, whose Source is read back by both HasData and
		/// Destroy; to replace the whole data set, pass a new collection.
		/// </summary>
		public System.Collections.ObjectModel.ObservableCollection<NameValueTypeSeriesItem> Data
		{
			set
			{
				seriesProvider.Source = value;
			}
		}

		private LegendPositionEnum _legendPosition;
		/// <summary>
		/// Setting this or ShowLegend rearranges the layout at once; the getter is private because
		/// the value is only needed for the ChangeLegendPosition call.
		/// </summary>
		public LegendPositionEnum LegendPosition
		{
			private get
			{
				return _legendPosition;
			}
			set
			{
				_legendPosition = value;
				ChangeLegendPosition(LegendPosition, ShowLegend);
			}
		}

		private bool _showLegend;
		public bool ShowLegend
		{
			private get
			{
				return _showLegend;
			}
			set
			{
				_showLegend = value;
				ChangeLegendPosition(LegendPosition, ShowLegend);
			}
		}

		/// <summary>
		/// Reports data if the chart already holds series, and otherwise if the provider's source
		/// is a collection with at least one item. A null source, or one that is not an
		/// ICollection, counts as empty; for example, an empty ObservableCollection with no series
		/// gives false.
		/// </summary>
		public bool HasData
		{
			get
			{
				if (graph.Series.Count > 0)
					return true;
				else if (seriesProvider.Source != null)
					if (seriesProvider.Source is System.Collections.ICollection)
					{
						return (seriesProvider.Source as System.Collections.ICollection).Count > 0;
					}

				return false;
			}
		}

		/// <summary>
		/// Starts as the collection created in the constructor; callers add legend items to it
		/// directly.
		/// </summary>
		public LegendItemCollection Legend
		{
			get
			{
				return legend.Items;
			}
		}

		/// <summary>
		/// This is the chart's live annotation collection, and Destroy clears it.
		/// </summary>
		public PresenterCollection<CartesianChartAnnotation> Annotations
		{
			get
			{
				return graph.Annotations;
			}
		}

		/// <summary>
		/// The vertical value range; BarGraphSettings reads these to fill its dialog and writes
		/// them back after putting them in order.
		/// </summary>
		public double Maximum
		{
			get
			{
				return axisVert.Maximum;
			}
			set
			{
				axisVert.Maximum = value;
			}
		}

		public double Minimum
		{
			get
			{
				return axisVert.Minimum;
			}
			set
			{
				axisVert.Minimum = value;
			}
		}

		/// <summary>
		/// Sets the distance between major ticks on the vertical axis.
		/// </summary>
		public double MajorStep
		{
			set
			{
				axisVert.MajorStep = value;
			}
		}

		/// <summary>
		/// The gap is set on the horizontal axis, which is the axis the bars are spaced along.
		/// </summary>
		public double BarGapLength
		{
			set
			{
				axisHor.GapLength = value;
			}
		}

		/// <summary>
		/// Applies one font size to both axes.
		/// </summary>
		public double AxisFontSize
		{
			set
			{
				axisHor.FontSize = value;
				axisVert.FontSize = value;
			}
		}

		public double LabelAngle
		{
			set
			{
				axisHor.LabelRotationAngle = value;
			}
		}

		/// <summary>
		/// Exposes the underlying chart for settings not wrapped here; its Series count also feeds
		/// HasData.
		/// </summary>
		public RadCartesianChart Chart
		{
			get
			{
				return graph;
			}
		}


		public BarGraph()
		{
			// legend.Items is replaced with a fresh collection, so each instance owns the one that
			// Legend returns.
			InitializeComponent();
			legend.Items = new LegendItemCollection();
		}

		/// <summary>
		/// Applies the stored legend state once the control is loaded; if neither property was set,
		/// the defaults None and false collapse the legend and give the chart the full grid.
		/// </summary>
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			ChangeLegendPosition(LegendPosition, ShowLegend);
		}

		private void UserControl_Unloaded(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// None is 0, which is also the default value of _legendPosition.
		/// </summary>
		public enum LegendPositionEnum
		{
			None = 0,
			Right = 1,
			Left = 2,
			Top = 3,
			Bottom = 4
		}

		/// <summary>
		/// Hides both axes and chartGrid without touching the series; ShowDecoration reverses it.
		/// </summary>
		public void CollapseDecoration()
		{
			axisHor.Visibility = Visibility.Collapsed;
			axisVert.Visibility = Visibility.Collapsed;
			chartGrid.Visibility = Visibility.Collapsed;
		}

		public void ShowDecoration()
		{
			axisHor.Visibility = Visibility.Visible;
			axisVert.Visibility = Visibility.Visible;
			chartGrid.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Empties the DataPoints of every series item and drops them, clears the list, the
		/// descriptors, the legend items and the annotations, then nulls the fields. The source
		/// must be read before seriesProvider is nulled. Afterwards any member that touches these
		/// fields, including HasData, the legend setters and the Loaded handler, throws
		/// NullReferenceException, so call it only when the control will not be used again.
		/// </summary>
		public void Destroy()
		{
			// A source of any other type skips the per-item cleanup, but the provider is still
			// cleared below.
			var seriesList = ((seriesProvider.Source) as ObservableCollection<NameValueTypeSeriesItem>);
			if (seriesList != null)
			{
				foreach (var item in seriesList)
				{
					item.DataPoints.Clear();
					item.DataPoints = null;
				}
				
				seriesList.Clear();
			}

			seriesProvider.SeriesDescriptors.Clear();
			seriesProvider.Source = null;
			seriesProvider = null;

			legend.Items.Clear();
			graph.Annotations.Clear();

			axisHor = null;
			axisVert = null;
			legend = null;
			graph = null;
		}

		/// <summary>
		/// Visibility is set from showLegend first, and then each case assigns grid cells; the None
		/// case collapses the legend whatever showLegend says. The legend takes one edge row or
		/// column, and the chart spans the remaining two, or all three for None.
		/// </summary>
		private void ChangeLegendPosition(LegendPositionEnum pos, bool showLegend)
		{
			if (showLegend)
				legend.Visibility = Visibility.Visible;
			else
				legend.Visibility = Visibility.Collapsed;

			switch (pos)
			{
				case LegendPositionEnum.None:
					legend.Visibility = Visibility.Collapsed;
					LegendOrientation = System.Windows.Controls.Orientation.Vertical;
					legend.SetValue(Grid.RowProperty, 1);
					legend.SetValue(Grid.RowSpanProperty, 1);
					legend.SetValue(Grid.ColumnProperty, 2);
					legend.SetValue(Grid.ColumnSpanProperty, 1);

					graph.SetValue(Grid.RowProperty, 0);
					graph.SetValue(Grid.RowSpanProperty, 3);
					graph.SetValue(Grid.ColumnProperty, 0);
					graph.SetValue(Grid.ColumnSpanProperty, 3);
					break;
				// For Right, the legend sits in column 2 across all rows, and the chart fills
				// columns 0 and 1.
				case LegendPositionEnum.Right:
					LegendOrientation = System.Windows.Controls.Orientation.Vertical;
					legend.SetValue(Grid.RowProperty, 0);
					legend.SetValue(Grid.RowSpanProperty, 3);
					legend.SetValue(Grid.ColumnProperty, 2);
					legend.SetValue(Grid.ColumnSpanProperty, 1);

					graph.SetValue(Grid.RowProperty, 0);
					graph.SetValue(Grid.RowSpanProperty, 3);
					graph.SetValue(Grid.ColumnProperty, 0);
					graph.SetValue(Grid.ColumnSpanProperty, 2);
					break;
				case LegendPositionEnum.Left:
					LegendOrientation = System.Windows.Controls.Orientation.Vertical;
					legend.SetValue(Grid.RowProperty, 0);
					legend.SetValue(Grid.RowSpanProperty, 3);
					legend.SetValue(Grid.ColumnProperty, 0);
					legend.SetValue(Grid.ColumnSpanProperty, 1);

					graph.SetValue(Grid.RowProperty, 0);
					graph.SetValue(Grid.RowSpanProperty, 3);
					graph.SetValue(Grid.ColumnProperty, 1);
					graph.SetValue(Grid.ColumnSpanProperty, 2);
					break;
				// Top and Bottom use a horizontal legend across all three columns, in row 0 or row
				// 2, with the chart in the other two rows.
				case LegendPositionEnum.Top:
					LegendOrientation = System.Windows.Controls.Orientation.Horizontal;
					legend.SetValue(Grid.RowProperty, 0);
					legend.SetValue(Grid.RowSpanProperty, 1);
					legend.SetValue(Grid.ColumnProperty, 0);
					legend.SetValue(Grid.ColumnSpanProperty, 3);

					graph.SetValue(Grid.RowProperty, 1);
					graph.SetValue(Grid.RowSpanProperty, 2);
					graph.SetValue(Grid.ColumnProperty, 0);
					graph.SetValue(Grid.ColumnSpanProperty, 3);
					break;
				case LegendPositionEnum.Bottom:
					LegendOrientation = System.Windows.Controls.Orientation.Horizontal;
					legend.SetValue(Grid.RowProperty, 2);
					legend.SetValue(Grid.RowSpanProperty, 1);
					legend.SetValue(Grid.ColumnProperty, 0);
					legend.SetValue(Grid.ColumnSpanProperty, 3);

					graph.SetValue(Grid.RowProperty, 0);
					graph.SetValue(Grid.RowSpanProperty, 2);
					graph.SetValue(Grid.ColumnProperty, 0);
					graph.SetValue(Grid.ColumnSpanProperty, 3);
					break;
			}
		}

		/// <summary>
		/// This is a registered dependency property with a default of Vertical, so the value set in
		/// ChangeLegendPosition takes part in WPF change notification and binding.
		/// </summary>
		internal static readonly System.Windows.DependencyProperty LegendOrientationProperty = DependencyProperty.Register(
			"LegendOrientation",
				typeof(Orientation),
				typeof(BarGraph),
				new FrameworkPropertyMetadata(System.Windows.Controls.Orientation.Vertical)
			);

		internal System.Windows.Controls.Orientation LegendOrientation
		{
			get
			{
				return (System.Windows.Controls.Orientation)this.GetValue(LegendOrientationProperty);
			}
			set
			{
				this.SetValue(LegendOrientationProperty, value);
			}
		}
	}
}
