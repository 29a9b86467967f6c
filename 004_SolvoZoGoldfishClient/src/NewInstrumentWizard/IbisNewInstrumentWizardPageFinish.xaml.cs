/*
 * Final wizard page. Refresh lists every used slot that answers: a first-run instrument with its
 * chosen integrator, and any other instrument as already configured. The save button hands off to
 * the wizard's SaveClose.
 */
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Instrument;
using SolvoZo.Goldfish.Languages;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using xLanguage = SolvoZo.Goldfish.Languages.Language;

namespace SolvoZo.Goldfish.Client.NewInstrumentWizard
{
	public partial class IbisNewInstrumentWizardPageFinish : Page
	{
		IbisNewInstrumentWizard.WizardData data;
		IbisNewInstrumentWizard wizard;

		public IbisNewInstrumentWizardPageFinish(IbisNewInstrumentWizard.WizardData data, IbisNewInstrumentWizard wizard)
		{
			InitializeComponent();

			this.data = data;
			this.wizard = wizard;

			Title = xLanguage.Finished;
			lblSetupComplete.Text = xLanguage.InstrumentSetupCompleteIbis;
			btnSave.Content = xLanguage.SaveInstrumentClose;
		}

		/// <summary>
		/// Called by the wizard each time this page is shown while browsing, so the list reflects
		/// the latest choices; a slot that throws CommunicationException is left out.
		/// </summary>
		public void Refresh()
		{
			lstConfirm.Items.Clear();
			for (int slot = 1; slot <= wizard.Container.MaxSlotCount; slot++)
			{
				try
				{
					if (wizard.Container.Slots.Contains(slot))
					{
						InstrumentBase inst = wizard.Container.GetInstrument(slot);
						SLM slm = inst as SLM;
						if (slm.FirstRun)
						{
							if(data.integrators.ContainsKey(slot))
							lstConfirm.Items.Add(inst.Name + " - " + data.integrators[slot]);
						}
						else
						{
							lstConfirm.Items.Add(inst.Name + " - " + xLanguage.AlreadyConfigured);
						}
					}
				}
				catch(CommunicationException)
				{

				}
			}
		}

		private void btnSave_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			wizard.SaveClose();
		}

	}
}
