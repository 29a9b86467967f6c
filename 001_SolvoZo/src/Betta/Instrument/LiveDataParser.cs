using SolvoZo.Betta.Data;
using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Extra;
using SolvoZo.Betta.GFData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolvoZo.Betta.Instrument
{
    class LiveDataParser
    {
        /// <summary>
        /// The data type names the device supports
        /// </summary>
        public IList<string> SupportedDataTypes { get; set; }

        /// <summary>
        /// Moving average settings that supply the LeqT display names
        /// </summary>
        public MovAChunk MovingAverageSettings { get; set; }

        /// <summary>
        /// Called when ClearTimeHistory is needed
        /// </summary>
        public Action ClearTimeHistory { get; set; }

        /// <summary>
        /// Action to add time history data.
        /// </summary>
        public Action<string, float> AddTimeHistory { get; set; }

        /// <summary>
        /// Action to add new data
        /// </summary>
        public Action<DateTime, IList<AcousticValue>> DataReceived { get; set; }

        /// <summary>
        /// Is recording
        /// </summary>
        public bool IsRecording { get; private set; }

        /// <summary>
        /// Is the recording paused
        /// </summary>
        public bool IsPaused { get; private set; }

        /// <summary>
        /// Is the device recording audio
        /// </summary>
        public bool IsAudioRecording { get; private set; }

        /// <summary>
        /// Is calibration on
        /// </summary>
        public bool IsCalibrationOn { get; private set; }

        /// <summary>
        /// The running time
        /// </summary>
        public float RunDuration { get; private set; }

        /// <summary>
        /// The AComplete data list
        /// </summary>
        public IList<AcousticValue> Data { get; private set; }
        /// <summary>
        /// Set if the last received live data (and all other commands) meet integrity checks
        /// </summary>
        public bool IsLastLiveDataValid { get; private set; }

        private bool IsGalactus { get; set; }
        private bool LiveDataHasTime { get; set; }
        private int LiveDataTimePos { get; set; }

        public LiveDataParser(bool isGalactus = false)
        {
            IsGalactus = isGalactus;
            Data = new List<AcousticValue>();
            IsLastLiveDataValid = true;
        }

        /// <summary>
        /// Handles one space-separated line: a header word in items[1] (STOPPED, RUNNING, NOW), or
        /// a data line whose value order follows the last RUNNING/NOW header. Data lines that
        /// arrive before any header index into an empty Data list and are dropped through the
        /// caught range exceptions.
        /// </summary>
        public void ProcessLiveData(string response, ref bool enabled)
        {
            var items = response.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (items.Length < 2)
                return;

            // STOPPED only turns the caller's flag off; Data and the time-history state are left
            // untouched.
            if (items[1] == "STOPPED")
            {
                enabled = false;
                return;
            }

            // NOW rebuilds the column layout the same way RUNNING does, but leaves the caller's
            // enabled flag as it is.
            if (items[1] == "RUNNING" || items[1] == "NOW")
            {
                if (items[1] == "RUNNING")
                    enabled = true;

                var octaveBands = OctaveHelper.GetOctaveBands();
                var thirdOctaveBands = OctaveHelper.GetThirdOctaveBands();
                // Data gets one placeholder per value column, so later data lines can fill it by
                // index.
                Data.Clear();
                LiveDataHasTime = false;
                //Skip the first two as these aren't data

                for (int i = 2; i < items.Length; i++)
                {
                    var item = items[i];
                    var name = "";

                    if (item == "TIME")
                    {
                        LiveDataHasTime = true;
                        // Stored as i - 1, which assumes data lines carry one fewer leading item
                        // than the header (items[0] and then values), so TIME's header slot maps
                        // to that index.
                        LiveDataTimePos = i - 1;
                    }
                    else if (item.StartsWith("OCT"))
                    {
                        try
                        {
                            // An index outside the band table throws ArgumentOutOfRangeException
                            // or IndexOutOfRangeException, which is not caught here; only a
                            // non-numeric suffix falls back to the raw item name.
                            name = octaveBands[int.Parse(item.Substring(3))].StorageName;
                        }
                        catch (FormatException)
                        {
                            name = item;
                        }

                        Data.Add(new AcousticValue(name, 0, "dB"));
                    }
                    else if (item.StartsWith("3OCT"))
                    {
                        try
                        {
                            name = thirdOctaveBands[int.Parse(item.Substring(4))].StorageName;

                        }
                        catch (FormatException)
                        {
                            name = item;
                        }
                        Data.Add(new AcousticValue(name, 0, "dB"));
                    }
                    else if (item == "LEQT1")
                    {
                        // Without moving-average settings the column keeps the raw item name.
                        Data.Add(new AcousticValue(MovingAverageSettings != null ? MovingAverageSettings.LeqT1DisplayName : item, 0, "dB"));
                    }
                    else if (item == "LEQT2")
                    {
                        Data.Add(new AcousticValue(MovingAverageSettings != null ? MovingAverageSettings.LeqT2DisplayName : item, 0, "dB"));
                    }
                    else
                    {
                        //Try and find it in our known measurement list
                        var found = false;
                        // This matches case-insensitively but keeps the supported type's own
                        // spelling, so stored names stay consistent. SupportedDataTypes must be
                        // set before a header arrives.
                        foreach(var k in SupportedDataTypes)
                        {
                            if(item.ToUpperInvariant()==k.ToUpperInvariant())
                            {
                                name = k;
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                            name = item;

                        Data.Add(new AcousticValue(name, 0, "dB"));
                    }
                }

                ClearTimeHistory?.Invoke();

                return;
            }

            try
            {
                var ls = GetLiveDataFlags(items);

                string flags = null;
                // The first two flag characters are overload and short overload; both can be set,
                // and they are joined with ';'.
                if (ls[0] == 'T' && ls[1] == 'T')
                    flags = "Overload;Shortoload";
                else if (ls[0] == 'T')
                    flags = "Overload";
                else if (ls[1] == 'T')
                    flags = "Shortoload";
                var timestamp = DateTime.UtcNow;
                if (LiveDataHasTime)
                    timestamp = GetLiveDataTime(items[LiveDataTimePos]);

                if (!CheckLiveDataIntegrity(response, items))
                    return;

                var valueString = GetLiveDataValues(items, LiveDataHasTime);
                for (int i = 0; i < valueString.Count; i++)
                {
                    float value = 0;
                    var flag = flags;

                    try
                    {
                        // A trailing 'U' marks underrange; it is stripped before parsing, so
                        // "35.2U" becomes 35.2 with an Underrange flag. A value that won't parse
                        // is kept as 0 and still passed on.
                        if (valueString[i][valueString[i].Length - 1] == 'U')
                        {
                            if (flag != null)
                                flag += ";Underrange";
                            else
                                flag = "Underrange";
                            valueString[i] = valueString[i].Substring(0, valueString[i].Length - 1);
                        }

                        value = float.Parse(valueString[i], Converter.INTERNAL_CULTURE);
                    }

                    catch (FormatException)
                    { }

                    if (flag != null)
                        Data[i] = new AcousticValue(Data[i].Name,value, Data[i].Units,flag);
                    else
                        Data[i] = new AcousticValue(Data[i].Name, value, Data[i].Units);

                    // Time history gets every value of a line that passed the checksum.
                    AddTimeHistory?.Invoke(Data[i].Name, value);
                }

                //Trafos just send the full data set each time, so can get to this point with not enough data (for non-stop levels)
                //make sure this is enough data before trying to recognize the run time that arrives at the end here.
                try
                {
                    // All state flags are reset before each line, so a flag is true only when this
                    // line sets it.
                    IsRecording = false;
                    IsPaused = false;
                    IsAudioRecording = false;
                    IsCalibrationOn = false;
                    var recordingTicks = GetLiveDataDuration(items);
                    // With five or more flag characters, [2] is recording, [3] is paused (counted
                    // only while recording), [4] is audio and the optional [5] is calibration.
                    if (ls.Length >= 5)
                    {
                        if (ls[2] == 'T')
                            IsRecording = true;
                        if (IsRecording && ls[3] == 'T')
                            IsPaused = true;
                        if (ls[4] == 'T')
                            IsAudioRecording = true;
                        if (ls.Length >= 6 && ls[5] == 'T')
                            IsCalibrationOn = true;

                    }
                    else if (ls.Length >= 3)
                    {
                        if (ls[2] == 'T')
                            IsRecording = true;
                    }
                    else if (recordingTicks > 0) //hack for 3070s which don't always send the recording flag
                        IsRecording = true;


                    // The duration is the run time in the item next to the flags; if it can't be
                    // parsed, NaN is stored and the recording flags stay false.
                    RunDuration = recordingTicks;
                }
                catch (FormatException)
                {
                    RunDuration = float.NaN;
                }

                // Data is only passed on when the integrity check passes; a failure also clears
                // IsLastLiveDataValid.
                if (CheckLiveDataIntegrity(response, items))
                    DataReceived?.Invoke(timestamp, Data);
            }
            catch (IndexOutOfRangeException)
            { }
            catch (ArgumentOutOfRangeException)
            { }
        }

        /// <summary>
        /// Checksums data from a given instrument
        /// </summary>
        /// <param name="data">The data string</param>
        /// <param name="items">The items parsed as split by spaces from data</param>
        /// <returns>The success of the checksum</returns>
        public bool CheckLiveDataIntegrity(string data, string[] items)
        {
            //Only galactus data carries a checksum; all other instruments pass.
            if (IsGalactus)
            {
                var checkSumPass = false;
                try
                {
                    if (items[items.Length - 1].Length == 4)
                    {
                        // The last item is four hex digits. The checksum covers the whole response
                        // string except those final four characters, so it includes the space
                        // before them.
                        ushort checkSum = (ushort)Convert.ToInt16(items[items.Length - 1], 16);
                        if (GetFletcher16Checksum(data.Substring(0, data.Length - 4)) == checkSum)
                        {
                            checkSumPass = true;
                        }
                    }
                }
                catch (FormatException)
                { }
                catch (IndexOutOfRangeException)
                { }
                IsLastLiveDataValid = checkSumPass;
                return checkSumPass;
            }

            return true;
        }

        /// <summary>
        /// Gets the time of the last live data packet
        /// </summary>
        /// <param name="timeString">The string in format like 2011-08-10T13:44:13</param>
        /// <returns>The Date time this data was recorded (in UTC).
        /// Will return DateTime.UtcNow if it can't be determined
        /// </returns>
        public DateTime GetLiveDataTime(string timeString)
        {
            //CR100L8 gives "s" capable data format where as galactus does yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'F
            if (!DateTime.TryParseExact(timeString, "s", null, System.Globalization.DateTimeStyles.None, out DateTime result))
            {
                // A fractional-second form is tried as the second option. Both formats use the
                // current culture and leave the result unspecified in kind, not converted to UTC.
                if (!DateTime.TryParseExact(timeString, "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'F", null, System.Globalization.DateTimeStyles.None, out result))
                {
                    // should be unreachable, but don't want to crash anything here.
                    result = DateTime.UtcNow;
                }
            }

            return result;
        }

        private float GetLiveDataDuration(string[] items)
        {
            // Galactus lines end with duration, flags and checksum; other lines end with duration
            // and flags.
            if (IsGalactus)
                return float.Parse(items[items.Length - 3], Converter.INTERNAL_CULTURE);
            else
                return float.Parse(items[items.Length - 2], Converter.INTERNAL_CULTURE);
        }

        private List<string> GetLiveDataValues(string[] items, bool hasTime)
        {
            if (IsGalactus)
            {
                // Values are taken from items[1] onward. Three trailing items are left out for
                // Galactus and two for others, plus one more when a TIME column is present.
                var iMax = hasTime ? items.Length - 5 : items.Length - 4;
                var it = new List<string>(items);
                return it.GetRange(1, iMax);
            }
            else
            {
                var iMax = hasTime ? items.Length - 4 : items.Length - 3;
                var it = new List<string>(items);
                return it.GetRange(1, iMax);
            }
        }

        private char[] GetLiveDataFlags(string[] items)
        {
            if (IsGalactus)
            {
                return items[items.Length - 2].ToCharArray();
            }
            else
            {
                return items[items.Length - 1].ToCharArray();
            }
        }

        /// <summary>
        /// Calculates the fletcher16 checksum.
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private ushort GetFletcher16Checksum(string data)
        {
            // The length is cut to 16 bits, so strings longer than 65535 characters are only
            // partly summed.
            var len = (ushort)data.Length;

            var datacount = 0;
            // Blocks of 20 keep both running sums within a ushort before each modulo-255 fold.
            const ushort block_size = 20;

            // Both sums start at 0xff, not 0, so an empty string yields 0xffff.
            ushort result_byte0 = 0xff;
            ushort result_byte1 = 0xff;

            while (len > 0)
            {
                // Calculate the number of bytes to be processed in this block
                var tlen = block_size;
                if (len < block_size) tlen = len;

                // Reduce the total remaining length
                len = (ushort)(len - tlen);

                // Calculate checksum over the block
                do
                {
                    // Only the low byte of each char is summed; characters above 0xFF lose their
                    // high byte.
                    result_byte1 += result_byte0 += (byte)(data[datacount++]);
                } while (--tlen > 0);

                // Reduce both sums modulo 2^8 - 1
                result_byte0 = (ushort)((result_byte0 & 0xff) + (result_byte0 >> 8));
                result_byte1 = (ushort)((result_byte1 & 0xff) + (result_byte1 >> 8));
            }

            // Calculate modulo 255 of LSB and MSB, with a last reduction if needed
            result_byte0 = (ushort)((result_byte0 & 0xff) + (result_byte0 >> 8));
            result_byte1 = (ushort)((result_byte1 & 0xff) + (result_byte1 >> 8));

            // The second sum goes in the high byte and the first in the low byte; for example,
            // sums 0x12 and 0x34 give 0x1234.
            return (ushort)((result_byte1 << 8) | result_byte0);
        }
    }
}
