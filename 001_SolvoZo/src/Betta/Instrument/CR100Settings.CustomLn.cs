/*
 * Holds a named float value inside the CR100 settings, naming it from a number offset by seven and
 * printing it as name and value.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    /// Логика взаимодействия для CR100Settings.xaml
    /// </summary>
    public partial class CR100Settings : InstrumentSettings
    {
        public class CustomLn
        {
            private string name;
            private float value;

            public string Name { get => name; set => name = value; }
            public float Value { get => value; set => this.value = value; }
            /// <summary>
            /// Each read builds a new image from the path returned for "remove"; assigned values
            /// are discarded.
            /// </summary>
            public BitmapImage Remove { get => new BitmapImage(new Uri(@SolvoZo.GUILibrary.Resources.ImageManager.GetPath("remove"))); set { } }

            public CustomLn(int num, float value)
            {
                // For example, num 1 yields "Ln8".
                name = "Ln" + (7 + num).ToString();
                this.value = value;
            }

            public override string ToString()
            {
                return name + ": " + value.ToString();
            }
        }
        
    }

}
