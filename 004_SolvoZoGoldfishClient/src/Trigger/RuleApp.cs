/*
 * Turns a stream of per-sample values into a true/false rule state. RuleApp holds the shared
 * sample spacing, sustain length and state, and declares hooks that do nothing; LevelRuleApp and
 * RoCRuleApp override them. Each Add call takes one sample, smooths it by averaging decibel values
 * in linear power, and moves a state machine through NOT_TRIGGERED, intermediate stages and
 * SUSTAIN. GetStatus maps the current state to a bool and flips it when Invert is set. The level
 * rule tests the smoothed value itself; the other rule tests the change between the newest and
 * oldest buffered values, after a warm-up count of samples.
 */
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.GUI.Triggers;
using System;

namespace SolvoZo.Goldfish.Client.Trigger
{
    #region Trigger Application
    class RuleApp : Rule
    {
        /// <summary>
        /// sustainDuration is how long a triggered state holds after its condition stops, measured
        /// as sustainCounter divided by samples per second; 0 means no hold.
        /// </summary>
        protected int sustainDuration;
        protected int sustainCounter;

        /// <summary>
        /// Sample spacing, with SamplePerSec equal to 1000 / rate; e.g. 100 gives 10 samples per
        /// second.
        /// </summary>
        private float rate;
        public float Rate 
        { 
            get { return rate; } 
            set 
            { 
                rate = value;
                // Verify OctRate coherency
                if (IsDataOct() && rate < 62.5f)
                {
                    rate = 62.5f;
                } 
            } 
        }
        public float SamplePerSec { get { return 1000 / rate; } }

        protected AudioEventTriggerStatus status;
        public AudioEventTriggerStatus Status { get { return status; } }


        public RuleApp()
        {
            this.Invert = false;
            this.Type = RuleData.NONE;

            // A subclass UpdateStatus moves UNKOWN to NOT_TRIGGERED through its default branch
            // unless Reset has done so first.
            status = AudioEventTriggerStatus.UNKOWN;
            rate = 1000;
        }

        public RuleApp(Rule rul, float setRate, int setSustainDuration)
        {
            this.Invert = rul.Invert;
            this.Type = rul.Type;

            status = AudioEventTriggerStatus.UNKOWN;

            // Sets the field directly, so the octave limit in Rate does not apply on this path.
            this.rate = setRate;
            this.sustainDuration = setSustainDuration;
        }

        #region Virtual behavior reserved for inheriting
        /// <summary>
        /// The base hooks do nothing and GetStatus reports false, so a plain RuleApp never reads
        /// true.
        /// </summary>
        public virtual void Reset()
        {
        }

        public virtual void UpdateStatus()
        {
        }

        public virtual bool GetStatus()
        {
            return false;
        }

        public virtual void Add(float[] val)
        {
        }
        #endregion

        #region Helpers
        bool IsDataOct()
        {
            return Type >= RuleData.OCT_MIN && Type <= RuleData.OCT3_20KHz;
        }

        public static int GetThirdOctaveIndex(RuleData type)
        {
            // Offset from the first member of the group; the ushort cast turns a type below the
            // group start into a large positive index, e.g. one step below gives 65535 rather than
            // -1.
            return (ushort)(type - RuleData.OCT3_MIN);
        }

        public static int GetOctaveIndex(RuleData type)
        {
            return (ushort)(type - RuleData.OCT_MIN);
        }

        public static int GetOtherIndex(RuleData type)
        {
            return (ushort)(type - RuleData.OTHER_LAeq);
        }
        #endregion
    }

    #endregion

    #region Level Rule
    /// <summary>
    /// Triggers on the smoothed level itself, with an optional minimum time passing the threshold
    /// before it counts and an optional sustain afterwards.
    /// </summary>
    class LevelRuleApp : RuleApp
    {
        // Private
        // Member state
        float timeConstant;
        float filterCoeff;

        ThresholdApp threshold;

        int minDuration;
        int minDurationCounter;

        float Value;
        float PrevValue;

