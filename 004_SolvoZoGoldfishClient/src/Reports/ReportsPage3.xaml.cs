using System;
using System.Windows;
using System.Windows.Navigation;
using Telerik.Reporting;
using ReportGenerator = SolvoZo.Betta.Report.ReportGenerator;

namespace SolvoZo.Goldfish.Client.Reports
{
    /// <summary>
    /// The report wizard's last step (ReportsPage2 opens it): the report that the chosen generator
    /// makes with the options of the steps before, after the cover page when one is chosen, shown
    /// to be printed or saved. Add Combine Report adds the report to the combined report
    /// (CombinedReport) and opens its window; Finish returns true to the wizard, which shows its
    /// first page again.
    /// </summary>
    internal partial class ReportsPage3 : PageFunction<bool>, IDisposable
    {
        private ReportWizardData reportWD;
        private Telerik.Reporting.Report report;

        public ReportsPage3(ReportWizardData reportwd)
        {
            InitializeComponent();
            Title = SolvoZo.Squid.Languages.Language.Report + " - " + reportwd.Name;
            finishButton.Content = SolvoZo.Squid.Languages.Language.Finish;
            btnAddCombined.Content = SolvoZo.Goldfish.Languages.Language.AddCombineReport;
            // The viewer's Print and Save buttons take their captions from these resources.
            Resources.Add("PrintLabel", SolvoZo.Squid.Languages.Language.Print);
            Resources.Add("SaveLabel", SolvoZo.Squid.Languages.Language.Save);
            reportWD = reportwd;
            // Kept alive while the wizard runs, so that the journal takes back this instance (the
            // page has no parameterless constructor to be made again by); Dispose lets it go.
            KeepAlive = true;
        }

        private void PageFunction_Loaded(object sender, RoutedEventArgs e)
        {
            // A later visit takes this page back from the journal for the report chosen then.
            Title = SolvoZo.Squid.Languages.Language.Report + " - " + reportWD.Name;
            try
            {
                reportViewer.ReportSource = new InstanceReportSource { ReportDocument = CreateDocument() };
                reportViewer.RefreshReport();
            }
            catch (Exception ex)
            {
                lblError.Text = SolvoZo.Squid.Languages.Language.Error + ": " + ex.Message;
                lblError.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The generated report, or a book of the cover page (layout 1 and up) and the report.
        /// </summary>
        private IReportDocument CreateDocument()
        {
            report = reportWD.Generator.Generate();
            CoverPageSettings cover = reportWD.CoverPage;
            if (cover == null || cover.SelectedLayout <= 0)
            {
                return report;
            }

            Telerik.Reporting.Report coverPage = ReportGenerator.LoadReportFromFile(ReportGenerator.REPORTS_DIR + "BasicCoverPage" + cover.SelectedLayout + ".trdx");
            foreach (ReportParameter p in coverPage.ReportParameters)
            {
                switch (p.Name)
                {
                    case "TitleText": p.Value = CoverText(cover.Title); break;
                    case "SubTitleText": p.Value = CoverText(cover.SubTitle); break;
                    case "DescriptionText": p.Value = CoverText(cover.Description); break;
                    case "HeaderText": p.Value = CoverText(cover.Header); break;
                    case "FooterText": p.Value = CoverText(cover.Footer); break;
                    case "MainImage": p.Value = cover.Main; break;
                    case "Logo1Image": p.Value = cover.Logo1; break;
                    case "Logo2Image": p.Value = cover.Logo2; break;
                }
            }
            ReportBook book = new ReportBook { DocumentName = reportWD.Name };
            book.ReportSources.Add(new InstanceReportSource { ReportDocument = coverPage });
            book.ReportSources.Add(new InstanceReportSource { ReportDocument = report });
            return book;
        }

        /// <summary>
        /// The cover text of this report: its title is this page's (the report's name after
        /// "Report - ").
        /// </summary>
        private string CoverText(string text)
        {
            return CoverText(text, Title, reportWD.Name, reportWD.Description);
        }

        /// <summary>
        /// The cover text with the date and product placeholders replaced as the combined report's
        /// cover page replaces them (CombinedReport.ProcessCoverPageText), and the report's title,
        /// name and description in place of {ReportTitle}, {ReportName} and {ReportDescription}.
        /// </summary>
        internal static string CoverText(string text, string title, string name, string description)
        {
            if (text == null)
            {
                return null;
            }
            return CombinedReport.ProcessCoverPageText(text).Replace("{ReportTitle}", title ?? "")
                .Replace("{ReportName}", name ?? "").Replace("{ReportDescription}", description ?? "");
        }

        private void btnAddCombined_Click(object sender, RoutedEventArgs e)
        {
            if (report != null)
            {
                CombinedReport.AddReport(new CombinedReportItem { Name = reportWD.Name, Report = report, ReportId = reportWD.Generator.ReportId });
                CombinedReport.Open();
            }
        }

        private void finishButton_Click(object sender, RoutedEventArgs e)
        {
            OnReturn(new ReturnEventArgs<bool>(true));
        }

        public void Dispose()
        {
            KeepAlive = false;
            reportViewer.ReportSource = null;
            report = null;
            reportWD = null;
        }
    }
}
