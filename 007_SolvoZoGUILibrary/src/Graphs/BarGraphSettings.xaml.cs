/*
 * A modal settings dialog for a BarGraph. It shows localized labels and preloads the vertical
 * range and two highlight flags. On OK it writes a valid range back to the chart and stores the
 * flags, which the caller reads after DialogResult is true.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using SolvoZo.GUILibrary.Languages;
using SolvoZo.GUILibrary.Resources;

namespace SolvoZo.GUILibrary.Graphs
{
	/// <summary>
	/// Interaction logic for BarGraphSettings.xaml
	/// </summary>
	public partial class BarGraphSettings : Window
	{
		BarGraph chart;

		private bool _showHighest;
		/// <summary>
		/// Only the constructor and the OK handler set this; callers read it after the dialog
		/// closes.
		/// </summary>
		public bool ShowHighest
		{
			get
			{
				return _showHighest;
			}
			private set
			{
				_showHighest = value;
			}
		}

		private bool _showTone;
		public bool ShowTone
		{
			get
			{
				return _showTone;
			}
			private set
			{
				_showTone = value;
			}
		}

		public BarGraphSettings(BarGraph chart, bool showHighest, bool showTone)
		{
			InitializeComponent();
			this.chart = chart;
			this.Icon = BitmapFrame.Create(new System.Uri(ImageManager.GetPath("window")));
			this.Title = Languages.Language.ViewSettings;

			ShowHighest = showHighest;
			ShowTone = showTone;
			chkShowHighest.Content = Languages.Language.ShowHighest;
			chkShowTone.Content = Languages.Language.ShowTone;
			grpAxis.Header = Languages.Language.AxisSettings;
			grpHighlighting.Header = Languages.Language.Highlighting;
			lblMax.Content = Languages.Language.Maximum;
			lblMin.Content = Languages.Language.Minimum;
			btnOK.Content = Languages.Language.OK;
			chkShowHighest.IsChecked = ShowHighest;
			chkShowTone.IsChecked = ShowTone;

			numMax.Value = chart.Maximum;
			numMin.Value = chart.Minimum;
		}

		/// <summary>
		/// If either number box is cleared, Value is null and the dialog stays open
		/// without applying anything.
		/// </summary>
		private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			if (!numMin.Value.HasValue || !numMax.Value.HasValue)
				return;

			// The values pass through float before they reach the double axis properties, so they
			// carry float precision.
			float min = (float)numMin.Value.Value;
			float max = (float)numMax.Value.Value;

			// Reversed input is swapped, and equal input is widened by 20 on each side: min 50 and
			// max 50 become 30 and 70, so the axis never gets an empty range.
			if ( min > max)
			{
				float tmp = min;
				min = max;
				max = tmp;
			}
			else if (min == max)
			{
				min -= 20;
				max += 20;
			}

			chart.Minimum = min;
			chart.Maximum = max;

			ShowHighest = chkShowHighest.IsChecked.Value;
			ShowTone = chkShowTone.IsChecked.Value;

			DialogResult = true;
			Close();
		}
	}
}
