using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ReportGenerator = SolvoZo.Betta.Report.ReportGenerator;

namespace SolvoZo.Goldfish.Client.Reports
{
    /// <summary>
    /// Lists the reports of the wizard (name, file) to choose those whose previews are made
    /// again, beside the report files (REPORTS_DIR).
    /// </summary>
    internal partial class SelectReportsPreviewTool : Window
    {
        private readonly Func<string, ReportGenerator> createGenerator;
        private readonly Func<ReportWizardData, ReportWizardData> initialiseGenerator;

        /// <summary>
        /// Each tuple is a report's name (Item1) and its file name (Item2), passed on as the
        /// previews' names and files.
        /// </summary>
        public SelectReportsPreviewTool(List<Tuple<string, string>> reports, Func<string, ReportGenerator> createGenerator,
            Func<ReportWizardData, ReportWizardData> initialiseGenerator)
        {
            InitializeComponent();
            Title = SolvoZo.Goldfish.Languages.Language.ShowPreview;
            btnCreate.Content = SolvoZo.Squid.Languages.Language.OK;
            this.createGenerator = createGenerator;
            this.initialiseGenerator = initialiseGenerator;
            lstReports.ItemsSource = reports;
        }

        private void btnCreate_Click(object sender, RoutedEventArgs e)
        {
            List<Tuple<string, string>> selected = lstReports.SelectedItems.Cast<Tuple<string, string>>().ToList();
            // With nothing chosen, OK does nothing and the list stays open.
            if (selected.Count == 0)
            {
                return;
            }
            // Previews are written into REPORTS_DIR, beside the report files; the tool closes
            // itself only when every preview was made.
            ReportPreviewCreatorTool tool = new ReportPreviewCreatorTool(selected.Select(x => x.Item1).ToArray(), selected.Select(x => x.Item2).ToArray(),
                createGenerator, initialiseGenerator, ReportGenerator.REPORTS_DIR, true);
            tool.Owner = this;
            // Modal, so this list stays open afterwards for another choice.
            tool.ShowDialog();
        }
    }
}
