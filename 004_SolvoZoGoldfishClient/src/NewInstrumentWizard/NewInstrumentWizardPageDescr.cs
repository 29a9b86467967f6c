/*
 * Lets the user type an instrument description and save the new instrument. The text box is filled
 * from the shared WizardData when the page loads, and every edit is copied straight back. The data
 * therefore holds the current text at all times, and the save button only has to call the wizard's
 * SaveClose.
 */
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Goldfish.Languages;
namespace SolvoZo.Goldfish.Client.NewInstrumentWizard
{
    public partial class NewInstrumentWizardPageDescr : Page
    {
        private NewInstrumentWizard.WizardData data;
        private NewInstrumentWizard wizard;

        public NewInstrumentWizardPageDescr(NewInstrumentWizard.WizardData data, NewInstrumentWizard wizard)
        {
            this.InitializeComponent();
            this.data = data;
            this.wizard = wizard;

            this.Title = Languages.Language.Finished;
            this.lblDescription.Text = Languages.Language.EnterDescription;
            this.lblSetupComplete.Text = Languages.Language.InstrumentSetupComplete;
            this.btnSave.Content = Languages.Language.SaveInstrumentClose;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Setting Text here raises TextChanged, which writes the same string back to data.
            this.txtDescription.Text = this.data.description;
        }

        private void txtDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            data.description = this.txtDescription.Text;
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is copied before saving, because TextChanged has already stored each edit in
            // data.
            wizard.SaveClose();
        }
    }
}
