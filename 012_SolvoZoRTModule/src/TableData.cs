/*
 * Holds one labelled row of string cells and writes it as one delimited line. It uses a semicolon
 * instead of a comma when the current culture's decimal separator is a comma, so numbers are not
 * split across columns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace SolvoZo.RTModule
{
    class TableData
    {
        public List<string> Values { get; set; }
        public string Label { get; set; }

        private string columnSeperator = ",";
        public TableData()
        {
            if (CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator == columnSeperator)
            {
                columnSeperator = ";";
            }
            Values = new List<string>();
            Label = "";
        }

        public string this[int index]
        {
            get
            {
                // An index past the end yields the filler "---"; with three values, index 3
                // returns it.
                if (this.Values.Count < index + 1)
                {
                    return "---";
                }
                else
                {
                    return this.Values[index];
                }
            }
        }

        public override string ToString()
        {
            return this.Label + this.columnSeperator + String.Join(this.columnSeperator, this.Values);
        }
    }
}
