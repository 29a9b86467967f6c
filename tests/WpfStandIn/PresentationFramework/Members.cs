// The members of the PresentationFramework stand-in that the program's types implement or the tests reach.
using System;
using System.Globalization;

namespace System.Windows.Data
{
    public partial interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);
        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }
}

namespace System.Windows.Markup
{
    public partial interface IStyleConnector
    {
        void Connect(int connectionId, object target);
    }
}

namespace System.Windows
{
    public partial class ThemeInfoAttribute
    {
        /// <summary>GUILibraryWPF names where its default styles are.</summary>
        public ThemeInfoAttribute(ResourceDictionaryLocation themeDictionaryLocation, ResourceDictionaryLocation genericDictionaryLocation) { }
    }

    public partial class Application
    {
        /// <summary>No application runs under the tests (TALNERIA's GPS update names it).</summary>
        public static Application Current
        {
            get { return null; }
        }
    }
}
