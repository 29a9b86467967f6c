using System.Collections.Generic;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// Tells whether two measurements are the same one (e.g. the same measurement downloaded by
    /// two jobs). BASIC compares the type, the parameter data and, for basic measurements, each
    /// basic value by name and value.
    /// </summary>
    public class MeasurementComparer : IEqualityComparer<Measurement>
    {
        public static readonly MeasurementComparer BASIC = new MeasurementComparer();

        public bool Equals(Measurement x, Measurement y)
        {
            if (ReferenceEquals(x, y))
                return true;
            if (x == null || y == null || x.TypeName != y.TypeName || x.ParameterData != y.ParameterData)
                return false;
            BasicMeasurement bx = x as BasicMeasurement;
            BasicMeasurement by = y as BasicMeasurement;
            if (bx == null || by == null)
                return bx == by;
            if (bx.BasicValues.Count != by.BasicValues.Count)
                return false;
            for (int i = 0; i < bx.BasicValues.Count; i++)
            {
                if (bx.BasicValues[i].Name != by.BasicValues[i].Name || !object.Equals(bx.BasicValues[i].Value, by.BasicValues[i].Value))
                    return false;
            }
            return true;
        }

        public int GetHashCode(Measurement obj)
        {
            return obj == null ? 0 : (obj.TypeName ?? string.Empty).GetHashCode();
        }
    }
}
