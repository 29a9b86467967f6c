using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using SolvoZo.Squid.Languages;
using System.Net;
using System.Windows.Controls;
using System.Collections.Concurrent;
using System.Management.Instrumentation;
using System.Threading;
using SolvoZo.SMS.Error;

namespace SolvoZo.Betta.Communication
{
    /// <summary>
    /// Connection over communications port
    /// </summary>
    internal class TCPIP : Connection
    {
		private const string LOGGER_CATEGORY_ERROR = "Error.TCPIP";
		private const string LOGGER_CATEGORY_INFO = "Information.TCPIP";

		const int blockSize = 1024;

		protected Socket socket;
		private bool reconnecting = false;

		/// <summary>
		/// Static, so the count is shared by every TCPIP instance, and the figure logged on
		/// disconnect covers all of them.
		/// </summary>
		private static int reconnectCount = 0;


		/// <summary>
		/// Set only when wrapping an accepted socket. Connect and Disconnect then leave the socket
		/// itself alone.
		/// </summary>
		private bool existingSocket = false;

        public TCPIP() { type = "TCP/IP"; }

        public TCPIP(ConnectionInfo connInfo)
            : base(connInfo)
        {
            type = "TCP/IP";

			// set it so this connection auto reconnects
			ReconnectionAttempts = int.MaxValue;
		}

		public TCPIP(Socket existingSocket)
		{
			this.socket = existingSocket;
			this.existingSocket = true;

            ReconnectionAttempts = 0;
			// A wrapped socket has no address of its own to redial, so reconnection is turned off
			// and the first receive does not drain the buffer.
			ConnectionInfo.AutoReconnect = false;
			EnableBufferClear = false;

			// RemoteEndPoint must already be set, which means the socket has to be connected
			// before it is wrapped, or this cast fails.
			ConnectionInfo.IPAddress = ((IPEndPoint)existingSocket.RemoteEndPoint).Address.ToString();
			ConnectionInfo.PortNumber = ((IPEndPoint)existingSocket.RemoteEndPoint).Port;
		}

        /// <summary>
        /// create a copy
        /// </summary>
        /// <returns></returns>
        public override Connection Create(ConnectionInfo connInfo)
        {
            return new TCPIP(connInfo);
        }

        /// <summary>
        /// Connect to the socket 
        /// </summary>
        public override bool Connect()
        {
			if (existingSocket)
			{
                LogComms("Connected");

				return base.Connect();
			}

			try
			{
				ConnectSocket();
                LogComms("Connected");

				return base.Connect();
			}
			catch (ObjectDisposedException)
			{
				// A socket disposed during connect still completes the base connect sequence, so
				// the caller gets the base result and no error.
				return base.Connect();
			}
			catch (SocketException ex)
			{
				throw new CommunicationException("UnableToOpenPort", ex);
			}
        }

		protected virtual void ConnectSocket()
		{
			socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			// This 30 s receive timeout turns a silent link into a SocketException, which the
			// receive loop treats as a drop and uses to reconnect.
			socket.ReceiveTimeout = 30 * 1000;
			socket.SendTimeout = 30 * 1000;

			socket.NoDelay = true;
			
			// Convert host name to IP if required 
			IPAddress ipaddress;
			if(!IPAddress.TryParse(ConnectionInfo.IPAddress,out ipaddress))
			{
				// Blocks on the async lookup. An unknown host throws from here, and an empty
				// result throws on addresses[0].
				var addresses = Dns.GetHostAddressesAsync(ConnectionInfo.IPAddress).GetAwaiter().GetResult();

				// When an IPv4 address comes back it is used, because the socket is IPv4 only.
				if (addresses.Any(a => a.AddressFamily == AddressFamily.InterNetwork))
					 ipaddress = addresses.First(a => a.AddressFamily == AddressFamily.InterNetwork);
				else
					ipaddress = addresses[0];
			}

			try
			{
				socket.Connect(new IPEndPoint(ipaddress, ConnectionInfo.PortNumber));
			}
			catch (SocketException ex)
			{
				// Socket.Connect can throw a WouldBlock during connect signifying that
				// it would take some time to connect - so wait until it is writable
				if (ex.SocketErrorCode == SocketError.WouldBlock)
				{
					// A timeout of -1 waits with no limit until the socket becomes writable.
					socket.Poll(-1, SelectMode.SelectWrite);
				}
				else
					throw;

			}
		}

