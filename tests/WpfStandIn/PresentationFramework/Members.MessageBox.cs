// Members of the PresentationFramework stand-in that the GoldfishCore data tests reach.

namespace System.Windows
{
    public partial class MessageBox
    {
        /// <summary>Shows nothing: the box's default answer, as if it were accepted at once.</summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, MessageBoxOptions options)
        {
            return defaultResult;
        }
    }
}
