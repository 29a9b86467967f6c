namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// Reads values as numbers.
    /// </summary>
    public static class ValueHelper
    {
        /// <summary>
        /// The value as a float, NaN for a missing value.
        /// </summary>
        public static float ToSingle(AcousticValue value)
        {
            return value == null ? float.NaN : value.ToSingle();
        }
    }
}
