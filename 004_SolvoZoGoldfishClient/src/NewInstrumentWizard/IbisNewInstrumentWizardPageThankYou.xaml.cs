/*
 * Fills a wizard page with localized texts and an instrument logo, all set once in the constructor
 * from the language resources and ImageManager. It keeps a reference to the shared wizard data,
 * but none of its controls write to that data.
 */
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Goldfish.Languages;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace SolvoZo.Goldfish.Client.NewInstrumentWizard
{
    public partial class IbisNewInstrumentWizardPageThankYou : Page
    {
        private IbisNewInstrumentWizard.WizardData data;

        public IbisNewInstrumentWizardPageThankYou(IbisNewInstrumentWizard.WizardData data)
        {
            this.InitializeComponent();
            this.data = data;

            this.Title = SolvoZo.Squid.Languages.Language.Welcome;
            this.lblInstructions.Text = Languages.Language.UseSetupWizardToCustomise;
            this.lblInstructions2.Text = Languages.Language.AllSettingsHaveDefaults;
                
            this.lblThankyou.Text = Languages.Language.ThankyoudoseBadge5;

            // The Uri(string) constructor used here needs an absolute path or URI and throws
            // UriFormatException on a relative one.
            this.imgInstrument.Source = new BitmapImage(new Uri(ImageManager.GetPath("dosebadge5_logo")));
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
