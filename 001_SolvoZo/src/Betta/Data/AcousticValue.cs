using System;
using System.Collections.Generic;
using System.Globalization;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// A measured value with units: a level, a band level, a weather value ... Its ParameterData
    /// carries the integrator (Integrator.ToDBParamData) or flags such as "Underrange" and
    /// "Overload"; its GroupId orders the values that came from one block of the instrument's record.
    /// </summary>
    [Serializable]
    public class AcousticValue : BasicValue
    {
        public string Units { get; set; }
        public string ParameterData { get; set; }
        public int GroupId { get; set; }

        public AcousticValue(string name, object value, string units)
            : base(name, value)
        {
            Units = units;
        }

        public AcousticValue(string name, object value, string units, int groupID)
            : this(name, value, units)
        {
            GroupId = groupID;
        }

        public AcousticValue(string name, object value, string units, string parameterData)
            : this(name, value, units)
        {
            ParameterData = parameterData;
        }

        public AcousticValue(string name, object value, string units, string parameterData, int groupID)
            : this(name, value, units, parameterData)
        {
            GroupId = groupID;
        }

        /// <summary>
        /// One value per name, all with the same units and group. Names beyond the values are left out.
        /// </summary>
        public static List<AcousticValue> CreateMultiple(string[] names, double[] values, string units, int groupID)
        {
            List<AcousticValue> list = new List<AcousticValue>();
            for (int i = 0; i < names.Length && i < values.Length; i++)
            {
                list.Add(new AcousticValue(names[i], values[i], units, groupID));
            }
            return list;
        }

        public static List<AcousticValue> CreateMultiple(string[] names, float[] values, string units, int groupID)
        {
            return CreateMultiple(names, Array.ConvertAll(values, x => (double)x), units, groupID);
        }

        /// <summary>
        /// One value per name, all with the same units, parameter data and group.
        /// </summary>
        public static List<AcousticValue> CreateMultiple(string[] names, float[] values, string units, string parameterData, int groupID)
        {
            List<AcousticValue> list = CreateMultiple(names, values, units, groupID);
            foreach (AcousticValue value in list)
            {
                value.ParameterData = parameterData;
            }
            return list;
        }

        /// <summary>
        /// The value as a float: a number as it is, a string read in the invariant culture (a
        /// decimal comma is read too), NaN for none or anything else.
        /// </summary>
        public float ToSingle()
        {
            object v = Value;
            if (v == null)
            {
                return float.NaN;
            }
            if (v is string)
            {
                float f;
                string s = ((string)v).Trim().Replace(',', '.');
                return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : float.NaN;
            }
            if (v is IConvertible && !(v is DateTime) && !(v is bool))
            {
                try
                {
                    return Convert.ToSingle(v, CultureInfo.InvariantCulture);
                }
                catch (InvalidCastException)
                {
                }
            }
            return float.NaN;
        }

        public override string ToString()
        {
            return Name + "=" + Value + " " + Units;
        }
    }
}
