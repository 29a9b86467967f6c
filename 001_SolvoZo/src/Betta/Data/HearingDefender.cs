using System;
using System.Collections;
using System.Collections.Generic;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// A hearing defender (ear muff, plug) with its assumed protection values (APV, dB) in the
    /// octave bands 31.5 Hz to 16 kHz, and the level assumed at the ear for the measurement it
    /// is chosen for. An APV of 999 marks a band with no data.
    /// </summary>
    [Serializable]
    public class HearingDefender : IEnumerable<float>
    {
        public string Manufacturer { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Approval { get; set; }
        public string Notes { get; set; }
        public bool Favourite { get; set; }
        public float Apv31 { get; set; }
        public float Apv63 { get; set; }
        public float Apv125 { get; set; }
        public float Apv250 { get; set; }
        public float Apv500 { get; set; }
        public float Apv1000 { get; set; }
        public float Apv2000 { get; set; }
        public float Apv4000 { get; set; }
        public float Apv8000 { get; set; }
        public float Apv16000 { get; set; }
        /// <summary>The level assumed at the ear with this defender (dB), NaN until calculated.</summary>
        public float AssumedLevel { get; set; }

        public HearingDefender()
        {
            AssumedLevel = float.NaN;
        }

        /// <summary>
        /// The APV of octave band i (0 = 31.5 Hz ... 9 = 16 kHz).
        /// </summary>
        public float this[int band]
        {
            get
            {
                switch (band)
                {
                    case 0: return Apv31;
                    case 1: return Apv63;
                    case 2: return Apv125;
                    case 3: return Apv250;
                    case 4: return Apv500;
                    case 5: return Apv1000;
                    case 6: return Apv2000;
                    case 7: return Apv4000;
                    case 8: return Apv8000;
                    case 9: return Apv16000;
                    default: throw new ArgumentOutOfRangeException("band");
                }
            }
        }

        /// <summary>
        /// The APVs of the ten bands in order (the defender editor checks them for zeros).
        /// </summary>
        public IEnumerator<float> GetEnumerator()
        {
            for (int band = 0; band < 10; band++)
                yield return this[band];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public override string ToString()
        {
            return Manufacturer + " " + Name;
        }
    }
}
