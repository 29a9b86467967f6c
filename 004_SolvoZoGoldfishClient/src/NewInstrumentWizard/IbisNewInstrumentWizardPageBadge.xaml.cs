/*
 * Edits one first-run instrument's description and integrator quick setting. Every change is
 * written straight into the shared WizardData under this page's slot, where the wizard's save
 * reads it. The controls are filled from WizardData only on the first Loaded event.
 */
using SolvoZo.Betta.Instrument;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using xLanguage = SolvoZo.Goldfish.Languages.Language;

namespace SolvoZo.Goldfish.Client.NewInstrumentWizard
{
	public partial class IbisNewInstrumentWizardPageBadge : Page
	{
		/// <summary>
		/// Choices offered in the combo box; Custom is added only for an instrument already set to
		/// Custom.
		/// </summary>
		private static readonly string[] QUICK_SETTINGS = new string[] {"ISO LAeq/LCeq", "OSHA HC/PEL/ACGIH", "OSHA", "MSHA HC/PEL", "ISO LAeq/LZPeak", "LAeq/OSHA Canada", "ISO/OSHA/ACGIH", "OSHA dBA+dBC"};
		IbisNewInstrumentWizard.WizardData data;
		int slot;
		InstrumentBase instrument;
		bool loaded = false;

		public int Slot
		{
			get
			{
				return slot;
			}
		}

		public IbisNewInstrumentWizardPageBadge(IbisNewInstrumentWizard.WizardData data, int slot, InstrumentBase instrument)
		{
			InitializeComponent();

			this.data = data;
			this.slot = slot;
			this.instrument = instrument;

			Title = instrument.Name;
			lblDescription.Text = xLanguage.EnterDescription;
			lblquick.Text = xLanguage.SelectIntegrators;
			lblCustomSettings.Text = xLanguage.CustomIntegratorsAvailable;

			foreach(string setting in QUICK_SETTINGS)
			{
				cmbQuickSetting.Items.Add(setting);
			}
		}

		/// <summary>
		/// Loaded can fire again each time the frame returns to this page; the flag keeps later
		/// loads from resetting edits. Setting the controls raises their change handlers, so a
		/// preselected default integrator replaces the instrument's own value in data.integrators.
		/// </summary>
		private void Page_Loaded(object sender, RoutedEventArgs e)
		{
			if(loaded)
			{
				return;
			}

			txtDescription.Text = data.descriptions[slot];
			if (data.integrators[slot] == xLanguage.Custom)
			{
				cmbQuickSetting.Items.Add(xLanguage.Custom);
				cmbQuickSetting.SelectedItem = xLanguage.Custom;
			}
			else
			{
				if(!string.IsNullOrEmpty(data.defaultIntegrator) && QUICK_SETTINGS.Contains(data.defaultIntegrator))
				{
					cmbQuickSetting.SelectedItem = data.defaultIntegrator;
				}
				else
				{
					cmbQuickSetting.SelectedItem = data.integrators[slot];
				}
			}

			loaded = true;
		}

		private void txtDescription_TextChanged(object sender, TextChangedEventArgs e)
		{
			data.descriptions[slot] = txtDescription.Text;
		}


		private void cmbQuickSetting_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			data.integrators[slot] = cmbQuickSetting.SelectedItem.ToString();
		}
	}
}
