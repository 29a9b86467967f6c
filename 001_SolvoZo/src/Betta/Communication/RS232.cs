/*
 * Serial-port connection that the modem and USB classes build on. Connect opens a SafeSerialPort
 * configured from ConnectionInfo and hands over to the base connection; Send writes bytes under a
 * lock, and Receive loops on the port, cutting input into lines at the EOL byte or into chunks in
 * binary mode, then queuing each piece under bufferLock and raising DataReceived. Failures become
 * CommunicationException codes that callers match by message. SafeSerialPort, at the end, changes
 * how the port's underlying stream is finalized and disposed.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

using SolvoZo.SMS.Error;

namespace SolvoZo.Betta.Communication
{
    internal class RS232 : Connection
    {
        private const string LOGGER_CATEGORY_ERROR = "Error.RS232";

        /// <summary>
        /// Set only after Open succeeds; Disconnect closes it and sets it back to null, which
        /// IsConnected, Send and Receive check.
        /// </summary>
        protected SafeSerialPort serialPort = null;
        /// <summary>
        /// Byte that ends a line in text mode: line feed here, while the USB subclasses use
        /// carriage return.
        /// </summary>
        protected byte EOL = 0x0A;
        /// <summary>
        /// Serializes calls to Send across threads.
        /// </summary>
        private object lockObj;


        #region Communication Implementation
        public RS232()
        {
            type = "RS232";
        }

        public RS232(ConnectionInfo connInfo)
            : base(connInfo)
        {
            type = "RS232";
            lockObj = new object();
        }

        public override Connection Create(ConnectionInfo connInfo)
        {
            return (new RS232(connInfo));
        }

        /// <summary>
        /// Builds the port in a local and copies it to serialPort only after Open succeeds, so
        /// every failure path can close the half-made port without touching the field. Setup
        /// failures are logged and end as CommunicationException UnableToOpenPort.
        /// </summary>
        public override bool Connect()
        {
            SafeSerialPort sPort = null;

            try
            {
                sPort = new SafeSerialPort();

                try
                {
					// An invalid value throws ArgumentException, which is passed on to the outer
					// handler, so the port is not opened.
					sPort.PortName = ConnectionInfo.PortName;

					sPort.BaudRate = ConnectionInfo.BaudRate;
                    sPort.Parity = ConnectionInfo.Parity;
                    sPort.DataBits = ConnectionInfo.DataBits;
                    sPort.Handshake = ConnectionInfo.Handshake;
                    sPort.StopBits = ConnectionInfo.StopBits;
                }
                catch (ArgumentException)
                { throw; }

                // These 300 ms read timeouts set the pace of the timeout counting in Receive;
                // Modem raises both to 500 after connecting.
                sPort.ReadTimeout = 300;
                sPort.WriteTimeout = 300;
                sPort.DtrEnable = true;

                sPort.Open();

                LogComms("Connected\r\n");
                // Clearing the local after the hand-over keeps the catch blocks from closing the
                // port now in use.
                serialPort = sPort;
                sPort = null;
                return base.Connect();
            }

            catch (InvalidOperationException)
            {
                //Already connected.
                SafeClosePort(sPort);
                // Only the newly made port is closed; serialPort keeps what it held and
                // base.Connect still decides the result.
                sPort = null;
                return base.Connect();
            }
            catch (System.IO.IOException e)
            {
                SafeClosePort(sPort);
                sPort = null;
                Logger.Exception(e, LOGGER_CATEGORY_ERROR);
                throw new CommunicationException("UnableToOpenPort", e);
            }
            catch (UnauthorizedAccessException e)
            {
                SafeClosePort(sPort);
                sPort = null;
                Logger.Exception(e, LOGGER_CATEGORY_ERROR);
                throw new CommunicationException("UnableToOpenPort", e);
            }
            catch (ArgumentException e)
            {
                SafeClosePort(sPort);
                sPort = null;
                Logger.Exception(e, LOGGER_CATEGORY_ERROR);
                throw new CommunicationException("UnableToOpenPort", e);
            }
        }

        public override void Disconnect()
        {
            SafeClosePort(serialPort);
            serialPort = null;
            base.Disconnect();

            LogComms("Disconnected\r\n");
        }

        /// <summary>
        /// Close and Dispose each get their own try so a failing Close still lets Dispose run; all
        /// errors are dropped. For a SafeSerialPort argument, this Dispose call still ends in its
        /// overridden Dispose(bool).
        /// </summary>
        private static void SafeClosePort(SerialPort serialPort)
        {
            if (serialPort != null)
            {
                try
                {
                    serialPort.Close();
                }
                catch (Exception)
                {
                }
                try
                {
                    serialPort.Dispose();
                }
                catch (Exception)
                {
                }
            }
        }
        #endregion

        #region Hardware Implementation
        public override void Abort()
        {
            Disconnect();
        }

        public override bool IsConnected
        {
            get
            {
                // True only while the base reports connected and the port exists and is open.
                return (base.IsConnected && serialPort != null && serialPort.IsOpen);
            }
        }

        public override int Send(byte[] data)
        {
            // The lock keeps concurrent senders from interleaving their bytes on the wire.
            lock (lockObj)
            {
                if (serialPort == null)
                    throw new CommunicationException("Port Null");
                if (!serialPort.IsOpen)
                    throw new CommunicationException("PortClosed");

                try
                {
                    serialPort.Write(data, 0, data.Length);

                    // Each byte becomes the char with the same code for the log, e.g. 0x41 is
                    // logged as A.
                    StringBuilder sb = new StringBuilder();

                    foreach (byte b in data)
                    {
                        sb.Append((char)b);
                    }
                    LogComms(Type + "-" + ConnectionInfo.PortName + "-TX: " + sb.ToString());
                    
                    return data.Length;
                }
                catch (InvalidOperationException e)
                {
                    //port was closed while writing
                    throw new CommunicationException("PortClosed", e);
                }
                catch (NullReferenceException e)
                {
                    //port was closed while writing
                    throw new CommunicationException("PortClosed", e);
                }
                catch (UnauthorizedAccessException e)
                {
                    //port was closed while writing
                    throw new CommunicationException("PortClosed", e);
                }
                catch (TimeoutException e) //from SerialPort.Write
                {
                    // Both write timeouts and stream IO errors map to the code Timeout, which
                    // Modem.Connect handles apart from other codes.
                    throw new CommunicationException("Timeout", e);
                }
                catch (System.IO.IOException e) //from stream.Write, wrapped by baseStream.Write
                {
                    throw new CommunicationException("Timeout", e);
                }
            }
        }

        /// <summary>
        /// Runs until IsConnected turns false, the port closes or a read reports an abort. Text
        /// mode reads one byte at a time up to EOL; binary mode takes whatever one Read returns.
        /// Each finished piece is queued and announced before the next read starts.
        /// </summary>
        protected override void Receive()
        {
            StringBuilder sb = new StringBuilder();
            int timeouts = 0;
            int reconnecttries = 0;
            byte[] buff = new byte[1024];
            try
            {
                while (IsConnected)
                {
                    while (IsConnected)
                    {
                        if (serialPort == null || !serialPort.IsOpen)
                            return;

                        try
                        {
                            if (BinaryMode == false)
                            {
                                int data = serialPort.ReadByte();
                                buff[0] = (byte)data;
                                // Decodes buff with the shared encoding and keeps only the first
                                // character.
                                sb.Append(Extra.Converter.ENCODING.GetChars(buff)[0]);
                                if (data == EOL)
                                    break;
                            }
                            else
                            {
                                Thread.Sleep(0);
                                int dataCount = serialPort.Read(buff, 0, buff.Length);
                                sb.Append(Extra.Converter.ENCODING.GetChars(buff, 0, dataCount));
                                if (BinaryMode == true)
                                    break;
                            }
                        }
                        catch (TimeoutException)
                        {
                            // With a partial line pending, the third timeout since the last flush
                            // (about 0.9 s of silence at 300 ms each) delivers it as it is.
                            if (sb.Length > 0)
                            {
                                timeouts++;
                                if (timeouts > 2)
                                {
                                    //forces checking to see if we have a complete binary message
                                    //since binary messages doesn't send every frame.
                                    break;
                                }
                            }
                            else
                            {
                                // With nothing pending, the pause grows by 100 ms per idle timeout
                                // up to 2 s: 100, 200 and so on, 2000 from the 20th on. It drops
                                // back once a piece is delivered.
                                reconnecttries++;
                                //If we haven't connected, Increase how long we take to try to reconnect.
                                System.Threading.Thread.Sleep(Math.Min(reconnecttries * 100, 2000));
                                break;
                            }
                        }
                        catch (System.IO.IOException e)
                        {
                            //happens if baseStream.Read is interrupted...?
                            if (e.Message.IndexOf("aborted") >= 0)
                            {
                                return;
                               // since connection trying to be terminated poll thread has been aborted.
                            }
                            break;
                        }
                    }

                    if (sb.Length > 0)
                    {
                        // The queue is shared with readers such as Modem_DataReceived, so it is
                        // locked; the event is raised after the lock is released.
                        lock (bufferLock)
                        {
                            buffer.Enqueue(sb.ToString());
                        }
                        InvokeDataReceived();
                        LogComms(Type + "-" + ConnectionInfo.PortName + "-RX: " + sb.ToString());
                        sb.Length = 0;
                        reconnecttries = 0;
                    }
                    // Reset after every outer pass, so the count covers only one inner read loop.
                    timeouts = 0;
                }
            }
            catch (InvalidOperationException)
            {
                //CurrentBaseStream is null,   
                //port was probably closed elsewhere.
            }
            catch (NullReferenceException)
            {
                //CurrentBaseStream is null,   
                //port was probably closed elsewhere.
            }
        }
        
        public override bool Listen()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Lists every port name the system reports, each with 115200 baud and no handshake; the
        /// settings panels then set baud and handshake.
        /// </summary>
        public override IList<ConnectionInfo> ListDevices()
        {
            List<ConnectionInfo> list = new List<ConnectionInfo>();
            var coms = SerialPort.GetPortNames();
            foreach (var com in coms)
            {
                list.Add(new ConnectionInfo(com, 115200, Handshake.None));
            }
            return list;
        }
        #endregion

        public override string ToString()
        {
            if (serialPort == null)
                return "RS232";
            else
                return "RS232 on " + serialPort.PortName;
        }

        public override bool SupportsAutoDetect
        {
            get
            {
                return true;
            }
        }

        public override int Priority
        {
            get
            {
                return 20;
            }
        }

        public override ConnectionMethod Method
        {
            get
            {
                return ConnectionMethod.Serial;
            }
        }

        public override bool ForceCheckConnection()
        {
            bool result;
            // On OS version 6.1 the port is probed by opening a second handle on it: success means
            // nothing holds it, so false, and the using block closes it again;
            // UnauthorizedAccessException means it is in use, so true. Other versions use
            // IsConnected.
            var OSVersion = Environment.OSVersion;
            if (OSVersion.Version.Major == 6 && OSVersion.Version.Minor == 1) //Windows 7
            {
                try
                {
                    using (var sp = new SafeSerialPort())
                    {
                        sp.PortName = ConnectionInfo.PortName;
                        sp.Open(); //If the port is in use, an exception will be thrown.
                    }
                    result = false;
                }
                catch (UnauthorizedAccessException)
                {
                    //Already connected
                    result = true;
                }
                catch (System.IO.IOException)
                {
                    //port doesn't exist or unavailable
                    result = false;
                }
            }
            else
            {
                result = IsConnected;
            }
            return result;
        }
    }


}
namespace System.IO.Ports
{
    /// <summary>
    /// Serial port whose underlying stream is kept out of finalization while open. Open stores
    /// BaseStream and suppresses its finalizer; Dispose(bool) disposes that stream if it can still
    /// read, registers it for finalization again and then lets SerialPort finish.
    /// </summary>
    public class SafeSerialPort : SerialPort
    {
        Stream theBaseStream;
        public SafeSerialPort() : base() {}
        public SafeSerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits) : base(portName, baudRate, parity, dataBits, stopBits) { }

        public new void Open()
        {
            base.Open();
            theBaseStream = base.BaseStream;
            System.GC.SuppressFinalize(base.BaseStream);
        }
        /// <summary>
        /// Hides Component.Dispose for callers typed as SafeSerialPort; either path ends in
        /// Dispose(true).
        /// </summary>
        new public void Dispose()
        {
            Dispose(true);
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && Container != null)
            {
                Container.Dispose();
            }

            try
            {
                // The CanRead test skips a stream that no longer reads; any error is swallowed so
                // base.Dispose still runs.
                if (theBaseStream != null && theBaseStream.CanRead)
                {
                    theBaseStream.Dispose();
                    GC.ReRegisterForFinalize(theBaseStream);
                }
            }
            catch {}

            base.Dispose(disposing);
        }
    }
}
