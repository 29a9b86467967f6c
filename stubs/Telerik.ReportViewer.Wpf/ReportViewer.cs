// Stand-in for Telerik ReportViewer for WPF (Telerik.ReportViewer.Wpf, Telerik.ReportViewer.Common):
// no report renderer is rebuilt. The viewer shows the report's texts and parameters as lines of a
// document (zoomed by ZoomPercent), prints them, and saves them as PDF through the report processor.
using System;
using System.Drawing.Printing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Telerik.Reporting;
using Telerik.Reporting.Processing;
using Telerik.ReportViewer.Common;

namespace Telerik.ReportViewer.Common
{
    public enum ViewMode { Interactive, PrintPreview }
    public enum ZoomMode { FullPage, PageWidth, Percentage }

    public class ExportEndEventArgs : EventArgs
    {
        public string DocumentName { get; set; }
        public string DocumentExtension { get; set; }
        public byte[] DocumentBytes { get; set; }
        public bool Handled { get; set; }
    }
}

namespace Telerik.ReportViewer.Wpf
{
    public class ReportViewer : UserControl
    {
        private readonly FlowDocumentScrollViewer viewer = new FlowDocumentScrollViewer();
        private int zoomPercent = 100;

        public ReportViewer()
        {
            Button print = new Button { Margin = new Thickness(2), Padding = new Thickness(6, 2, 6, 2) };
            print.SetResourceReference(ContentControl.ContentProperty, "PrintLabel");
            print.Click += (s, e) => { if (ReportSource != null) new ReportProcessor().PrintReport(ReportSource, new PrinterSettings()); };
            Button save = new Button { Margin = new Thickness(2), Padding = new Thickness(6, 2, 6, 2) };
            save.SetResourceReference(ContentControl.ContentProperty, "SaveLabel");
            save.Click += (s, e) => Export();
            ToolBar bar = new ToolBar();
            bar.Items.Add(print);
            bar.Items.Add(save);
            DockPanel panel = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            panel.Children.Add(bar);
            panel.Children.Add(viewer);
            Content = panel;
        }

        public ReportSource ReportSource { get; set; }
        /// <summary>
        /// ViewMode and ZoomMode are stored but never acted on here. The Telerik viewer uses them
        /// to switch to print preview and to fit the page.
        /// </summary>
        public ViewMode ViewMode { get; set; }
        public ZoomMode ZoomMode { get; set; }

        public int ZoomPercent
        {
            get { return zoomPercent; }
            set { zoomPercent = value; viewer.Zoom = value; }
        }

        public event EventHandler<ExportEndEventArgs> ExportEnd;

        /// <summary>Shows the report source's texts again.</summary>
        public void RefreshReport()
        {
            FlowDocument doc = new FlowDocument();
            if (ReportSource != null)
                foreach (string line in ReportSource.Text())
                    doc.Blocks.Add(new Paragraph(new Run(line)) { Margin = new Thickness(0, 0, 0, 4) });
            viewer.Document = doc;
            viewer.Zoom = zoomPercent;
        }

        private void Export()
        {
            if (ReportSource == null) return;
            RenderingResult result = new ReportProcessor().RenderReport("PDF", ReportSource, null);
            InstanceReportSource instance = ReportSource as InstanceReportSource;
            ExportEndEventArgs args = new ExportEndEventArgs
            {
                DocumentName = (instance != null && instance.ReportDocument != null ? instance.ReportDocument.DocumentName : null) ?? "Report",
                DocumentExtension = result.Extension,
                DocumentBytes = result.DocumentBytes
            };
            if (ExportEnd != null) ExportEnd(this, args);
            if (args.Handled) return;
            Microsoft.Win32.SaveFileDialog dialog = new Microsoft.Win32.SaveFileDialog { FileName = args.DocumentName + "." + args.DocumentExtension, Filter = "PDF|*.pdf" };
            if (dialog.ShowDialog() == true)
                File.WriteAllBytes(dialog.FileName, args.DocumentBytes);
        }
    }
}
