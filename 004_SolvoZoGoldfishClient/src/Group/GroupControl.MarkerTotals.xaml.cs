/*
 * Shows the marker list totals after a left mouse button release on the markers.
 */
using System.Windows.Controls;
using System.Windows.Input;

namespace SolvoZo.Goldfish.Client.Group
{
    public partial class GroupControl : UserControl
    {
        private void Markers_MouseButtonReleased(object sender, MouseButtonEventArgs args)
        {
            // Acts only if an earlier handler already set Handled, so unhandled releases are
            // ignored.
            if (args.ButtonState == MouseButtonState.Released && args.ChangedButton == MouseButton.Left && args.Handled)
                ShowMarkersListTotals();
        }
    }
}
