using System;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// A named value of a measurement record (a start time, a duration, a tag, a flag ...).
    /// </summary>
    [Serializable]
    public class BasicValue
    {
        public string Name { get; set; }
        public object Value { get; set; }

        public BasicValue(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public override string ToString()
        {
            return Name + "=" + Value;
        }
    }
}
