/*
 * Holds a Marker together with the Border icon and label that a list shows for it.
 */
using System.Windows.Controls;
using SolvoZo.Betta.Data;

namespace SolvoZo.Goldfish.Client.Measurement
{
    internal class MarkerListItem
    {
        public MarkerListItem()
        {        }
        public Border Icon { get; set; }
        public string Label { get; set; }
        public Marker Marker { get; set; }
        /// <summary>
        /// Returns Label unchanged, so it is null if no label was set.
        /// </summary>
        public override string ToString()
        {
            return Label;
        }
    }
}