		/// <summary>
		/// Disconnect from the socket
		/// </summary>
		public override void Disconnect()
        {
			if (existingSocket)
			{
				base.Disconnect();

				LogComms("Disconnected");

				return;
			}

			// Close tcp stream
			try
			{
				if (socket != null)
				{
					// Shutdown comes before Dispose so that pending data is flushed and the peer
					// sees an orderly close.
					socket.Shutdown(SocketShutdown.Both);

					socket.Dispose();
					socket = null;
				}
				
				base.Disconnect();

				LogComms("Disconnected");

				Logger.Information(LOGGER_CATEGORY_INFO, "Connection stats", string.Format("Reconnect: {0}", reconnectCount.ToString()));
			}
			catch (SocketException)
			{
				base.Disconnect();
			}
			catch (ObjectDisposedException)
			{
				base.Disconnect();
			}
		}

		/// <summary>
		/// Abort the connection (as fast as possible)
		/// </summary>
		public override void Abort()
		{
			Disconnect();
		}

		/// <summary>
		/// Returns whether the port is currently connected
		/// </summary>
		public override bool IsConnected
		{
			get
			{
				// While a reconnect is running the connection still reports connected, so callers
				// do not tear it down in the middle of the reconnect.
				return base.IsConnected && (socket.Connected || reconnecting);
			}
        }

        /// <summary>
        /// Send data to the remote host
        /// </summary>
        /// <returns>The number of bytes sent to the Socket.</returns>
        public override int Send(byte[] data)
        {
			int mswait = 0;
			// Sends wait up to 10 s for a reconnect to finish, then go ahead anyway on whatever
			// socket is present.
			while (reconnecting)
			{
				System.Threading.Thread.Sleep(100);
				mswait += 100;

				if(mswait >= 10000)
				{
					break;
				}
			}

			try
			{
				LogComms("TCPIP-TX: " + System.Text.Encoding.ASCII.GetString(data));
				return socket.Send(data);
			}
			catch (ObjectDisposedException ex)
			{
				throw new CommunicationException("Connection Closed", ex);
			}
			catch (SocketException ex)
			{
				if (ex.SocketErrorCode == SocketError.Shutdown)
				{
					throw new CommunicationException("Connection Closed", ex);
				}
				// TCPIP has an incoming reset
				else if (ex.SocketErrorCode == SocketError.ConnectionReset)
				{
					throw new CommunicationException("Connection Reset", ex);
				}
				else
				{
					Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
					// Other socket errors are logged and reported as 0 bytes sent rather than
					// thrown.
					return 0;
				}
			}
        }

