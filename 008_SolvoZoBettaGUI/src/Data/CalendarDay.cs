/*
 * Holds one day's ordered list of calendar slots and gives each day object a display colour,
 * chosen once at construction from a fixed five-colour palette. Equality and hashing follow the
 * slot list in order, and IsHighlighted notifies bound views whenever it is set.
 */
using SolvoZo.Betta.GFData;
using Language = SolvoZo.Goldfish.Languages.Language;
using SolvoZo.Localisation;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Windows.Media;

namespace SolvoZo.Betta.GUI.Data
{
    public class CalendarDay : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public List<CalendarSlot> items;
        private static Color[] colours = new Color[] {
                System.Windows.Media.Colors.Red,
                System.Windows.Media.Colors.Green,
                System.Windows.Media.Colors.Blue,
                System.Windows.Media.Colors.Orange,
                System.Windows.Media.Colors.Purple};
        /// <summary>
        /// Shared counter that every constructor call reads and then bumps, so days get successive
        /// colour indices.
        /// </summary>
        private static int nextColorIndex = 0;
        private int colourIndex;
        private bool highlighted;

        public override int GetHashCode()
        {
            int hash = 17;
            if (items != null)
            {
                foreach (CalendarSlot slot in items)
                {
                    // Each slot is folded in by position, so the same slots in another order
                    // usually hash differently; an empty or null list gives 17.
                    hash = unchecked(hash * 23 + slot.GetHashCode());
                }
            }
            return hash;
        }


        public bool Equals(CalendarDay value)
        {
            if (value == null)
            {
                return false;
            }
            // No == operator is declared on this class, so this is a reference check before
            // comparing both slot lists element by element, in order.
            if (this == value) { return true; }
            return items.SequenceEqual(value.items);
        }

        public override bool Equals(object obj)
        {
            CalendarDay cd = obj as CalendarDay;
            if (cd == null)
            {
                return false;
            }
            return this.Equals(cd);
        }


        public Color Colour
        {
            // The index wraps over the five colours; for example, the seventh day built gets index
            // 6, and 6 % 5 = 1 selects Green.
            get { return colours[colourIndex % colours.Length]; }
        }

        public bool IsHighlighted
        {
            get
            {
                return highlighted;
            }
            set
            {
                highlighted = value;
                // Raised on every set, even when the value does not change.
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("IsHighlighted"));
            }
        }

        public CalendarDay()
        {
            this.items = new List<CalendarSlot>();
            this.colourIndex = nextColorIndex++;
        }

        public override string ToString()
        {
            return new StringBuilder().ToString();
        }
    }
}
