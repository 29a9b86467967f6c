using System;

namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// "appa": the instrument application's record, of which the firmware update reads how many
    /// updates the instrument has had (its first 32-bit value). The rest of the record is kept
    /// as read and written back unchanged.
    /// </summary>
    public class AppAChunk : IChunkData, IChunkBytes
    {
        private byte[] data = new byte[4];

        public int FirmwareUpdateCount
        {
            get { return BitConverter.ToInt32(data, 0); }
            set { Array.Copy(BitConverter.GetBytes(value), 0, data, 0, 4); }
        }

        public void Parse(byte[] data)
        {
            this.data = new byte[Math.Max(4, data.Length)];
            Array.Copy(data, this.data, data.Length);
        }

        public byte[] ToBytes()
        {
            return (byte[])data.Clone();
        }
    }
}
