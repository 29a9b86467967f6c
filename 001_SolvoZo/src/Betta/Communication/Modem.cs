/*
 * Drives a Hayes-style modem over the serial link that RS232 opens: Connect opens the port, probes
 * with AT until an OK comes back, dials, and then waits for both the carrier-detect pin and a
 * CONNECT reply. The pin state reaches the dial loop through a PinChanged handler, and Abort
 * reaches it through a volatile flag, so both can change on other threads while Connect blocks.
 * Once connected, a DataReceived handler watches for NO CARRIER and redials. Disconnect escapes to
 * command mode and hangs up before closing the port.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace SolvoZo.Betta.Communication
{
    internal class Modem : RS232
    {
        const string modemATCommand = @"AT" + "\r";
        const string modemATResponse = "OK";
        const string modemDialCommand = "ATDT";
        const string modemHangupCommand = @"ATH0" + "\r";
        const string modemAutoAnswerCommand = @"ATA" + "\r";
        const string modemEscapeCommand = @"+++";
        /// <summary>
        /// Dial budget in milliseconds; the loop adds 100 per pass, so it allows about 550 passes
        /// of 100 ms sleep, plus the time each read takes.
        /// </summary>
        const int dialTimeout = 55000;

        /// <summary>
        /// Written by serialPort_PinChanged on the port's event thread and read by the dial loop in
        /// Connect.
        /// </summary>
        private bool carrierDetect = false;
        /// <summary>
        /// Volatile so that a flag set by Abort on another thread is seen by the dial loop on its
        /// next pass.
        /// </summary>
        private volatile bool abortConnectNow = false;

        #region Communication Implementation
        public Modem()
        {
            type = "Modem";
            connectMessage = Squid.Languages.Language.Dialing;
        }

        public Modem(ConnectionInfo info)
            : base(info)
        {
            type = "Modem";
            connectMessage = Squid.Languages.Language.Dialing;
            carrierDetect = false;
            abortConnectNow = false;
        }

        private void serialPort_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            if (e.EventType == SerialPinChange.CDChanged)
            {
                carrierDetect = serialPort.CDHolding;
            }
        }

        public override Connection Create(ConnectionInfo connInfo)
        {
            return (new Modem(connInfo));
        }

        /// <summary>
        /// Returns true or throws; it never returns false. A dial timeout is swallowed by the catch
        /// and then reported as ModemNotAvailable by the check after it, and so is a false result
        /// from base.Connect.
        /// </summary>
        public override bool Connect()
        {
            bool modemFound = false;
            bool connected = false;

            abortConnectNow = false;
            try
            {
                if (base.Connect()) //should be same as RS232
                {
                    // Subscribed only here because serialPort is set by base.Connect; Disconnect
                    // removes it again.
                    serialPort.PinChanged += new SerialPinChangedEventHandler(serialPort_PinChanged);
                    serialPort.ReadTimeout = 500;
                    serialPort.WriteTimeout = 500;

                    // Two AT probes with one-second pauses give the modem time to answer; the
                    // buffered replies are then read one by one until one contains OK.
                    base.Send(modemATCommand);
                    System.Threading.Thread.Sleep(1000);
                    base.Send(modemATCommand);
                    System.Threading.Thread.Sleep(1000);

                    string data;
                    while (base.HasData)
                    {
                        data = base.GetData();
                        if (data.IndexOf(modemATResponse) >= 0)
                        {
                            modemFound = true;
                            break;
                        }
                    }
                    if (!modemFound)
                    {
                        throw new CommunicationException("ModemNotAvailable");
                    }

                    // The dial string is ATDT, the number and a carriage return, e.g. number 0123
                    // sends ATDT0123\r.
                    base.Send(modemDialCommand + ConnectionInfo.TelephoneNumber + "\r");

                    int counter = 0;
                    // Replies are appended into one string, so a CONNECT split across reads is
                    // still found and failure text stays visible to the checks below.
                    data = base.GetData();
                    // Leaves only when carrier detect is held and the text received since dialing
                    // contains CONNECT. Failure replies end it early.
                    while (!carrierDetect || data.IndexOf("CONNECT") < 0)
                    {
                        if (counter > dialTimeout)
                        {
                            throw new CommunicationException("Timeout");
                        }
                        if (!IsConnected || abortConnectNow)
                        {
                            throw new CommunicationException("ConnectAborted");
                        }
                        if (data.IndexOf("NO DIALTONE") >= 0)
                        {
                            throw new CommunicationException("NoDialtone");
                        }
                        if (data.IndexOf("NO CARRIER") >= 0)
                        {
                            throw new CommunicationException("NoCarrier");
                        }
                        if (data.IndexOf("BUSY") >= 0)
                        {
                            throw new CommunicationException("Busy");
                        }
                        counter += 100;
                        System.Threading.Thread.Sleep(100);
                        data += base.GetData();
                    }

                    // Added only after a successful dial; Disconnect removes it first, so a redial
                    // from the handler leaves a single subscription.
                    DataReceived += Modem_DataReceived;

                    connected = true;
                }
            }
            catch (CommunicationException ce)
            {
                // Any communication failure hangs up and closes the port before leaving; every
                // code except Timeout is rethrown unchanged.
                Disconnect();
                if (ce.Message != "Timeout")
                    throw;
            }

            if (!connected)
                throw new CommunicationException("ModemNotAvailable");

            return connected;
        }

        ///<summary>
        /// Re-connect to PULSAR if connection has been lost.
        ///</summary>
        private void Modem_DataReceived(Connection sender)
        {
            // Peeks instead of dequeuing, so the line stays in the shared buffer. Only a line that
            // is exactly NO CARRIER after trimming triggers a hang-up, a two-second pause and a
            // redial; a failed redial is swallowed and leaves the connection closed.
            if (HasData)
            {
                string data;
                lock (bufferLock)
                {
                    data = buffer.Peek();
                }
                if (data.Trim() == "NO CARRIER")
                {
                    try
                    {
                        Disconnect();
                        System.Threading.Thread.Sleep(2000);
                        Connect();
                    }
                    catch (CommunicationException)
                    {
                    }
                }
            }
        }

        public override void Disconnect()
        {
            try
            {
                // Removed first so that replies arriving during the hang-up cannot start the
                // redial in Modem_DataReceived.
                DataReceived -= Modem_DataReceived;

                // The quiet gap before and after +++ is what makes the modem take it as the escape
                // to command mode and not as data; ATH0 then hangs up. Send failures here are
                // ignored so the port still gets closed.
                System.Threading.Thread.Sleep(1100); //Should be 1 second, use 1.1 just to be safe
                base.Send(modemEscapeCommand);
                System.Threading.Thread.Sleep(1100); //Should be 1 second, use 1.1 just to be safe
                base.Send(modemHangupCommand);
            }
            catch (CommunicationException)
            {
                //Don't really care about the errors
                //we just want to clean up
            }
            // A new delegate over the same target and method compares equal, so this removes the
            // handler added in Connect.
            if (serialPort != null)
                serialPort.PinChanged -= new SerialPinChangedEventHandler(serialPort_PinChanged);

            base.Disconnect(); //should be same as RS232
        }

        public override void Abort()
        {
            // Set before Disconnect so that a Connect waiting in the dial loop throws
            // ConnectAborted on its next pass.
            abortConnectNow = true;
            Disconnect();
        }
        #endregion

        public override string ToString()
        {
            if (serialPort == null)
                return "Modem";
            else
                return "Modem on " + serialPort.PortName;
        }

        public override bool SupportsAutoDetect
        {
            get
            {
                return false;
            }
        }

        public override int Priority
        {
            get
            {
                return 15;
            }
        }

        public override ConnectionMethod Method
        {
            get
            {
                return ConnectionMethod.Modem;
            }
        }
    }

}
