using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace SolvoZo.Betta.Communication
{
    /// <summary>
    /// A link to an instrument (serial port, modem, USB, TCP/UDP). The program keeps one instance
    /// of each type as a prototype and makes a working connection from it with Create. Connect
    /// opens the link and starts a background thread running Receive, which queues each received
    /// message in buffer and raises DataReceived; readers take the messages with GetData.
    /// Disconnect makes IsConnected false, which ends the receive loop.
    /// </summary>
    public abstract class Connection
    {
        public delegate void DataReceivedEventHandler(Connection sender);

        /// <summary>
        /// Raised on the receive thread after a message has been queued.
        /// </summary>
        public event DataReceivedEventHandler DataReceived;

        /// <summary>
        /// How the instrument on this connection is reached: directly over the link (Normal), or
        /// through the relay, the instrument command service, where no link of its own is opened.
        /// The relay mode has three names: TALNERIA sets Ics, CR247 reads Dynamic and
        /// OptimusDynamic reads Cloud.
        /// </summary>
        public enum ConnectionModeEnum
        {
            Normal,
            Ics,
            Dynamic = Ics,
            Cloud = Ics
        }

        /// <summary>
        /// Name of the connection type, set by each subclass ("RS232", "TCP/IP" ...).
        /// </summary>
        protected string type;

        /// <summary>
        /// Text shown while Connect runs.
        /// </summary>
        protected string connectMessage;

        /// <summary>
        /// Received messages, oldest first. Guarded by bufferLock.
        /// </summary>
        protected Queue<string> buffer = new Queue<string>();
        protected readonly object bufferLock = new object();

        private volatile bool connected;
        private Thread receiveThread;

        protected Connection()
            : this(new ConnectionInfo())
        {
        }

        protected Connection(ConnectionInfo connInfo)
        {
            ConnectionInfo = connInfo ?? new ConnectionInfo();
            EnableBufferClear = true;
            ConnectionMode = ConnectionModeEnum.Normal;
        }

        /// <summary>
        /// A new connection of the same type for the given device.
        /// </summary>
        public abstract Connection Create(ConnectionInfo connInfo);

        public string Type
        {
            get { return type; }
        }

        public ConnectionInfo ConnectionInfo { get; private set; }

        public ConnectionModeEnum ConnectionMode { get; set; }

        /// <summary>
        /// How often an instrument on this connection tries to get a dropped link back.
        /// </summary>
        public int ReconnectionAttempts { get; set; }

        /// <summary>
        /// When set, the receive loop first throws away what is already waiting on the link.
        /// </summary>
        public bool EnableBufferClear { get; set; }

        /// <summary>
        /// Off: messages are cut at the line terminator. On: each read is queued as it comes.
        /// </summary>
        public bool BinaryMode { get; set; }

        /// <summary>
        /// Marks the link open and starts the receive thread (once, while it runs).
        /// </summary>
        public virtual bool Connect()
        {
            StartReceiving();
            return true;
        }

        /// <summary>
        /// Same as Connect, for a link that was accepted from a remote side.
        /// </summary>
        public virtual bool Listen()
        {
            StartReceiving();
            return true;
        }

        /// <summary>
        /// Marks the link closed; the receive loop ends at its next check.
        /// </summary>
        public virtual void Disconnect()
        {
            connected = false;
        }

        /// <summary>
        /// Closes the link as fast as possible.
        /// </summary>
        public virtual void Abort()
        {
            Disconnect();
        }

        public virtual bool IsConnected
        {
            get { return connected; }
        }

        /// <summary>
        /// Checks the link itself rather than the state kept here.
        /// </summary>
        public virtual bool ForceCheckConnection()
        {
            return IsConnected;
        }

        /// <summary>
        /// Sends the bytes; returns how many were sent.
        /// </summary>
        public abstract int Send(byte[] data);

        /// <summary>
        /// Sends the text as bytes of the instruments' single-byte encoding.
        /// </summary>
        public virtual int Send(string data)
        {
            return Send(Extra.Converter.ENCODING.GetBytes(data));
        }

        /// <summary>
        /// The receive loop, run on its own thread from Connect until IsConnected turns false.
        /// </summary>
        protected abstract void Receive();

        /// <summary>
        /// The devices of this connection type that are present now.
        /// </summary>
        public abstract IList<ConnectionInfo> ListDevices();

        public abstract bool SupportsAutoDetect { get; }

        /// <summary>
        /// Order in which connection types are tried when searching; higher goes first.
        /// </summary>
        public abstract int Priority { get; }

        public abstract ConnectionMethod Method { get; }

        public bool HasData
        {
            get
            {
                lock (bufferLock)
                {
                    return buffer.Count > 0;
                }
            }
        }

        /// <summary>
        /// Takes the oldest received message, or an empty string when none is waiting.
        /// </summary>
        public string GetData()
        {
            lock (bufferLock)
            {
                return buffer.Count > 0 ? buffer.Dequeue() : string.Empty;
            }
        }

        protected void InvokeDataReceived()
        {
            DataReceived?.Invoke(this);
        }

        /// <summary>
        /// Traces the traffic on the link.
        /// </summary>
        protected void LogComms(string message)
        {
            Trace.WriteLine(message, "Comms");
        }

        private void StartReceiving()
        {
            connected = true;
            if (receiveThread != null && receiveThread.IsAlive)
                return;

            receiveThread = new Thread(Receive);
            receiveThread.IsBackground = true;
            receiveThread.Name = type + " receive thread";
            receiveThread.Start();
        }
    }
}
