/*
 * Keeps a process-wide, ordered list of reports that other code adds to. In one window the user
 * can reorder, remove or clear them, then view them all as one report book behind an optional
 * cover page. The list is static, so it outlives the window: the window binds to it, watches it to
 * enable the Create and Clear buttons, and stops watching when it closes. Cover page settings are
 * read as JSON from the form state store on load and written back on close. Open reuses one window
 * through the static instance field, which Closing resets.
 */
using SolvoZo.Betta.Report;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Betta.Extra;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
using System.Linq;
using SolvoZo.Betta.GUI.Report;
using Telerik.Reporting;
using System.Numerics;
using System.Windows.Media.Imaging;

namespace SolvoZo.Goldfish.Client.Reports
{
    /// <summary>
    /// Interaction logic for CombinedReport.xaml
    /// </summary>
    internal partial class CombinedReport : Window
    {
        /// <summary>
        /// Static, so items added through AddReport while no window is open are kept and shown the
        /// next time the window loads, and the list survives a window being closed.
        /// </summary>
        public static ObservableCollection<CombinedReportItem> Reports { get; private set; }
        static CombinedReport() { Reports = new ObservableCollection<CombinedReportItem>(); }

        /// <summary>
        /// Set to defaults in the constructor, replaced in Window_Loaded by saved settings when the
        /// store has them, and serialized back in Window_Closing.
        /// </summary>
        public CoverPageSettings CoverPage { get; set; }

        public CombinedReport()
        {
            InitializeComponent();

            CoverPage = new CoverPageSettings();
            CoverPage.Title = SolvoZo.Goldfish.Languages.Language.CombinedReport; //"Combined Report";
            CoverPage.SubTitle = "";
            CoverPage.Description = "";
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Title = SolvoZo.Goldfish.Languages.Language.CombinedReport; //"Combined Report";
            this.Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));

