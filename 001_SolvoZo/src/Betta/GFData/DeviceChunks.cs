using System.Runtime.InteropServices;

namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// What the DC output carries (the CR100 settings screen lists these names).
    /// </summary>
    public enum DCOutData : byte
    {
        Lp = 0,
        Leq = 1,
        Peak = 2,
    }

    /// <summary>
    /// "dc a" (key "dc"): the DC output: what it carries and its multiplier in percent. The
    /// layout is inferred from the settings screen that reads and writes it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class DCAChunk
    {
        public DCOutData dataType;
        private float multiplierPercentage;

        public double MultiplierPercentage
        {
            get { return multiplierPercentage; }
            set { multiplierPercentage = (float)value; }
        }
    }

    /// <summary>
    /// "bata" (key "bat"): the battery: the voltage at which the instrument shuts down (7.0,
    /// 8.0 or 9.5 V by battery type). The layout is inferred from the settings screen.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public class BatAChunk
    {
        public float ShutdownVoltage;
    }
}
