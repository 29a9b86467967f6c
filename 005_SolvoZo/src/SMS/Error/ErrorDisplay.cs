using System;
using System.Windows.Forms;

namespace SolvoZo.SMS.Error
{
    /// <summary>
    /// Tells the user of an error that stopped what they asked for (a failed connection, a start
    /// that could not finish): its message, in a plain message box.
    /// </summary>
    public static class ErrorDisplay
    {
        public static void Show(Exception exception)
        {
            if (exception == null)
            {
                return;
            }
            MessageBox.Show(exception.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
