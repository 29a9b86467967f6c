using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace SolvoZo.GUILibrary
{
    /// <summary>
    /// Asks for a date and time between StartTime and EndTime, starting at SelectedTime; OK is
    /// refused while the text does not read as a date and time in that span.
    /// </summary>
    public class DateTimeDialog : Window
    {
        private readonly TextBox box = new TextBox();

        public DateTimeDialog(string message, string title)
        {
            Title = title;
            Width = 320;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            TextBlock label = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
            Content = DialogLayout.Build(label, box, Ok);
            StartTime = DateTime.MinValue;
            EndTime = DateTime.MaxValue;
            Loaded += (s, e) =>
            {
                box.Text = SelectedTime.ToString(CultureInfo.CurrentCulture);
                box.Focus();
                box.SelectAll();
            };
        }

        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public DateTime SelectedTime { get; set; }

        private void Ok()
        {
            DateTime time;
            if (!DateTime.TryParse(box.Text, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out time) || time < StartTime || time > EndTime)
            {
                box.Focus();
                box.SelectAll();
                return;
            }
            SelectedTime = time;
            DialogResult = true;
        }
    }
}
