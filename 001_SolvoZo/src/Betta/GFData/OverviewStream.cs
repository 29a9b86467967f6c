using System.Collections.Generic;
using System.IO;

namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// A file of the instrument that is a list of records (overview, event and alarm log files):
    /// Content holds them in file order, each as its record class, or its bytes where none holds
    /// it. Content is read when the file is opened, so it stays after the stream is disposed.
    /// </summary>
    public class RecordStream : GFWaveStream
    {
        private List<object> content;

        public RecordStream()
        {
        }

        public RecordStream(string fileName, FileAccess access) : base(fileName, access)
        {
        }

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
    }

    /// <summary>
    /// An overview file of the instrument ("OVER" folder): the overall results of its
    /// measurements. A settings record (OvsAChunk) holds the settings for the measurement records
    /// (OvrAChunk) after it, until the next one; calibration records (OvcAChunk) come between
    /// them. DataChunkVersion is the version letter of the file's measurement records ("a" for
    /// the first data version).
    /// </summary>
    public class OverviewStream : RecordStream
    {
        public OverviewStream()
        {
        }

        public OverviewStream(string fileName, FileAccess access) : base(fileName, access)
        {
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

    /// <summary>
    /// An event file of the instrument: one record (EvrAChunk) for each event a trigger caught.
    /// </summary>
    public class EventStream : RecordStream
    {
        public EventStream()
        {
        }

        public EventStream(string fileName, FileAccess access) : base(fileName, access)
        {
        }
    }

    /// <summary>
    /// The alarm log of the instrument: alarm changes (AlmAChunk) and firmware exceptions (ExcAChunk).
    /// </summary>
    public class LogStream : RecordStream
    {
        public LogStream()
        {
        }

        public LogStream(string fileName, FileAccess access) : base(fileName, access)
        {
        }
    }
}
