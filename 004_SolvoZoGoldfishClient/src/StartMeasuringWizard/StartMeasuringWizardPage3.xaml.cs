/*
 * Shows the interface-options wizard page, holding the shared wizard data and taking its title
 * from the Goldfish language resources; its Loaded handler has an empty body.
 */
using SolvoZo.Goldfish.Languages;
using System.Windows;
using System.Windows.Controls;


namespace SolvoZo.Goldfish.Client.StartMeasuringWizard
{
    /// <summary>
    /// Interaction logic for StartMeasuringWizardPage3.xaml
    /// </summary>
    public partial class StartMeasuringWizardPage3 : Page
    {
        StartMeasuringWizard.StartMeasWizardData data;

        public StartMeasuringWizardPage3(StartMeasuringWizard.StartMeasWizardData data)
        {
            InitializeComponent();

            this.data = data;
            this.Title = Goldfish.Languages.Language.InterfaceOptions;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
