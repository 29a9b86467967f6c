/*
 * Builds per-band and per-level time histories for a group of measurements and reduces them to one
 * set of curves to graph. The constructor pulls third-octave, octave and level histories from the
 * DataManager for each measurement, keys them by label with spaces removed, and records each
 * measurement's time step. It then checks that all level time steps match, re-detects whether the
 * group looks like an impulse response (a rise of more than 35 above the first sample in one
 * band), validates the group and, if it is valid, fills Data. For an impulse group Data holds one
 * measurement's raw histories; for an interrupted group each history is cut into source, decay and
 * background parts, which are padded and averaged across measurements. UpdateDueToSettingsOverride
 * reruns validation and calculation with the Impulse and ImpulseIndex values set from outside.
 */
using SolvoZo.Betta.Data;
using SolvoZo.Goldfish.Client.Analysis;
using SolvoZo.Goldfish.Data;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvoZo.RTModule
{
    //
    // Description:
    //     Helper class to structure data used to graph
    public class GroupData
    {
        //
        //Summary:
        //     Contains the average Grouped Dataself.
        private List<Tuple<string, float[]>> data;

        //
        //Sumamry:
        //     Flag for Impulse
        private bool impulse;

        //
        // Summary:
        //     Contains the calculated Data for Leq Values.
        private List<double> lstleqSampleRate;

        //
        //Summary:
        //     COntains the 1/3 data manager.
        private readonly DataManager dataManager;

        //
        //Summary:
        //     Contains the GoldfishMeasurement list to process.
        private IList<GoldfishMeasurement> meas;

        //
        //Summary:
        //     Contains the number of decays in each position to average.
        private int numberOfDecaysInEachPosition = 1;

        //
        //Summary:
        //     Contains the number of source positions
        private int numberOfSourcePosition = 1;

        //
        //Summary:
        //     Contains the number of mic positions.
        private int numberOfMicPosition = 1;

        //
        //Summary:
        //     Flag to indicate if measurements are valid
        private bool valid = true;

        //
        //Summary:
        //     Holds the index for impulsre measurement.
        public int impulseIndex = 0;

        //
        //Summary:
        //     Contains the calculated sample rates for thrid octave bands.
        private List<double> lstthirdSampleRate;

        //
        //Summary:
        //     Contains the calculated sample rates for octave bands.
        private List<double> lstocataveSampleRate;

        //
        //Sumamry:
        //     Contains the threshold for determining the start of interruption.
        private int dropOnInteruptedDetection = 5;

        //
        //Summary:
        //     Contains the 1/3 octave data.
        private List<List<Tuple<string, float[]>>> lstthirdData;

        //
        //Summary:
        //     Contains the 1/1 octave data.
        private List<List<Tuple<string, float[]>>> lstocataveData;

        //
        //Summary:
        //     Contains the calculated data for the leq's.
        private List<List<Tuple<string, float[]>>> lstleqData;

        //
        //Summary:
        //     FOr invalid reason
        private string invalidReason = "";

        //
        //Summary:
        //     Intializes a new instance of the objecte
        public GroupData(DataManager dm, IList<GoldfishMeasurement> meas, bool impulse, int impulseIndex = 0, int numberOfDecaysInEachPosition = 1, int numberOfSourcePosition = 1, int numberOfMicPosition = 1)
        {
            // The six per-measurement lists are filled in step below, so position i in each always
            // refers to meas[i]. CalculateSource and the validity checks rely on that when they
            // index them by the measurement's position.
            this.dataManager = dm;
            this.meas = meas;
            lstthirdSampleRate = new List<double>();
            lstleqSampleRate = new List<double>();
            lstocataveSampleRate = new List<double>();
            lstthirdData = new List<List<Tuple<string, float[]>>>();
            lstocataveData = new List<List<Tuple<string, float[]>>>();
            lstleqData = new List<List<Tuple<string, float[]>>>();

            // Each pass reads one measurement three times: first the third-octave bands, then the
            // octave bands, then the level histories.
            for (int i = 0; i < meas.Count; i++)
            {
                double timestep;
                List<Tuple<string, float[]>> newList = new List<Tuple<string, float[]>>();
                // The DataManager result is indexed as [time step][band], and the loop below
                // transposes it into one array per band. For example, three samples of two bands
                // [[70,60],[65,55],[50,40]] become [70,65,50] for the first band and [60,55,40]
                // for the second.
                IList<IList<float>> valsThird = dm.GetThirdOctaveTimeHistory(meas[i], out string[] thirdlabels, out timestep, true);
                for (int j = 0; j < thirdlabels.Count(); j++)
                {
                    List<float> temp = new List<float>();
                    for (int y = 0; y < valsThird.Count(); y++)
                        temp.Add(valsThird[y][j]);
                    // Spaces are stripped from the label so that later exact lookups work. The
                    // validity checks strip spaces from their own label lists in the same way
                    // before comparing.
                    newList.Add(new Tuple<string, float[]>(thirdlabels[j].Replace(" ", ""), temp.ToArray()));
                }
                lstthirdData.Add(newList);
                // The time step returned with the band data is kept per measurement.
                // InterrruptDataCalc later uses this value as a window length in samples.
                lstthirdSampleRate.Add(timestep);

                newList = new List<Tuple<string, float[]>>();
                IList<IList<float>> valsOctave = dm.GetOctaveTimeHistory(meas[i], out string[] octlabels, out timestep);
                for (int j = 0; j < octlabels.Count(); j++)
                {
                    List<float> octValues = new List<float>();
                    for (int y = 0; y < valsOctave.Count(); y++)
                        octValues.Add(valsOctave[y][j]);
                    newList.Add(new Tuple<string, float[]>(octlabels[j].Replace(" ", ""), octValues.ToArray()));
                }
                lstocataveData.Add(newList);
                lstocataveSampleRate.Add(timestep);

                newList = new List<Tuple<string, float[]>>();
                // Only keys ending in eq or Max get a level history here, so a Peak key later
                // finds no values in CalculateSource and is rejected. sR starts at 1 and takes the
                // time step of the last such key whose step is not 1; if every step is 1, or there
                // are no such keys, it stays 1.
                double sR = 1.0d;
                foreach (KeyValuePair<string, AcousticValue> adef in meas[i].Detail)
                {
                    if (adef.Key.EndsWith("eq") || adef.Key.EndsWith("Max"))
                    {
                        newList.Add(new Tuple<string, float[]>(adef.Key, (dm.GetTimeHistory(meas[i], adef.Key, out timestep).ToArray())));
                        if (timestep != 1.0d)
                            sR = timestep;
                    }
                }
                lstleqData.Add(newList);
                lstleqSampleRate.Add(sR);
            }

            // The passed impulse flag is only a starting value, because CheckGroupValidity(true)
            // may switch it to true from the data.
            this.impulse = impulse;
            this.impulseIndex = impulseIndex;

            this.numberOfDecaysInEachPosition = numberOfDecaysInEachPosition;
            this.numberOfSourcePosition = numberOfSourcePosition;
            this.numberOfMicPosition = numberOfMicPosition;

            // When level time steps differ between measurements, valid is left false with a
            // reason, and detection and calculation are skipped, so Data stays null.
            if (!CheckMeasurementsHaveSameThRates())
            {
                invalidReason = Language.NotSameSampleRate;
                return;
            }

            // The first check re-detects impulse from the data. For an interrupted group the 45
            // drop check's pass or fail result is not used; only its missing-band case, which sets
            // valid false itself, can affect the group here.
            CheckGroupValidity(true);

            // Data is built only when every earlier step left valid true; otherwise it keeps its
            // previous value, which is null after construction.
            if (valid)
                CalcGroupData();
        }


        //
        //Description:
        //     Updates the data based on the settings overriden.
        public void UpdateDueToSettingsOverride()
        {
            // valid is reset first because the checks only ever set it false, so one earlier
            // failure would otherwise block every later recalculation. Unlike construction, no
            // impulse re-detection runs here: the current Impulse and ImpulseIndex decide which
            // check and calculation apply, and a failed check sets InvalidReason.
            this.valid = true;
            CheckGroupValidity();
            if (valid)
            {
                //Complete Data Calcualtion
                CalcGroupData();
            }
        }

        //
        //Summary:
        //     Gets or Sets data held.
        public List<Tuple<string, float[]>> Data
        {
            // Null until a calculation runs. Each calculation replaces the whole list rather than
            // adding to it.
            get
            {
                return data;
            }
            set
            {
                data = value;
            }
        }

        //
        //Summary:
        //     Gets or Sets Impulse flag
        public bool Impulse
        {
            // Setting this does not recalculate anything; call UpdateDueToSettingsOverride
            // afterwards for the change to reach Data.
            get
            {
                return impulse;
            }
            set
            {
                impulse = value;
            }
        }

        //
        //Summary:
        //     Gets or Sets Valid Flag
        public bool Valid
        {
            // Read after construction or after UpdateDueToSettingsOverride to learn whether Data
            // was built; InvalidReason holds the text of the failure.
            get
            {
                return valid;
            }
            set
            {
                valid = value;
            }
        }


        //
        //Summary:
        //     Gets or Sets the number of decays in each mic position.
        public int NumberOfDecaysInEachPosition
        {
            get
            {
                return numberOfDecaysInEachPosition;
            }
            set
            {
                numberOfDecaysInEachPosition = value;
            }
        }


        //
        //Summary:
        //     Gets or Sets the number of source positions.
        public int NumberOfSourcePosition
        {
            get
            {
                return numberOfSourcePosition;
            }
            set
            {
                numberOfSourcePosition = value;
            }
        }

        //
        //Summary:
        //     Gets or Sets the number of mic positions.
        public int NumberOfMicPosition
        {
            get
            {
                return numberOfMicPosition;
            }
            set
            {
                numberOfMicPosition = value;
            }
        }

        //
        //Summary:
        //     Gets or Sets the index for impulse measurement.
        public int ImpulseIndex
        {
            // Chooses which measurement the impulse detection, the impulse validity check and the
            // impulse calculation read, so it must lie within the measurement list.
            get
            {
                return impulseIndex;
            }
            set
            {
                impulseIndex = value;
            }
        }

        //
        //Summary:
        //     Gets or Sets the invalid reason.
        public string InvalidReason
        {
            // Set to a Language text by whichever check failed.
            get
            {
                return invalidReason;
            }
            set
            {
                invalidReason = value;
            }
        }

        //
        //Summary:
        //     Calcualtes data depending if impulse or interrupt type detection.
        private void CalcGroupData()
        {
            // The impulse flag picks the path: interrupted groups are averaged across all
            // measurements, while impulse groups copy one measurement as it is.
            if (!impulse)
                InterrruptDataCalc();
            else
                ImpulseDataCalc();
        }

        //
        //Summary:
        //     Calcualtes the origigins of the source for measurement
        private int CalculateSource(string dataType, GoldfishMeasurement measurement, out IList<float> values)
        {
            // values defaults to an empty array, so a label that is not found gives an empty list
            // and a return of -1. The suffix picks the store: a name ending hz3 (any case) is a
            // third-octave band, one ending hz is an octave band, and anything else is a level
            // history. Matching against the stored labels is exact and case-sensitive.
            values = new float[0];
            int index = meas.IndexOf(measurement);
            if (dataType.ToLower().EndsWith("hz3"))
            {
                foreach (var tuple in lstthirdData[index])
                {
                    if (tuple.Item1 == dataType)
                    {
                        values = tuple.Item2;
                        break;
                    }
                }
            }
            else if (dataType.ToLower().EndsWith("hz"))
            {
                foreach (var tuple in lstocataveData[index])
                {
                    if (tuple.Item1 == dataType)
                    {
                        values = tuple.Item2;
                        break;
                    }
                }
            }
            else
            {
                foreach (var tuple in lstleqData[index])
                {
                    if (tuple.Item1 == dataType)
                    {
                        values = tuple.Item2;
                        break;
                    }
                }
            }

            // For impulse data the source point is the index of the largest positive sample. When
            // no sample is above 0, the result is -1.
            if (impulse)
            {
                float maxValue = 0;
                int maxIndex = -1;
                for (int i = 0; i < values.Count(); i++)
                {
                    if (values[i] > maxValue)
                    {
                        maxIndex = i;
                        maxValue = values[i];
                    }
                }
                return maxIndex;
            }
            else
            {
                // For interrupted data the result is the last index, anywhere in the list, whose
                // value is still within dropOnInteruptedDetection (5) of the first sample, so a
                // late rise back to that level moves it. Example: [80,79,78,70,60] gives a limit
                // of 75 and returns 2.
                int maxIndex = -1;
                for (int i = 0; i < values.Count(); i++)
                {
                    if (values[i] >= values[0] - dropOnInteruptedDetection)
                        maxIndex = i;
                }
                return maxIndex;
            }
        }

        //
        //Summary:
        //     Calcualtes the background indexes.
        private int CalculateBackGroundIndex(IList<float> values, int sourceIndex, double sampleRate)
        {
            // sampleRate is used as a sample count: the last sampleRate samples are averaged as
            // the background level. For example, with 100 samples and sampleRate 10, samples 90 to
            // 99 are averaged.
            double bGAVG = 0;
            for (double i = values.Count - 1; i >= values.Count - sampleRate; i--)
            {
                bGAVG += values[(int)i];
            }
            bGAVG /= sampleRate;
            // Scanning from the source index, the first sample less than 5 above the background
            // average ends the decay; a background of 40 gives a limit of 45. When no sample falls
            // that low, the start of the background window is returned.
            for (int i = sourceIndex; i < values.Count; i++)
            {
                if (values[i] < bGAVG + 5)
                    return i;
            }
            return (int)(values.Count - sampleRate);
        }

        //
        //Summary:
        //     Calcualtes data for impulse measurement.
        private void ImpulseDataCalc()
        {
            // Impulse results are not averaged. Data receives the third-octave, octave and level
            // tuples of the measurement at ImpulseIndex in that order, and these tuples are the
            // same objects (and arrays) held in this instance's stores.
            data = new List<Tuple<string, float[]>>();
            GoldfishMeasurement measurement = meas[ImpulseIndex];
            foreach (var tuple in lstthirdData[ImpulseIndex])
                data.Add(tuple);
            foreach (var tuple in lstocataveData[ImpulseIndex])
                data.Add(tuple);
            foreach (var tuple in lstleqData[ImpulseIndex])
                data.Add(tuple);
        }

        //
        //Summary:
        //     Calcualtes data for interrupt measurement.
        private void InterrruptDataCalc()
        {
            // Sour, Res and Back each get one entry per accepted key and measurement, always added
            // together, so index i in all three refers to the same key and measurement; the
            // concatenation below depends on this. typesloop keeps each key once, in first-seen
            // order, and that order becomes the order of Data.
            data = new List<Tuple<string, float[]>>();
            IList<Tuple<string, float[]>> Res = new List<Tuple<string, float[]>>();
            IList<Tuple<string, float[]>> Sour = new List<Tuple<string, float[]>>();
            IList<Tuple<string, float[]>> Back = new List<Tuple<string, float[]>>();
            IList<Tuple<string, float[]>> avg = new List<Tuple<string, float[]>>();
            List<string> typesloop = new List<string>();
            foreach (GoldfishMeasurement measurement in meas)
            {
                int index = meas.IndexOf(measurement);
                foreach (KeyValuePair<string, AcousticValue> adef in measurement.Detail)
                {
                    // Keys ending eq, Max or Peak, or containing hz in any case, are processed.
                    // Every such key is listed in typesloop even when its data is later rejected.
                    if (adef.Key.EndsWith("eq") || adef.Key.EndsWith("Max") || adef.Key.EndsWith("Peak") || adef.Key.ToLower().Contains("hz"))
                    {
                        if (!typesloop.Contains(adef.Key))
                            typesloop.Add(adef.Key);
                        List<float> sourceData = new List<float>();
                        List<float> resData = new List<float>();
                        List<float> backData = new List<float>();
                        IList<float> fullList;
                        // Upper-case K is replaced by k before the lookup, and the stored label
                        // must equal the result exactly.
                        var sourceIndex = CalculateSource(adef.Key.Replace("K", "k"), measurement, out fullList);
                        // SR is taken from the same store CalculateSource read: third-octave for
                        // hz3 keys, octave for other hz keys, and level otherwise.
                        double SR = 0;
                        if (adef.Key.ToLower().Contains("hz3"))
                            SR = lstthirdSampleRate[index];
                        else if (adef.Key.ToLower().Contains("hz"))
                            SR = lstocataveSampleRate[index];
                        else
                            SR = lstleqSampleRate[index];

                        // The source must start at least SR samples in. This also rejects the -1
                        // returned when no values were found.
                        if (sourceIndex >= SR)
                        {
                            var bgIndex = CalculateBackGroundIndex(fullList, sourceIndex, SR);
                            // The decay must end before the last SR+1 samples, so that it does not
                            // run into the background window.
                            if (bgIndex <= fullList.Count - SR - 1)
                            {
                                // The source is the first SR samples, the residue runs from the
                                // source index up to but not including the background index, and
                                // the background is SR samples ending one before the last sample.
                                // Example: 100 samples, SR 10, source 20 and background 60 give
                                // 0–9, 20–59 and 89–98.
                                sourceData.AddRange((fullList.ToList().GetRange(0, (int)SR)));
                                resData.AddRange((fullList.ToList().GetRange(sourceIndex, (int)(bgIndex - sourceIndex))));
                                backData.AddRange(fullList.ToList().GetRange(fullList.Count - (int)SR - 1, (int)SR));

                                // A segment can be empty, for example when the background index
                                // equals the source index; in that case the key is dropped for
                                // this measurement.
                                if (sourceData.Count != 0 && resData.Count != 0 && backData.Count != 0)
                                {
                                    if (!typesloop.Contains(adef.Key))
                                        typesloop.Add(adef.Key);
                                    Sour.Add(new Tuple<string, float[]>(adef.Key, sourceData.ToArray()));
                                    Res.Add(new Tuple<string, float[]>(adef.Key, resData.ToArray()));
                                    Back.Add(new Tuple<string, float[]>(adef.Key, backData.ToArray()));
                                }
                            }
                        }
                    }
                }
            }


            // Within one key, each of the three segment lists is padded with zeros up to that
            // key's longest segment across measurements. As a result, all concatenated arrays for
            // a key share the same length and the same offsets for source, decay and background.
            foreach (var item in typesloop)
            {
                List<int> counts = new List<int>();
                int maxCount = 0;
                foreach (var tuple in Sour)
                    if (tuple.Item1 == item)
                        counts.Add(tuple.Item2.Count());
                foreach (var count in counts)
                    if (count > maxCount)
                        maxCount = count;

                //Add missing by using last number of other measurement
                for (int i = 0; i < Sour.Count; i++)
                {
                    if (Sour[i].Item1 == item)
                    {
                        List<float> floats = Sour[i].Item2.ToList();
                        for (int j = floats.Count; j < maxCount; j++)
                            floats.Add(0);
                        // In a source segment longer than 5, a second-to-last value more than 10
                        // below the one before it is zeroed. The averaging below then replaces it
                        // with the nearest earlier non-zero value.
                        if (floats.Count > 5)
                            if (floats[floats.Count - 2] < floats[floats.Count - 3] - 10)
                                floats[floats.Count - 2] = 0;
                        Sour[i] = new Tuple<string, float[]>(Sour[i].Item1, floats.ToArray());
                    }
                }

                //Add missing for residue
                maxCount = 0;
                counts = new List<int>();
                foreach (var tuple in Res)
                    if (tuple.Item1 == item)
                        counts.Add(tuple.Item2.Count());
                foreach (var count in counts)
                    if (count > maxCount)
                        maxCount = count;
                for (int i = 0; i < Res.Count; i++)
                {
                    if (Res[i].Item1 == item)
                    {
                        List<float> floats = Res[i].Item2.ToList();
                        for (int j = floats.Count; j < maxCount; j++)
                            floats.Add(0);
                        Res[i] = new Tuple<string, float[]>(Res[i].Item1, floats.ToArray());
                    }
                }

                //Add missing for background
                maxCount = 0;
                counts = new List<int>();
                foreach (var tuple in Back)
                    if (tuple.Item1 == item)
                        counts.Add(tuple.Item2.Count());
                foreach (var count in counts)
                    if (count > maxCount)
                        maxCount = count;
                for (int i = 0; i < Back.Count; i++)
                {
                    if (Back[i].Item1 == item)
                    {
                        List<float> floats = Back[i].Item2.ToList();
                        for (int j = floats.Count; j < maxCount; j++)
                            floats.Add(0);
                        Back[i] = new Tuple<string, float[]>(Back[i].Item1, floats.ToArray());
                    }
                }
            }

            // The concatenation order is source, then residue, then background. Pairing by index
            // relies on the three lists having been built in step.
            for (int i = 0; i < Sour.Count; i++)
            {
                List<float> newlist = Sour[i].Item2.ToList();
                newlist.AddRange(Res[i].Item2);
                newlist.AddRange(Back[i].Item2);
                avg.Add(new Tuple<string, float[]>(Sour[i].Item1, newlist.ToArray()));
            }

            // For each key, every position is averaged over the measurements' arrays. A zero is
            // replaced by the nearest earlier non-zero value in the same array, which fills the
            // zero padding with the last real value. Example: [60,55,0] and [62,58,50] give 61,
            // 56.5 and (55+50)/2 = 52.5.
            foreach (var item in typesloop)
            {
                List<float[]> floatsA = new List<float[]>();
                foreach (var tuple in avg)
                {
                    if (tuple.Item1 == item)
                        floatsA.Add(tuple.Item2);
                }
                // A key with no accepted measurements leaves floatsA empty, so maxCount stays -1
                // and Data gets an empty array for that key.
                int maxCount = -1;
                foreach (var flata in floatsA)
                    if (flata.Count() > maxCount)
                        maxCount = flata.Count();

                List<float> flats = new List<float>();
                for (int i = 0; i < maxCount; i++)
                {
                    int counter = 0;
                    float tfl = 0;
                    foreach (var flata in floatsA)
                    {
                        if (flata.Count() > i)
                        {
                            if (flata[i] != 0)
                            {
                                counter++;
                                tfl += flata[i];
                            }
                            else
                            {
                                for (int j = i; j >= 0; j--)
                                {
                                    if (flata[j] != 0)
                                    {
                                        counter++;
                                        tfl += flata[j];
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // An array with only zeros up to this position contributes nothing here. A
                    // position with no contributors is left out, so the result can be shorter than
                    // its inputs.
                    if (counter != 0)
                    {
                        tfl /= counter;
                        flats.Add(tfl);
                    }
                }
                data.Add(new Tuple<string, float[]>(item, flats.ToArray()));
            }
        }

        //
        //Summary:
        //     Checks the valididty of each group
        private void CheckGroupValidity(bool first = false)
        {
            // An empty measurement list is always invalid, and the checks below, which index into
            // that list, are skipped for it.
            if (meas.Count == 0)
            {
                this.valid = false;
            }
            else
            {
                // On a settings update the current impulse flag picks the check, and a failure in
                // either case marks the group invalid with NotInterruptData.
                if (!first)
                {
                    if (!this.impulse)
                    {
                        if (!CheckInterruptMeasurementsValidity(0))
                        {
                            this.valid = false;
                            InvalidReason = Language.NotInterruptData;
                        }
                    }
                    else
                    {
                        if (!CheckImpulseMeasurementValidity(0))
                        {
                            this.valid = false;
                            InvalidReason = Language.NotInterruptData;
                        }
                    }
                }
                else
                {
                    // On construction the impulse flag is re-detected first. For an interrupted
                    // group the drop check then runs, but its return value is ignored.
                    CalcualteIfImpulse();
                    if (!this.impulse)
                    {
                        CheckInterruptMeasurementsValidity();
                    }
                }
            }
        }

        //
        //Summary:
        //     Checks if the sample rates of the measurements are the samne.
        private bool CheckMeasurementsHaveSameThRates()
        {
            // Compares each measurement's level time step with the first one, where -1 marks that
            // none has been read yet. A mismatch sets valid false; otherwise the current valid is
            // returned, which is true during construction.
            double fSampleRate = -1;
            foreach (GoldfishMeasurement measurement in meas)
            {
                int index = meas.IndexOf(measurement);
                if (fSampleRate == -1)
                {
                    fSampleRate = lstleqSampleRate[index];
                }
                else
                {
                    if (fSampleRate != lstleqSampleRate[index])
                    {
                        valid = false;
                        return valid;
                    }
                }
            }
            return valid;
        }

        //
        //Summary:
        //     Checks the validity of the interrupt measurements. Checks for drop of 45 db from start
        private bool CheckInterruptMeasurementsValidity(int index = 0)
        {
            // A measurement passes when some sample in the tested band falls more than 45 below
            // that band's first sample. The first measurement that fails moves the whole check to
            // the next label, restarting at the first measurement, and that call's result is
            // returned. valid is returned only when every measurement passes in the same band.
            foreach (GoldfishMeasurement measurement in meas)
            {
                int i = meas.IndexOf(measurement);
                string[] labels;
                IList<float> dataOrignal = new List<float>();
                // Third-octave labels are used when the measurement has third-octave data, and
                // octave labels otherwise. Both label lists start with 1 kHz and then run upward
                // from 16 Hz.
                if (lstthirdData[i] != null && lstthirdData[i].Count() > 0)
                {
                    labels = new string[] { "1 kHz3", "16 Hz3", "20 Hz3", "25 Hz3", "31.5 Hz3", "40 Hz3", "50 Hz3", "63 Hz3", "80 Hz3", "100 Hz3", "125 Hz3", "160 Hz3", "200 Hz3", "250 Hz3", "315 Hz3", "400 Hz3", "500 Hz3", "630 Hz3", "800 Hz3", "1.25 kHz3", "1.6 kHz3", "2 kHz3", "2.5 kHz3", "3.15 kHz3", "4 kHz3", "5 kHz3", "6.3 kHz3", "8 kHz3", "10 kHz3", "12.5 kHz3", "16 kHz3", "20 kHz3" };
                    // Reaching the last label returns false without testing that label, which also
                    // ends the recursion; a list of n labels allows at most n-1 tries.
                    if (labels.Count() == index + 1)
                        return false;

                    // There is no break here, so if a label occurs twice the last match is used. A
                    // missing label leaves the list empty, so the test fails and the next label is
                    // tried.
                    foreach (var tuple in lstthirdData[i])
                    {
                        if (tuple.Item1 == labels[index].Replace(" ", ""))
                            dataOrignal = tuple.Item2;

                    }
                }
                else if (lstocataveData[i] != null && lstocataveData[i].Count() > 0)
                {
                    labels = new string[] { "1 kHz", "16 Hz", "31.5 Hz", "63 Hz", "125 Hz", "250 Hz", "500 Hz", "2 kHz", "4 kHz", "8 kHz", "16 kHz" };
                    if (labels.Count() == index + 1)
                        return false;
                    foreach (var tuple in lstocataveData[i])
                    {
                        if (tuple.Item1 == labels[index].Replace(" ", ""))
                            dataOrignal = tuple.Item2;
                    }
                }
                else
                {
                    // Without third-octave or octave data the group is marked invalid at once,
                    // with no further labels tried.
                    this.valid = false;
                    InvalidReason = Language.NotAllHaveOct;
                    return false;
                }
                bool test = false;
                // Example: a first sample of 90 needs some later sample below 45 to pass.
                foreach (float single in dataOrignal)
                    if (single < dataOrignal[0] - 45)
                        test = true;
                if (!test)
                    return CheckInterruptMeasurementsValidity(index + 1);
            }
            return valid;
        }

        //
        //Summary:
        //     Checks the valdity of thethe impulse measurement. Checks for drop of 35 db from start
        private bool CheckImpulseMeasurementValidity(int index = 0)
        {
            // Only the measurement at ImpulseIndex is tested. It passes when a sample in the
            // tested band rises more than 35 above the band's first sample (above 75 for a first
            // sample of 40); otherwise the next label is tried, up to but not including the last
            // one.
            GoldfishMeasurement measurement = meas[ImpulseIndex];
            string[] labels;
            IList<float> dataOrignal = new List<float>();
            int i = meas.IndexOf(measurement);
            if (lstthirdData[i] != null && lstthirdData[i].Count() > 0)
            {
                labels = new string[] { "1 kHz3", "16 Hz3", "20 Hz3", "25 Hz3", "31.5 Hz3", "40 Hz3", "50 Hz3", "63 Hz3", "80 Hz3", "100 Hz3", "125 Hz3", "160 Hz3", "200 Hz3", "250 Hz3", "315 Hz3", "400 Hz3", "500 Hz3", "630 Hz3", "800 Hz3", "1.25 kHz3", "1.6 kHz3", "2 kHz3", "2.5 kHz3", "3.15 kHz3", "4 kHz3", "5 kHz3", "6.3 kHz3", "8 kHz3", "10 kHz3", "12.5 kHz3", "16 kHz3", "20 kHz3" };
                if (labels.Count() == index + 1)
                    return false;

                foreach (var tuple in lstthirdData[i])
                    if (tuple.Item1 == labels[index].Replace(" ", ""))
                    {
                        dataOrignal = tuple.Item2;
                        break;
                    }
            }
            else if (lstocataveData[i] != null && lstocataveData[i].Count() > 0)
            {
                labels = new string[] { "1 kHz", "16 Hz", "31.5 Hz", "63 Hz", "125 Hz", "250 Hz", "500 Hz", "2 kHz", "4 kHz", "8 kHz", "16 kHz" };
                if (labels.Count() == index + 1)
                    return false;
                foreach (var tuple in lstocataveData[i])
                    if (tuple.Item1 == labels[index].Replace(" ", ""))
                    {
                        dataOrignal = tuple.Item2;
                        break;
                    }
            }
            else
            {
                // Missing band data marks the group invalid with NotAllHaveOct.
                this.valid = false;
                InvalidReason = Language.NotAllHaveOct;
                return false;
            }
            bool test = false;
            foreach (float single in dataOrignal)
            {
                if (single > dataOrignal[0] + 35)
                {
                    test = true;
                    break;
                }
            }
            if (!test)
                return CheckImpulseMeasurementValidity(index + 1);
            return valid;
        }

        //
        //Summary:
        //     Determines if measurement is impulse or interrupt based on the value of each measurement.
        public void CalcualteIfImpulse(int index = 0)
        {
            // Tests only the band at index in the measurement at ImpulseIndex and does not move on
            // to other labels. A rise of more than 35 above the first sample sets impulse true,
            // while no such rise, or no band data, leaves the flag as it was. It sets impulse
            // false only when index points at the last label.
            GoldfishMeasurement measurement = meas[ImpulseIndex];
            string[] labels;
            IList<float> dataOrignal = new List<float>();
            int i = meas.IndexOf(measurement);
            if (lstthirdData[i] != null && lstthirdData[i].Count() > 0)
            {
                labels = new string[] { "1 kHz3", "16 Hz3", "20 Hz3", "25 Hz3", "31.5 Hz3", "40 Hz3", "50 Hz3", "63 Hz3", "80 Hz3", "100 Hz3", "125 Hz3", "160 Hz3", "200 Hz3", "250 Hz3", "315 Hz3", "400 Hz3", "500 Hz3", "630 Hz3", "800 Hz3", "1.25 kHz3", "1.6 kHz3", "2 kHz3", "2.5 kHz3", "3.15 kHz3", "4 kHz3", "5 kHz3", "6.3 kHz3", "8 kHz3", "10 kHz3", "12.5 kHz3", "16 kHz3", "20 kHz3" };
                if (labels.Count() == index + 1)
                {
                    this.impulse = false;
                    return;
                }

                foreach (var tuple in lstthirdData[i])
                {
                    if (tuple.Item1 == labels[index].Replace(" ", ""))
                        dataOrignal = tuple.Item2;

                }
            }
            else if (lstocataveData[i] != null && lstocataveData[i].Count() > 0)
            {
                labels = new string[] { "1 kHz", "16 Hz", "31.5 Hz", "63 Hz", "125 Hz", "250 Hz", "500 Hz", "2 kHz", "4 kHz", "8 kHz", "16 kHz" };
                if (labels.Count() == index + 1)
                {
                    this.impulse = false;
                    return;
                }
                foreach (var tuple in lstocataveData[i])
                {
                    if (tuple.Item1 == labels[index].Replace(" ", ""))
                        dataOrignal = tuple.Item2;
                }
            }
            // Example: 1 kHz samples [30,32,70] exceed 30+35=65 at 70, so impulse becomes true.
            foreach (float single in dataOrignal)
            {
                if (single > dataOrignal[0] + 35)
                {
                    this.impulse = true;
                    return;
                }
            }
        }

        //
        //Description:
        //     Provides the sample rate for the leqs  (full)
        public double SampleRate()
        {
            // Returns the first measurement's level time step, which must match every other
            // measurement's for the group to be valid. Returns -1 when there are no measurements.
            if (lstleqSampleRate != null && lstleqSampleRate.Count > 0)
            {
                return lstleqSampleRate[0];
            }
            return -1;
        }

        //
        //Description:
        //     Provides the sample rate for the octaves ()
        public double OctaveSampleRate()
        {
            // Prefers the first octave time step and falls back to the first third-octave one.
            // Both lists gain one entry per measurement, so -1 means there are no measurements.
            if (lstocataveSampleRate != null && lstocataveSampleRate.Count > 0)
            {
                return lstocataveSampleRate[0];
            }
            if (lstthirdSampleRate != null && lstthirdSampleRate.Count > 0)
            {
                return lstthirdSampleRate[0];
            }
            return -1;
        }
    }
}
