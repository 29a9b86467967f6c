/*
 * Serial connection for USB CDC devices with one vendor and product ID pair. ListDevices finds the
 * ports for that pair in the registry's USB enumeration keys and keeps only those the system
 * currently reports; everything else, reading and writing included, comes from RS232, with
 * carriage return as the line end. Subclasses change the pair by overriding VendorId and
 * ProductId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.IO.Ports;

namespace SolvoZo.Betta.Communication
{
    internal class USBCDC : RS232
    {
        /// <summary>
        /// Virtual so a subclass can search another device's registry key with the same listing
        /// code.
        /// </summary>
        protected virtual ushort VendorId
        {
            get { return 0x2B3A; }
        }

        protected virtual ushort ProductId
        {
            get { return 0x3001; }
        }

        #region Communication Implementation
        public USBCDC()
        {
            type = "USB-CDC";

            EOL = 0x0D;
        }
        public USBCDC(ConnectionInfo info)
            : base(info)
        {
            type = "USB-CDC";

            EOL = 0x0D;
        }


        public override Connection Create(ConnectionInfo connInfo)
        {
            return (new USBCDC(connInfo));
        }

        /// <summary>
        /// Adds nothing to RS232.Connect and returns its result.
        /// </summary>
        public override bool Connect()
        {
            if (base.Connect()) //should be same as RS232
            {
                return true;
            }
            return false;
        }

        public override IList<ConnectionInfo> ListDevices()
        {
            List<Tuple<string /*port*/, string /*instance string*/>> comPortInfo = new List<Tuple<string, string>>();
            // IDs are written as four uppercase hex digits, e.g. 0x00AB becomes 00AB; when the key
            // is absent the list comes back empty.
            string portsPath = string.Format(@"SYSTEM\CurrentControlSet\Enum\USB\VID_{0:X4}&PID_{1:X4}", VendorId, ProductId);
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(portsPath))
            {
                if (key != null)
                {
                    foreach (string subkey in key.GetSubKeyNames())
                    {
                        // Each subkey is one device instance; its path is kept with the port and
                        // later stored in MacAddress.
                        string portInstancePath = string.Format(@"USB\VID_{0:X4}&PID_{1:X4}\", VendorId, ProductId) + subkey;
                        using (RegistryKey subKey1 = key.OpenSubKey(subkey + @"\Device Parameters"))
                        {
                            // Instances without Device Parameters or without a PortName string are
                            // skipped.
                            if (subKey1 == null)
                                continue;

                            string portValue = subKey1.GetValue("PortName") as string;
                            if (portValue != null)
                            {
                                comPortInfo.Add(new Tuple<string, string>(portValue, portInstancePath));
                            }
                        }
                    }
                }
            }

            List<string> coms = new List<string>(SerialPort.GetPortNames());
            List<ConnectionInfo> list = new List<ConnectionInfo>();
            // Registry entries whose port is not in GetPortNames are dropped; if two entries share
            // a port, the first one found wins.
            foreach (string com in coms)
            {
                Tuple<string, string> t = comPortInfo.FirstOrDefault(x => x.Item1 == com);
                if (t != null)
                {
                    list.Add(new ConnectionInfo(com, 115200, Handshake.None)
                    {
                        MacAddress = t.Item2
                    });
                }
            }
            return list;
        }

        #endregion

        public override int Priority
        {
            get
            {
                return 25;
            }
        }
        
        public override string ToString()
        {
            return "USB";
        }
    }

}
