using System;
using System.Collections.Generic;

namespace SolvoZo.Betta.GFData
{
    /// <summary>The instrument's serial ports that a settings page lets the user fit with a module.</summary>
    public enum SelectableCOMPort
    {
        COM1,
        COM2,
        Com0 = COM1,
        Com1 = COM2,
    }

    /// <summary>
    /// The choices of the settings pages' serial port lists: each module a port can hold
    /// (SerialModule), shown by its name, the value written back into the settings record.
    /// </summary>
    public static class EnumHelper
    {
        public class ComPortValue
        {
            public ComPortValue(SerialModule value)
            {
                Value = value;
            }

            public SerialModule Value { get; private set; }

            public override string ToString()
            {
                return Value.ToString();
            }
        }

        /// <summary>
        /// The modules a port can hold, "None" first. Every module can be fitted to either port;
        /// each value is listed once (the enum's second names for a value are left out).
        /// </summary>
        public static List<ComPortValue> GetCOMPortModules(SelectableCOMPort port)
        {
            List<ComPortValue> list = new List<ComPortValue>();
            HashSet<SerialModule> seen = new HashSet<SerialModule>();
            foreach (SerialModule module in Enum.GetValues(typeof(SerialModule)))
            {
                if (seen.Add(module))
                    list.Add(new ComPortValue(module));
            }
            return list;
        }

        /// <summary>
        /// The modules an instrument's port can hold, "None" first: the modem modules only when it
        /// has a modem, the GPS modules only when it has GPS.
        /// </summary>
        public static List<ComPortValue> GetOptimusCOMPortModules(SelectableCOMPort port, Version firmware, bool modem, bool print, bool gps, bool bluetooth)
        {
            List<ComPortValue> list = new List<ComPortValue>();
            foreach (ComPortValue value in GetCOMPortModules(port))
            {
                switch (value.Value)
                {
                    case SerialModule.Modem:
                    case SerialModule.Cellular:
                    case SerialModule.CDMA:
                    case SerialModule.LTE:
                    case SerialModule.Logger3G:
                    case SerialModule.CirrusCellularModemEu:
                    case SerialModule.CirrusSMS:
                        if (modem)
                            list.Add(value);
                        break;
                    case SerialModule.GPS:
                    case SerialModule.ModuleGPSStatic:
                        if (gps)
                            list.Add(value);
                        break;
                    default:
                        list.Add(value);
                        break;
                }
            }
            return list;
        }
    }
}
