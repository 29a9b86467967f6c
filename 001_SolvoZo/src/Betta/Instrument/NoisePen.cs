/*
 * Adapts the shared instrument driver to firmware version: firmware 1.1 or later uses the
 * inherited command set, checksum and compatibility queries, while older firmware takes local
 * fallbacks. Commands go out as carriage-return-terminated text through the connection. Replies
 * come back separately through ProcessData, which routes TESTON and DEVICECAL lines to parsers
 * that set the shared fields testMode, testModeResponseReceived and calibrating.
 * GetTestModeEnabled polls testModeResponseReceived, so it depends on ProcessData running
 * concurrently while it sleeps.
 */
using System;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Data;
using SolvoZo.SMS.Error;

namespace SolvoZo.Betta.Instrument
{
    public class NoisePen : TELDAVIK
    {
        private const string LOGGER_CATEGORY_ERROR = "Error.NoisePen";

        #region Constructors
        public NoisePen() : this(null, null) { }

        public NoisePen(Communication.Connection conn, Betta.Core core) : base(conn, core)
        {
            type = "NoisePen";
            supportedMeasurementTypes = new string[] { "Measurement", "TimeHistory" };
            supportedConnectionTypes = new string[] { "USB-CDCPulsar" };
        }
        #endregion

        #region Methods
        /// <summary>
        /// Version comparison puts 1.0.5 below 1.1, so it takes the fallbacks; 1.1 and anything
        /// later use the base behaviour.
        /// </summary>
        internal bool SupportsIbisCommandSet => FirmwareVersion >= new Version(1, 1);

        public override InstrumentBase Create(Communication.Connection conn, Betta.Core core)
        {
            return new NoisePen(conn, core);
        }

        #region Commands

        public override string GetSettings(string name)
        {
            try
            {
                // On older firmware the value is read by querying and waiting. It returns "" on
                // timeout or when the reply held neither YES nor NO. A nullable bool prints as
                // "True" or "False".
                if (name == "TestModeEnabled" && !SupportsIbisCommandSet)
                {
                    if (GetTestModeEnabled() && testMode.HasValue)
                        return testMode.ToString();
                    return "";
                }
                else
                    return base.GetSettings(name);
            }
            catch (CommunicationException)
            {
                // Underlying communications issue; error handling is
                // performed higher up in the stack.
                return "";
            }
        }

        public override void GetCompatibility()
        {
            if (SupportsIbisCommandSet)
                base.GetCompatibility();
            else
            {
                // -1 records that these versions are not queried on older firmware.
                compatibilityVersion = -1;
                commandSetVersion = -1;
            }
        }

        public override void GetFirstRun()
        {
            if (!SupportsIbisCommandSet)
                return;

            base.GetFirstRun();
        }

        private bool GetTestModeEnabled()
        {
            // Clearing both before sending stops a reply to an earlier query from ending this
            // wait.
            testMode = null;
            testModeResponseReceived = false;
            connection.Send("TESTON?\r");
            int retries = 0;
            // retries counts elapsed milliseconds in 100 ms steps, so after 150 sleeps (15000 ms)
            // the wait gives up and returns false.
            while (!testModeResponseReceived)
            {
                System.Threading.Thread.Sleep(100);
                retries += 100;
                if (retries >= 15000)
                {
                    return false;
                }
            }
            return true;
        }

        public override void StartCalibration(CalibrationType type, CalibrationCorrectionType correctionType)
        {
            // The calibration type arguments are not sent. The outcome arrives later as a
            // DEVICECAL reply handled by ProcessCalibration.
            connection.Send("DEVICECAL\r");
        }

        #endregion

        protected override void ProcessData(string data)
        {
            try
            {
                // Replies are matched by prefix, and everything else goes to the base parser.
                // Exceptions are logged and swallowed so one bad line does not stop processing.
                if (data.StartsWith("TESTON"))
                    ProcessTestMode(data);
                else if (data.StartsWith("DEVICECAL"))
                    ProcessCalibration(data);
                else
                {
                    base.ProcessData(data);
                }
                
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, LOGGER_CATEGORY_ERROR);
                Console.WriteLine("Error processing comms.");
            }
        }

        private void ProcessTestMode(string data)
        {
            // "TESTON " is 7 characters, so a reply needs more to carry a token. This return comes
            // before the try, so its finally does not run: testModeResponseReceived stays false
            // and a waiting GetTestModeEnabled runs to its timeout.
            if (data.Length <= 7)
                return;

            try
            {
                // tokens[0] is the prefix. YES and NO answer the query, and OK or anything else
                // records whether a change was accepted.
                string[] tokens = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                //[0] "TESTON":
                if (tokens[1] == "YES")
                    testMode = true;
                else if (tokens[1] == "NO")
                    testMode = false;
                else if (tokens[1] == "OK")
                    testModeChanged = true;
                else
                    testModeChanged = false;

            }
            catch (IndexOutOfRangeException) { }
            catch (ArgumentException) { }
            catch (FormatException) { }
            finally
            {
                // Set even when parsing throws, so the poll in GetTestModeEnabled always ends once
                // a long enough reply arrives.
                testModeResponseReceived = true;

                if (testModeChanged == null)
                    testModeChanged = false;
            }
        }

        private void ProcessCalibration(string data)
        {
            // "DEVICECAL " is 10 characters, so anything no longer than that carries no status
            // token.
            if (data.Length <= 10)
                return;

            try
            {
                string[] tokens = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                //[0] "DEVICECAL":
                if (tokens[1] == "SUCCESS")
                {
                    calibrating = false;
                    // The third token is parsed with invariant culture, so "DEVICECAL SUCCESS 0.5"
                    // reports 0.5 in any locale. A missing third token throws
                    // IndexOutOfRangeException, which is caught below, and then no completion
                    // event is raised.
                    InvokeCalibrationComplete(this, true, "", Single.Parse(tokens[2], System.Globalization.CultureInfo.InvariantCulture));
                }
                else if (tokens[1] == "RUNNING")
                    calibrating = true;
                else
                {
                    calibrating = false;
                    // Any status other than SUCCESS or RUNNING is reported as a failure with value
                    // 0.
                    InvokeCalibrationComplete(this, false, "", 0);
                }

            }
            catch (IndexOutOfRangeException) { }
            catch (ArgumentException) { }
            catch (FormatException) { }
        }

        protected override ushort GetChecksum(byte[] data)
        {
            if (SupportsIbisCommandSet)
                return base.GetChecksum(data);

            // The checksum is an additive byte sum, and ushort addition wraps in the default
            // unchecked context. For example, 0xFF plus 0x02 gives 0x0101, and a total past 65535
            // restarts from 0.
            ushort checksum = 0;

            for (int i = 0; i < data.Length; i++)
                checksum += data[i];

            return checksum;
        }

        #endregion
    }
}
