using System;
using System.Linq;
using System.Net.Sockets;
using SolvoZo.Squid.Languages;
using System.Windows.Controls;
using System.Collections.Concurrent;
using System.Management.Instrumentation;
using SolvoZo.SMS.Error;

namespace SolvoZo.Betta.Communication
{
    /// <summary>
    /// Connection over communications port
    /// </summary>
	internal class OptimusDynamic : TCPIP
    {
        public OptimusDynamic() { type = "OptimusDynamic"; }

        /// <summary>
        /// Only the type tag is set here; auto reconnection and the retry count are left as the
        /// TCPIP constructor sets them.
        /// </summary>
        public OptimusDynamic(ConnectionInfo connInfo)
            : base(connInfo)
        {
            type = "OptimusDynamic";
        }

		public override bool IsConnected
		{
			get 
			{
				// In cloud mode no socket is opened, so the connection always reports connected,
				// whatever the state of any socket.
				if(ConnectionMode == ConnectionModeEnum.Cloud)
					return true;

				return base.IsConnected;
			}
		}

        /// <summary>
        /// create a copy
        /// </summary>
        /// <returns></returns>
        public override Connection Create(ConnectionInfo connInfo)
        {
			return new OptimusDynamic(connInfo);
        }

        /// <summary>
        /// Connect to the socket 
        /// </summary>
        public override bool Connect()
        {
            // Returns true without calling base.Connect, so the base connect sequence is skipped
            // entirely in cloud mode.
            if (ConnectionMode== ConnectionModeEnum.Cloud)
            {
				// flag the cloud as available so we can complete the connect sequence
				// no need to connect to a socket at this point in terms of a clouded connection
				return true;
            }

            return base.Connect();
        }

        /// <summary>
        /// Disconnect from the socket
        /// </summary>
        public override void Disconnect()
        {
			base.Disconnect();
        }

        /// <summary>
        /// Send data to the remote host
        /// </summary>
        /// <returns>The number of bytes sent to the Socket.</returns>
        public override int Send(byte[] data)
        {
			// Cloud mode has no socket to write to, so any attempt to send fails at once instead
			// of faulting on a missing socket.
			if(ConnectionMode == ConnectionModeEnum.Cloud)
			{
				throw new NotSupportedException();
			}

			return base.Send(data);
        }

        public override int Send(string data)
        {
			if(ConnectionMode == ConnectionModeEnum.Cloud)
			{
				throw new NotSupportedException();
			}

			return base.Send(data);
		}

		/// <summary>
		/// Receive data from the socket
		/// </summary>
		protected override void Receive()
		{
			// This throws when the receive loop starts, so callers must not start receiving in
			// cloud mode.
			if (ConnectionMode == ConnectionModeEnum.Cloud)
			{
				throw new NotSupportedException();
			}

			base.Receive();
		}

        private void ReceiveBlock(string block)
        {
            lock (bufferLock)
            {
                buffer.Enqueue(block);
            }

            InvokeDataReceived();
        }

        /// <summary>
        /// Display name of the connection
        /// </summary>
        public override string ToString()
        {
			// The display name follows the mode at call time, so it can change if the mode changes
			// after creation.
			if(ConnectionMode== ConnectionModeEnum.Cloud)
				return "Cloud";
			else
				return "TCP/IP";
        }
    }
}