        /// <summary>
        /// Uses the parameterless base constructor, so status starts UNKOWN and rate 1000 until
        /// Rate is assigned below.
        /// </summary>
        public LevelRuleApp(LevelRule lvl, float setRate, int setSustainDuration) : base()
        {
            base.Invert = lvl.Invert;
            base.Type = lvl.Type;

            this.timeConstant = lvl.TimeConstant;
            this.threshold = new ThresholdApp(lvl.Threshold, lvl.Condition);

            this.minDuration = lvl.MinDuration;
            this.minDurationCounter = 0;

            this.Rate = setRate;
            this.sustainDuration = setSustainDuration;
            // Reduces to timeConstant / (timeConstant + Rate); e.g. timeConstant 1000 and Rate 100
            // give about 0.909, so each new sample weighs about 9 percent, and timeConstant 0
            // gives 0, so Value equals the input.
            filterCoeff = 1.0f - (1.0f / (this.timeConstant / 1000 / (this.Rate / 1000) + 1.0f));
        }

        public override void Reset()
        {
            status = AudioEventTriggerStatus.NOT_TRIGGERED;

            minDurationCounter = 0;
            sustainCounter = 0;
        }

        /// <summary>
        /// Called once per Add, and each call moves at most one state step.
        /// </summary>
        public override void UpdateStatus()
        {
            switch(Status)
            {
                case AudioEventTriggerStatus.NOT_TRIGGERED:
                    //Check threshold
                    if (threshold.Check(Value, PrevValue))
                    {
                        //Check min duration
                        if (minDuration > 0)
                        {
                            status = AudioEventTriggerStatus.MINIMUM_DURATION;
                            // Counts the sample that first passed the threshold.
                            minDurationCounter = 1;
                        }
                        else
                        {
                            status = AudioEventTriggerStatus.TR1_PASSED;
                        }
                    }break;
                case AudioEventTriggerStatus.MINIMUM_DURATION:
                    if(threshold.Check(Value, PrevValue))
                    {
                        minDurationCounter++;
                        // The count divided by samples per second is compared to minDuration; e.g.
                        // Rate 100 and minDuration 2 need the counter to reach 21, so 21 passing
                        // samples in a row, the first included.
                        if((minDurationCounter / (1000f/Rate)) > minDuration)
                        {
                            status = AudioEventTriggerStatus.TR1_PASSED;
                            minDurationCounter = 0;
                        }
                    }
                    else
                    {
                        // One failing sample during the wait drops back to idle and discards the
                        // count.
                        status = AudioEventTriggerStatus.NOT_TRIGGERED;
                        minDurationCounter = 0;
                    }break;
                case AudioEventTriggerStatus.TR1_PASSED:
                    if (!threshold.Check(Value, PrevValue))
                    {
                        // With no sustain, the state falls straight back once the threshold stops
                        // passing.
                        if(sustainDuration > 0)
                        {
                            status = AudioEventTriggerStatus.SUSTAIN;
                            sustainCounter = 1;
                        }
                        else
                        {
                            status = AudioEventTriggerStatus.NOT_TRIGGERED;
                            sustainCounter = 0;
                        }                        
                    }break;
                case AudioEventTriggerStatus.SUSTAIN:
                    // Passing again during sustain returns to TR1_PASSED, and the sustain count
                    // restarts from the next failure.
                    if (threshold.Check(Value, PrevValue))
                    {
                        status = AudioEventTriggerStatus.TR1_PASSED;
                        sustainCounter = 0;
                    }
                    else
                    {
                        sustainCounter++;
                        if ((sustainCounter / (1000f / Rate)) > sustainDuration)
                        {
                            status = AudioEventTriggerStatus.NOT_TRIGGERED;
                            sustainCounter = 0;
                        }
                    }break;
                // Reached from the initial UNKOWN state or any state this machine does not handle.
                default:
                    status = AudioEventTriggerStatus.NOT_TRIGGERED;
                    minDurationCounter = 0;
                    sustainCounter = 0;
                    break;
            }
        }

