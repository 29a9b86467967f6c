/*
 * Builds the wizard page where the user picks Ln percentiles, frequency weighting, octave or
 * third-octave bands, overall Leq display and highest-sample display, and writes each choice into
 * the shared WizardControl.LnSettings object. The constructor fills the standard Ln tick list from
 * the Lns carried by the measurements, or from a fixed default set when none carry any.
 * GetChosenLns merges ticked and custom values into settings.ChosenLns and is called from most
 * edit handlers, but it does nothing until Page_Loaded sets loaded. The Calculate button rebuilds
 * the list once more and advances the wizard frame only when at least one Ln is chosen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Goldfish.Data;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;
using SolvoZo.GUILibrary.Resources;

namespace SolvoZo.AnalysisModules {
	/// <summary>
	/// Interaction logic for SetupPage.xaml
	/// </summary>
	public partial class SetupPage : Page {
		/// <summary>
		/// Shared with the wizard; every handler writes into this object rather than keeping its
		/// own copy of the choices.
		/// </summary>
		private WizardControl.LnSettings settings;
		/// <summary>
		/// Scratch list rebuilt by GetChosenLns on each call; it is cleared first, so values never
		/// accumulate across calls.
		/// </summary>
		private List<float> lnList = new List<float>();
		private List<ListTickbox> tickboxList = new List<ListTickbox>();
		/// <summary>
		/// Custom Ln rows bound to grdCustmLn1; each Value is rounded to one decimal when merged
		/// into lnList.
		/// </summary>
		private List<CustomLn> listOfCustom;
		private WizardControl wizard;
		private IList<GoldfishMeasurement> measurements;
		/// <summary>
		/// True until the first Page_Loaded finishes, so defaults are applied once and later visits
		/// keep the user's choices.
		/// </summary>
		private bool firstSetup = true;

		public SetupPage(WizardControl.LnSettings settings, DataManager dataManager, IList<GoldfishMeasurement> list, WizardControl wizard) {
			InitializeComponent();

			//Labels are in language files
			grpLnValues.Header = SolvoZo.AnalysisModules.Languages.Language.SelectLnValues;
			CalculationOptions.Title = SolvoZo.Goldfish.Languages.Language.CalculationOptions;
			grpCustomLns.Header = SolvoZo.Squid.Languages.Language.CustomLns;
			grpWeighting.Header = SolvoZo.AnalysisModules.Languages.Language.SelectFrequencyWeightingForSpectrum;
			rbNo.Content = SolvoZo.AnalysisModules.Languages.Language.NoFreqWeighting;
			grpOctaves.Header = SolvoZo.AnalysisModules.Languages.Language.Select11or13OctaveBands;
			rbOctave.Content = SolvoZo.AnalysisModules.Languages.Language._11OctaveBands;
			rbThird.Content = SolvoZo.AnalysisModules.Languages.Language._13OctaveBands;
			grpOverall.Header = SolvoZo.AnalysisModules.Languages.Language.ShowOverallLeq;
			rbOn.Content = Goldfish.Languages.Language.Yes;
			rbOff.Content = Goldfish.Languages.Language.No;
			rbOnHighest.Content = Goldfish.Languages.Language.Yes;
			rbOffHighest.Content = Goldfish.Languages.Language.No;
			grpHighest.Header = SolvoZo.AnalysisModules.Languages.Language.ShowHighestSampleForPeriod;
			btnCalculate.Content = SolvoZo.AnalysisModules.Languages.Language.Calculate;
			grpLeq.Header = SolvoZo.AnalysisModules.Languages.Language.SelectLeq;
			grpMax.Header = SolvoZo.AnalysisModules.Languages.Language.SelectLfmax;

			Resources.Add("AddNewLn", SolvoZo.Goldfish.Languages.Language.AddNewLn);
			Resources.Add("RemoveImage", new BitmapImage(new Uri(ImageManager.GetPath("remove"))));
			Resources.Add("RemoveText", SolvoZo.Goldfish.Languages.Language.Remove);

			listOfCustom = new List<CustomLn>();
			
			this.settings = settings;
			this.wizard = wizard;
			measurements = list;

			// Each Ln name in every measurement is reduced to its numeric index; measurements
			// whose Lns is null are skipped.
			var lns = new List<float>();
			foreach (var m in measurements)
				if (m.Lns != null)
					foreach (var ln in m.Lns)
						lns.Add(SolvoZo.Betta.Data.Calculation.CalcHelper.GetLnIndex(ln.Name));

			// Distinct keeps one tickbox per index even when several measurements share it; labels
			// are rebuilt as "L" plus the number, e.g. 90 gives "L90", which GetChosenLns parses
			// back.
			foreach (var ln in lns.Distinct())
				tickboxList.Add(new ListTickbox() { Selected = true, LnLabel = "L" + ln });

			// When no measurement carries Lns, a fixed default set is offered, all ticked.
			if (tickboxList.Count < 1) {
				tickboxList.Add(new ListTickbox() { Selected = true, LnLabel = "L1" });
				tickboxList.Add(new ListTickbox() { Selected = true, LnLabel = "L5" });
				tickboxList.Add(new ListTickbox() { Selected = true, LnLabel = "L10" });
				tickboxList.Add(new ListTickbox() { Selected = true, LnLabel = "L50" });
				tickboxList.Add(new ListTickbox() { Selected = true, LnLabel = "L90" });
				tickboxList.Add(new ListTickbox() { Selected = true, LnLabel = "L95" });
				tickboxList.Add(new ListTickbox() { Selected = true, LnLabel = "L99" });
			}
			// The highest-sample option is hidden for more than one measurement; setting the row
			// height to 0 also removes its space from the layout.
			if(measurements.Count > 1) {
				grdHighest.Visibility = Visibility.Hidden;
				rowHighest.Height = new GridLength(0);
			}
			lstStandardLns.ItemsSource = tickboxList;
		
			// loaded is still false here, so this call leaves settings.ChosenLns as it was.
			GetChosenLns();
			grdCustmLn1.ItemsSource = listOfCustom;
		}

		private bool loaded = false;

		/// <summary>
		/// Runs on every load of the page, including returns to it, so it resyncs the weighting
		/// radio buttons with settings each time.
		/// </summary>
		private void Page_Loaded(object sender, RoutedEventArgs e) {
			if (!loaded) {
				loaded = true;
			}
			//set the radiobuttons to the alteady selected value
			GetChosenLns();
			switch (settings.Weighting) {
				case FrequencyWeighting.Z:
					rbNo.IsChecked = true;
					break;
				case FrequencyWeighting.A:
					rbA.IsChecked = true;
					break;
				case FrequencyWeighting.C:
					rbC.IsChecked = true;
					break;
			}
			// Defaults are applied on the first load only; loaded is already true by now, so the
			// Checked handlers that guard on it do not return early for these assignments.
			if (firstSetup) {
				rbOctave.IsChecked = true;
				rbOn.IsChecked = true;
				rbOnHighest.IsChecked = true;
				settings.LfmaxChoice = "LAFMax";
				settings.LeqChoice = "LAeq";
				settings.recalculate = true;
			}
			firstSetup = false;
		}

		/// <summary>
		/// Rebuilds settings.ChosenLns from scratch: ticked labels lose their leading L and are
		/// parsed, custom values are added, then the list is sorted and deduplicated. Example:
		/// ticked L10 and L90 with a custom 10.04 give 10, 90, 10.0 after rounding, then 10, 10, 90
		/// sorted, and finally 10, 90.
		/// </summary>
		private void GetChosenLns() {
			if (loaded) {
				lnList.Clear();
				foreach (var i in tickboxList) {
					if (i.Selected)
						lnList.Add((float)Convert.ToDouble(i.LnLabel.TrimStart('L')));
				}
				getCustomLnsAndAddToList();
				lnList.Sort();
				var newList = new List<float>();
				foreach (var i in lnList.Distinct())
					newList.Add(i);
				// A new list is assigned, so anything holding the previous ChosenLns keeps its old
				// contents.
				settings.ChosenLns = newList;
			}
		}

		#region settings
		/// <summary>
		/// Returns until the page has loaded; Page_Loaded sets the matching button from settings.
		/// </summary>
		private void rbNo_Checked(object sender, RoutedEventArgs e) {
			if (!loaded)
				return;
			settings.Weighting = FrequencyWeighting.Z;
		}

		private void rbA_Checked(object sender, RoutedEventArgs e) {
			settings.Weighting = FrequencyWeighting.A;
		}

		private void rbC_Checked(object sender, RoutedEventArgs e) {
			settings.Weighting = FrequencyWeighting.C;
		}

		private void lstStandardLns_Checked(object sender, RoutedEventArgs e) {
			GetChosenLns();
		}
		private void lstStandardLns_Unchecked(object sender, RoutedEventArgs e) {
			GetChosenLns();
		}

		private void rbOctave_Checked(object sender, RoutedEventArgs e) {
			if (!loaded)
				return;
			settings.OctavesOrThirds = OctavesOrThirds.Octaves;
		}

		private void rbThird_Checked(object sender, RoutedEventArgs e) {
			settings.OctavesOrThirds = OctavesOrThirds.Thirds;
		}

		private void rbOn_Checked(object sender, RoutedEventArgs e) {
			if (!loaded)
				return;
			settings.ShowOverall = true;
		}

		private void rbOff_Checked(object sender, RoutedEventArgs e) {
			settings.ShowOverall = false;
		}

		private void rbOnHighest_Checked(object sender, RoutedEventArgs e) {
			if (!loaded)
				return;
			settings.ShowMax = true;
		}

		private void rbOffHighest_Checked(object sender, RoutedEventArgs e) {
			settings.ShowMax = false;
		}
		#endregion

		public enum OctavesOrThirds { Octaves, Thirds };

		#region Custom Ln grid management
		/// <summary>
		/// the new custom Ln created by the 'new row' row as the user starts to enter data but before it is committed
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void grdCustmLn1_AddingNewDataItem(object sender, GridViewAddingNewEventArgs e) {
			// New rows start with value 50 and name index 1.
			e.NewObject = new CustomLn(1, 50f);
			GetChosenLns();
		}
		
		private void grdCustmLn1_CellEditEnded(object sender, GridViewCellEditEndedEventArgs e) {
		}

		private void num1_ValueChanged_1(object sender, RadRangeBaseValueChangedEventArgs e) {
			var num = (RadNumericUpDown)sender;
			LnValue.DataContext = num.Value;
			GetChosenLns();
		}

		private void num1_LostFocus(object sender, RoutedEventArgs e) {
			((RadNumericUpDown)sender).ShowButtons = false;
			GetChosenLns();
		}

		private void num1_GotFocus(object sender, RoutedEventArgs e) {
			((RadNumericUpDown)sender).ShowButtons = true;
			GetChosenLns();
		}

		/// <summary>
		/// Commits any row being edited before removing the row bound to this button, then rebuilds
		/// the chosen Lns.
		/// </summary>
		private void Button_Click_1(object sender, RoutedEventArgs e) {
			var btn = (Button)sender;
			var customLn = btn.DataContext;
			var grid = btn.ParentOfType<RadGridView>();

			if (grid.RowInEditMode != null) {
				grid.RowInEditMode.CommitEdit();
			}
			grdCustmLn1.CanUserInsertRows = true;
			grdCustmLn1.Items.Remove(customLn);
			GetChosenLns();
		}

		/// <summary>
		/// Appends custom values rounded to one decimal; the caller sorts again afterwards.
		/// </summary>
		private void getCustomLnsAndAddToList() {
			foreach (var i in listOfCustom) {
				lnList.Add((float)Math.Round(i.Value,1));
			}
			lnList.Sort();
		}
		#endregion

		private void btnCalculate_Click(object sender, RoutedEventArgs e) {
			// Commits a half-entered custom value so it is included in the list built next.
			grdCustmLn1.CommitEdit();
			GetChosenLns();
			// With nothing chosen the user sees a warning and the wizard stays on this page.
			if(settings.ChosenLns.Count > 0) {
				settings.recalculate = true;
				wizard.fraPages.GoForward();
			} else {
				MessageBox.Show(SolvoZo.AnalysisModules.Languages.Language.SelectAtLeastOneLnValue, "NoiseTools", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
		}

		private void Leqs_DropDownClosed(object sender, EventArgs e) {
			if (!loaded) return;
			// Stores the displayed item's text; the cast assumes the combo items are strings.
			settings.LeqChoice = (string)cbLeqs.SelectionBoxItem;
		}

		private void LFMaxs_DropDownClosed(object sender, EventArgs e) {
			if (!loaded) return;
			settings.LfmaxChoice = (string)cbLFMaxs.SelectionBoxItem;
		}
	}

	public class ListTickbox {
		public bool Selected { get; set; }
		public string LnLabel { get; set; }
	}
	public class CustomLn {
		string name;
		float value;
		public string Name { 
			get { return "L "; }
			set { name = "L"; }
		}
		public float Value {
			get { return value; }
			set { this.value = value; }
		}
		public CustomLn(int num, float value) {
			name = "Ln" + (7 + num).ToString();
			this.value = value;
		}

		public override string ToString() {
			return name + ": " + value;
		}
	}
}
