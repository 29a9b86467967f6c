/*
 * Final wizard page, which shows a thank-you message and an instrument logo chosen by data.type,
 * plus two instruction lines that are the same for every type. Trojan gets its own text and the
 * trojan logo. NoiseNuisanceRecorder gets the generic thanks with no image. Every other type falls
 * through to the Optimus text and logo.
 */
using SolvoZo.Goldfish.Languages;
using SolvoZo.GUILibrary.Resources;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace SolvoZo.Goldfish.Client.NewInstrumentWizard
{
    /// <summary>
    /// Interaction logic for NewInstrumentWizardPageThankYou.xaml
    /// </summary>
    public partial class NewInstrumentWizardPageThankYou : Page
    {
        #region --- Private Members ---
        private NewInstrumentWizard.WizardData data;
        #endregion

        #region --- Constructor ---
        public NewInstrumentWizardPageThankYou(NewInstrumentWizard.WizardData data, string instrumentType)
        {
            InitializeComponent();
            this.data = data;

            this.Title = Squid.Languages.Language.Welcome;

            lblInstructions.Text    = Languages.Language.UseSetupWizardToCustomise;        
            lblInstructions2.Text   = Languages.Language.AllSettingsHaveDefaults;
            // The branch depends only on data.type, so any type not tested here ends in the
            // Optimus branch.
            if(data.type == NewInstrumentWizard.OptimusType.Trojan)
            {
                lblThankyou.Text = Languages.Language.ThankyouTrojan;
                imgInstrument.Source = new BitmapImage(new Uri(ImageManager.GetPath("trojan_logo")));
            }
            else if(data.type == NewInstrumentWizard.OptimusType.NoiseNuisanceRecorder)
            {
                this.lblThankyou.Text = Languages.Language.Thankyou;
                // A null source leaves the image empty, so no logo is shown for this type.
                this.imgInstrument.Source = null;
            }
            else
            {
                lblThankyou.Text = Languages.Language.ThankyouOptimus;
                imgInstrument.Source = new BitmapImage(new Uri(ImageManager.GetPath("optimus_logo")));
            }
        }
        #endregion

        #region --- Event Handlers ---
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }
        #endregion
    }
}
