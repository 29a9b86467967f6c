/*
 * A numeric spin control that combines a slider, a text box and up/down buttons. The slider holds
 * the value. Its ValueChanged handler writes the rounded value to the text box, and the text box's
 * TextChanged handler parses that text back into Value, which sets the slider and raises
 * ValueChanged. Because of this round trip, dragging the slider also raises the public event. The
 * buttons step by SmallChange.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.GUILibrary;
using SolvoZo.GUILibrary.Resources;
using System.Timers;

namespace SolvoZo.GUILibrary
{
    /// <summary>
    /// Interaction logic for WPFNumberSelector.xaml
    /// </summary>
    public partial class WPFNumberSelector : UserControl
    {
        /// <summary>
        /// The number of decimal places shown in the text box; the constructor sets it to 2.
        /// </summary>
        int rounding;

        #region Constructor
        public event EventHandler ValueChanged;
        public WPFNumberSelector()
        {
            InitializeComponent();
            this.rounding = 2;
        }
        #endregion

        #region Properties
        public double Value
        {
            get
            {
                return slider.Value;
            }
            set
            {
                try
                {
                    // The slider clamps the value to Minimum..Maximum. With Maximum 10, setting 12
                    // stores 10, and ValueChanged is still raised.
                    this.slider.Value = value;
                    InvokeValueChanged();
                }
                catch (NullReferenceException)
                { }
            }
        }

        public double Maximum
        {
            get
            {
                return this.slider.Maximum;
            }
            set
            {
                this.slider.Maximum = value;
            }
        }

        public double Minimum
        {
            get
            {
                return this.slider.Minimum;
            }
            set
            {
                this.slider.Minimum = value;
            }
        }

        public double SmallChange
        {
            get
            {
                return this.slider.SmallChange;
            }
            set
            {
                this.slider.SmallChange = value;
            }
        }

        public double LargeChange
        {
            get
            {
                return this.slider.LargeChange;
            }
            set
            {
                this.slider.LargeChange = value;
                // Tick marks are spaced by LargeChange.
                this.slider.TickFrequency = value;
            }
        }

        public int Rounding
        {
            get
            {
                return this.rounding;
            }
            set
            {
                // A negative value is ignored and the previous rounding is kept.
                if (value >= 0)
                    this.rounding = value;
            }
        }
        #endregion

        #region Events
        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            // The step goes through the Value setter, so clamping and the event both apply.
            Value -= SmallChange;
        }

        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            Value += SmallChange;
        }

        private void txtValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                // Partial input such as "-" or an empty box fails to parse; the error is swallowed
                // and the slider keeps its value.
                if (e.Changes.Count > 0)
                    Value = Double.Parse(txtValue.Text);
            }
            catch (FormatException)
            { }
            catch (OverflowException)
            { }
        }

        private void slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // For example, a slider value of 3.14159 with Rounding 2 shows "3.14". That text is
            // parsed back and sets the slider to 3.14, so the slider snaps to the displayed value.
            txtValue.Text = Math.Round(slider.Value, Rounding).ToString();
        }

        private void InvokeValueChanged()
        {
            if (ValueChanged != null)
                ValueChanged(this, EventArgs.Empty);
        }
        #endregion

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }


    }

}
