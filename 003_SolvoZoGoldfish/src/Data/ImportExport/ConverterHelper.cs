/*
 * Turns a tab-separated reader export into a list of rows, each a dictionary from column name to
 * text. parsedBlink walks the file once and carries the last reader details and the last header
 * line it has seen into every row that follows them. getDictValue then reads a field back, mapping
 * a missing key or the "----" placeholder to an empty string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SolvoZo.Goldfish.Data.ImportExport
{
    public class ConverterHelper
    {
        /// <summary>
        /// Rows before the first '#' header are dropped, as are rows whose field count differs from
        /// the header's by anything other than 0, +3, +1, -1 or -4. Header names become keys
        /// through Dictionary.Add, so a duplicate column name, or one equal to ReaderType,
        /// ReaderSerial or ReaderRecal, throws ArgumentException.
        /// </summary>
        public List<Dictionary<string, string>> parsedBlink(string fileName)
        {
            using (var sr = new StreamReader(fileName))
            {
                List<Dictionary<string, string>> listOfDictionary = new List<Dictionary<string, string>>();
                string[] header = null;
                string deviceType = "";
                string serialNumber = "";
                string recalDue = "";
                // The body runs once before Peek is checked, so the file must hold at least one
                // line; Peek returning -1 ends the loop at end of stream.
                do
                {
                    string line = sr.ReadLine();
                    string[] data = line.Split('\t');

                    // A line whose first word is Downloaded holds reader details: the two words
                    // after "reader" become type and serial, and the word after "(Recal.Due",
                    // minus its ')', becomes recalDue; they apply to every later row until another
                    // such line.
                    if (line.Split(' ')[0] == "Downloaded")
                    {
                        var piece = line.Split(' ');
                        for (var i = 0; i < piece.Count(); i++)
                        {
                            if (piece[i] == "reader")
                            {
                                deviceType = piece[i + 1];
                                serialNumber = piece[i + 2];
                            }
                            if (piece[i] == "(Recal.Due")
                            {
                                recalDue = piece[i + 1].TrimEnd(')');
                            }
                        }
                    }

                    // A line starting with '#' replaces the header for every following row; its
                    // first key keeps the leading '#'.
                    if (line.Length >= 1 && line[0] == '#') { header = data; }
                    if (header != null)
                    {
                        // The '#' check stops the header line itself from being stored as a data
                        // row.
                        if (header.Count() == data.Count() && line[0] != '#')
                        {
                            Dictionary<string, string> dict = new Dictionary<string, string>();
                            dict.Add("ReaderType", deviceType);
                            dict.Add("ReaderSerial", serialNumber);
                            dict.Add("ReaderRecal", recalDue);
                            for (int i = 0; i < data.Count(); i++)
                            {
                                dict.Add(header[i], data[i]);
                            }
                            listOfDictionary.Add(dict);
                        }
                        else if (data.Count() - header.Count() == 3)
                        {
                            Dictionary<string, string> dict = new Dictionary<string, string>();
                            dict.Add("ReaderType", deviceType);
                            dict.Add("ReaderSerial", serialNumber);
                            dict.Add("ReaderRecal", recalDue);
                            for (int i = 0; i < header.Count(); i++)
                            {
                                dict.Add(header[i], data[i]);
                            }
                            dict.Add("THCh1", data[data.Count() - 3]);
                            dict.Add("THPeak", data[data.Count() - 2]);
                            dict.Add("THBatt", data[data.Count() - 1]);
                            listOfDictionary.Add(dict);
                        }
                        else if (data.Count() - header.Count() == 1)
                        {
                            Dictionary<string, string> dict = new Dictionary<string, string>();
                            dict.Add("ReaderType", deviceType);
                            dict.Add("ReaderSerial", serialNumber);
                            dict.Add("ReaderRecal", recalDue);
                            for (int i = 0; i < header.Count(); i++)
                            {
                                dict.Add(header[i], data[i]);
                            }
                            dict.Add("THCh1", data[data.Count() - 1]);
                            listOfDictionary.Add(dict);
                        }
                        else if (data.Count() - header.Count() == -1)
                        {
                            Dictionary<string, string> dict = new Dictionary<string, string>();
                            dict.Add("ReaderType", deviceType);
                            dict.Add("ReaderSerial", serialNumber);
                            dict.Add("ReaderRecal", recalDue);
                            for (int i = 0; i < data.Count(); i++)
                            {
                                dict.Add(header[i], data[i]);
                            }
                            listOfDictionary.Add(dict);
                        }
                        else if (data.Count() - header.Count() == -4)
                        {
                            Dictionary<string, string> dict = new Dictionary<string, string>();
                            dict.Add("ReaderType", deviceType);
                            dict.Add("ReaderSerial", serialNumber);
                            dict.Add("ReaderRecal", recalDue);
                            for (int i = 0; i < data.Count(); i++)
                            {
                                dict.Add(header[i], data[i]);
                            }
                            listOfDictionary.Add(dict);
                        }
                    }

                } while (sr.Peek() != -1);

                return listOfDictionary;
            }
        }

        /// <summary>
        /// Throws if dict is null; otherwise it returns null only when the stored value itself is
        /// null.
        /// </summary>
        public string getDictValue(Dictionary<string, string> dict, string key)
        {
            if (dict.ContainsKey(key))
            {
                if (dict[key] != "----")
                {
                    return dict[key];
                }
                else if (dict[key] == "----")
                {
                    return "";
                }
                else
                {
                    return "";
                }
            }
            else
            {
                return "";
            }
        }
        }

        }
