/*
 * A Button with two extra dependency properties, Label (default empty string) and IsExpanded
 * (default false), that a template or binding can read; ContainerSlotItem sets Label on its
 * buttons.
 */
using System.Windows;
using System.Windows.Controls;


namespace SolvoZo.Goldfish.Client.Instrument
{
    class InstrumentButton : Button
    {

        /// <summary>
        /// Registered as "Label"; the CLR wrapper only forwards to GetValue and SetValue.
        /// </summary>
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(string), typeof(InstrumentButton), new PropertyMetadata(""));
        public string Label
        {
            get
            {
                return (string)GetValue(InstrumentButton.LabelProperty);
            }
            set
            {
                SetValue(InstrumentButton.LabelProperty, value);
            }
        }

        public static readonly DependencyProperty IsExpandedProperty = DependencyProperty.Register("IsExpanded", typeof(bool), typeof(InstrumentButton), new PropertyMetadata(false));
        public bool IsExpanded
        {
            get
            {
                return (bool)GetValue(InstrumentButton.IsExpandedProperty);
            }
            set
            {
                SetValue(InstrumentButton.IsExpandedProperty, value);
            }
        }
    }
}
