using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using Telerik.Reporting;
using Telerik.Reporting.Processing;
using ReportGenerator = SolvoZo.Betta.Report.ReportGenerator;

namespace SolvoZo.Goldfish.Client.Reports
{
    /// <summary>
    /// Makes the preview of each given report (the report wizard shows it, and a report package
    /// holds it): the report that the wizard's generator makes, rendered as PDF into
    /// outputPath as "file name.preview.pdf". Closes itself when done if asked to.
    /// </summary>
    internal partial class ReportPreviewCreatorTool : Window
    {
        /// <summary>
        /// names and fileNames are parallel: entry i of each is one report, so names needs at least
        /// as many entries as fileNames.
        /// </summary>
        private readonly string[] names;
        private readonly string[] fileNames;
        private readonly Func<string, ReportGenerator> createGenerator;
        private readonly Func<ReportWizardData, ReportWizardData> initialiseGenerator;
        private readonly string outputPath;
        private readonly bool closeWhenDone;

        public ReportPreviewCreatorTool(string[] names, string[] fileNames, Func<string, ReportGenerator> createGenerator,
            Func<ReportWizardData, ReportWizardData> initialiseGenerator, string outputPath, bool closeWhenDone)
        {
            InitializeComponent();
            Title = SolvoZo.Goldfish.Languages.Language.ShowPreview;
            this.names = names;
            this.fileNames = fileNames;
            this.createGenerator = createGenerator;
            this.initialiseGenerator = initialiseGenerator;
            this.outputPath = outputPath;
            this.closeWhenDone = closeWhenDone;
            // The bar counts every report tried, failed or not, so it is full when the loop ends.
            progress.Maximum = fileNames.Length;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            List<string> errors = new List<string>();
            for (int i = 0; i < fileNames.Length; i++)
            {
                lblProgress.Text = names[i];
                try
                {
                    // A failing report is recorded and the loop goes on with the next one; the
                    // messages are shown together at the end.
                    CreatePreview(names[i], fileNames[i]);
                }
                catch (Exception ex)
                {
                    errors.Add(names[i] + ": " + ex.Message);
                }
                progress.Value = i + 1;
            }
            lblErrors.Text = string.Join(Environment.NewLine, errors);
            // With any error the window stays open, even when asked to close, so the messages can
            // be read.
            if (closeWhenDone && errors.Count == 0)
            {
                Close();
            }
        }

        private void CreatePreview(string name, string fileName)
        {
            ReportWizardData data = new ReportWizardData { Name = name, Generator = createGenerator(fileName) };
            // The instance the initialiser returns is the one generated from, not necessarily the
            // one passed in.
            data = initialiseGenerator(data);
            Telerik.Reporting.Report report = data.Generator.Generate();
            RenderingResult result = new ReportProcessor().RenderReport("PDF", new InstanceReportSource { ReportDocument = report }, null);
            // The preview is named after the report file, e.g. "Noise.trdx" gives
            // "Noise.preview.pdf" in outputPath; an existing preview is overwritten.
            File.WriteAllBytes(Path.Combine(outputPath, Path.GetFileNameWithoutExtension(fileName) + ".preview.pdf"), result.DocumentBytes);
        }
    }
}
