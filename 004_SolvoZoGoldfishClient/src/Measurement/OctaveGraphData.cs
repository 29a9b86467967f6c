using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using System.Collections.Generic;

namespace SolvoZo.Goldfish.Client.Measurement
{
    /// <summary>
    /// Holds one set of chart series per frequency weighting: Z, A and C. Tone flags exist only for
    /// Z and A, and C has no tone list.
    /// </summary>
    internal class OctaveGraphData
    {
        /// <summary>
        /// Gets or sets the values.
        /// </summary>
        /// <value>
        /// The values.
        /// </value>
        public List<float> Values_Z { get; set; }
         /// <summary>
         /// Each Values list is expected to run parallel to the matching Tone list, one entry per
         /// band.
         /// </summary>
         public List<float> Values_A { get; set; }
        public List<float> Values_C { get; set; }
        public List<bool> Tone_Z { get; set; }
        public List<bool> Tone_A { get; set; }

        /// <summary>
        /// Gets or sets the highest.
        /// </summary>
        /// <value>
        /// The highest.
        /// </value>
        public int Highest_Z { get; set; }
        /// <summary>
        /// Highest and CriticalBand values are plain ints. Clear resets them to 0, and 0 is also a
        /// valid first index.
        /// </summary>
        public int Highest_A { get; set; }
        public int Highest_C { get; set; }

        /// <summary>
        /// Gets or sets the critical band for NR.
        /// </summary>
        /// <value>
        /// The critical band.
        /// </value>
        public int CriticalBand_NR { get; set; }

        /// <summary>
        /// Gets or sets the critical band for NC.
        /// </summary>
        /// <value>
        /// The critical band NC.
        /// </value>
        public int CriticalBand_NC { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="OctaveGraphData"/> class.
        /// </summary>
        public OctaveGraphData()
        {
            Values_Z = new List<float>();
            Values_C = new List<float>();
            Values_A = new List<float>();
            Tone_Z = new List<bool>();
            Tone_A = new List<bool>();
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            // Clear keeps the same list instances, so anything already bound to them stays
            // attached and is emptied in place.
            Values_Z.Clear();
            Values_C.Clear();
            Values_A.Clear();
            Tone_Z.Clear();
            Tone_A.Clear();

            CriticalBand_NR = 0;
            CriticalBand_NC = 0;
            Highest_Z = 0;
            Highest_C = 0;
            Highest_A = 0;
        }
    }

    
}
