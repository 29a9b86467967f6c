/*
 * Window that shows a share link. On load it fills in localised text and copies the link to the
 * clipboard; the link control opens the link with the shell's default handler, and the button
 * closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using SolvoZo.GUILibrary.Resources;
using SolvoZo.Goldfish.Languages;
using System.Diagnostics;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// Interaction logic for CloudShareLink.xaml
    /// </summary>
    public partial class CloudShareLink : Window
    {
        private Uri url;

        public CloudShareLink(Uri url)
        {
            InitializeComponent();
            this.url = url;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Title = Languages.Language.ShareWithCloud;
            Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            lblLink.Text = Languages.Language.CloudShareLinkDescription;
            blcOpen.Text = Languages.Language.OpenLink;
            lblExpire.Text = Languages.Language.CloudShareLinkExpiry;
            btnClose.Content = Squid.Languages.Language.OK;

            // Copies to the clipboard each time the window loads, with no action needed from the
            // user.
            System.Windows.Clipboard.SetText(url.ToString());
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Any error from starting the shell handler is ignored, and the link is still in the
        /// clipboard.
        /// </summary>
        private void BulletLinkControl_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(url.ToString());
            }
            catch (Exception) { }
        }
    }
}