            this.btnCoverPage.Content = Goldfish.Languages.Language.ConfigureCoverPage; //"Configure Cover Page";
            this.btnClear.Content = Goldfish.Languages.Language.Clear; //"Clear";
            this.btnCreate.Content = Squid.Languages.Language.CreateReport; // "Create Report";
            this.btnRemove.Content = new Image() { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("remove"))) };
            this.btnUp.Content = new Image() { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("up"))) };
            this.btnDown.Content = new Image() { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(ImageManager.GetPath("down"))) };
            btnRemove.ToolTip = Goldfish.Languages.Language.Remove;
            btnUp.ToolTip = Squid.Languages.Language.Up;
            btnDown.ToolTip = Squid.Languages.Language.Down2;

            this.lstReports.ItemsSource = Reports;

            #region Load Form Settings
            // The store is keyed by the window name under the main path; a saved CoverPage entry
            // overrides the constructor defaults, and with none the defaults stay.
            this.formState = new FormStateStore("CombinedReport", GoldfishCore.MAIN_PATH);
            this.formState.Load();
            if (this.formState.State.ContainsKey("CoverPage"))
            {
                var coverPage = JsonConvert.DeserializeObject<CoverPageSettings>(formState.State["CoverPage"]);
                CoverPage = coverPage;

            }
            #endregion

            // Set once here because the list may already hold reports added before the window
            // opened; later changes are tracked by the handler attached next.
            this.btnCreate.IsEnabled = Reports.Count > 0;
            this.btnClear.IsEnabled = Reports.Count > 0;
            Reports.CollectionChanged += Reports_CollectionChanged;
        }
        private void Reports_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            this.btnCreate.IsEnabled = Reports.Count > 0;
            this.btnClear.IsEnabled = Reports.Count > 0;
        }


        #region Form State Stuff
        private FormStateStore formState;
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Clearing the field makes the next Open build a new window instead of activating this
            // closed one.
            instance = null;
            // Detaching matters because the static list outlives this window: left attached, it
            // would keep the closed window referenced and keep setting its buttons.
            Reports.CollectionChanged -= Reports_CollectionChanged;

            // State is emptied first, so the saved file holds only the CoverPage entry, whatever
            // else Load read.
            this.formState.State.Clear();
            this.formState.State["CoverPage"] = JsonConvert.SerializeObject(CoverPage);
            this.formState.Save();
        }
        #endregion
        
        private static CombinedReport instance;
        /// <summary>
        /// An existing window is restored from minimized and brought to the front; otherwise a new
        /// one is created and shown without blocking the caller.
        /// </summary>
        public static void Open()
        {
            if (instance != null)
            {
                instance.WindowState = WindowState.Normal;
                instance.Activate();
                instance.Focus();
            }
            else
            {
                instance = new CombinedReport();
                instance.Show();
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var reportBook = new ReportBook();
            reportBook.DocumentName = "Combined Report";

            #region Cover page
            // Layout 0 means no cover page; any other value picks a template by number, e.g.
            // SelectedLayout 2 loads BasicCoverPage2.trdx from the reports directory.
            if (CoverPage.SelectedLayout > 0)
            {
                var report = ReportGenerator.LoadReportFromFile(SolvoZo.Betta.Report.ReportGenerator.REPORTS_DIR + "BasicCoverPage" + CoverPage.SelectedLayout + ".trdx");
                // Template parameters are filled by name: text ones pass through
                // ProcessCoverPageText, the three images are passed unchanged, and any other name
                // keeps the template's value.
                foreach (var p in report.ReportParameters)
                {
                    switch (p.Name)
                    {
                        case "FooterText":
                            p.Value = ProcessCoverPageText(CoverPage.Footer);
                            break;
                        case "HeaderText":
                            p.Value = ProcessCoverPageText(CoverPage.Header);
                            break;
                        case "Logo1Image":
                            p.Value = CoverPage.Logo1;
                            break;
                        case "Logo2Image":
                            p.Value = CoverPage.Logo2;
                            break;
                        case "MainImage":
                            p.Value = CoverPage.Main;
                            break;
                        case "SubTitleText":
                            p.Value = ProcessCoverPageText(CoverPage.SubTitle);
                            break;
                        case "TitleText":
                            p.Value = ProcessCoverPageText(CoverPage.Title);
                            break;
                        case "DescriptionText":
                            p.Value = ProcessCoverPageText(CoverPage.Description);
                            break;
                        default:
                            break;
                    }
                }
                reportBook.ReportSources.Add(new InstanceReportSource() { ReportDocument = report });
            }
            #endregion

            // Reports come after the cover page, in the list order the user set with the up and
            // down buttons.
            foreach (var item in Reports)
            {
                // This sets the parameter on the stored report object itself, so it stays true for
                // that report after the viewer closes.
                if (item.Report.ReportParameters.Contains("AlwaysShowNotes")) { item.Report.ReportParameters["AlwaysShowNotes"].Value = true; }
                reportBook.ReportSources.Add(new InstanceReportSource() { ReportDocument = item.Report });
            }
            // The viewer is modal, so this handler waits until it is closed.
            var view = new ViewTelerikReport(reportBook.DocumentName, reportBook);
            view.ShowDialog();


        }

        /// <summary>
        /// Placeholders are replaced only when the whole text starts with { and ends with }. For
        /// example, {LongDate} becomes the current long date, but Printed {LongDate} is returned
        /// unchanged. The text must not be null.
        /// </summary>
        internal static string ProcessCoverPageText(string text)
        {
            if (text.StartsWith("{") && text.EndsWith("}"))
            {
                text = text.Replace("{NoiseTools}", "Northwind Acoustics NoiseTools");
                // The product placeholder the cover page dialog offers (and puts in place of {NoiseTools}).
                text = text.Replace("{AnalyzerPlus}", "Northwind Acoustics SoundSuite");
                // Uses the current culture: weekday name, two-digit day, full month name and
                // four-digit year.
                text = text.Replace("{TextDate}", DateTime.Now.ToString("dddd dd MMMM yyyy"));
                text = text.Replace("{ShortDate}", DateTime.Now.ToShortDateString());
                text = text.Replace("{LongDate}", DateTime.Now.ToLongDateString());
            }
            return text;
        }
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {

            // The dialog is given this window's CoverPage and its return value is not read; the
            // settings are saved only when this window closes.
            var coverPageDialog = new ConfigureCoverPage(true);
            coverPageDialog.Settings = this.CoverPage;

            coverPageDialog.ShowDialog();
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // Clearing raises CollectionChanged, which disables Create and Clear.
            Reports.Clear();
        }

        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            var selectedItem = this.lstReports.SelectedItem as CombinedReportItem;
            if (selectedItem != null)
            {
                Reports.Remove(selectedItem);
            }
        }

        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            var selectedItem = this.lstReports.SelectedItem as CombinedReportItem;
            if (selectedItem != null)
            {
                var itemIndex = Reports.IndexOf(selectedItem);
                // Moves the selection one place up, e.g. index 2 goes to 1; at index 0 nothing
                // happens.
                if (itemIndex > 0)
                {
                    Reports.Move(itemIndex, itemIndex - 1);
                }
            }
        }

        private void Button_Click_5(object sender, RoutedEventArgs e)
        {
            var selectedItem = this.lstReports.SelectedItem as CombinedReportItem;
            if (selectedItem != null)
            {
                var itemIndex = Reports.IndexOf(selectedItem);
                // Upper bound: with 3 items, the last one at index 2 is not moved.
                if (itemIndex < Reports.Count - 1)
                {
                    Reports.Move(itemIndex, itemIndex + 1);
                }
            }
        }

        /// <summary>
        /// Duplicates are judged by ReportId only: a second item with the same id is dropped even
        /// if its name or report differs.
        /// </summary>
        internal static void AddReport(CombinedReportItem newItem)
        {
            if (!Reports.Any(x => x.ReportId == newItem.ReportId))
            {
                Reports.Add(newItem);
            }
        }
    }

    public class CombinedReportItem
    {
        public string Name { get; set; }
        public Telerik.Reporting.Report Report { get; set; }
        public int ReportId { get; set; }
        /// <summary>
        /// Supplies the text a list shows for an item when no template or display path is set.
        /// </summary>
        public override string ToString()
        {
            return this.Name;
        }
    }
}
