/*
 * Lists the instruments connected when the page is constructed. Selecting one stores it in the
 * shared wizard data, appends pages 3 to 5 on the first selection, and restarts preloading so
 * those pages can be reached. With exactly one instrument, the first load selects it and advances
 * automatically.
 */
using SolvoZo.Betta;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Squid.Languages;

namespace SolvoZo.Goldfish.Client.StartMeasuringWizard
{
    /// <summary>
    /// Interaction logic for StartMeasuringWizardPage2.xaml
    /// </summary>
    public partial class StartMeasuringWizardPage2 : Page
    {
        StartMeasuringWizard.StartMeasWizardData data;
        StartMeasuringWizard wizard;
        SolvoZo.Betta.Instrument.SLM[] instruments;
        bool loaded;
        bool pagesAdded;

        public StartMeasuringWizardPage2(StartMeasuringWizard.StartMeasWizardData data, StartMeasuringWizard wizard, GoldfishCore core)
        {
            InitializeComponent();

            this.data = data;
            this.wizard = wizard;
            // The instrument array is read once here and is also the list's item source.
            this.instruments = core.ConnectedInstrumentsList;
            this.Title = SolvoZo.Squid.Languages.Language.Instrument;
            lblSelectInstrument.Text = SolvoZo.Squid.Languages.Language.SelectInstrument;
            lstInstrument.ItemsSource = instruments;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // With no instruments the list stays empty and the wizard remains on this page.
            if (instruments.Length != 0)
            {
                if (instruments.Length == 1)
                {
                    // Loaded can fire again when the page is revisited, so the flag limits
                    // auto-selection to the first load.
                    if (!loaded)
                    {
                        // Setting SelectedIndex raises SelectionChanged, which stores the
                        // instrument and appends the further pages.
                        lstInstrument.SelectedIndex = 0;
                        wizard.GoForward();
                        loaded = true;
                    }
                }
            }
        }

        private void lstInstrument_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            data.instrument = (SolvoZo.Betta.Instrument.SLM)this.lstInstrument.SelectedItem;

            // The following three pages are appended only on the first selection change; they
            // share the same data object, so later selections are visible to them.
            if (!pagesAdded)
            {
                wizard.AddPage(new StartMeasuringWizardPage3(data));
                wizard.AddPage(new StartMeasuringWizardPage4(data));
                wizard.AddPage(new StartMeasuringWizardPage5(data, wizard));
                pagesAdded = true;
            }

            // With five pages, this preloads indexes 2, 3 and 4, rewinds, and steps forward once
            // to the second journal entry.
            wizard.PreloadPages(2, 1);
        }
    }
}