        public override bool GetStatus()
        {
            bool ret = false;

            switch(Status)
            {
                // Only TR1_PASSED and SUSTAIN read true; with Invert the rule reads true while
                // idle or still inside its minimum duration.
                case AudioEventTriggerStatus.TR1_PASSED:
                case AudioEventTriggerStatus.SUSTAIN:
                    ret = true;break;
                case AudioEventTriggerStatus.NOT_TRIGGERED:
                case AudioEventTriggerStatus.MINIMUM_DURATION:
                default: ret = false;break;
            }

            if (Invert)
            {
                ret = !ret;
            }
            return ret;
        }

        public override void Add(float[] val)
        {
            //Dispatch
            float inputVal = val[0];

            //Apply filter coeff
            PrevValue = Value;
            // Averages in linear power and converts back to decibels; e.g. filterCoeff 0.5, input
            // 70 and previous 60 give 10*log10(0.5e7 + 0.5e6) ≈ 67.4. Value starts at 0, so the
            // first outputs climb toward the input level.
            Value = 10 * (float)Math.Log10((1- filterCoeff) * (float)Math.Pow(10,(inputVal / 10)) + (filterCoeff) * (float)Math.Pow(10, (PrevValue / 10)));

            // Status won't be updated and automatically switching to false if data doesn't log
            UpdateStatus();
        }
    }
    #endregion

    #region RateRule
    /// <summary>
    /// Triggers on change over time: smoothed values go into a buffer, Value is newest minus
    /// oldest, and up to three thresholds must pass in sequence.
    /// </summary>
    class RoCRuleApp : RuleApp
    {
        // Private
        // Member state
        int period;
        float timeConstant;
        float filterCoeff;

        ThresholdApp threshold1;
        ThresholdApp threshold2;
        ThresholdApp threshold3;

        bool Initialised;
        int InitCounter;
        RoCBuffer buffer;

        float Value;
        float PrevValue;
        float FilteredValue;

        public RoCRuleApp(RoCRule roc, float setRate, int setSustainDuration) : base()
        {
            base.Invert = roc.Invert;
            base.Type = roc.Type;
            this.timeConstant = roc.TimeConstant;
            this.period = roc.Period;
            this.threshold1 = new ThresholdApp(roc.Threshold1, roc.Condition1);
            this.threshold2 = new ThresholdApp(roc.Threshold2, roc.Condition2);
            this.threshold3 = new ThresholdApp(roc.Threshold3, roc.Condition3);

            this.Rate = setRate;
            this.sustainDuration = setSustainDuration;

            Initialised = false;
            // Number of samples to take before the state machine runs; e.g. period 5 and Rate 100
            // give 50.
            InitCounter = (int)((((float)period) * 1000) / this.Rate);
            // id,SamplePerSec,period
            buffer = new RoCBuffer(roc.Type, SamplePerSec, period);
            // Reduces to 1000 * timeConstant / (1000 * timeConstant + Rate); e.g. timeConstant 1
            // and Rate 100 give 10/11, about 0.909.
            filterCoeff = 1.0f - (1.0f / (this.timeConstant / (this.Rate / 1000) + 1.0f));
        }

        public override void Reset()
        {
            status = AudioEventTriggerStatus.NOT_TRIGGERED;

            sustainCounter = 0;
        }

