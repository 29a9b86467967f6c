/*
 * Shows a window that polls an IDataImport for its progress and status text twice a second and
 * mirrors them in a progress bar and a label. The constructor starts in the indeterminate state.
 * Window_Loaded takes a first reading and only then starts the timer, each tick reads again on the
 * UI thread, and closing the window stops the timer.
 */
using SolvoZo.Betta.Data.ImportExport;
using SolvoZo.Goldfish.Languages;
using System;
using System.Windows;


namespace SolvoZo.Goldfish.Client {
    /// <summary>
    /// Interaction logic for ImportProgressMonitor.xaml
    /// </summary>
    public partial class ImportProgressMonitor : Window {
        IDataImport import;
        System.Timers.Timer timer;

        public ImportProgressMonitor(IDataImport import) {
            InitializeComponent();
            this.import = import;
            this.Progress = -1;
            this.Status = String.Format(Goldfish.Languages.Language.Importing_, "");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e) {
            this.Title = Squid.Languages.Language.Import;
            // If reading Progress or Status throws NotSupportedException, the timer is never
            // created, so the window keeps its initial indeterminate bar and status text;
            // Window_Closed checks for that null timer.
            try {
                this.Progress = import.Progress;
                this.Status = import.Status;

                this.timer = new System.Timers.Timer(500);
                this.timer.Elapsed += timer_Elapsed;
                this.timer.Start();
            }
            catch (NotSupportedException) { }
        }

        private void Window_Closed(object sender, EventArgs e) {
            if (timer != null)
                this.timer.Stop();
        }

        void timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            // The timer fires on a pool thread. Stopping it until the Invoke returns keeps ticks
            // from overlapping, and the controls are touched only through the Dispatcher.
            this.timer.Stop();
            this.Dispatcher.Invoke(new Action(() => {
                this.Progress = import.Progress;
                this.Status = import.Status;
            }));
            this.timer.Start();
            
        }


        public int Progress {
            set {
                // -1 marks an unknown amount and switches the bar to indeterminate; any other
                // value is shown as it is.
                if (value == -1) {
                    proStatus.IsIndeterminate = true;
                } else {
                    proStatus.IsIndeterminate = false;
                    proStatus.Value = value;
                }
            }
        }


        public string Status {
            set { lblStatus.Text = value; }
        }

        public string ImportType {
            set {
                lblImportType.Text = string.Format(Goldfish.Languages.Language.ImportingXFrom, value);
            }
        }

        public string FileName {
            set { lblImportFile.Text = value;  }
        }
    }
}
