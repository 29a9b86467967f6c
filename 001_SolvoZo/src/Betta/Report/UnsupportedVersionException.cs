using System;

namespace SolvoZo.Betta.Report
{
    /// <summary>
    /// A report definition file that ReportGenerator does not read (its root is not a report);
    /// the report wizard leaves such a report out of its list.
    /// </summary>
    public class UnsupportedVersionException : Exception
    {
        public UnsupportedVersionException(string path)
            : base("Not a report definition: " + path)
        {
        }
    }
}
