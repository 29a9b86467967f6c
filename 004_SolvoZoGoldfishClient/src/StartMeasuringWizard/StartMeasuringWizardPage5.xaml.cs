/*
 * Shows the final wizard page, with a completion message and a save button labelled from the
 * Goldfish language resources. It holds both the shared data and the wizard itself; its Loaded and
 * save-click handlers have empty bodies.
 */
using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using Ionic.Zip;
using Newtonsoft.Json;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Goldfish.Languages;

namespace SolvoZo.Goldfish.Client.StartMeasuringWizard
{
    /// <summary>
    /// Interaction logic for StartMeasuringWizardPage5.xaml
    /// </summary>
    public partial class StartMeasuringWizardPage5 : Page
    {
        StartMeasuringWizard.StartMeasWizardData data;
        StartMeasuringWizard wizard;

        /// <summary>
        /// Built by page 2 after the selected instrument has been stored, so data.instrument is
        /// already set on the first selection.
        /// </summary>
        public StartMeasuringWizardPage5(StartMeasuringWizard.StartMeasWizardData data, StartMeasuringWizard wizard)
        {
            InitializeComponent();

            this.data = data;
            this.wizard = wizard;
            this.Title = Goldfish.Languages.Language.Finished;
            label1.Text = Goldfish.Languages.Language.InstrumentSetupComplete;
            btnSave.Content = Goldfish.Languages.Language.SaveInstrumentClose;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
