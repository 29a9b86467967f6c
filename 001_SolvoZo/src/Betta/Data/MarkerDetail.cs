using System;
using System.Collections.Generic;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// One marker with the values over its period (also by index for the list's columns).
    /// </summary>
    public class MarkerDetail
    {
        public Marker Marker { get; private set; }
        public IList<AcousticValue> Values { get; private set; }

        public MarkerDetail(Marker marker, IList<AcousticValue> values)
        {
            Marker = marker;
            Values = values ?? new List<AcousticValue>();
        }

        public string Name { get { return Marker.Name; } }
        public DateTime Start { get { return Marker.Start; } }
        public DateTime End { get { return Marker.End; } }
        public TimeSpan Duration { get { return Marker.Duration; } }
        public Colour Colour { get { return Marker.Colour; } }
        /// <summary>The marker's own flag, which the lists' include/exclude box sets and their save writes.</summary>
        public bool Exclude { get { return Marker.Exclude; } set { Marker.Exclude = value; } }

        /// <summary>
        /// The i-th value as a number, NaN if there is none.
        /// </summary>
        public float this[int index]
        {
            get { return index >= 0 && index < Values.Count ? ValueHelper.ToSingle(Values[index]) : float.NaN; }
        }
    }
}
