/*
 * Finds sound level meter instruments through the loaded plugins and keeps a list of the connected
 * ones. The constructor loads plugins, builds a FakeCore and starts a timer whose handler runs one
 * search pass, first after 100 ms and then every 5000 ms. Each pass rereads setup.ini, gathers
 * candidates over USB and, if enabled, serial, and connects each one. It keeps the new ones, drops
 * tracked ones that are no longer connected, starts live data on the new ones and raises
 * InstrumentConnected. FakeCore shares connectedInstruments and removes instruments from it when
 * it disconnects them.
 */
using SolvoZo.Betta ;
using SolvoZo.Betta.Data ;
using SolvoZo.Betta.Database ;
using SolvoZo.Betta.Instrument ;
using SolvoZo.Betta.Communication ;
using System.Collections.Generic ;
using System ;
using System.IO ;
using System.Threading;
using System.Timers;
using System.IO.Ports;


namespace SolvoZo.Goldfish
{
    /// <summary>
    /// A class that provides functions for the comms layer 
    /// </summary>
    public class CommsAPI
    {
        private PluginLoader plugins ;
        internal List<SLM> connectedInstruments ;
        private System.Timers.Timer instrumentSearchTimer;
        private FakeCore core ;
        /// <summary>
        /// Starts true, so serial listing is skipped unless setup.ini sets disableSerial=False.
        /// </summary>
        private bool disableSerial = true;
        /// <summary>
        /// Defaults for keys missing from setup.ini; they are also the values written when the file
        /// is created.
        /// </summary>
        private string comPort = "COM1";
        private int baudRate = 9600;

        public delegate void InstrumentConnectedEventHandler(SolvoZo.Betta.Instrument.SLM instrument);
        public event InstrumentConnectedEventHandler InstrumentConnected;

        /// <summary>
        /// Creates the CommsAPI. Contains the methods allow access to instruments and the database.
        /// </summary>
        public CommsAPI()
        {
            //Loads the necessary dlls to connect to the Optimus.
            this.plugins = new PluginLoader( NoiseSystem.BritishEnglish ) ;
            this.plugins.Load() ;

            connectedInstruments = new List<SLM>() ;

            // The short first interval runs the first search soon after construction; the handler
            // then switches to 5000 ms.
            instrumentSearchTimer = new System.Timers.Timer(100);
            instrumentSearchTimer.Elapsed += new ElapsedEventHandler(instrumentSearchTimer_Elapsed);
            instrumentSearchTimer.Start();

            Console.WriteLine("CommsAPI Started");
            core = new FakeCore(this);
        }

        /// <summary>
        /// Gets a list of all connected Optimus SLM instruments 
        /// </summary>
        public SLM[] ConnectedInstrumentsList { get { return connectedInstruments.ToArray(); } }

        private void instrumentSearchTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Stopping the timer first keeps a slow search from overlapping the next tick, and the
            // finally block restarts it even when the search throws.
            instrumentSearchTimer.Stop();
            try
            {
                GetAvailableInstruments();
            }
            finally
            {
                instrumentSearchTimer.Interval = 5000;
                instrumentSearchTimer.Start();
            }

        }

        /// <summary>
        /// Creates one SLM for each connection plugin whose Type is "RS232", all using the same
        /// comPort, baudRate and XOnXOff handshake; with no such plugin the list is empty.
        /// </summary>
        public IList<SLM> ListInstruments(Core core, IList<Connection> connectionPlugins, SLM instrumentPlugin)
        {
            var instruments = new List<SLM>();

            foreach (Connection connection in connectionPlugins)
            {
                if (connection.Type == "RS232")
                {
                    instruments.Add((SLM)instrumentPlugin.Create(connection.Create(new ConnectionInfo(comPort, baudRate, Handshake.XOnXOff)), core));
                }
            }
            return instruments;
        }