		/// <summary>
		/// Receive data from the socket
		/// </summary>
		protected override void Receive()
		{
			// This runs once per Connect. It throws away stale bytes until a read returns less
			// than a full block, and a timeout just ends the drain.
			if (EnableBufferClear)
			{
				EnableBufferClear = false;
				try 
				{
					byte[] bufferBlock = new byte[blockSize];
					int TotalBytesReceived = 0;
					int bytesReceived = 0;

					// Keep reading till we get a less than blocksize
					while ((bytesReceived = socket.Receive(bufferBlock)) == blockSize)
					{
						TotalBytesReceived += bytesReceived;
					}
				}
				catch (Exception)
				{ }
			}

			StringBuilder sbBlock = new StringBuilder();
			int readsWithoutNewline= 0;

			try
			{
				while (base.IsConnected)
				{
					try
					{
						byte[] block = new byte[blockSize];
						int bytesReceived = socket.Receive(block);

						// A read of zero bytes means the peer closed the connection
						if (bytesReceived == 0)
							throw new SocketException((int)SocketError.ConnectionReset);

						// Adds bytes received from the comms port to the StringBuilder
						for(int i=0;i<bytesReceived;i++)
						{
							// Bytes are decoded one at a time, which assumes a single-byte
							// encoding. A multi-byte character would be split.
							char c = Extra.Converter.ENCODING.GetChars(block, i, 1)[0];
							sbBlock.Append(c);

							if (c == '\n' && !BinaryMode)
							{
								lock (bufferLock)
								{
									buffer.Enqueue(sbBlock.ToString());
								}

                                InvokeDataReceived();

                                LogComms("TCPIP-RX: " + sbBlock.ToString());

								sbBlock.Length = 0;
								// Each completed line resets the count of reads made without a
								// newline.
								readsWithoutNewline = 0;
							}
						}
						
						// count the reads since the last terminator
						if(bytesReceived > 0)
							readsWithoutNewline++;
					}
					catch (SocketException e)
					{
						// On a wrapped socket a timeout is only an idle period, so it is ignored.
						// Any other error, or any error on an owned socket, leads to reconnect or
						// rethrow.
						if (!existingSocket || e.SocketErrorCode != SocketError.TimedOut)
						{
							if (ConnectionInfo.AutoReconnect && base.IsConnected)
							{
                                reconnecting = true;

                                reconnectCount++;

                                LogComms("TCPIP Reconnecting");

                                // sleep a few seconds to let the remote socket try to time out 
                                // as Windows doesn't like to reconnect or reuse it if they have the same ports
                                try
                                {
                                    socket.Shutdown(SocketShutdown.Both);
                                }
                                catch(SocketException) { }
                                catch(ObjectDisposedException) {}
								socket.Dispose();

								// The 5 s pause lets the remote side release the old connection
								// before the same endpoint is dialled again.
								Thread.Sleep(5000);
								
								// try to reconnect straight away; while the host is still unreachable the
								// next receive fails on the unconnected socket and brings the loop back here
								try
								{
									ConnectSocket();
								}
								catch (SocketException)
								{
								}

                                reconnecting = false;
							}
							else
								throw;
						}
					}

					if (sbBlock.Length > 0)
					{
						// In binary mode, or after more than 3 reads without the terminator character, return our bytes
						if (BinaryMode || readsWithoutNewline > 3)
						{
							lock (bufferLock)
							{
								buffer.Enqueue(sbBlock.ToString());
							}

                            InvokeDataReceived();

                            LogComms("TCPIP-RX: " + sbBlock.ToString());

							sbBlock.Length = 0;
							readsWithoutNewline = 0;
						}
					}
					else
					{
						// A short sleep when nothing is pending keeps the loop from spinning.
						Thread.Sleep(10);
					}
				}
			}
			catch (ObjectDisposedException)
			{
                reconnecting = false;
			}
            catch (NullReferenceException)
            {
                reconnecting = false;
            }
			catch (SocketException ex)
			{
				reconnecting = false;
                Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
			}
		}

		public override bool Listen()
		{
			IPEndPoint ipep = new IPEndPoint(IPAddress.Any, ConnectionInfo.PortNumber);
			Socket newsock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

			newsock.Bind(ipep);
			newsock.Listen(10);

			Console.WriteLine("Waiting for client...");

			// Accept blocks until a client arrives, and the listening socket is then closed.
			socket = newsock.Accept();
			newsock.Close();
			socket.ReceiveTimeout = 5000;
            socket.SendTimeout = 5000;

			IPEndPoint clientep = (IPEndPoint)socket.RemoteEndPoint;
			Console.WriteLine("Connected with {0} at port {1}",
										clientep.Address, clientep.Port);

			return base.Listen();
		}

		/// <summary>
		/// Enumerates devices on connection type
		/// </summary>
		public override System.Collections.Generic.IList<ConnectionInfo> ListDevices()
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Display name of the connection
		/// </summary>
		public override string ToString()
        {
			return "TCP/IP";
		}

		#region - not used -

		/// <summary>
		/// Required by base.  Not used by this connector.
		/// </summary>
		public override bool SupportsAutoDetect
        {
            get { return false; }
        }

        /// <summary>
        /// Priority in auto detection.  Higher value = higher priority
        /// </summary>
        public override int Priority
        {
            get { return 10; }
        }

        /// <summary>
        /// Connection method
        /// </summary>
        /// <value></value>
        public override ConnectionMethod Method
        {
            get { return ConnectionMethod.Network; }
        }
	}

	
	#endregion
}
