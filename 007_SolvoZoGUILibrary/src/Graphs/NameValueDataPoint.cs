/*
 * Plain data holders that feed the charts. A point is a name with a numeric value, and the
 * subclasses add either a single color or a bar fill, outline and outline thickness. Series items
 * group points under a name in an ObservableCollection that their constructors create, so points
 * can be added at once and changes to the collection can be observed. NameValueTypeSeriesItem is
 * the type BarGraph.Data takes, and it also carries a series Type and an outline brush.
 * Constructors that take System.Drawing colors convert them to WPF colors and keep the alpha.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolvoZo.GUILibrary.Graphs
{
	public class NameValueDataPoint : INotifyPropertyChanged
	{
		public string Name
		{
			get;
			set;
		}
		public double Value
		{
			get;
			set;
		}
		public event PropertyChangedEventHandler PropertyChanged;

		public NameValueDataPoint()
		{

		}

		public NameValueDataPoint(string name, double value)
		{
			Name = name;
			Value = value;
		}
	}

	public class NameValueColorDataPoint : NameValueDataPoint
	{
		/// <summary>
		/// Color used to color the point.
		/// </summary>
		public System.Windows.Media.Color Color
		{
			get;
			set;
		}
		public NameValueColorDataPoint()
		{

		}
		public NameValueColorDataPoint(string name, double value, System.Windows.Media.Color color)
			: base(name, value)
		{
			Color = color;
		}
		public NameValueColorDataPoint(string name, double value, System.Drawing.Color color)
			: base(name, value)
		{
			// Copies all four ARGB channels, so a translucent System.Drawing color stays
			// translucent.
			Color = System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B);
		}
	}

	public class NameValueBarDataPoint : NameValueDataPoint
	{
		/// <summary>
		/// Fill used to paint the Bar.
		/// </summary>
		public Brush Fill
		{
			get;
			set;
		}

		/// <summary>
		/// Border used to paint the Bar.
		/// </summary>
		public Brush Stroke
		{
			get;
			set;
		}

		/// <summary>
		/// The thickness of the Bar.
		/// </summary>
		public System.Windows.Thickness Thickness
		{
			get;
			set;
		}

		/// <summary>
		/// The default bar has a RoyalBlue fill, a transparent outline and zero thickness, so no
		/// border shows.
		/// </summary>
		public NameValueBarDataPoint()
		{
			Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.RoyalBlue);
			Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
			Thickness = new System.Windows.Thickness(0);
		}
		/// <summary>
		/// Stores the given brushes by reference, so passing one of BarGraph's static brushes
		/// shares it with every other point that uses it. The thickness becomes a uniform Thickness
		/// on all four sides; for example, 2 gives 2,2,2,2.
		/// </summary>
		public NameValueBarDataPoint(string name, double value, Brush fill, Brush stroke, int thickness)
			: base(name, value)
		{
			Fill = fill;
			Stroke = stroke;
			Thickness = new System.Windows.Thickness(thickness);
		}
		/// <summary>
		/// Each call makes new brushes, so points built this way never share a brush.
		/// </summary>
		public NameValueBarDataPoint(string name, double value, System.Windows.Media.Color fill, System.Windows.Media.Color stroke, int thickness)
			: base(name, value)
		{
			Fill = new System.Windows.Media.SolidColorBrush(fill);
			Stroke = new System.Windows.Media.SolidColorBrush(stroke);
			Thickness = new System.Windows.Thickness(thickness);
		}
		public NameValueBarDataPoint(string name, double value, System.Drawing.Color fill, System.Drawing.Color stroke, int thickness)
			: base(name, value)
		{
			Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(fill.A, fill.R, fill.G, fill.B));
			Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(stroke.A, stroke.R, stroke.G, stroke.B));
			Thickness = new System.Windows.Thickness(thickness);
		}
	}

	public class NameValueSeriesItem : INotifyPropertyChanged
	{
		public string Name
		{
			get;
			set;
		}
		public System.Collections.ObjectModel.ObservableCollection<NameValueDataPoint> DataPoints
		{
			get;
			set;
		}
		public event PropertyChangedEventHandler PropertyChanged;

		public NameValueSeriesItem()
		{
			DataPoints = new System.Collections.ObjectModel.ObservableCollection<NameValueDataPoint>();
		}
	}

	public class NameValueColorSeriesItem
	{
		public string Name
		{
			get;
			set;
		}
		public System.Collections.ObjectModel.ObservableCollection<NameValueColorDataPoint> DataPoints
		{
			get;
			set;
		}

		public NameValueColorSeriesItem()
		{
			DataPoints = new System.Collections.ObjectModel.ObservableCollection<NameValueColorDataPoint>();
		}
	}

	public class NameValueTypeSeriesItem
	{
		public string Name
		{
			get;
			set;
		}
		/// <summary>
		/// BarGraph.Destroy clears this collection and sets it to null, so an item must not be
		/// reused afterwards.
		/// </summary>
		public System.Collections.ObjectModel.ObservableCollection<NameValueBarDataPoint> DataPoints
		{
			get;
			set;
		}
		public Type SeriesType
		{
			get;
			set;
		}
		/// <summary>
		/// The constructor does not set this, so it stays null until it is assigned.
		/// </summary>
		public SolidColorBrush Stroke
		{
			get;
			set;
		}

		/// <summary>
		/// There is no parameterless constructor, so a series type must be given when the item is
		/// made.
		/// </summary>
		public NameValueTypeSeriesItem(Type seriesType)
		{
			DataPoints = new System.Collections.ObjectModel.ObservableCollection<NameValueBarDataPoint>();
			SeriesType = seriesType;
		}
	}

	public class XYSeriesItem : INotifyPropertyChanged
    {
        public string Name
        {
            get;
            set;
        }
        public System.Collections.ObjectModel.ObservableCollection<XYDataPoint> DataPoints
        {
            get;
            set;
        }
        public event PropertyChangedEventHandler PropertyChanged;

        public XYSeriesItem()
        {
            DataPoints = new System.Collections.ObjectModel.ObservableCollection<XYDataPoint>();
        }
    }

    public class XYColorSeriesItem
    {
        public string Name
        {
            get;
            set;
        }
        public System.Collections.ObjectModel.ObservableCollection<XYColorDataPoint> DataPoints
        {
            get;
            set;
        }

        public XYColorSeriesItem()
        {
            DataPoints = new System.Collections.ObjectModel.ObservableCollection<XYColorDataPoint>();
        }
    }
}
