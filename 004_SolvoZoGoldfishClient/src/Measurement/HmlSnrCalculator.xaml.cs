using System.Windows;
using SolvoZo.GUILibrary;
using SolvoZo.Goldfish.Data;

namespace SolvoZo.Goldfish.Client.Measurement
{
	/// <summary>
	/// Class that implements the interaction between the components in the HMLSNRCalculator panel
	/// </summary>
    public partial class HmlSnrCalculator : Window
    {
        GoldfishMeasurement measurement;

        /// <summary>
        /// Default constructor for the HMLSNRCalculator class
        /// </summary>
        /// <param name="measurement">The measurement.</param>
        public HmlSnrCalculator(GoldfishMeasurement measurement)
        {
            InitializeComponent();
            this.measurement = measurement;
        }

        /// <summary>
        /// Handles the Loaded event of the Window control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Both LAeq labels and LCeq labels are filled before the inputs are reset, so the
            // TextChanged handlers fired by the assignments below see a loaded measurement.
            lblLaeq.Text = measurement.LAeq.ToString() + " dB";
            lblLceq.Text = measurement.LCeq.ToString() + " dB";

            // Setting the boxes to "0" raises HML_TextChanged, so each result label is computed
            // once on open instead of staying blank.
            txtHigh.Text = "0";
            txtMedium.Text = "0";
            txtLow.Text = "0";

            lblLceq2.Text = measurement.LCeq.ToString() + " dB";
            // This also fires txtSnr_TextChanged, giving an initial SNR result from LCeq alone.
            txtSnr.Text = "0";
        }

        /// <summary>
        /// Handles the TextChanged event of the HML control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Controls.TextChangedEventArgs"/> instance containing the event data.</param>
        private void HML_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            float H, M, L;

            // All three ratings must parse; a partly typed value such as "-" or an empty box
            // clears both result labels instead of showing a stale figure.
            if (float.TryParse(txtHigh.Text, out H)
                && float.TryParse(txtMedium.Text, out M)
                && float.TryParse(txtLow.Text, out L))
            {

                float LG;
                // The split is on LCeq minus LAeq at 2 dB. Above it the M-to-L slope is used with
                // a divisor of 8; otherwise the H-to-M slope with a divisor of 4. Example: H=30,
                // M=25, L=20, LAeq=85, LCeq=90 gives 25 - (5/8)*3 = 23.125, so the result is 85 -
                // 23.125 = 61.875.
                if (measurement.LCeq - measurement.LAeq > 2) {
                    LG = M - ((M - L) / 8) * ((float)measurement.LCeq - (float)measurement.LAeq - 2);
                }
                else
                {
                    // When LCeq minus LAeq is below 2 the last factor is negative, so the
                    // correction adds to M rather than subtracting.
                    LG = M - ((H - M) / 4) * ((float)measurement.LCeq - (float)measurement.LAeq - 2);
                }

                double snr = measurement.LAeq - LG;

                // The second result is always 4 dB above the first, and it is judged against the
                // same 70 to 84 dB band.
                double snr2 = snr + 4;

                lblHmlResult.Text = snr.ToString("0.0") + " dB";

                // Only results from 70 to 84 dB inclusive show green; anything outside that band,
                // above or below, shows red.
                if (snr > 84 || snr < 70)
                {
                    lblHmlResult.Background = System.Windows.Media.Brushes.Red;
                }
                else
                {
                    lblHmlResult.Background = System.Windows.Media.Brushes.LimeGreen;
                }

                lblHmlResult2.Text = snr2.ToString("0.0") + " dB";

                if (snr2 > 84 || snr2 < 70)
                {
                    lblHmlResult2.Background = System.Windows.Media.Brushes.Red;
                }
                else
                {
                    lblHmlResult2.Background = System.Windows.Media.Brushes.LimeGreen;
                }

            }
            else
            {
                lblHmlResult.Text = "";
                lblHmlResult2.Text = "";

                lblHmlResult.Background = null;
                lblHmlResult2.Background = null;
            }

        }

        /// <summary>
        /// Handles the TextChanged event of the txtSnr control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Controls.TextChangedEventArgs"/> instance containing the event data.</param>
        private void txtSnr_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            float H;

            if (float.TryParse(txtSnr.Text, out H))
            {
                // The SNR path subtracts the rating from LCeq, not LAeq. Example: LCeq=95 and
                // SNR=20 gives 75.0 dB, and the second result is 79.0 dB.
                double snr = measurement.LCeq - H;

                double snr2 = snr + 4;

                lblSnrResult.Text = snr.ToString("0.0") + " dB";

                if (snr > 84 || snr < 70)
                {
                    lblSnrResult.Background = System.Windows.Media.Brushes.Red;
                }
                else
                {
                    lblSnrResult.Background = System.Windows.Media.Brushes.LimeGreen;
                }

                lblSnrResult2.Text = snr2.ToString("0.0") + " dB";

                if (snr2 > 84 || snr2 < 70)
                {
                    lblSnrResult2.Background = System.Windows.Media.Brushes.Red;
                }
                else
                {
                    lblSnrResult2.Background = System.Windows.Media.Brushes.LimeGreen;
                }

            }
            else
            {
                lblSnrResult.Text = "";
                lblSnrResult2.Text = "";

                lblSnrResult.Background = null;
                lblSnrResult2.Background = null;
            }
        }
    }

    
}
