/*
 * A WPF user control that collects measurement and marker objects into two separate item lists
 * declared in its XAML, with one add method for each kind.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Goldfish.Data;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace SolvoZo.AnalysisModules.ISO9612Module
{
    /// <summary>
    /// Lógica de interacción para DragDropAdornerMarkersControl.xaml
    /// </summary>
    public partial class DragDropAdornerMarkersControl : UserControl
    {
        public DragDropAdornerMarkersControl()
        {
            // This must run before either add method, because it creates the two lists from the
            // XAML.
            this.InitializeComponent();
        }

        internal void AddMeasurement(GoldfishMeasurement item)
        {
            // Each call appends one item, and repeated items are not filtered out.
            pnlMainMeas.Items.Add(item);
        }

        internal void AddMarker(Marker item)
        {
            pnlMainMark.Items.Add(item);
        }
    }

   
    
}
