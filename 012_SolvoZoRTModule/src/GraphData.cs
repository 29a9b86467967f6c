using System.Windows.Media;

// Specify the namespaces this is to be used in
namespace SolvoZo.RTModule
{
    //
    // Description:
    //     Holds all relavent plot data
    //
    public class GraphData
    {
        //
        // Summary:
        //     Contains the elemnets of the object in the plot
        private SolidColorBrush colour;

        //
        // Summary:
        //     Used to contain the Th payload
        public Telerik.Windows.Controls.ChartView.ScatterLineSeries Th { get; set; }
        //
        // Summary:
        //     Used to contain the T20 payload
        public Telerik.Windows.Controls.ChartView.ScatterLineSeries T20 { get; set; }
        //
        // Summary:
        //     Used to contain the T30 payload
        public Telerik.Windows.Controls.ChartView.ScatterLineSeries T30 { get; set; }
        //
        // Summary:
        //     Name
        public string Name { get; set; } = "";
        //
        // Summary:
        //     Name Used for display
        public string Display { get; set; } = "";
        //
        // Summary:
        //     Flag to display Th Plot
        public bool ShowT { get; set; }
        //
        // Summary:
        //     T20 Total reading
        public float? T20Total { get; set; }
        //
        // Summary:
        //     T30 Total reading
        public float? T30Total { get; set; }
        //
        // Summary:
        //     T6020 Total representation
        public float? T6020Total { get; set; }
        //
        // Summary:
        //     T6030Total Total representation
        public float? T6030Total { get; set; }
        //
        // Summary:
        //     T20 Uncertainty
        public float? T20Uncertanty { get; set; }
        //
        // Summary:
        //     T30 Uncertainty
        public float? T30Uncertanty { get; set; }
        //
        // Summary:
        //     Source Data
        public float? Source { get; set; }
        //
        // Summary:
        //     Background Data
        public float? Background { get; set; }
        //
        // Summary:
        //     Receiver colour of plot
        public System.Drawing.Color RColour { get; set; }
        //
        // Summary:
        //     Flag to indicate time history
        public bool HasTimeHistory { get; set; }
        //
        // Summary:
        //     Flag to indicate if the T20 value is reliable
        public bool T20Reliable { get; set; }
        //
        // Summary:
        //     Flag to indicate if the T30 value is reliable
        public bool T30Reliable { get; set; }
        //
        // Summary:
        //     Contains the colour of the plot
        public SolidColorBrush Colour
        {
            get
            {
                return colour;
            }
            set
            {
                // Keeps RColour in step with the brush so WinForms drawing code sees the same
                // colour; a null brush throws here before either field changes.
                System.Windows.Media.Color temp = value.Color;
                // Copies all four channels including alpha, so a translucent brush gives a
                // translucent RColour.
                RColour = System.Drawing.Color.FromArgb(temp.A, temp.R, temp.G, temp.B);
                colour = value;
            }
        }

        //
        // Summary:
        //     Default initialisation of the class
        public GraphData() { }

        //
        // Summary:
        //     Creates a new instance of the Graph data object
        public GraphData(string type, string display, bool timeHist)
        {
            // Name is the lookup key for the series; Display is only the label and defaults to
            // Name in the two-argument constructor.
            this.Name = type;
            this.Display = display;
            this.HasTimeHistory = timeHist;
        }

        //
        // Summary:
        //     Intializes a new instance of the class
        public GraphData(string type, bool timeHist) : this(type, type, timeHist)
        {
        }

        //
        // Summary:
        //     Gets the print format of the decimals
        public string DecimalFormat
        {
            get
            {
                // Read on every access, so a change to the core setting shows at the next format
                // without rebuilding this object.
                if (Betta.Core.CurrentCore.Show2DecimalPlaces)
                    return "0.00";
                else
                    return "0.0";
            }
        }
    }
}
