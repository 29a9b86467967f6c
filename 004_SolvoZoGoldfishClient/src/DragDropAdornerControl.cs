/*
 * Holds a WPF user control that loads its XAML layout and appends goldfish measurements to the
 * items of pnlMain.
 */
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Goldfish.Data;

namespace SolvoZo.Goldfish.Client {
    /// <summary>
    /// Interaction logic for DragDropAdornerControl.xaml
    /// </summary>
    public partial class DragDropAdornerControl : UserControl {
        public DragDropAdornerControl() {
            InitializeComponent();
        }

        /// <summary>
        /// Relies on InitializeComponent having created pnlMain; items are appended in call order.
        /// </summary>
        internal void Add(GoldfishMeasurement item) {
            pnlMain.Items.Add(item);
        }
    }
}