        public override void UpdateStatus()
        {
            switch (Status)
            {
                case AudioEventTriggerStatus.NOT_TRIGGERED:
                    //Check threshold
                    if (threshold1.Check(Value, PrevValue))
                    {
                        status = AudioEventTriggerStatus.TR1_PASSED;
                    }
                    break;
                case AudioEventTriggerStatus.TR1_PASSED:
                    // When threshold3 has no condition, the sequence ends after threshold2;
                    // otherwise TR2_PASSED waits for threshold3.
                    if (threshold2.Check(Value, PrevValue))
                    {
                        //verify thrid case
                        if (threshold3.Condition == ThresholdCondition.NONE)
                        {
                            // With sustainDuration 0, a finished sequence returns to NOT_TRIGGERED
                            // at once, so the rule reads true only during TR1_PASSED or
                            // TR2_PASSED.
                            if (sustainDuration > 0)
                            {
                                status = AudioEventTriggerStatus.SUSTAIN;
                                sustainCounter = 1;
                            }
                            else
                            {
                                status = AudioEventTriggerStatus.NOT_TRIGGERED;
                                sustainCounter = 0;
                            }
                        }
                        else
                        {
                            status = AudioEventTriggerStatus.TR2_PASSED;
                        }
                    }
                    break;
                case AudioEventTriggerStatus.TR2_PASSED:
                    if (threshold3.Check(Value, PrevValue))
                    {
                        if (sustainDuration > 0)
                        {
                            status = AudioEventTriggerStatus.SUSTAIN;
                            sustainCounter = 1;
                        }
                        else
                        {
                            status = AudioEventTriggerStatus.NOT_TRIGGERED;
                            sustainCounter = 0;
                        }
                    }
                    break;
                case AudioEventTriggerStatus.SUSTAIN:
                    // During sustain only threshold1 is checked, and passing it restarts the
                    // sequence at TR1_PASSED.
                    if (threshold1.Check(Value, PrevValue))
                    {
                        status = AudioEventTriggerStatus.TR1_PASSED;
                        sustainCounter = 0;
                    }
                    else
                    {
                        sustainCounter++;
                        // Same conversion as in the level rule: the count divided by samples per
                        // second is compared to sustainDuration.
                        if ((sustainCounter / (1000f / Rate)) > sustainDuration)
                        {
                            status = AudioEventTriggerStatus.NOT_TRIGGERED;
                            sustainCounter = 0;
                        }
                    }
                    break;
                default:
                    status = AudioEventTriggerStatus.NOT_TRIGGERED;
                    sustainCounter = 0;
                    break;
            }
        }

        public override bool GetStatus()
        {
            bool ret = false;
            switch (Status)
            {
                // Every intermediate stage and SUSTAIN read true, so the rule is true from the
                // first threshold onward.
                case AudioEventTriggerStatus.TR2_PASSED:
                case AudioEventTriggerStatus.TR1_PASSED:
                case AudioEventTriggerStatus.SUSTAIN:
                    ret = true; break;
                case AudioEventTriggerStatus.NOT_TRIGGERED:
                default: ret = false; break;
            }

            if (Invert)
            {
                ret = !ret;
            }
            return ret;
        }

        public override void Add(float[] val)
        {
            //Dispatch
            float inputVal = val[0];

            //Apply filter coeff
            PrevValue = Value;
            // PrevValue holds the last rate of change; the smoothing mixes in the last filtered
            // level kept in FilteredValue.
            float filteredVal = 10 * (float)Math.Log10((1 - filterCoeff) * (float)Math.Pow(10, (inputVal / 10)) + (filterCoeff) * (float)Math.Pow(10, (FilteredValue / 10)));
            // The smoothed level is kept apart because Value holds the difference, not the level.
            FilteredValue = filteredVal;

            //Add to buffer            
            buffer.Add(filteredVal);
            //Get Results
            if (buffer.Count > 0)
            {
                // The difference between the buffer's newest and oldest values; 0 while the buffer
                // is empty.
                Value = buffer.GetNewValue() - buffer.GetOldValue();
            }
            else
            {
                Value = 0;
            }

            // Until InitCounter samples have arrived, Value and PrevValue update but the state
            // stays where Reset left it.
            if (Initialised)
            {
                //Check limit
                //Update Status
                // Status won't be updated and automatically switching to false if data doesn't log
                UpdateStatus();
            }
            else
            {
                //Count init
                InitCounter--;
                // Tested for equality after each decrement, so the warm-up ends on exactly the
                // InitCounter-th sample.
                if (InitCounter == 0)
                {
                    Initialised = true;
                }
            }
        }
    }
    #endregion
}
