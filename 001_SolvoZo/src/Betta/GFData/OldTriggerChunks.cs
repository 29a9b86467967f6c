using System;
using System.Runtime.InteropServices;

namespace SolvoZo.Betta.GFData
{
    /// <summary>
    /// A rule of the older triggers ("at1" .. "at5"): what it tests, the level (0.1 dB) and how it
    /// is compared, and two parameters.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct OldTriggerRule
    {
        public RuleType Type;
        public RuleData Data;
        public short Threshold;
        public ThresholdCondition Condition;
        public ushort Param1;
        public ushort Param2;
    }

    /// <summary>
    /// "rula": the rule list of the older triggers, as many rules as the record holds; each
    /// trigger owns the next bTriggerRulesNb of them, in trigger order.
    /// </summary>
    public class RulAChunk : IChunkData, IChunkBytes
    {
        public OldTriggerRule[] rules = new OldTriggerRule[0];

        public void Parse(byte[] data)
        {
            int size = Marshal.SizeOf(typeof(OldTriggerRule));
            rules = new OldTriggerRule[data.Length / size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                for (int i = 0; i < rules.Length; i++)
                {
                    Marshal.Copy(data, i * size, ptr, size);
                    rules[i] = (OldTriggerRule)Marshal.PtrToStructure(ptr, typeof(OldTriggerRule));
                }
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        public byte[] ToBytes()
        {
            int size = Marshal.SizeOf(typeof(OldTriggerRule));
            byte[] data = new byte[rules.Length * size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                for (int i = 0; i < rules.Length; i++)
                {
                    Marshal.StructureToPtr(rules[i], ptr, false);
                    Marshal.Copy(ptr, data, i * size, size);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return data;
        }
    }
}
