/*
 * A window that shows a caption, a progress bar and a status line. Each property reads or writes
 * the bar, the status label or the window title directly, so callers can update it at any time.
 */
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using System;
using System.Windows;
using System.Windows.Interop;

namespace SolvoZo.GUILibrary
{
    /// <summary>
    /// Interaction logic for ProgressPopup.xaml
    /// </summary>
    public partial class ProgressPopup : Window
    {
        public ProgressPopup(string caption)
        {
            this.InitializeComponent();
            this.Title = caption;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// The bar holds a double, and Convert.ToInt32 rounds half to even: 42.5 reads back as 42
        /// and 43.5 as 44.
        /// </summary>
        public int Progress
        {
            get
            {
                return Convert.ToInt32(this.proStatus.Value);
            }
            set
            {
                this.proStatus.Value = value;
            }
        }

        public bool IsIndeterminate
        {
            get { return this.proStatus.IsIndeterminate; }
            set { this.proStatus.IsIndeterminate = value; }
        }

        public string Status
        {
            get
            {
                return this.lblStatus.Text;
            }
            set
            {
                this.lblStatus.Text = value;
            }
        }

        /// <summary>
        /// Gives the same value as the title set by the constructor.
        /// </summary>
        public string Caption
        {
            get
            {
                return Title;
            }
            set
            {
                this.Title = value;
            }
        }
    }
}
