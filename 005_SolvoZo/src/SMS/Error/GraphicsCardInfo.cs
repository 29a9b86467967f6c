/*
 * Plain settable properties for a graphics card's manufacturer, name, version and memory, with no
 * behavior.
 */
using System;
using System.Management;

namespace SolvoZo.SMS.Error
{
    public class GraphicsCardInfo
    {
        public string Manufacturer { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public int Memory { get; set; }
    }
}
