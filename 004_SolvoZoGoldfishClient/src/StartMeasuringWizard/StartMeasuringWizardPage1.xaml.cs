/*
 * Shows the first wizard page, keeping the wizard's shared data object and taking its title from
 * the language resources; its Loaded handler has an empty body.
 */
using SolvoZo.Betta;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Squid.Languages;

namespace SolvoZo.Goldfish.Client.StartMeasuringWizard
{
    /// <summary>
    /// Interaction logic for StartMeasuringWizardPage1.xaml
    /// </summary>
    public partial class StartMeasuringWizardPage1 : Page
    {
        StartMeasuringWizard.StartMeasWizardData data;

        public StartMeasuringWizardPage1(StartMeasuringWizard.StartMeasWizardData data)
        {
            InitializeComponent();

            this.data = data;
            // The title comes from the language resources rather than fixed text.
            this.Title = SolvoZo.Squid.Languages.Language.StartAction;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
