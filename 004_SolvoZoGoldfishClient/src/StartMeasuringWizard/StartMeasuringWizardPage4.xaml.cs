/*
 * Shows the measurement-options wizard page, holding the shared wizard data and taking its title
 * from the Goldfish language resources; its Loaded handler has an empty body.
 */
using SolvoZo.Betta;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Goldfish.Languages;

namespace SolvoZo.Goldfish.Client.StartMeasuringWizard
{
    /// <summary>
    /// Interaction logic for StartMeasuringWizardPage4.xaml
    /// </summary>
    public partial class StartMeasuringWizardPage4 : Page
    {
        StartMeasuringWizard.StartMeasWizardData data;

        public StartMeasuringWizardPage4(StartMeasuringWizard.StartMeasWizardData data)
        {
            InitializeComponent();

            this.data = data;
            this.Title = Goldfish.Languages.Language.MeasurementOptions;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
