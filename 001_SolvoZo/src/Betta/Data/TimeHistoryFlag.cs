using System;

namespace SolvoZo.Betta.Data
{
    /// <summary>
    /// What happened during a time-history sample.
    /// </summary>
    [Flags]
    public enum TimeHistoryFlag
    {
        None = 0,
        Overload = 1,
        Tamper = 2,
    }
}
