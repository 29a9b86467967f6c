/*
 * Shows a dialog that loads a measurement's settings into its controls, lets the user switch
 * between impulse and interrupted modes, and writes changed values back. On Loaded it fills the
 * controls from the measurement and sets the localized texts. Only after that does it set the
 * loaded flag, so the mode radio button handlers ignore the IsChecked changes made while the
 * starting mode is applied. The OK button compares each control with the measurement and assigns
 * only the values that differ. It then calls UpdateFromSettingsChange once if anything changed,
 * and closes the window.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SolvoZo.RTModule
{
    /// <summary>
    /// Interaction logic for MeasurementSettings.xaml
    /// </summary>
    public partial class MeasurementSettings : Window
    {
        /// <summary>
        /// The measurement being edited; when null, the controls keep their defaults and OK only
        /// closes the window.
        /// </summary>
        private MeasurementTabContent measurement;
        /// <summary>
        /// Stays false until Settings_Loaded finishes, so the Checked handlers do nothing for the
        /// radio button changes that ToggleLayout makes during loading.
        /// </summary>
        private Boolean loaded = false;
        public MeasurementSettings(MeasurementTabContent measurement)
        {
            InitializeComponent();
            this.measurement = measurement;
            this.Loaded += Settings_Loaded;
            this.Closed += Settings_Closed;
            this.Title = RTModule.Language.Settings;
        }

        private void Settings_Closed(object sender, EventArgs e)
        {
            
        }

        private void Settings_Loaded(object sender, RoutedEventArgs e)
        {
            if (measurement != null)
            {
                // take setting values from measurement
                ToggleLayout(measurement.impulse);
                // The two radio buttons hold one flag between them: lobf checked means line of
                // best fit, nlobf checked means not.
                if (measurement.lineofBestFit)
                {
                    lobf.IsChecked = true;
                }
                else
                {
                    nlobf.IsChecked = true;
                }
                SourceLength.Value = measurement.sourceLength;
                BackgroundStart.Value = measurement.backgroundStart;
                BackgroundLength.Value = measurement.backgroundDuration;
                sourcePoints.Value = measurement.sourcePoints;
            }
            Impulse.Content = RTModule.Language.Impluse;
            Interrupted.Content = RTModule.Language.Interrupted;
            btnOK.Content = RTModule.Language.Update;
            lobf.Content = RTModule.Language.LineOfBestFit;
            nlobf.Content = RTModule.Language.NotLineOfBestFit;
            txtNumebrOfSources.Text = RTModule.Language.NumberOfSources;
            txtSourcelength.Text = RTModule.Language.SourceLength;
            txtBackgroundLength.Text = RTModule.Language.BackgroundLength;
            txtBackgroundStart.Text = RTModule.Language.BackgroundStart;

            // Set last, so that from here on a mode change by the user rebuilds the layout.
            this.loaded = true;
        }

        /// <summary>
        /// Hides all ten line-fit, source and background controls for impulse mode and shows them
        /// for interrupted mode. It also checks the matching radio button, so the selected mode and
        /// the visible controls stay in step.
        /// </summary>
        private void ToggleLayout(Boolean impulse)
        {
            if (impulse){
                lobf.Visibility = System.Windows.Visibility.Hidden;
                nlobf.Visibility = System.Windows.Visibility.Hidden;
                txtSourcelength.Visibility = System.Windows.Visibility.Hidden;
                SourceLength.Visibility = System.Windows.Visibility.Hidden;
                txtBackgroundStart.Visibility = System.Windows.Visibility.Hidden;
                BackgroundStart.Visibility = System.Windows.Visibility.Hidden;
                txtBackgroundLength.Visibility = System.Windows.Visibility.Hidden;
                BackgroundLength.Visibility = System.Windows.Visibility.Hidden;
                txtNumebrOfSources.Visibility = System.Windows.Visibility.Hidden;
                sourcePoints.Visibility = System.Windows.Visibility.Hidden;
                Impulse.IsChecked = true;
            }
            else
            {
                lobf.Visibility = System.Windows.Visibility.Visible;
                nlobf.Visibility = System.Windows.Visibility.Visible;
                txtSourcelength.Visibility = System.Windows.Visibility.Visible;
                SourceLength.Visibility = System.Windows.Visibility.Visible;
                txtBackgroundStart.Visibility = System.Windows.Visibility.Visible;
                BackgroundStart.Visibility = System.Windows.Visibility.Visible;
                txtBackgroundLength.Visibility = System.Windows.Visibility.Visible;
                BackgroundLength.Visibility = System.Windows.Visibility.Visible;
                txtNumebrOfSources.Visibility = System.Windows.Visibility.Visible;
                sourcePoints.Visibility = System.Windows.Visibility.Visible;
                Interrupted.IsChecked = true;
            }
        }

        /// <summary>
        /// User switched to impulse mode after loading; the interrupted-only controls are hidden.
        /// </summary>
        private void Impulse_Checked(object sender, RoutedEventArgs e)
        {
            if (loaded)
            {
                ToggleLayout(true);
            }
        }

        /// <summary>
        /// User switched to interrupted mode after loading; the line-fit, source and background
        /// controls are shown again.
        /// </summary>
        private void Interrupted_Checked(object sender, RoutedEventArgs e)
        {
            if (loaded)
            {
                ToggleLayout(false);
            }
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            if (measurement != null)
            {
                // Returning here skips Close, so an empty box leaves the dialog open and the
                // measurement untouched.
                if (!BackgroundStart.Value.HasValue || !BackgroundLength.Value.HasValue || !SourceLength.Value.HasValue || !sourcePoints.Value.HasValue)
                    return;

                // Tracks whether any value differed; for example, changing only background start
                // from 10 to 12 sets it once, giving a single update call.
                Boolean update = false;
                // The numeric boxes give nullable doubles; a box cleared to null keeps the window
                // open (checked above), so the explicit casts below have a value.
                if (measurement.backgroundStart != (Double) BackgroundStart.Value)
                {
                    measurement.backgroundStart = (Double)BackgroundStart.Value;
                    update = true;
                }

                if (measurement.backgroundDuration != (Double)BackgroundLength.Value)
                {
                    measurement.backgroundDuration = (Double)BackgroundLength.Value;
                    update = true;
                }


                if (measurement.sourceLength != (Double)SourceLength.Value)
                {
                    measurement.sourceLength = (Double)SourceLength.Value;
                    update = true;
                }


                // The mode is stored only as whether Impulse is checked; Interrupted is the other
                // choice of the pair.
                if (Impulse.IsChecked.Value != measurement.impulse)
                {
                    measurement.impulse = (Boolean)Impulse.IsChecked.Value;
                    update = true;
                }

                // Taken from lobf even in impulse mode, where the radio buttons are hidden but
                // keep their state.
                if (lobf.IsChecked.Value != measurement.lineofBestFit)
                {
                    measurement.lineofBestFit = (Boolean)lobf.IsChecked.Value;
                    update = true;
                }

                if (measurement.sourcePoints != sourcePoints.Value)
                {
                    // The explicit cast drops any fraction, so a box value of 3.7 is stored as 3.
                    measurement.sourcePoints = (Int32)sourcePoints.Value;
                    update = true;
                }


                if (update)
                {
                    // Called after every field is assigned, so the measurement recomputes once
                    // with the complete new settings.
                    measurement.UpdateFromSettingsChange();
                }
            }

            // Also reached when measurement is null, so the dialog then just closes.
            Close();
        }


    }
}
