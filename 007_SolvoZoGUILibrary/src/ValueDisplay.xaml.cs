/*
 * A labelled value display made of a name, the value text, optional units and an optional image.
 * All four dependency properties share one change callback, which rewrites every label from the
 * current property values, so setting any one of them refreshes the whole control. The units label
 * collapses when Units is null or empty, and names longer than 12 characters get a tooltip with
 * the full name.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolvoZo.GUILibrary
{
    /// <summary>
    /// Interaction logic for ValueDisplay.xaml
    /// </summary>
    public partial class ValueDisplay : UserControl
    {
        /// <summary>
        /// These are registered once, in the static constructor below.
        /// </summary>
        static DependencyProperty ValueNameProperty;
        static DependencyProperty ValueProperty;
        static DependencyProperty UnitsProperty;
        static DependencyProperty TextPaddingProperty;

        public ValueDisplay()
        {
            InitializeComponent();
        }

        static ValueDisplay()
        {
            ValueNameProperty = DependencyProperty.Register("ValueName", typeof(string), typeof(ValueDisplay), new PropertyMetadata(new PropertyChangedCallback(Changed)));
            ValueProperty = DependencyProperty.Register("Value", typeof(string), typeof(ValueDisplay), new PropertyMetadata(new PropertyChangedCallback(Changed)));
            UnitsProperty = DependencyProperty.Register("Units", typeof(string), typeof(ValueDisplay), new PropertyMetadata(new PropertyChangedCallback(Changed)));
            // The 5.0 default does not trigger Changed, so the labels keep their XAML values until
            // some property is actually set.
            TextPaddingProperty = DependencyProperty.Register("TextPadding", typeof(double), typeof(ValueDisplay), new PropertyMetadata(5.0, new PropertyChangedCallback(Changed)));
        }

        static void Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            ValueDisplay vd = (ValueDisplay)obj;
            vd.lblName.Text = vd.ValueName;
            // For example, a 13-character name gets a tooltip and a 12-character one does not.
            if (vd.ValueName != null && vd.ValueName.Length > 12)
                vd.lblName.ToolTip = vd.ValueName;
            vd.txtValue.Text = vd.Value;
            vd.lblUnits.Text = vd.Units;

            // Thickness(double) applies the same padding to all four sides.
            vd.lblName.Padding = new Thickness(vd.TextPadding);
            vd.lblUnits.Padding = new Thickness(vd.TextPadding);

            if (vd.Units != null && vd.Units.Length > 0)
                vd.lblUnits.Visibility = Visibility.Visible;
            else
                vd.lblUnits.Visibility = Visibility.Collapsed;

        }

        #region Properties
        public string ValueName
        {
            get { return (string)GetValue(ValueNameProperty); }
            set { SetValue(ValueNameProperty, value); }
        }
        public string Value
        {
            get { return (string)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }
        public string Units
        {
            get { return (string)GetValue(UnitsProperty); }
            set { SetValue(UnitsProperty, value); }
        }
        public double TextPadding
        {
            get { return (double)GetValue(TextPaddingProperty); }
            set { SetValue(TextPaddingProperty, value); }
        }
        /// <summary>
        /// The property is write-only; setting it shows the image.
        /// </summary>
        public ImageSource SpecialImage
        {
            set
            {
                this.imgSpecial.Source = value;
                this.imgSpecial.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// This passes straight through to the value text and is not a dependency property, so it
        /// cannot be the target of a binding.
        /// </summary>
        public TextDecorationCollection ValueTextDecorations
        {
            get { return this.txtValue.TextDecorations; }
            set { this.txtValue.TextDecorations = value; }
        }
        #endregion

        #region Methods
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }
        #endregion
    }
}
