/*
 * Decides whether one third-octave band of a spectrum holds a tone by comparing its level with the
 * levels of neighbouring bands. ToneDetectionSettings carries the method, the weighting and five
 * per-range thresholds. DetectTone can A-weight a copy of the spectrum first. It then applies
 * either the user thresholds (Flat method) or built-in thresholds, which are used only when
 * A-weighting is chosen.
 */
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.GFData;

namespace SolvoZo.Betta.GUI.Triggers
{
    public class ToneDetectionSettings
    {
        public ToneDetectionMethod method;
        public ToneWeighting weighting;

        /// <summary>
        /// In the Flat method, Threshold1 to Threshold5 cover band ranges 0–5, 6–13, 14–18, 19–32
        /// and 33 upward; a value of 0 turns detection off for that range.
        /// </summary>
        public int Threshold1;
        public int Threshold2;
        public int Threshold3;
        public int Threshold4;
        public int Threshold5;
    }

    public class ToneDetection
    {
        /// <summary>
        /// Returns false for a null spectrum. thirdData holds one level per band and bandIndex
        /// picks the band under test. The Flat method reads up to two bands on each side, so with
        /// bandIndex up to 35 the array needs at least 36 entries.
        /// </summary>
        public static bool DetectTone(float[] thirdData, int bandIndex, ToneDetectionSettings toneSettings)
        {
            if (thirdData == null)
            {
                return false;
            }

            // A-Weighting, on a copy: the caller checks band after band on the same spectrum
            if (toneSettings.weighting == ToneWeighting.A)
            {
                thirdData = (float[])thirdData.Clone();
                for (int i = 0; i < thirdData.Length; i++)
                {
                    thirdData[i] = thirdData[i] + (float)OctaveHelper.A_WEIGHTING_THIRD[i];
                }
            }

            bool isInTone = false;
            // Flat Thresholds
            if (toneSettings.method == ToneDetectionMethod.Flat)
            {
                int t1 = toneSettings.Threshold1;
                int t2 = toneSettings.Threshold2;
                int t3 = toneSettings.Threshold3;
                int t4 = toneSettings.Threshold4;
                int t5 = toneSettings.Threshold5;

                int minIdx = 0;
                int minThres = 6;
                int maxThres = 14;
                int lowMidIdx = 19;
                int midHighIdx = 32;
                int maxIdx = 35;

                float lowerThirdValue = 0.0f;
                float lowerSecondThirdValue = 0.0f;
                float thirdValue = 0.0f;
                float upperThirdValue = 0.0f;
                float upperSecondThirdValue = 0.0f;

                float threshold = 0.0f;

                // Band 10, for example, fails the first three tests and meets bandIndex >= 6, so
                // it uses Threshold2; band 33 uses Threshold5.
                if (bandIndex > midHighIdx)
                {
                    threshold = t5;
                }
                else if (bandIndex >= lowMidIdx)
                {
                    threshold = t4;
                }
                else if (bandIndex >= maxThres)
                {
                    threshold = t3;
                }
                else if (bandIndex >= minThres)
                {
                    threshold = t2;
                }
                else
                {
                    threshold = t1;
                }

                // A zero threshold means that range is switched off, so the band is never a tone.
                if (threshold == 0.0f)
                {
                    return isInTone;
                }

                // Neighbours that fall outside bands 0–35 stay at 0.0 and are not read.
                thirdValue = thirdData[bandIndex];

                if (bandIndex > minIdx + 1)
                {
                    lowerSecondThirdValue = thirdData[bandIndex - 2];
                }

                if (bandIndex > minIdx)
                {
                    lowerThirdValue = thirdData[bandIndex - 1];
                }

                if (bandIndex < maxIdx)
                {
                    upperThirdValue = thirdData[bandIndex + 1];
                }

                if (bandIndex < (maxIdx - 1))
                {
                    upperSecondThirdValue = thirdData[bandIndex + 2];
                }

                // Band 0 has nothing below it, so it compares upward only. It is a tone if it
                // stands threshold above band 1. It also counts if bands 0 and 1 form a pair
                // within 3.0 of each other, band 0 the higher, with band 1 standing threshold
                // above band 2.
                if (bandIndex == minIdx)
                {
                    if ((thirdValue - threshold) >= (upperThirdValue))
                    {
                        isInTone = true;
                    }
                    else if (((upperThirdValue - threshold) >= upperSecondThirdValue) && ((thirdValue - upperThirdValue) >= 0.0f) && ((thirdValue - upperThirdValue) <= 3.0f))
                    {
                        isInTone = true;
                    }
                }
                else if (bandIndex == (minIdx + 1))
                {
                    // Band 1 has only one band below it, so its lower-pair test skips the band
                    // beyond that neighbour. Band 34, at maxIdx - 1, mirrors this on the upper
                    // side.
                    if (((thirdValue - threshold) >= lowerThirdValue) && ((thirdValue - threshold) >= upperThirdValue))
                    {
                        isInTone = true;
                    }
                    else if (((thirdValue - threshold) >= upperThirdValue) && ((thirdValue - lowerThirdValue) >= 0.0f) && ((thirdValue - lowerThirdValue) <= 3.0f))
                    {
                        isInTone = true;
                    }
                    else if ((((thirdValue - threshold) >= lowerThirdValue) && ((upperThirdValue - threshold) >= upperSecondThirdValue) && ((thirdValue - upperThirdValue) >= 0.0f) && ((thirdValue - upperThirdValue) <= 3.0f)))
                    {
                        isInTone = true;
                    }
                }
                else if (bandIndex == (maxIdx - 1))
                {
                    if (((thirdValue - threshold) >= lowerThirdValue) && ((thirdValue - threshold) >= upperThirdValue))
                    {
                        isInTone = true;
                    }
                    else if (((thirdValue - threshold) >= upperThirdValue) && ((lowerThirdValue - threshold) >= lowerSecondThirdValue) && ((thirdValue - lowerThirdValue) >= 0.0f) && ((thirdValue - lowerThirdValue) <= 3.0f))
                    {
                        isInTone = true;
                    }
                    else if ((((thirdValue - threshold) >= lowerThirdValue) && ((thirdValue - upperThirdValue) >= 0.0f) && ((thirdValue - upperThirdValue) <= 3.0f)))
                    {
                        isInTone = true;
                    }
                }
                else if (bandIndex == maxIdx)
                {
                    // Band 35 is the top band and compares downward only, mirroring band 0.
                    if ((thirdValue - threshold) >= lowerThirdValue)
                    {
                        isInTone = true;
                    }
                    else if (((lowerThirdValue - threshold) >= lowerSecondThirdValue) && ((thirdValue - lowerThirdValue) >= 0.0f) && ((thirdValue - lowerThirdValue) <= 3.0f))
                    {
                        isInTone = true;
                    }
                }
                else
                {
                    // A band is a tone if it stands at least threshold above both neighbours. A
                    // tone split over two adjacent bands also counts: the band must stand
                    // threshold above the far side and be 0 to 3.0 above the near neighbour, and
                    // that neighbour must stand threshold above the band beyond it. With threshold
                    // 5 and levels 55, 68, 70, 60 around band 10 (value 70), 65 >= 60, 63 >= 55
                    // and 70 - 68 = 2, so the second test passes.
                    if (((thirdValue - threshold) >= lowerThirdValue) && ((thirdValue - threshold) >= upperThirdValue))
                    {
                        isInTone = true;
                    }
                    else if (((thirdValue - threshold) >= upperThirdValue) && ((lowerThirdValue - threshold) >= lowerSecondThirdValue) && ((thirdValue - lowerThirdValue) >= 0.0f) && ((thirdValue - lowerThirdValue) <= 3.0f))
                    {
                        isInTone = true;
                    }
                    else if ((((thirdValue - threshold) >= lowerThirdValue) && ((upperThirdValue - threshold) >= upperSecondThirdValue) && ((thirdValue - upperThirdValue) >= 0.0f) && ((thirdValue - upperThirdValue) <= 3.0f)))
                    {
                        isInTone = true;
                    }
                }

                return isInTone;
            }
            else if (toneSettings.weighting == ToneWeighting.A)
            {
                // Fixed Thresholds, A-Weighted
                int minThres = 6;
                int maxThres = 14;
                int lowMidIdx = 19;
                int midHighIdx = 32;
                float threshold;

                // This branch is reached when the method is not Flat and A-weighting was applied,
                // and it ignores the user thresholds. Bands 6–13, 14–18 and 19–32 use fixed
                // thresholds of 15, 8 and 6, and bands outside 6–32 are never a tone.
                if (bandIndex > midHighIdx)
                {
                    return false;
                }
                else if (bandIndex >= lowMidIdx)
                {
                    threshold = 6;
                }
                else if (bandIndex >= maxThres)
                {
                    threshold = 8;
                }
                else if (bandIndex >= minThres)
                {
                    threshold = 15;
                }
                else
                {
                    return false;
                }

                float thirdValue = thirdData[bandIndex];
                float lowerThirdValue = thirdData[bandIndex - 1];
                float upperThirdValue = thirdData[bandIndex + 1];

                // Only the two immediate neighbours are compared, with no split-tone case. Band 20
                // at 80 with neighbours 73 and 74 is a tone, because 80 - 6 = 74 is at least both.
                if ((thirdValue - threshold) >= lowerThirdValue && (thirdValue - threshold) >= upperThirdValue)
                {
                    isInTone = true;
                }
            }

            // A method other than Flat without A-weighting leaves isInTone false.
            return isInTone;
        }
    }
}
