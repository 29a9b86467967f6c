/*
 * Provides the row types shown in the control's grid lists, a mouse handler that reshows marker
 * totals, a factory for measurement reports, and a style selector that colors octave grid cells.
 * The selector reads per-column flags from each OctaveListItem row: OrangeRed marks a highest
 * value, DodgerBlue marks a tone, and a split gradient marks both.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SolvoZo.Betta;
using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using static SolvoZo.Betta.Data.Calculation.OctaveHelper;
using System.Windows.Media;
using SolvoZo.Goldfish.Report;
using SolvoZo.Betta.Report;
using Telerik.Windows.Controls.GridView;
using SolvoZo.Goldfish.Data;
using System.ComponentModel;
using System.Security.Cryptography.X509Certificates;
using ManagedCuda.BasicTypes;

namespace SolvoZo.Goldfish.Client.Measurement
{
    /// <summary>
    /// Interaction logic for MeasurementControl.xaml
    /// </summary>
    public partial class MeasurementControl : UserControl
    {

        //Simple class used to show a data type and value on the list control


        public class SimpleListItem
        {
            /// <summary>
            /// Backing field for IsHighest; it starts false, so a row is unmarked until a caller
            /// sets it.
            /// </summary>
            private bool isHighest = false;
            public string Type { get; set; } = "";
            public Object Value { get; set; } = "";
            public string Units { get; set; } = "";
            public string Category { get; set; } = "";
            public bool IsHighest
            {
                get { return isHighest; }
                set { isHighest = value; }
            }
        }
        public class OctaveListItem : SimpleListItem
        {
            /// <summary>
            /// The extra column values start as an empty string rather than null, matching the base
            /// class's defaults.
            /// </summary>
            public Object A { get; set; } = "";
            public Object C { get; set; } = "";

            /// <summary>
            /// IsTone and IsHighest drive the row's default cells, IsToneA and IsHighestA drive
            /// column "A", and column "C" has only a highest flag.
            /// </summary>
            public bool IsTone { get; set; }
            public bool IsHighestA { get; set; }
            public bool IsToneA { get; set; }
            public bool IsHighestC { get; set; }
        }


        private delegate void SetOctavePos(double pos);


        /// <summary>
        /// Shows the marker totals only for a released left button on an event that earlier
        /// handlers have already marked as handled.
        /// </summary>
        private void MarkersTotals_MouseButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs args) { if (args.ButtonState == System.Windows.Input.MouseButtonState.Released && args.ChangedButton == System.Windows.Input.MouseButton.Left && args.Handled) { this.ShowMarkersListTotals(); } }





        /// <summary>
        /// Local wrapper to conform with requisite delegate in GridViewBaseControl
        /// </summary>
        private ReportGenerator CreateReportGenerator(string name)
        {
            // Each call builds a new generator from the given name and this control's core field.
            return new MeasurementReportGenerator(name, core);
        }
    }

    /// <summary>
    /// Adds color based on IsHighest property
    /// </summary>
    class HighestToneCellStyleSelector : StyleSelector
    {
        public override Style SelectStyle(object item, DependencyObject container)
        {
            // Any other item, or a container that is not a Telerik grid cell, gets the base
            // selector's style.
            if (item is MeasurementControl.OctaveListItem && container is Telerik.Windows.Controls.GridView.GridViewCell)
            {
                bool highest = false;
                bool tone = false;
                // The flags are chosen by the column's UniqueName. Column "C" never sets tone, so
                // its cells can only be plain or OrangeRed.
                if (((Telerik.Windows.Controls.GridView.GridViewCell)container).Column.UniqueName == "A")
                {
                    highest = ((MeasurementControl.OctaveListItem)item).IsHighestA;
                    tone = ((MeasurementControl.OctaveListItem)item).IsToneA;
                }
                else if (((Telerik.Windows.Controls.GridView.GridViewCell)container).Column.UniqueName == "C")
                {
                    highest = ((MeasurementControl.OctaveListItem)item).IsHighestC;
                }
                else
                {
                    highest = ((MeasurementControl.OctaveListItem)item).IsHighest;
                    tone = ((MeasurementControl.OctaveListItem)item).IsTone;
                }

                // create a new style instead of modifying the container style
                Style cellStyle = new Style();
                // The setters below target GridViewCell.BackgroundProperty, so the style is typed
                // to that cell class.
                cellStyle.TargetType = typeof(Telerik.Windows.Controls.GridView.GridViewCell);

                // base the new style on the original container style
                cellStyle.BasedOn = ((FrameworkElement)container).TryFindResource("GridViewCellStyle") as Style;

                //Set foreground and background color
                if (highest && tone)
                {
                    // The gradient runs left to right along the vertical middle. With stops at
                    // 0.45 and 0.55, the left 45% is OrangeRed, the right 45% is DodgerBlue, and
                    // they blend over the middle 10%.
                    var brush = new LinearGradientBrush
                    {
                        StartPoint = new Point(0, 0.5),
                        EndPoint = new Point(1, 0.5),
                    };
                    brush.GradientStops.Add(new GradientStop(Colors.OrangeRed, 0.45));
                    brush.GradientStops.Add(new GradientStop(Colors.DodgerBlue, 0.55));

                    // friendly tip to have better performance:
                    brush.Freeze();
                    cellStyle.Setters.Add(new Setter(Telerik.Windows.Controls.GridView.GridViewCell.BackgroundProperty, brush));
                }
                else if (highest)
                {
                    cellStyle.Setters.Add(new Setter(Telerik.Windows.Controls.GridView.GridViewCell.BackgroundProperty, System.Windows.Media.Brushes.OrangeRed));
                }
                else if (tone)
                {
                    cellStyle.Setters.Add(new Setter(Telerik.Windows.Controls.GridView.GridViewCell.BackgroundProperty, System.Windows.Media.Brushes.DodgerBlue));
                }

                // When neither flag is set, the style has no setters and only carries its BasedOn
                // style, which is null if the resource lookup failed.
                return cellStyle;
            }
            return base.SelectStyle(item, container);
        }
    }
}
