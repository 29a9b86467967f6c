using System.Collections.Generic;
using System.IO;

namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// An overview file of the instrument ("OVER" folder): the overall results of its
    /// measurements as records in file order. A settings record (OvsAChunk) holds the settings
    /// for the measurement records (OvrAChunk) after it, until the next one; calibration records
    /// (OvcAChunk) come between them. Content is that order; DataChunkVersion the version letter
    /// of the file's records ("a" for the first data version).
    /// </summary>
    public class OverviewStream : GFWaveStream
    {
        private List<object> content;

        public OverviewStream()
        {
        }

        public OverviewStream(string fileName, FileAccess access) : base(fileName, access)
        {
        }

        /// <summary>
        /// The records in file order, each as its record class, or its bytes where none holds it.
        /// </summary>
        public List<object> Content
        {
            get
            {
                if (content == null)
                {
                    content = new List<object>();
                    foreach (KeyValuePair<string, byte[]> chunk in RawChunks)
                        content.Add(ChunkReader.Read(chunk.Key, chunk.Value));
                }
                return content;
            }
        }

        public string DataChunkVersion
        {
            get
            {
                foreach (KeyValuePair<string, byte[]> chunk in RawChunks)
                {
                    if (chunk.Key.StartsWith("ovr"))
                        return chunk.Key.Substring(3, 1);
                }
                return null;
            }
        }
    }
}
