/*
 * Holds a GoldfishCore and one instrument name in fields, and backs the chart's series provider
 * with a date-value collection.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.GUILibrary.Helper;
using Telerik.Windows.Controls;
using SolvoZo.GUILibrary.Graphs;
using SolvoZo.Goldfish.Instrument;
using SolvoZo.Betta.Instrument;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta;
using Telerik.Windows.Data;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for AuditStore_Analysis.xaml
    /// </summary>
    public partial class AuditStoreAnalysis : Window
    {
        GoldfishCore core;
        string instrument;
        /// <summary>
        /// This starts empty. It is an ObservableCollection set as the provider source, so items
        /// added later show in the series without rebinding.
        /// </summary>
        private ObservableCollection<DateValueSeriesItem> graphData;

        /// <summary>
        /// The core and instrument are only stored here; nothing is read from the instrument during
        /// construction.
        /// </summary>
        public AuditStoreAnalysis(GoldfishCore core, string instrument)
        {
            InitializeComponent();
            this.core = core;
            this.instrument = instrument;

            //prepare graphdata
            graphData = new ObservableCollection<DateValueSeriesItem>();
            // This must come after InitializeComponent, which creates serieProvider from the XAML.
            serieProvider.Source = graphData;
        }

        private void btnAbnormal_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btnShutdown_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnUptime_Click(object sender, RoutedEventArgs e)
        {
        }

        private void btnException_Click(object sender, RoutedEventArgs e)
        {
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
