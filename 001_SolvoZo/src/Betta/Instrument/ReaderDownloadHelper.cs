/*
 * Reads a reader export file into one key/value dictionary per measurement, then turns the
 * hex-encoded data strings in those dictionaries into text time-history lines. parseReaderFile
 * must run first: it copies the header line's fields and each '#' block's fields into every
 * measurement dictionary. The get methods then read keys such as "Measurement", "First Cal" and
 * the "60 Second ..." data strings from one of those dictionaries. Each data string is cut into
 * 4-character hex buckets, and flag tests choose whether a bucket becomes a time tag, a level with
 * an overload mark, or a plain level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;

using SolvoZo.Betta.Data.Calculation;
using SolvoZo.Betta.Extra;

namespace SolvoZo.Betta.Instrument
{
    class ReaderDownloadHelper
    {
        /// <summary>
        /// Returns the stored value, or an empty string when the key is missing or its value is the
        /// placeholder "----", so callers never see the placeholder.
        /// </summary>
        public String getDictValue(Dictionary<String, String> dict, String key)
        { 
            if(dict.ContainsKey(key))
            {
                if (dict[key] != "----")
                {
                    return dict[key];
                }
                else if (dict[key] =="----")
                {
                    return "";
                }
                return "";
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Builds one dictionary per '#' block, in file order; a file holding only the header line
        /// gives an empty list.
        /// </summary>
        public List<Dictionary<String, String>> parseReaderFile(String fileName)
        {
            List<Dictionary<String, String>> result = new List<Dictionary<string, string>>();

            String readerType = "";
            String readerSerial = "";
            String readerRecal = "";
            String dBType = "";
            String dBSerial = "";
            String dBRecal = "";
            String measurementNumber = "";

            using (StreamReader infile = new StreamReader(fileName))
            {
                {//read reader info
                    // The file must start with a header line of at least five space-separated
                    // fields; fields 0, 1 and 4 are kept and copied into every measurement.
                    String line = infile.ReadLine();
                    
                    
                    String[] equipmentInfo = line.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries);

                    readerType = equipmentInfo[0];
                    readerSerial = equipmentInfo[1];
                    readerRecal = equipmentInfo[4];
                }

                Dictionary<String, String> currentMeas = null;

                // The Peek check at the top stops the loop at once when nothing follows the
                // header, since a do-while body otherwise runs at least once.
                do
                {
                    if (infile.Peek() == -1)
                    {
                        break;
                    }
                    // Peek inspects the first character of the next line without consuming it, so
                    // the branch can be chosen before ReadLine.
                    if (infile.Peek() == '#')
                    {

                        {//start new measurement Settings
                            String line = infile.ReadLine();
                            // A measurement is stored only when the next '#' header arrives; the
                            // last one is stored after the loop ends.
                            if (currentMeas != null)
                            {
                                result.Add(currentMeas);
                            }

                            currentMeas = new Dictionary<String, String>();

                            // A '#' header needs at least six space-separated fields, because
                            // index 5 is read below.
                            String[] equipmentInfo = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            // A first field of "#3:" gives the measurement number "3".
                            measurementNumber = equipmentInfo[0].TrimStart(new char[] { '#' }).TrimEnd(new char[]{ ':'});
                            dBType = equipmentInfo[1];
                            dBSerial = equipmentInfo[2];
                            // The type "h" is replaced by a name chosen from the reader type, and
                            // other reader types keep "h"; "hadH" keeps a record of whether the
                            // original type was "h".
                            if (dBType == "h")
                            {
                                if (readerType == "RC:110A")
                                {
                                    dBType = "CR:110A";
                                }
                                else if (readerType == "RC:112A")
                                {
                                    dBType = "CR:112A";
                                }
                                else if (readerType == "RC:110L")
                                {
                                    dBType = "CR:110AL";
                                }

                                currentMeas.Add("hadH", "true");
                            }
                            else
                            {
                                currentMeas.Add("hadH", "false");
                            }
                            dBRecal = equipmentInfo[5];

                            currentMeas.Add("ReaderType", readerType);
                            currentMeas.Add("ReaderSerial", readerSerial);
                            currentMeas.Add("ReaderRecal", readerRecal);
                            currentMeas.Add("dBType", dBType);
                            currentMeas.Add("dBSerial", dBSerial);
                            currentMeas.Add("dBRecal", dBRecal);
                            currentMeas.Add("#", measurementNumber);

                        }
                    }
                    else
                    {//Add each Setting
                        String line = infile.ReadLine();

                        // The split stops at the first colon, so "Start: 10:30:00" gives key
                        // "Start" and value "10:30:00". A line with no colon, or with nothing
                        // after the colon, yields fewer than two parts and is dropped.
                        String[] keyValue = line.Split(new char[] { ':' }, 2, StringSplitOptions.RemoveEmptyEntries);//Split on first colon

                        if (keyValue.Count() == 2)
                        {
                            // Setting lines are expected only after a '#' header, since
                            // currentMeas is null before one. Dictionary.Add throws if a key
                            // repeats within one measurement, including keys such as "ReaderType"
                            // that were added from the header.
                            currentMeas.Add(keyValue[0].Trim(), keyValue[1].Trim());
                        }
                    }
                } while (infile.Peek() != -1);

                {//Final Add
                    if (currentMeas != null)
                    {
                        result.Add(currentMeas);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Example "2180": 0x21 masked with 31 gives a shift count of 1, 0x80 shifted gives
        /// 8388608, halving once gives 4194304, times 59 gives 247463936, and dividing by 50 gives
        /// 4949278.
        /// </summary>
        public int rawToCount(String hex)
        {
            int count = int.Parse(hex.Substring(0, 2), NumberStyles.HexNumber);

            //Force top 3 bits to low
            count = count & 31;

            int mantissa = int.Parse(hex.Substring(2, 2), NumberStyles.HexNumber);

            //Shift the mantissa up 16 bits
            mantissa = mantissa << 16;

            //divide by power of 2
            for (int i = 0; i < count; i++)
            {
                mantissa = mantissa / 2;
            }
            
            // The largest product, (255 << 16) * 59 = 985989120, still fits in an int.
            mantissa = mantissa * 59;

            mantissa = mantissa / 50;

            return mantissa;
        }

        /// <summary>
        /// A thresh of 0 means 80 is used. Example: thresh 0, doub 3, input 60, dur 60 and cal 0
        /// give 80, because log2(input) cancels log2(dur).
        /// </summary>
        public double countToLeq(int input, int thresh, double doub, double cal, int dur, bool highRange)
        {
            int threshRaw;
            if (thresh == 0)
            {
                threshRaw = 80;
            }
            else
            {
                threshRaw = thresh;
            }

            double output = 0;

            // Only the value 3 is replaced, so the 4 and 5 checks below still match their original
            // inputs.
            if (doub == 3)//3dB is special case
            {
                doub = 3.0102999210357666;
            }

            int count = input;

            if (input > 0)
            {
                output = threshRaw + doub * (Math.Log((double)count, 2) - Math.Log((double)dur, 2));
            }
            else
            {
                // A count of zero or less drops the log2(count) term. For dur 60 and doub 3, this
                // gives about 80 - 17.8 = 62.2 before cal.
                output = threshRaw + doub * -Math.Log((double)dur, 2);
            }

            output += cal;

            // These offsets are applied after cal has been added.
            if (doub == 4)
            {
                output = output - 15.4;
            }
            if (doub == 5)
            {
                output = output - 33.8;
            }

            if (highRange)
            {
                output += 10;
            }

            return output;

        }

        /// <summary>
        /// Example "0C05" = 3077: batt = 3077 / 1024 = 3, and the code is 3077 &amp; 1023 = 5.
        /// </summary>
        public int rawToPBCodes(String raw, out int batt)
        {
            batt = 0;

            int code = int.Parse(raw, NumberStyles.HexNumber);

            batt = code / 1024;

            return code & 1023;
        }

        /// <summary>
        /// Example: an input of 8 gives 84 + 6.02 * 3 = 102.06, plus cal; an input of zero or less
        /// gives 84 plus cal.
        /// </summary>
        public double PCodeToPeak(int input, double cal)
        {
            double output = 0;
            if (input > 0)
            {
                output = 84 + 6.02 * Math.Log((double)input, 2);
            }
            else
            {
                output = 84;
            }

            output += cal;

            return output;
        }

        /// <summary>
        /// The flags are single bits of the 16-bit bucket: bit 15 marks a time stamp, bit 14 a peak
        /// and bit 13 an overload.
        /// </summary>
        public bool isTimeStamp(String raw)
        {
            int code = int.Parse(raw, NumberStyles.HexNumber);
            return (code & 32768) > 0;
        }
        public bool isOverload(String raw)
        {
            int code = int.Parse(raw, NumberStyles.HexNumber);
            return (code & 8192) > 0;
        }
        public bool isPeak(String raw)
        {
            int code = int.Parse(raw, NumberStyles.HexNumber);
            return (code & 16384) > 0;
        }

        /// <summary>
        /// Example "8930": the mask clears bit 15, leaving 0x0930, which formats as "0930" and
        /// gives "time:h09n30". The hex digits are used directly as characters.
        /// </summary>
        public String rawToTime(String raw)
        {
            int rawInt = int.Parse(raw, NumberStyles.HexNumber);

            int code = rawInt & 32767;

            String hexCode = code.ToString("X4");// <- gives zero prefix up to at least 4 digits

            String hour = hexCode.Substring(0, 2);
            String minute = hexCode.Substring(2, 2);
            return "time:h" + hour + "n" + minute;
        }

        public String getTimeHistoryChannel1(Dictionary<String, String> measurement, Integrator integrater)
        {
            String bSettings = "";

            //buckets
            String sResult = "";

            float cal = 0f;
            // A missing "Measurement" key throws KeyNotFoundException. Only the date part is used.
            DateTime timestamp = DateTime.Parse(measurement["Measurement"], Converter.INTERNAL_CULTURE);
            DateTime timestampDay = timestamp.Date;
            String day = timestampDay.Day.ToString();
            if(day.Length < 2)
            {
                day = "0" + day;
            }
            String month = timestampDay.Month.ToString();
            if (month.Length < 2)
            {
                month = "0" + month;
            }
            String year = timestampDay.Year.ToString();
            if (year.Length < 2)
            {
                year = "0" + year;
            }
            // Day 5 of month 3 gives "date:d05m03y" followed by the year; the year is padded only
            // when it has a single digit.
            String sTimestampDay = "date:d" + day + "m" + month + "y" + year;
            

            if (measurement.ContainsKey("60 Second Time History Data"))
            {
                bSettings = measurement["60 Second Time History Data"];
            }

            Boolean highRange = false;

            // Only "RC:112A" turns on the +10 high-range offset in countToLeq.
            if(measurement.ContainsKey("ReaderType"))
            {
                if(measurement["ReaderType"] == "RC:112A")
                {
                    highRange = true;
                }
            }

            if (measurement.ContainsKey("First Cal"))
            {
                
                try
                {
                    // Only the first space-separated token is used, with all characters other than
                    // digits, '.' and ',' removed; "94.0dB" gives 94.0.
                    cal = float.Parse(new string(
                    measurement["First Cal"].Split(new char[] { ' ' })[0]
                    .Where(c => Char.IsDigit(c) || c == '.' || c == ',' ).ToArray()
                    ), CultureInfo.InvariantCulture);
                }
                catch
                {
                    // A token with no digits left fails to parse, and cal falls back to 0.
                    cal = 0f;
                }
            }
            

            if (bSettings != "")
            {
                // Only whole 4-character buckets are read: for a length of 10, buckets start at 0
                // and 4, and the 2 trailing characters are skipped.
                for (int i = 0; i < bSettings.Length - 3; i += 4)
                {
                    String bucket = measurement["60 Second Time History Data"].Substring(i, 4);

                    // The time-stamp test comes first, so a bucket with both the time-stamp and
                    // overload bits set becomes a time tag.
                    if (isTimeStamp(bucket))
                    {
                        String time = rawToTime(bucket);
                        sResult += time + " ";
                    }
                    else if (isOverload(bucket))
                    {
                        // Overloaded levels are written with an "O" suffix, such as "85.3O". Every
                        // bucket counts as 60 seconds.
                        sResult += Math.Round(countToLeq(rawToCount(bucket), (int)integrater.threshold, integrater.exchangeRate.ToBigQ(), cal, 60, highRange), 1).ToString(Converter.INTERNAL_CULTURE) + "O" + " ";
                    }
                    else
                    {
                        sResult += Math.Round(countToLeq(rawToCount(bucket), (int)integrater.threshold, integrater.exchangeRate.ToBigQ(), cal, 60, highRange), 1).ToString(Converter.INTERNAL_CULTURE) + " ";
                    }
                }
            }

            // The result is a fixed prefix, the Q value, the date tag, and the space-separated
            // bucket texts, which keep a trailing space.
            return "TimeHistory Lavg duration60s " + String.Format("Q={0}", integrater.exchangeRate.ToBigQ().ToString()) + " " + sTimestampDay + " " + sResult;
        }

        public String getTimeHistoryChannel2(Dictionary<String,String> measurement, Integrator integrater)
        {

            String csResult = "";
            String csSettings = "";
            
            float cal = 0f;

            DateTime timestamp = DateTime.Parse(measurement["Measurement"], Converter.INTERNAL_CULTURE);
            DateTime timestampDay = timestamp.Date;
            String day = timestampDay.Day.ToString();
            if (day.Length < 2)
            {
                day = "0" + day;
            }
            String month = timestampDay.Month.ToString();
            if (month.Length < 2)
            {
                month = "0" + month;
            }
            String year = timestampDay.Year.ToString();
            if (year.Length < 2)
            {
                year = "0" + year;
            }
            String sTimestampDay = "date:d" + day + "m" + month + "y" + year;

            // When both keys are present, the "Thre" data is used in preference to the "Dual"
            // data.
            if (measurement.ContainsKey("60 Second Thre Data") && measurement.ContainsKey("60 Second Time History Data"))
            {
                // The first bucket, taken from the main history data, is put in front of the
                // second-channel data. In that data a fixed 4 digits are cut from the start.
                csSettings = measurement["60 Second Time History Data"].Substring(0, 4) + measurement["60 Second Thre Data"].Substring(4);
            }
            else if (measurement.ContainsKey("60 Second Dual Data") && measurement.ContainsKey("60 Second Time History Data"))
            {
                csSettings = measurement["60 Second Time History Data"].Substring(0, 4) + measurement["60 Second Dual Data"].Substring(4);
            }

            if (measurement.ContainsKey("First Cal"))
            {
                
                try
                {
                    cal = float.Parse(new string(
                    measurement["First Cal"].Split(new char[] { ' ' })[0]
                    .Where(c => Char.IsDigit(c) || c == '.' || c == ',').ToArray()
                    ), CultureInfo.InvariantCulture);
                }
                catch
                {
                    cal = 0f;
                }
            }

            Boolean highRange = false;
            if (measurement.ContainsKey("ReaderType"))
            {
                if (measurement["ReaderType"] == "RC:112A")
                {
                    highRange = true;
                }
            }

            // Same bucket walk as channel 1, but over the spliced string, so the first bucket
            // comes from the main history data.
            if (csSettings != "")
            {
                for (int i = 0; i < csSettings.Length - 3; i += 4)
                {
                    String bucket = csSettings.Substring(i, 4);

                    if (isTimeStamp(bucket))
                    {
                        String time = rawToTime(bucket);
                        csResult += time + " ";
                    }
                    else if (isOverload(bucket))
                    {
                        csResult += Math.Round(countToLeq(rawToCount(bucket), (int)integrater.threshold, integrater.exchangeRate.ToBigQ(), cal, 60, highRange), 1).ToString(Converter.INTERNAL_CULTURE) + "O" + " ";
                    }
                    else
                    {
                        csResult += Math.Round(countToLeq(rawToCount(bucket), (int)integrater.threshold, integrater.exchangeRate.ToBigQ(), cal, 60, highRange), 1).ToString(Converter.INTERNAL_CULTURE) + " ";
                    }
                }
            }

            // Differs from channel 1 only in the "Ch2" label and in the data used.
            return "TimeHistory Ch2 duration60s " + String.Format("Q={0}", integrater.exchangeRate.ToBigQ().ToString()) + " " + sTimestampDay + " " + csResult;
        }

        public String GetPeak(Dictionary<String, String> measurement)
        {
            

            String csSettings = "";

            String csResult = "";

            float cal = 0f;

            DateTime timestamp = DateTime.Parse(measurement["Measurement"], Converter.INTERNAL_CULTURE);
            DateTime timestampDay = timestamp.Date;
            String day = timestampDay.Day.ToString();
            if (day.Length < 2)
            {
                day = "0" + day;
            }
            String month = timestampDay.Month.ToString();
            if (month.Length < 2)
            {
                month = "0" + month;
            }
            String year = timestampDay.Year.ToString();
            if (year.Length < 2)
            {
                year = "0" + year;
            }
            String sTimestampDay = "date:d" + day + "m" + month + "y" + year;

            if (measurement.ContainsKey("60 Second Peak Data"))
            {
                // Same splice as channel 2: the first bucket comes from the history data, and the
                // peak data is read from index 4.
                csSettings = measurement["60 Second Time History Data"].Substring(0, 4) + measurement["60 Second Peak Data"].Substring(4);
            }

            if (measurement.ContainsKey("First Cal"))
            {

                try
                {
                    cal = float.Parse(new string(
                    measurement["First Cal"].Split(new char[] { ' ' })[0]
                    .Where(c => Char.IsDigit(c) || c == '.' || c == ',').ToArray()
                    ), CultureInfo.InvariantCulture);
                }
                catch
                {
                    cal = 0f;
                }
            }

            if (csSettings != "")
            {
                for (int i = 0; i < csSettings.Length - 3; i += 4)
                {
                    String bucket = csSettings.Substring(i, 4);

                    // The first bucket is always written as a time, without a time-stamp bit test;
                    // rawToTime masks bit 15 either way.
                    if (i == 0)
                    {
                        csResult += rawToTime(bucket) + " ";
                    }
                    else
                    {
                        int throwAway;
                        // Only the low 10 bits are converted, and the battery part from
                        // rawToPBCodes is discarded.
                        csResult += Math.Round(PCodeToPeak(rawToPBCodes(bucket, out throwAway), cal), 1).ToString(Converter.INTERNAL_CULTURE) + " ";
                    }
                }
            }

            // The sixth field of "Settings" is taken after splitting on single spaces, so two
            // spaces in a row count as an empty field.
            return "TimeHistory Peak duration60s " + measurement["Settings"].Split(new char[] { ' ' })[5] + " " + sTimestampDay + " " + csResult;
        }
    }
}
