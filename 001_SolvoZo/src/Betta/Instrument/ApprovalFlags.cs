using System.Collections.Generic;
using System.Xml.Serialization;

namespace SolvoZo.Betta.Instrument
{
    /// <summary>
    /// The approvals of an instrument as the flag word it keeps (APPROVAL INSTRUMENT GET / TABLE
    /// SET). Layout (a plain choice, no code shows it): bit n of the word is the approval named
    /// by the decimal number n ("0" .. "15").
    /// </summary>
    public static class ApprovalFlags
    {
        public static ushort StringsToInt(IEnumerable<string> approvals)
        {
            int value = 0;
            if (approvals != null)
            {
                foreach (string approval in approvals)
                {
                    int bit;
                    if (int.TryParse(approval, out bit) && bit >= 0 && bit < 16)
                        value |= 1 << bit;
                }
            }
            return (ushort)value;
        }

        public static IList<string> IntToStrings(ushort value)
        {
            List<string> list = new List<string>();
            for (int bit = 0; bit < 16; bit++)
            {
                if ((value & (1 << bit)) != 0)
                    list.Add(bit.ToString());
            }
            return list;
        }
    }

    /// <summary>
    /// The approval table of a firmware release (approval.xml beside it): one entry per firmware
    /// version and DSP version with the approvals that version may carry.
    /// </summary>
    [XmlRoot("approval")]
    public class approval
    {
        [XmlElement("entry")]
        public List<approvalEntry> entry { get; set; }

        public approval()
        {
            entry = new List<approvalEntry>();
        }
    }

    public class approvalEntry
    {
        public string Version { get; set; }

        public string Sharc { get; set; }

        [XmlElement("Approval")]
        public string[] Approval { get; set; }
    }
}
