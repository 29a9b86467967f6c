using System.IO.Ports;

namespace SolvoZo.Betta.Communication
{
    /// <summary>
    /// Where and how a connection reaches its device: a serial port and its line settings, a
    /// telephone number for a modem, a host and port for a network link, or a device name and
    /// serial number for a USB device. A connection reads only the values of its own kind.
    /// </summary>
    public class ConnectionInfo
    {
        public ConnectionInfo()
        {
            BaudRate = 19200;
            Parity = Parity.None;
            DataBits = 8;
            StopBits = StopBits.One;
            Handshake = Handshake.None;
            IdleDisconnect = true;
        }

        /// <summary>
        /// A serial port with the given speed and flow control, 8 data bits, no parity, one stop bit.
        /// </summary>
        public ConnectionInfo(string portName, int baudRate, Handshake handshake)
            : this()
        {
            PortName = portName;
            BaudRate = baudRate;
            Handshake = handshake;
        }

        /// <summary>
        /// A modem on a serial port, dialling telephoneNumber.
        /// </summary>
        public ConnectionInfo(string portName, int baudRate, Handshake handshake, string telephoneNumber)
            : this(portName, baudRate, handshake)
        {
            TelephoneNumber = telephoneNumber;
        }

        /// <summary>
        /// A network host (name or address) and port.
        /// </summary>
        public ConnectionInfo(string ipAddress, int portNumber)
            : this()
        {
            IPAddress = ipAddress;
            PortNumber = portNumber;
        }

        /// <summary>
        /// A USB device, known by its description and serial number.
        /// </summary>
        public ConnectionInfo(string deviceName, string serialNumber, string macAddress)
            : this()
        {
            DeviceName = deviceName;
            SerialNumber = serialNumber;
            MacAddress = macAddress;
        }

        /// <summary>
        /// A copy, so a settings panel can change a listed entry without changing the list.
        /// </summary>
        public ConnectionInfo(ConnectionInfo other)
        {
            PortName = other.PortName;
            BaudRate = other.BaudRate;
            Parity = other.Parity;
            DataBits = other.DataBits;
            StopBits = other.StopBits;
            Handshake = other.Handshake;
            TelephoneNumber = other.TelephoneNumber;
            IPAddress = other.IPAddress;
            PortNumber = other.PortNumber;
            AutoReconnect = other.AutoReconnect;
            IdleDisconnect = other.IdleDisconnect;
            SerialNumber = other.SerialNumber;
            MacAddress = other.MacAddress;
            DeviceName = other.DeviceName;
        }

        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public Handshake Handshake { get; set; }

        /// <summary>
        /// The handshake by its enum name, as the settings panels list it.
        /// </summary>
        public string HandshakeString
        {
            get { return Handshake.ToString(); }
        }

        public string TelephoneNumber { get; set; }

        /// <summary>
        /// Host name or address of a network device.
        /// </summary>
        public string IPAddress { get; set; }
        public int PortNumber { get; set; }

        /// <summary>
        /// A dropped link is dialled again instead of being reported as lost.
        /// </summary>
        public bool AutoReconnect { get; set; }

        /// <summary>
        /// The instrument may drop the link after a spell without commands. On unless turned off.
        /// </summary>
        public bool IdleDisconnect { get; set; }

        public string SerialNumber { get; set; }
        public string MacAddress { get; set; }

        /// <summary>
        /// Device description, drive root or other name the device is reached by.
        /// </summary>
        public string DeviceName { get; set; }

        /// <summary>
        /// The name a device list shows: the port, else the device, else the host.
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(PortName))
                return PortName;
            if (!string.IsNullOrEmpty(DeviceName))
                return DeviceName;
            return IPAddress ?? string.Empty;
        }
    }
}
