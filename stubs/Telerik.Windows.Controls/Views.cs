// Stand-in for Telerik UI for WPF Sparklines, DataBars, the PDF viewer and the map: plain controls that
// hold what the program gives them (no drawing engine, PDF renderer or map provider is rebuilt).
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
    public class FixedDocumentViewerBase : ContentControl { }
}

namespace Telerik.Windows.Controls
{
    using System.Diagnostics;
    using Telerik.Windows.Documents.Fixed;

    /// <summary>A PDF viewer: shows the name of the document it was given and a button that opens it in the
    /// system's PDF viewer.</summary>
    public class RadPdfViewer : FixedDocumentViewers.FixedDocumentViewerBase
    {
        private PdfDocumentSource documentSource;
        private readonly TextBlock name = new TextBlock { Margin = new Thickness(4) };

        public RadPdfViewer()
        {
            Button open = new Button { Content = "Open", Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Left };
            open.Click += (s, e) => { if (documentSource != null) Process.Start(new ProcessStartInfo(documentSource.Uri.LocalPath) { UseShellExecute = true }); };
            StackPanel panel = new StackPanel();
            panel.Children.Add(name);
            panel.Children.Add(open);
            Content = panel;
        }

        public PdfDocumentSource DocumentSource
        {
            get { return documentSource; }
            set
            {
                PdfDocumentSource old = documentSource;
                documentSource = value;
                name.Text = value == null ? string.Empty : System.IO.Path.GetFileName(value.Uri.LocalPath);
                if (DocumentChanged != null) DocumentChanged(this, new DocumentChangedEventArgs(old, value));
            }
        }

        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;

        /// <summary>Nothing is drawn here, so there is nothing to fit.</summary>
        public void FitToPage() { }
    }
}

namespace Telerik.Windows.Controls
{
    /// <summary>A map: a plain control (no map provider or tile renderer is rebuilt).</summary>
    public class RadMap : Control { }
}
