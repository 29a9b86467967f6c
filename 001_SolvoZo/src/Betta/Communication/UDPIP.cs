using System;
using System.Linq;
using System.Net.Sockets;
using SolvoZo.Squid.Languages;
using System.Net;
using System.Windows.Controls;
using System.Collections.Concurrent;
using System.Management.Instrumentation;

namespace SolvoZo.Betta.Communication
{
    /// <summary>
    /// Connection over communications port
    /// </summary>
	internal class UDPIP : TCPIP
    {
		private const string LOGGER_CATEGORY_ERROR = "Error.UDPIP";

        public UDPIP() { type = "UDP/IP"; }

        public UDPIP(ConnectionInfo connInfo) : base(connInfo)
        {
            type = "UDP/IP";
        }

        /// <summary>
        /// create a copy
        /// </summary>
        /// <returns></returns>
        public override Connection Create(ConnectionInfo connInfo)
        {
            return new UDPIP(connInfo);
        }

        /// <summary>
        /// Connect to the socket 
        /// </summary>
        public override bool Connect()
        {
			try
			{
				// UDP has no connection step. The socket only binds the local port, and the host
				// address is not used.
				socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
				// If the port is already bound, this throws and surfaces as UnableToOpenPort.
				socket.Bind(new IPEndPoint(IPAddress.Any, ConnectionInfo.PortNumber));

                LogComms("Connected");

				// The base TCPIP connect is skipped, but the shared Send and Receive run on this
				// datagram socket.
				return base.Connect();
			}
			catch (ObjectDisposedException)
			{
				return base.Connect();
			}
			catch (SocketException ex)
			{
				throw new CommunicationException("UnableToOpenPort", ex);
			}
        }

		/// <summary>
		/// The datagram socket is bound in Connect; there is no remote host to dial.
		/// </summary>
		protected override void ConnectSocket()
		{
		}
	}
}
