using System;

namespace SolvoZo.GUILibrary
{
    /// <summary>
    /// One point of a time chart: the series read Date as the category and Value as the height.
    /// </summary>
    public class DateValuePoint
    {
        public DateTime Date { get; set; }
        public double Value { get; set; }

        public DateValuePoint() { }

        public DateValuePoint(DateTime date, double value)
        {
            Date = date;
            Value = value;
        }
    }
}
