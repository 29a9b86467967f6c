/*
 * Shows a ready-made report document in a Telerik viewer window with localized toolbar text and
 * images, sized for the report's page orientation and stretched to the full height of the screen.
 * The constructor does all of the setup, and rendering starts only once the window has loaded.
 * After that the window handles Ctrl plus mouse wheel zooming and adjusts the file name when a
 * report is exported.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Drawing;
using System.Windows.Interop;
using System.Windows.Forms;
using SolvoZo.Squid.Languages;
using Telerik.Reporting;
using Telerik.ReportViewer.Wpf;
using Telerik.ReportViewer.Common;
using SolvoZo.GUILibrary.Resources;
using Telerik.Windows.Controls;

namespace SolvoZo.Betta.GUI.Report
{
    /// <summary>
    /// Interaction logic for ViewTelerikReport.xaml
    /// </summary>
    public partial class ViewTelerikReport : Window
    {
        private IReportDocument report;

        public ViewTelerikReport(string reportName, IReportDocument report)
        {
            InitializeComponent();
            this.report = report;
            Title = SolvoZo.Squid.Languages.Language.Report + " - " + reportName;
            // A missing window icon is ignored, but the print and save images below are not
            // guarded in the same way.
            try
            {
                Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            }
            catch (IOException)
            {
            }
            // These are added as window resources under fixed keys, so elements that refer to
            // these keys get the localized text and icons.
            Resources.Add("PrintImage", new BitmapImage(new Uri(ImageManager.GetPath("print"))));
            Resources.Add("SaveImage", new BitmapImage(new Uri(ImageManager.GetPath("save"))));
            Resources.Add("PrintLabel", SolvoZo.Squid.Languages.Language.Print);
            Resources.Add("PrintToolTip", SolvoZo.Squid.Languages.Language.Print);
            Resources.Add("SaveLabel", SolvoZo.Squid.Languages.Language.Save);
            Resources.Add("ExportToolTip", SolvoZo.Squid.Languages.Language.Save);
            Resources.Add("CancelButtonText", SolvoZo.Squid.Languages.Language.Cancel);
            Resources.Add("FirstPageToolTip", SolvoZo.Squid.Languages.Language.FirstPage);
            Resources.Add("PreviousPageToolTip", SolvoZo.Squid.Languages.Language.PreviousPage);
            Resources.Add("CurrentPageToolTip", SolvoZo.Squid.Languages.Language.CurrentPage);
            Resources.Add("LabelOf", SolvoZo.Squid.Languages.Language.Of);
            Resources.Add("TotalPagesToolTip", SolvoZo.Squid.Languages.Language.TotalPages);
            Resources.Add("NextPageToolTip", SolvoZo.Squid.Languages.Language.NextPage);
            Resources.Add("LastPageToolTip", SolvoZo.Squid.Languages.Language.LastPage);
            Resources.Add("PageSetupToolTip", SolvoZo.Squid.Languages.Language.PageSetup);
            Resources.Add("ZoomToolTip", SolvoZo.Squid.Languages.Language.Zoom);
            reportViewer1.ViewMode = ViewMode.PrintPreview;
            reportViewer1.ZoomMode = ZoomMode.Percentage;
            // The initial zoom of 50 percent is also the starting point for the 10-step wheel
            // zoom, which is limited to 20 to 600.
            reportViewer1.ZoomPercent = 50;
            reportViewer1.ReportSource = new InstanceReportSource
            {
                ReportDocument = report
            };
            // Set the correct width so that the report preview is shown correctly
            Width = 800;
            // Only a Telerik.Reporting.Report exposes PageSettings; any other IReportDocument
            // keeps the 800 width.
            if (report is Telerik.Reporting.Report)
            {
                Telerik.Reporting.Report r = report as Telerik.Reporting.Report;
                if (r.PageSettings != null && r.PageSettings.Landscape)
                {
                    Width = 1000;
                }
            }
            // Set top and hight to the size of the screen
            System.Drawing.Rectangle bounds = Screen.FromHandle(new WindowInteropHelper(this).Handle).WorkingArea;
            Top = bounds.Top;
            Height = bounds.Height;
            // reposition so the report is approximately in the middle of the screen
            if (bounds.Width > Width)
            {
                // The window is centred across the screen's working width; for example, with a
                // 1920-wide area and a width of 800, Left becomes 960 - 400 = 560.
                Left = (bounds.Width / 2) - (Width / 2);
            }
            else
            {
                Left = 0;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Rendering is started here rather than in the constructor, so the viewer already has
            // the window's final size.
            reportViewer1.RefreshReport();
        }

        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only the left Ctrl key turns the wheel into zoom; otherwise the event is left for
            // normal scrolling.
            if (Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                if (e.Delta > 0)
                {
                    reportViewer1.ZoomPercent+=10;
                    if (reportViewer1.ZoomPercent > 600)
                    {
                        reportViewer1.ZoomPercent = 600;
                    }
                }
                if (e.Delta < 0)
                {
                    reportViewer1.ZoomPercent-=10;
                    if (reportViewer1.ZoomPercent < 20)
                    {
                        reportViewer1.ZoomPercent = 20;
                    }
                }
                // Marking the event handled stops the viewer from also scrolling the page while
                // zooming.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Runs when the viewer finishes an export, and the name set here is the one the exported
        /// document is saved under.
        /// </summary>
        private void reportViewer1_ExportEnd(object sender, ExportEndEventArgs args)
        {
            // Filenames should not contain any colons in them (eg 13:51:10), otherwise saving fails without any warning/error.
            args.DocumentName = args.DocumentName.Replace(":", "_");
        }
    }
}
