using System;
using System.Collections.Generic;

namespace SolvoZo.Betta.Data.Calculation
{
    /// <summary>
    /// Written for DataManager's octave and third-octave time histories: reads the band
    /// levels of an octave or third-octave time-history block. The block holds, for each sample, one
    /// stored level per band of the bands its parameter data names ("Band:first+count"), encoded as
    /// a broadband time history is (Core.ConvertTimeHistoryData).
    /// </summary>
    public static class OctaveTHHelper
    {
        /// <summary>
        /// The levels of each sample of the block, one row of band levels a sample.
        /// </summary>
        public static IList<IList<float>> ReadLevels(byte[] data, string parameterData)
        {
            int bands = parameterData != null && parameterData.StartsWith("thirdoctave")
                ? OctaveHelper.GetThirdOctaveBands(parameterData).Length
                : OctaveHelper.GetOctaveBands(parameterData).Length;
            float[] levels = Core.ConvertTimeHistoryData(data, parameterData, DateTime.MinValue, 1000);
            List<IList<float>> rows = new List<IList<float>>();
            for (int i = 0; i + bands <= levels.Length; i += bands)
            {
                float[] row = new float[bands];
                Array.Copy(levels, i, row, 0, bands);
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>
        /// The levels of one band (its index in the bands of the parameter data) of each sample of the block.
        /// </summary>
        public static IList<float> ReadLevels(int bandIndex, byte[] data, string parameterData)
        {
            List<float> levels = new List<float>();
            foreach (IList<float> row in ReadLevels(data, parameterData))
                levels.Add(bandIndex >= 0 && bandIndex < row.Count ? row[bandIndex] : float.NaN);
            return levels;
        }
    }
}
