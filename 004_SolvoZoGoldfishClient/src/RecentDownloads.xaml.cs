/*
 * Lists an instrument's earlier measurement downloads so the user can repeat chosen ones or start
 * a new download, and hands off to the Download window either way. ShowWindow returns without
 * opening anything when there is no instrument, when a software update is pending, or when a copy
 * is already open, using a static flag that Window_Closing clears. Window_Loaded fetches the list
 * asynchronously and turns each usable entry into a RecentItem. TypeSelector then picks a template
 * for each item depending on whether its job is timed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using SolvoZo.Betta.Instrument;
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Ics.Data;
using Telerik.Windows.Controls;
using SLM = SolvoZo.Betta.Instrument.SLM;

namespace SolvoZo.Goldfish.Client {
    /// <summary>
    /// Interaction logic for RecentDownloads.xaml
    /// </summary>
    public partial class RecentDownloads : Window {
        /// <summary>
        /// Shared by all instances: ShowWindow sets it when it opens a window and Window_Closing
        /// clears it, so at most one list opened through ShowWindow is shown at a time.
        /// </summary>
        private static bool isOpen;

        Main mainWindow;
        GoldfishCore core;
        SLM instrument;

        public RecentDownloads(Main mainWindow, GoldfishCore core, SLM instrument) {
            InitializeComponent();

            this.core = core;
            this.instrument = instrument;
            this.mainWindow = mainWindow;

            this.Title = Goldfish.Languages.Language.RecentDownloads;
            this.Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));

            lblFetching.Content = Goldfish.Languages.Language.FetchingDownloadList_;
            // Both buttons stay disabled until Window_Loaded has filled the list.
            this.btnNew.IsEnabled = false;
            this.btnOpen.IsEnabled = false;
        }

        public static void ShowWindow(Main mainWindow, GoldfishCore core, SLM instrument) {
            if (instrument == null)
                return;

            if (!instrument.SoftwareUpdateRequired && !isOpen) {
                isOpen = true;
                var download = new RecentDownloads(mainWindow, core, instrument);
                download.Show();
            }
        }

        async void Window_Loaded(object sender, RoutedEventArgs e) {
            var downloads = await this.instrument.GetRecentDownloads();

            // With no earlier downloads there is nothing to choose from, so the window goes
            // straight to a new download and closes itself.
            if (downloads.Count() == 0) {
                Download.ShowWindow(mainWindow, core, instrument);
                Close();
                return;
            }


            // Keeps only entries whose basic or timed job includes the Measurement type, oldest
            // first; if every entry is filtered out, the list is simply empty. A timed job is
            // preferred over a basic one, and the time of day is cut to whole seconds, so
            // 14:05:09.8 becomes 14:05:09. Entries without record counts show 0 measurements.
            lstDownloads.ItemsSource = downloads.Where(x => 
                (x.BasicJob != null && x.BasicJob.Types.Contains("Measurement")) || 
                x.TimedJob != null && x.TimedJob.Types.Contains("Measurement"))
                .OrderBy(x => x.Time).Select(x => new RecentItem {
                Date = x.Time.Date,
                TimeOfDay = TimeSpan.FromSeconds((int)x.Time.TimeOfDay.TotalSeconds),
                Job = x.TimedJob != null ? x.TimedJob : x.BasicJob,
                RecordCount = x.RecordCount,
                Measurements = x.RecordCount != null ? x.RecordCount["Measurement"] : 0
            });

            gridFetching.Visibility = Visibility.Hidden;
            this.btnNew.IsEnabled = true;
            this.btnOpen.IsEnabled = true;
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e) {
            // Nothing happens until at least one row is selected; the jobs of all selected rows
            // are passed on together.
            if (lstDownloads.SelectedItems.Count > 0) {
                var jobs = lstDownloads.SelectedItems.Cast<RecentItem>().Select(x => x.Job).ToList();
                Download.ShowWindow(mainWindow, core, instrument, jobs);
                Close();
            }
        }

        private void btnNew_Click(object sender, RoutedEventArgs e) {
            Download.ShowWindow(mainWindow, core, instrument);
            Close();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            isOpen = false;
        }
    }

    public class RecentItem {
        public DateTime Date { get; set; }
        public TimeSpan TimeOfDay { get; set; }
        public DownloadJob Job { get; set; }
        public Dictionary<string, int> RecordCount { get; set; }
        public int Measurements { get; set; }

        /// <summary>
        /// A timed job gives a range. When start and end fall on the same date, only the two short
        /// times are shown; an overnight job adds the short date to each end. Any other job reads
        /// as all available measurements.
        /// </summary>
        public string ContentsLabel {
            get {
                if (this.Job is TimedDownloadJob) {
                    var j = (TimedDownloadJob)this.Job;

                    string startString, endString;
                    if (j.StartTime.Date == j.EndTime.Date) {
                        startString = j.StartTime.ToShortTimeString();
                        endString = j.EndTime.ToShortTimeString();
                    } else {
                        startString = j.StartTime.ToShortDateString() + " " + j.StartTime.ToShortTimeString();
                        endString = j.EndTime.ToShortDateString() + " " + j.EndTime.ToShortTimeString();
                    }


                    return string.Format(
                        "{0} measurements between {1} and {2}",
                        this.Measurements, startString, endString);
                }

                return string.Format("All {0} available measurements", this.Measurements);
            }
        }
    }


    public class TypeSelector : System.Windows.Controls.DataTemplateSelector {
        /// <summary>
        /// Templates are looked up from the container's resources. Timed jobs get the partial
        /// template, other RecentItems get the complete one, and any item that is not a RecentItem
        /// gets null.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container) {
            RecentItem cl = item as RecentItem;

            if (cl == null)
                return null;
            else if (cl.Job is TimedDownloadJob)
                return ((FrameworkElement)container).FindResource("partialDownloadType") as DataTemplate;
            else
                return ((FrameworkElement)container).FindResource("completeDownloadType") as DataTemplate;
        }
    }

}
