using SolvoZo.Betta.Data;
using SolvoZo.Goldfish.Data;
using SolvoZo.Goldfish.Languages;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace SolvoZo.Goldfish.Client
{
	/// <summary>
	/// Interaction logic for GroupPreview.xaml
	/// </summary>
	public partial class GroupPreview : UserControl
	{
		private GoldfishCore core;
		private GoldfishGroup group;
		private IList<GoldfishMeasurement> measurements;
		private readonly List<UIElement> rowControls = new List<UIElement>();

		public GroupPreview()
		{
			this.InitializeComponent();
			label1.Content = Squid.Languages.Language.Name;
			label2.Content = Squid.Languages.Language.Notes;
		}

		public GroupPreview(GoldfishCore core, GoldfishGroup group, IList<GoldfishMeasurement> measurements)
			: this()
		{
			Load(core, group, measurements);
		}

		public void Load(GoldfishCore core, GoldfishGroup group, IList<GoldfishMeasurement> measurements)
		{
			this.core = core;
			this.group = group;
			this.measurements = measurements;

			// The preview is filled only when core, group and measurements are all set, so the
			// properties can be assigned in any order.
			if (this.core == null || this.group == null || this.measurements == null)
				return;

			lblName.Text = this.group.Name;
			// Notes are converted with ToString, so a null Notes value throws here.
			lblNotes.Text = this.group.Notes.ToString();
			imgType.Source = new BitmapImage(new Uri(this.group.ImagePath));

			

			// Only the first ten measurements are shown, one for each row defined in gridList.
			// Rows added by an earlier Load are removed first.
			foreach (UIElement old in rowControls)
				gridList.Children.Remove(old);
			rowControls.Clear();
			for (int i = 0; i < 10 && i < measurements.Count; i++)
			{
				Image img = new Image();
				img.Source = new BitmapImage(new Uri(measurements[i].ImagePath));

				int pos = i;
				img.SetValue(Grid.RowProperty, pos);
				img.SetValue(Grid.ColumnProperty, 0);
				gridList.Children.Add(img);
				rowControls.Add(img);

				

				Label lbl = new Label();				
				lbl.Content = measurements[i].Name;
				lbl.Padding = new Thickness(3);
				lbl.SetValue(Grid.RowProperty, pos);
				lbl.SetValue(Grid.ColumnProperty, 1);
				gridList.Children.Add(lbl);
				rowControls.Add(lbl);

				lbl = new Label();
				lbl.Content = measurements[i].StartTime;
				lbl.Padding = new Thickness(3);
				lbl.SetValue(Grid.RowProperty, pos);
				lbl.SetValue(Grid.ColumnProperty, 2);
				gridList.Children.Add(lbl);
				rowControls.Add(lbl);
			}
		}

		/// <summary>
		/// Handles the Loaded event of the UserControl control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
		}

		public GoldfishCore Core
		{
			get { return (GoldfishCore)GetValue(CoreProperty); }
			// The change callback also assigns this property, so Load can run twice for one
			// change.
			set {
				SetValue(CoreProperty, value);
				// Load is given the core passed in together with the stored group and measurements
				// fields, not the dependency property values.
				Load(value, group, measurements);
			}
		}
		 
		// Using a DependencyProperty as the backing store for Core. This enables animation, styling, binding, etc...
		private static DependencyProperty CoreProperty =
		DependencyProperty.Register("Core", typeof(GoldfishCore),
			typeof(GroupPreview), new UIPropertyMetadata(null, new PropertyChangedCallback(CoreChangedCallBack)));
		private static void CoreChangedCallBack(DependencyObject obj,
			DependencyPropertyChangedEventArgs args)
		{
			((GroupPreview)obj).Core = (GoldfishCore)args.NewValue;
		}

		public GoldfishGroup Group
		{
			get { return (GoldfishGroup)GetValue(GroupProperty); }
			set {
				SetValue(GroupProperty, value); 
				Load(core, value, measurements);
			}
		}

		// Using a DependencyProperty as the backing store for Group.  This enables animation, styling, binding, etc...
		private static DependencyProperty GroupProperty =
		DependencyProperty.Register("Group", typeof(GoldfishGroup),
			typeof(GroupPreview), new UIPropertyMetadata(null, new PropertyChangedCallback(GroupChangedCallBack)));
		private static void GroupChangedCallBack(DependencyObject obj,
			DependencyPropertyChangedEventArgs args)
		{
			((GroupPreview)obj).Group = (GoldfishGroup)args.NewValue;
		}

		public IList<GoldfishMeasurement> Measurements
		{
			get { return (IList<GoldfishMeasurement>)GetValue(MeasurementsProperty); }
			set {
				SetValue(MeasurementsProperty, value); 
				Load(core, group, value);
			}
		}

		// Using a DependencyProperty as the backing store for Measurements.  This enables animation, styling, binding, etc...
		private static DependencyProperty MeasurementsProperty =
		DependencyProperty.Register("Measurements", typeof(IList<GoldfishMeasurement>),
			typeof(GroupPreview), new UIPropertyMetadata(null, new PropertyChangedCallback(MeasurementsChangedCallBack)));
		private static void MeasurementsChangedCallBack(DependencyObject obj,
			DependencyPropertyChangedEventArgs args)
		{
			((GroupPreview)obj).Measurements = (IList<GoldfishMeasurement>)args.NewValue;
		}
	}
}
