/*
 * Checks each input against a single threshold under one condition. ABOVE and BELOW test only the
 * current input, and both include the threshold itself. PASSING_UP and PASSING_DOWN report a
 * crossing: they turn true when the previous input was on the other side. They then stay true
 * while the input stays at or beyond the threshold, because each result is kept for the next call.
 * Any other condition, including the INSIDE default, leaves the result false.
 */
using SolvoZo.Betta.GFData;

namespace SolvoZo.Goldfish.Client.Trigger
{
    class ThresholdApp
    {
        #region properties
        public float Value
        {
            get
            {
                return value;
            }
            set
            {
                this.value = value;
            }
        }

        public ThresholdCondition Condition
        {
            get
            {
                return this.cond;
            }
            set
            {
                this.cond = value;
            }
        }
        #endregion properties

        #region fields
        private float value;
        private ThresholdCondition cond;

        /// <summary>
        /// Result of the previous Check call. Only the passing conditions read it, and every call
        /// overwrites it.
        /// </summary>
        private bool prevCheck;
	    #endregion fields

	    #region methods
        public ThresholdApp()
        {
            this.value  = 0f;
            this.cond   = ThresholdCondition.INSIDE;

            prevCheck   = false;
        }

        public ThresholdApp(float fSetThreshold, ThresholdCondition eSetCondition)
        {
            this.value  = fSetThreshold;
            this.cond   = eSetCondition;

            prevCheck   = false;
        }

        public bool Check(float fInput, float fPrevInput)
        {
            bool bRetValue = false;

            switch (this.Condition)
            {
            case ThresholdCondition.ABOVE:
            {
                if (fInput >= this.Value)
                {
                    bRetValue = true;
                }
                break;
            }

            case ThresholdCondition.BELOW:
            {
                if (fInput <= this.Value)
                {
                    bRetValue = true;
                }
                break;
            }

            case ThresholdCondition.PASSING_UP:
            {
                // Example with threshold 10: (now 11, prev 8) gives true; (12, 11) next gives true
                // through prevCheck; (9, 12) gives false and clears it. A first call of (12, 11)
                // gives false, since neither test holds.
                if (fInput >= this.Value)
                {
                    // Input is above value. 
                    if (prevCheck == true)
                    {
                        // Already exceeds threshold in previous iteration
                        bRetValue = true;
                    }
                    else if (fPrevInput < this.Value)
                    {
                        // Input is not above in previous iteration
                        // Is below threshold
                        bRetValue = true;
                    }

                }

                break;
            }
            case ThresholdCondition.PASSING_DOWN:
            {
                // Mirror of PASSING_UP: with threshold 10, (9, 12) gives true, then (8, 9) stays
                // true, and (11, 8) ends it.
                if (fInput <= this.Value)
                {
                    // Input is below threshold
                    if (prevCheck == true)
                    {
                        // Already below threshold in previous iteration
                        bRetValue = true;
                    }
                    else if (fPrevInput > this.Value)
                    {
                        // Input was above threshold in previous iteration
                        bRetValue = true;
                    }
                }
                break;
            }
            
            }

            // Stored for every condition, so changing Condition between calls carries the last
            // result into the new condition.
            prevCheck = bRetValue;

            return bRetValue;
        }
	    #endregion methods
    }
}
