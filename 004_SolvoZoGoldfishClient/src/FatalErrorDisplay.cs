using System;
using System.Drawing;
using System.Windows.Forms;

namespace SolvoZo.Goldfish.Client
{
    /// <summary>
    /// Shows an error that the program cannot recover from: the message on top and the full
    /// details below, selectable so the user can copy them into a report.
    /// </summary>
    public static class FatalErrorDisplay
    {
        public static void Show(Exception exception)
        {
            if (exception == null)
            {
                return;
            }
            try
            {
                using (Form form = new Form())
                {
                    form.Text = "Error";
                    form.StartPosition = FormStartPosition.CenterScreen;
                    form.ClientSize = new Size(560, 360);
                    form.MinimizeBox = false;
                    form.MaximizeBox = false;
                    form.TopMost = true;

                    Label message = new Label() { Dock = DockStyle.Top, Height = 48, Padding = new Padding(8), Text = exception.Message };
                    TextBox details = new TextBox() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Text = exception.ToString() };
                    Button ok = new Button() { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom, Height = 30 };

                    form.Controls.Add(details);
                    form.Controls.Add(message);
                    form.Controls.Add(ok);
                    form.AcceptButton = ok;
                    form.ShowDialog();
                }
            }
            catch (Exception)
            {
                // No window can be shown (e.g. the UI thread is gone): the error is already logged.
            }
        }
    }
}