        private void GetAvailableInstruments()
        {
            GetConfiguration();

            List<SLM> preConnect = new List<SLM>() ;       // search results before comparison with already identified instruments
            foreach (InstrumentBase instrument in plugins.InstrumentPlugins)
            {

                if (instrument is SLM)
                {
                    //Add any instruments found through USB.
                    preConnect.AddRange(((SLM)instrument).ListInstruments(core, plugins.ConnectionPlugins));

                    if (!disableSerial)
                    {
                        //Add any instruments found through serial
                        preConnect.AddRange(ListInstruments(core, plugins.ConnectionPlugins, (SLM)instrument));
                    }
                }
            }

            List<SLM> newInstruments = new List<SLM>();
            List<SLM> removeInstruments = new List<SLM>();
            foreach (SLM a in preConnect)
            {
                a.CurrentNoiseSystem = NoiseSystem.BritishEnglish;
                try
                {
                    // A candidate that throws CommunicationException is skipped; other exceptions
                    // end the whole pass.
                    a.Connect();
                }
                catch (CommunicationException)
                {
                    continue;
                }
                bool found = false;
                // This loop runs once per candidate, so a disconnected tracked instrument can be
                // added to removeInstruments more than once; repeated List.Remove calls then just
                // return false.
                foreach (SLM b in connectedInstruments)
                {
                    if (!b.IsConnected)
                        removeInstruments.Add(b);

                    // A match, by whatever SLM.Equals defines, means the device is already
                    // tracked, so the fresh candidate's connection is closed.
                    if (b.Equals(a))
                    {
                        a.Disconnect();
                        found = true;
                    }
                }
                // Example: tracked {A}, candidates A2 (equal to A) and B; A2 is disconnected and
                // only B becomes new.
                if (!found)
                    newInstruments.Add(a);
            }
            // Also covers passes with no candidates, which skip the loop above.
            foreach (SLM b in connectedInstruments)
            {
                if (!b.IsConnected)
                    removeInstruments.Add(b);
            }
            // removeInstruments holds only entries that were tracked before this pass, so removing
            // after adding never drops a new instrument.
            foreach (SLM newInstrument in newInstruments)
            {
                connectedInstruments.Add(newInstrument);
            }
            foreach (SLM oldInstrument in removeInstruments)
            {
                connectedInstruments.Remove(oldInstrument);
            }
            foreach (SLM instrument in newInstruments)
            {
                // Live data is started only for newly added instruments, using each one's default
                // type.
                instrument.StartLiveData(new string[] { instrument.DefaultLiveDataType });
            }

            // With no subscribers, new instruments are still tracked and streaming but not logged.
            if (InstrumentConnected != null)
            {
                foreach (SLM newInstrument in newInstruments)
                {
                    Console.WriteLine("Connected: " + newInstrument.ToString());
                    InstrumentConnected(newInstrument);
                }
            }
        }

        /// <summary>
        /// Disconnects the tracked instruments but leaves them in connectedInstruments.
        /// </summary>
        public void Stop()
        {
            instrumentSearchTimer.Stop();
            foreach (SLM instrument in connectedInstruments)
            {
                instrument.Disconnect();
            }
        }

        /// <summary>
        /// Repeats until the file is read or created. An IOException or UnauthorizedAccessException
        /// retries at once with no delay, so a file that stays locked keeps this loop running.
        /// </summary>
        private void GetConfiguration()
        {
            String startupFile = "setup.ini";
            bool done = false;
            while (!done)
            {
                try
                {
                    if (File.Exists(startupFile))
                    {
                        // FileShare.ReadWrite allows reading while another process has the file
                        // open for writing.
                        StreamReader sr1 = new StreamReader(new FileStream(startupFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                        String s1 = sr1.ReadLine();
                        while (s1 != null)
                        {
                            // Keys must match exactly; Boolean.Parse accepts True or False in any
                            // case, and a value that doesn't parse throws a FormatException out of
                            // the pass.
                            String[] splits = s1.Split('=');
                            if (splits[0] == "disableSerial")
                            {
                                disableSerial = Boolean.Parse(splits[1]);
                            }
                            if (splits[0] == "comPort")
                            {
                                comPort = splits[1];
                            }
                            if (splits[0] == "baudRate")
                            {
                                baudRate = int.Parse(splits[1]);
                            }
                            s1 = sr1.ReadLine();
                        }
                        sr1.Close();
                        sr1.Dispose();
                        done = true;
                    }
                    else
                    {
                        // Writes the current field values, so a fresh file records the defaults
                        // True, COM1 and 9600.
                        CreateConfigFile(startupFile, comPort, disableSerial);
                        done = true;
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>
        /// Opens in append mode. Lines starting with ';' match no key, so the reader ignores them.
        /// Swallowed errors leave no file, and the caller still counts the step as done.
        /// </summary>
        private void CreateConfigFile(string fileName, string comPort, bool disableSerial)
        {
            try
            {
                StreamWriter sw1 = new StreamWriter(File.Open(fileName, FileMode.Append, FileAccess.Write, FileShare.Read));
                sw1.WriteLine("disableSerial=" + disableSerial.ToString());
                sw1.WriteLine("; set disableSerial=False to use RS232; True to use USB");
                sw1.WriteLine("comPort=" + comPort);
                sw1.WriteLine("; set comPort=COMxx where xx is the RS232 port number");
                sw1.WriteLine("baudRate=" + baudRate.ToString());
                sw1.WriteLine("; set baudRate=9600 if the Optimus is configured for Port0=9600 baud. Default is baudRate=115200");

                sw1.Flush();
                sw1.Close();
                sw1.Dispose();
            }
            catch (IOException)
            {
            }
            catch (ArgumentException)
            {
            }
        }
        
    }
}
