/*
 * Turns per-chunk tone detection into a trigger state with a minimum-duration phase and a sustain
 * (hold) phase. Add runs ToneDetection.DetectTone on the chunk. For the _TONE type it tries every
 * third-octave band and stops at the first hit; otherwise it tests the one band mapped from the
 * rule type. Add stores the result in Value and calls UpdateStatus. That method moves the state
 * from NOT_TRIGGERED through MINIMUM_DURATION, TR1_PASSED and SUSTAIN back to NOT_TRIGGERED,
 * turning chunk counts into seconds with Rate. GetStatus reports true in TR1_PASSED and SUSTAIN,
 * flipped when Invert is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.GFData;
using SolvoZo.Betta.GUI.Triggers;
using SolvoZo.Goldfish.Client.Trigger;

namespace SolvoZo.Goldfish.Client.Trigger
{
	class ToneRuleApp : RuleApp
	{
		#region fields
		private ToneWeighting	weighting;
		private int			    minDuration;
		/// <summary>
		/// Consecutive tone chunks seen while in MINIMUM_DURATION.
		/// </summary>
		private int				minDurationCounter;
		/// <summary>
		/// Detection result for the latest chunk; each Add overwrites it before UpdateStatus reads
		/// it.
		/// </summary>
		private bool			Value;
        #endregion

        // for prodict ToneDetection.DetectTone()
        private ToneDetectionSettings toneSettings;

        #region methods
        /// <summary>
        /// setRate is the chunk period in milliseconds; UpdateStatus converts chunk counts to
        /// seconds with it and compares them with the minimum duration and setSustainDuration.
        /// </summary>
        public ToneRuleApp(ToneRule ton, float setRate, Int32 setSustainDuration)
		{
            // set tone type
            base.Invert     = ton.Invert;
            base.Type       = ton.Type;

			this.weighting = ton.Weighting;
			this.minDuration = ton.MinDuration;
			base.Rate = setRate;
			base.sustainDuration = setSustainDuration;

            // Generate once
            toneSettings = new ToneDetectionSettings();
            toneSettings.method = ToneDetectionMethod.TONY;
            // These settings are built once here and reused for every DetectTone call, so the
            // rule's weighting reaches detection only through them.
            toneSettings.weighting = this.weighting;

            // Fixed detection thresholds; they are set here and not read from the rule.
            toneSettings.Threshold1 = 18;
            toneSettings.Threshold2 = 15;
            toneSettings.Threshold3 = 8;
            toneSettings.Threshold4 = 5;
            toneSettings.Threshold5 = 5;
        }

        public override void Reset()
        {
            // Writes the status field directly and clears both counters, so the next Add starts
            // from the beginning of the state machine.
            status = AudioEventTriggerStatus.NOT_TRIGGERED;
            minDurationCounter		= 0;
            sustainCounter			= 0;
        }

       
	
		public override void UpdateStatus()
		{
            switch (Status)
            {
                case AudioEventTriggerStatus.NOT_TRIGGERED:
                {
                    if (Value == true)
                    {
                        // With minDuration 0 or less, the first tone chunk goes straight to
                        // TR1_PASSED. Otherwise the count starts at 1, because this chunk already
                        // had a tone.
                        if (minDuration > 0 )
                        {
                            status = AudioEventTriggerStatus.MINIMUM_DURATION;
                            this.minDurationCounter = 1;
                        }
                        else
                        {
                            status = AudioEventTriggerStatus.TR1_PASSED;
                        }
                    }
                    break;
                }
                case AudioEventTriggerStatus.MINIMUM_DURATION:
                {
                    if (Value == true)
                    {
                        this.minDurationCounter++;
                        
                        // Converts counted chunks to seconds by dividing by the chunks per second
                        // 1000/Rate. Example: Rate 125 (ms per chunk) gives 8 chunks per second, so
                        // with minDuration 1 the ninth chunk (1.125 s) passes. The comparison is
                        // strict, so exactly reaching minDuration is not enough.
                        if (this.minDurationCounter / (1000.0f/Rate) > minDuration)
                        {
                            status = AudioEventTriggerStatus.TR1_PASSED;
                            this.minDurationCounter = 0;
                        }
                    }
                    else
                    {
                        // A single chunk without a tone drops back and discards the count, so the
                        // tone must be unbroken for the whole minimum duration.
                        status = AudioEventTriggerStatus.NOT_TRIGGERED;
                        this.minDurationCounter = 0;
                    }
                    break;
                }
                case AudioEventTriggerStatus.TR1_PASSED:
                {
                    // Tone chunks keep TR1_PASSED unchanged. The first silent chunk starts the
                    // hold, or with sustainDuration 0 or less releases at once.
                    if (Value == false)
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
                }
                case AudioEventTriggerStatus.SUSTAIN:
                {
                    if (Value == true)
                    {
                        // A tone coming back during the hold returns to TR1_PASSED and zeroes the
                        // counter, so a later silence starts a full hold again.
                        status = AudioEventTriggerStatus.TR1_PASSED;
                        sustainCounter = 0;
                    }
                    else
                    {
                        sustainCounter++;
                        // Same chunk-to-second conversion as the minimum duration; with Rate
                        // 125 and sustainDuration 1, the ninth silent chunk releases the trigger.
                        if (sustainCounter / (1000f/Rate) > sustainDuration)
                        {
                            status			= AudioEventTriggerStatus.NOT_TRIGGERED;
                            sustainCounter	= 0;
                        }
                    }
                    break;
                }
                default:
                {
                    // Any other status value is forced back to NOT_TRIGGERED with both counters
                    // cleared.
                    status = AudioEventTriggerStatus.NOT_TRIGGERED;
                    this.minDurationCounter = 0;
                    sustainCounter		= 0;
                    break;
                }
            }
		}
	
		//-------------------------------------------------------------
		// This method gives the final result
		//-------------------------------------------------------------
		public override bool GetStatus()
		{
			bool returnValue = false;
			
			// MINIMUM_DURATION still reports false, so a tone shorter than the minimum never
			// shows. SUSTAIN reports true, so short gaps after a trigger do not drop the output.
			switch (Status)
			{
				case AudioEventTriggerStatus.TR1_PASSED:
				case AudioEventTriggerStatus.SUSTAIN:
					returnValue = true;
					break;
                case AudioEventTriggerStatus.NOT_TRIGGERED:
                case AudioEventTriggerStatus.MINIMUM_DURATION:
                    returnValue = false;
                    break;
                default:
					returnValue = false;
					break;
			}

            // Invert is applied after the state is mapped, so an inverted rule is true in
            // NOT_TRIGGERED and MINIMUM_DURATION.
            if (this.Invert)
            {
                returnValue = !returnValue;
            }

			return returnValue;
		}
	
		//-------------------------------------------------------------
		// Called each chunk - each time new data is received.
		//-------------------------------------------------------------
		public override void Add(float[] val)
		{
            // Cleared first so that a chunk where no band is detected counts as silence.
            Value = false;
            OctaveHelper.ThirdOctaveBand[] octaveBands;

            if (this.Type == RuleData._TONE)
            {
                octaveBands = OctaveHelper.GetThirdOctaveBands();
                if (weighting == ToneWeighting._A)
                {
                    // Only the band count is used; DetectTone gets the band index and the chunk
                    // data.
                    for (int i = 0; i < octaveBands.Length; i++)
                    {
                        if (ToneDetection.DetectTone(val, i, toneSettings))
                        {
                            Value = true;
                            break;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < octaveBands.Length; i++)
                    {
                        if (ToneDetection.DetectTone(val, i, toneSettings))
                        {
                            Value = true;
                            break;
                        }
                    }
                }
            }
            else
            {
                // For a band-specific type, the rule type picks one band index through
                // RuleApp.GetThirdOctaveIndex.
                int index = RuleApp.GetThirdOctaveIndex(this.Type);
                if (this.toneSettings.weighting == ToneWeighting._A)
                {
                    Value = ToneDetection.DetectTone(val, index, toneSettings);
                }
                else
                {
                    Value = ToneDetection.DetectTone(val, index, toneSettings);
                }
            }

            // UpdateStatus runs once per Add, so the seconds worked out from the counters are
            // right only when Rate matches the real chunk period.
            this.UpdateStatus();

            return;
		}
        #endregion methods		
	}
}
