/*
 * Keeps a sliding window of the latest float samples so that a rate-of-change check can compare
 * the oldest and newest values. The window length is the period times the sample rate, fixed in
 * the constructor. Add appends at the end and drops the front once the count is over that length.
 * GetOldValue and GetNewValue read the two ends.
 */
using System.Collections.Generic;
using System.Linq;
using SolvoZo.Betta.GFData;

namespace SolvoZo.Goldfish.Client.Trigger
{
    class RoCBuffer
    {
        #region fields
        private LinkedList<float>   buffer;
        private float               samplePerSec;
        private RuleData            dataType;
        private int                 maxSampleInBuffer;
        #endregion

        #region properties
        public float SamplePerSec
        {
            get
            {
                return this.samplePerSec;
            }
            set
            {
                this.samplePerSec = value;
            }
        }

        public RuleData DataType
        {
            get
            {
                return this.dataType;
            }
            set
            {
                this.dataType = value;
            }
        }

        public int Count
        {
            get
            {
                // The parameterless constructor creates no list, so Count reports 0 in that case
                // instead of throwing.
                if (this.buffer == null)
                {
                    return 0;
                }
                else
                {
                    return this.buffer.Count;
                }
            }
        }
        #endregion

        #region methods
        public RoCBuffer()
        {
            this.dataType = RuleData._LEVEL;
        }

        public RoCBuffer(RuleData setDataType, float setSamplesPerSec, int setPeriod)
        {
            this.DataType = setDataType;
            this.SamplePerSec = setSamplesPerSec;
            // Example: period 2 at 8 samples per second keeps 16 samples; the cast truncates, so 3
            // at 2.5 gives 7.
            this.maxSampleInBuffer = (int)(setPeriod * setSamplesPerSec);

            this.buffer = new LinkedList<float>();
        }

        public void Add(float value)
        {
            this.buffer.AddLast(value);

            // Removing one item is enough because each Add grows the list by exactly one.
            if (this.buffer.Count > this.maxSampleInBuffer)
            {
                this.buffer.RemoveFirst();
            }
        }

        public float GetNewValue()
        {
            // LINQ Last and First throw InvalidOperationException on an empty list, so at least
            // one Add must come before either getter.
            return this.buffer.Last();
        }

        public float GetOldValue()
        {
            return this.buffer.First();
        }
        #endregion
    }
}
