using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;

using SolvoZo.Betta.Data;
using SolvoZo.Goldfish;
using SolvoZo.GUILibrary.Graphs;

namespace SolvoZo.Betta.GUI.Instrument
{
    /// <summary>
    /// Interaction logic for AuditStoreAnalysis.xaml
    /// </summary>
    public partial class AuditStoreAnalysis : System.Windows.Window
    {
        /// <summary>
        /// the main core
        /// </summary>
        private GoldfishCore core;
        /// <summary>
        /// the selected instrument
        /// </summary>
        private string instrument;
        /// <summary>
        /// the graph data
        /// </summary>
        private ObservableCollection<DateValueSeriesItem> graphData;

        /// <summary>
        /// Initializes a new instance of the <see cref="AuditStoreAnalysis"/> class.
        /// </summary>
        /// <param name="core">The main core.</param>
        /// <param name="instrument">The instrument.</param>
        public AuditStoreAnalysis(GoldfishCore core, string instrument)
        {
            // Both arguments are kept but nothing else in this window uses them yet; the chart
            // starts with an empty collection.
            InitializeComponent();
            // store the core and instrument
            this.core = core;
            // Bound once here, so any later item added to graphData shows up through the series
            // provider.
            this.instrument = instrument;
            // assign the graph data
            graphData = new ObservableCollection<DateValueSeriesItem>();
            // assign our graph data provider
            serieProvider.Source = graphData;
        }

        /// <summary>
        /// Handles the Click event of the btnAbnormal control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void btnAbnormal_Click(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Handles the Click event of the btnShutdown control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void btnShutdown_Click(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Handles the Click event of the btnUptime control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void btnUptime_Click(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Handles the Click event of the btnException control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void btnException_Click(object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// Handles the Loaded event of the Window control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
