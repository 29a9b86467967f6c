using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace SolvoZo.GUILibrary
{
    /// <summary>
    /// Asks for one value. In Time mode the text is read as a date and time in the current culture
    /// (a time alone is today at that time); OK is refused until it reads.
    /// </summary>
    public class InputBox : Window
    {
        public enum Mode { Time }

        private readonly TextBlock label = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
        private readonly TextBox box = new TextBox();

        public InputBox()
        {
            Width = 320;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Content = DialogLayout.Build(label, box, Ok);
            Loaded += (s, e) => box.Focus();
        }

        public Mode InputMode { get; set; }
        public DateTime Time { get; private set; }

        public bool? ShowDialog(string message, string title)
        {
            label.Text = message;
            Title = title;
            return ShowDialog();
        }

        private void Ok()
        {
            DateTime time;
            if (!DateTime.TryParse(box.Text, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out time))
            {
                box.Focus();
                box.SelectAll();
                return;
            }
            Time = time;
            DialogResult = true;
        }
    }
}
