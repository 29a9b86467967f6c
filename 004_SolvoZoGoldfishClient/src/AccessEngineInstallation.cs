using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// Shown by Import, doseBadge Database when the Access database engine (the ACE OLE DB
    /// provider the import reads .dbd files with) is not installed: it says so and links to the
    /// engine's download page. The import is chosen again once the engine is installed.
    /// </summary>
    public class AccessEngineInstallation : Window
    {
        private const string DownloadPage = "https://www.microsoft.com/download/details.aspx?id=13255";

        public AccessEngineInstallation()
        {
            Title = "Microsoft Access Database Engine";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            Hyperlink link = new Hyperlink(new Run(DownloadPage)) { NavigateUri = new System.Uri(DownloadPage) };
            link.RequestNavigate += (s, e) => Process.Start(e.Uri.AbsoluteUri);
            TextBlock message = new TextBlock { Margin = new Thickness(8), MaxWidth = 420, TextWrapping = TextWrapping.Wrap };
            message.Inlines.Add(new Run("The Microsoft Access Database Engine (Microsoft.ACE.OLEDB.12.0) is needed to read doseBadge databases. Install it from "));
            message.Inlines.Add(link);
            message.Inlines.Add(new Run(", then choose the import again."));

            Button close = new Button { Content = "OK", IsDefault = true, IsCancel = true, Margin = new Thickness(8), MinWidth = 75, HorizontalAlignment = HorizontalAlignment.Right };
            StackPanel panel = new StackPanel();
            panel.Children.Add(message);
            panel.Children.Add(close);
            Content = panel;
        }
    }
}
