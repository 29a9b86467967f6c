/*
 * Shows, prints or saves a Telerik report document. Display opens a viewer window, and Print sends
 * the report to a printer without a dialog. ExportToPdf asks the user for a file path, renders the
 * report as PDF and writes the bytes there.
 */
using System;
using SolvoZo.Goldfish.Data;
using System.Windows.Forms;

namespace SolvoZo.Goldfish.Client.Analysis
{
    public static class ReportHelper
    {
        public static void Display(Telerik.Reporting.IReportDocument report)
        {
            SolvoZo.Betta.GUI.Report.ViewTelerikReport view = new SolvoZo.Betta.GUI.Report.ViewTelerikReport(report.DocumentName, report);
            view.Show();
        }

        public static void Print(Telerik.Reporting.IReportDocument report)
        {
            Telerik.Reporting.ReportSource reportSource = new Telerik.Reporting.InstanceReportSource
            {
                ReportDocument = report
            };
            Telerik.Reporting.Processing.ReportProcessor reportProcessor = new Telerik.Reporting.Processing.ReportProcessor();

            // A new PrinterSettings targets the system default printer.
            System.Drawing.Printing.PrinterSettings printerSettings = new System.Drawing.Printing.PrinterSettings();
            reportProcessor.PrintReport(reportSource, printerSettings);
        }

        public static string ExportToPdf(Telerik.Reporting.IReportDocument report)
        {
            SaveFileDialog saveDialog = new SaveFileDialog();
            // Colons are replaced with underscores because Windows file names cannot contain them.
            saveDialog.FileName = report.DocumentName.Replace(':', '_');
            saveDialog.DefaultExt = "pdf";
            saveDialog.Filter = "PDF Files (pdf)|*.pdf";
            saveDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            if (saveDialog.ShowDialog() == DialogResult.OK)
            {
                string path = saveDialog.FileName;
                Telerik.Reporting.Processing.ReportProcessor reportProcessor = new Telerik.Reporting.Processing.ReportProcessor();
                Telerik.Reporting.InstanceReportSource instanceReportSource = new Telerik.Reporting.InstanceReportSource();
                instanceReportSource.ReportDocument = report;
                // Rendering happens only after the user confirms. Cancelling returns null without
                // rendering, and FileMode.Create overwrites any existing file at the path.
                Telerik.Reporting.Processing.RenderingResult result = reportProcessor.RenderReport("PDF", instanceReportSource, null);
                
                using (System.IO.FileStream fileStream = new System.IO.FileStream(path, System.IO.FileMode.Create))
                {
                    fileStream.Write(result.DocumentBytes, 0, result.DocumentBytes.Length);
                }
                return path;
            }
            return null;
        }
    }
}
