/*
 * A topmost window with an embedded browser. The static Show and ShowDialog each create a new
 * window, set its title, start navigating to the URL, and then show it either modeless or modal.
 */
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace SolvoZo.GUILibrary
{
    /// <summary>
    /// Interaction logic for WebPopup.xaml
    /// </summary>
    public partial class WebPopup : Window
    {
        public WebPopup()
        {
            InitializeComponent();
            // The icon is loaded from the path ImageManager returns for "window".
            Icon = BitmapFrame.Create(new Uri(ImageManager.GetPath("window")));
            Topmost = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        public static void Show(string title, string url)
        {
            WebPopup popup = new WebPopup();
            popup.Title = title;
            // new Uri throws for a relative or malformed string, and it does so before the window
            // is shown.
            popup.web.Navigate(new Uri(url));
            popup.Show();
        }

        public static void ShowDialog(string title, string url)
        {
            WebPopup popup = new WebPopup();
            popup.Title = title;
            popup.web.Navigate(new Uri(url));
            popup.ShowDialog();
        }
    }
}
