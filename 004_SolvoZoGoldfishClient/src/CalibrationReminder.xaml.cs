/*
 * Shows a window listing each given instrument's model, serial number and stored last factory
 * calibration value, with a contact link chosen by the UI culture. It also lets the user turn off
 * later reminders by writing the "HideCalReminder" flag into a shared form-state dictionary. The
 * constructor fills the texts and reads that flag. Window_Loaded then fills the list, and the
 * close button writes the flag before closing. The static IsDue helper takes no part in the
 * window's flow; it only tests whether one instrument's calibration has come due.
 */
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.Instrument;
using SolvoZo.Goldfish.Languages;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace SolvoZo.Goldfish.Client
{
    public partial class CalibrationReminder : Window
    {
        /// <summary>
        /// Instruments whose calibration values are listed; the window only reads them.
        /// </summary>
        IList<SLM> instruments;
        /// <summary>
        /// Shared store whose State dictionary carries the "HideCalReminder" flag, read in the
        /// constructor and written on close.
        /// </summary>
        FormStateStore formState;

        public CalibrationReminder(IList<SLM> instruments, FormStateStore formState)
        {
            InitializeComponent();
            this.instruments = instruments;
            this.formState = formState;

            Title = Languages.Language.InstrumentCalibrationInformation;
            Icon = BitmapFrame.Create(new System.Uri(GUILibrary.Resources.ImageManager.GetPath("window")));
            lblMessage1.Text = Languages.Language.CalibrationReminder1;
            lblMessage2.Text = Languages.Language.CalibrationReminder2;
            chkDoNotShow.Content = Languages.Language.DoNotShowReminder;
            btnClose.Content = Squid.Languages.Language.Close;

            // The default link is replaced only on an exact culture-name match, so "de-DE" gets
            // the German page while "de-AT" keeps the default.
            lblLink.Text = "http://www.acoustics-maker.example/contact";
            if (Localisation.LocalisationHelper.GetCurrentCulture().Name == "de-DE")
            {
                lblLink.Text = "http://de.acoustics-maker.example/kontakt";
            }
            else if (Localisation.LocalisationHelper.GetCurrentCulture().Name == "es-ES")
            {
                lblLink.Text = "http://es.acoustics-maker.example/contacto";
            }

            // The box is ticked only when the key exists and its value is exactly "True"; a
            // missing key or any other text leaves it unticked.
            chkDoNotShow.IsChecked = formState.State.ContainsKey("HideCalReminder") && formState.State["HideCalReminder"] == "True";
        }

        /// <summary>
        /// An instrument's calibration is due a year after its last factory calibration (the
        /// date it gives as LastFactoryCalibration, CR800C's being a year before its
        /// recalibration date); one that gives no date, or cannot be read, is not due.
        /// </summary>
        internal static bool IsDue(SLM instrument, DateTime today)
        {
            try
            {
                DateTime last;
                // A value that does not parse returns false before any date arithmetic. The
                // comparison is inclusive, so an instrument becomes due on the anniversary day
                // itself. AddYears moves a 29 February value to 28 February.
                return DateTime.TryParse(instrument.GetSettings("LastFactoryCalibration"), out last) && last.AddYears(1) <= today;
            }
            catch (Betta.Communication.CommunicationException)
            {
                return false;
            }
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The collection is bound before it is filled, so each row appears as soon as its own
            // read finishes.
            ObservableCollection<Object> displayList = new ObservableCollection<Object>();
            lstInstruments.ItemsSource = displayList;
            foreach (SLM slm in instruments)
            {
                string model = slm.ModelNumber;
                string serial = slm.SerialNumber;
                // Each settings read runs on the thread pool, one instrument after another. The
                // await resumes on the UI thread, so adding to the bound collection stays on the
                // dispatcher.
                string certificateNumber = await Task.Run(() => { return slm.GetSettings("LastFactoryCalibration"); });
                var calItem = new { ModelText = model, SerialText = serial, CertificateText = certificateNumber };
                displayList.Add(calItem);
            }
        }

        private void TextBlock_MouseLeftButtonUp_1(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The link text is handed to the shell to open; any failure is ignored.
                System.Diagnostics.Process.Start(lblLink.Text);
            }
            catch (System.Exception) { }
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Only a ticked box writes the flag; an unticked box leaves any stored value as it is.
            if(chkDoNotShow.IsChecked.Value == true)
            {
                formState.State["HideCalReminder"] = "True";
            }
            Close();
        }
    }
}
