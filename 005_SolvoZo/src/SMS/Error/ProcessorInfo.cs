/*
 * Holds a processor's manufacturer, name and clock speed as plain settable values.
 */
using System.Management;

namespace SolvoZo.SMS.Error
{
    public class ProcessorInfo
    {

        public string Manufacturer { get; set; }
        public string Name { get; set; }
        public int ClockSpeed { get; set; }
    }
}
