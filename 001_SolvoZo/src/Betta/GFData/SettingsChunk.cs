using System;
using System.IO;

namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// One record of the instrument's settings as the instrument sends it on request (GET): the
    /// record's data, Base64 encoded. Value is the record read as T; the data must be T's size.
    /// Empty or malformed data, or data of another size, throws ArgumentException.
    /// </summary>
    public class SettingsChunk<T>
    {
        public SettingsChunk(string data)
        {
            if (string.IsNullOrEmpty(data))
                throw new ArgumentException("No settings chunk received", "data");

            try
            {
                Value = ChunkReader.FromBytes<T>(Convert.FromBase64String(data));
            }
            catch (FormatException e)
            {
                throw new ArgumentException("Settings chunk is not Base64", "data", e);
            }
            catch (IOException e)
            {
                throw new ArgumentException(e.Message, "data", e);
            }
        }

        public T Value { get; private set; }
    }
}
