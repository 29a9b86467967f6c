using System.Text;

namespace SolvoZo.Betta.Extra
{
    /// <summary>
    /// Conversions between the instruments' data and the program's values.
    /// </summary>
    public static class Converter
    {
        /// <summary>
        /// The instruments' text encoding: one byte a character, byte n being character n
        /// (ISO-8859-1), so every byte value comes through a string and back unchanged.
        /// </summary>
        public static readonly Encoding ENCODING = Encoding.GetEncoding(28591);
    }
}
