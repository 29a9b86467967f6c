// Stand-in for Telerik UI for WPF Sparklines, DataBars and the PDF viewer: plain controls that hold
// what the program gives them (no drawing engine or PDF renderer is rebuilt).
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace Telerik.Windows.Controls.Sparklines
{
    public class RadSparklineBase : Control
    {
        public IEnumerable ItemsSource { get; set; }
        public string XValuePath { get; set; }
        public string YValuePath { get; set; }
    }
}

namespace Telerik.Windows.Controls
{
    public class RadAreaSparkline : Sparklines.RadSparklineBase { }
}

namespace Telerik.Windows.Controls.DataBars
{
    public class RadDataBarBase : Control
    {
        public string ValuePath { get; set; }
        public string ToolTipPath { get; set; }
    }
}

namespace Telerik.Windows.Controls
{
    public class RadStackedDataBar : DataBars.RadDataBarBase
    {
        public IEnumerable ItemsSource { get; set; }
        public double Maximum { get; set; }
        public double Minimum { get; set; }
    }
}

namespace Telerik.Windows.Controls.FixedDocumentViewers
{
    public class FixedDocumentViewerBase : Control { }
}
