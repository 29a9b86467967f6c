/*
 * Talks to a local update service over a named pipe using one text line per message. Connect must
 * succeed first, because it creates the pipe, reader and writer that every request uses. Each
 * request writes a line such as CHECK=<id>, flushes it, then blocks in ReadPipe for the first
 * non-empty reply. When Check or Install gets true, a thread-pool listener keeps reading that pipe
 * and raises status, download and install events. LaunchUpdater instead hands work to a separate
 * updater process.
 */
using SolvoZo.SMS.Data;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Windows.Forms;

namespace SolvoZo.SMS.Update
{
    public class SMSTaskClient : IDisposable
    {
        public class InstallCompleteEventArgs : EventArgs
        {
            public bool Successful { get; set; }
            public bool RestartRequired { get; set; }
        }
        public class DownloadCompleteEventArgs : EventArgs
        {
            public bool Successful { get; set; }
        }
        public class StatusChangedEventArgs : EventArgs
        {
            public string Status { get; set; }
            public int Progress { get; set; }
        }

        /// <summary>
        /// These are raised by ListenForEvents on a thread-pool thread, not on the thread that
        /// called Check or Install.
        /// </summary>
        public event EventHandler<InstallCompleteEventArgs> InstallComplete;
        public event EventHandler<DownloadCompleteEventArgs> DownloadComplete;
        public event EventHandler<StatusChangedEventArgs> StatusChanged;

        NamedPipeClientStream npcs;
        StreamReader reader;
        StreamWriter writer;

        public SMSTaskClient()
        {
        }

        /// <summary>
        /// Connects to the update server pipe.
        /// </summary>
        /// <returns>True if connected, false if connection attempts timed out.</returns>
        public bool Connect()
        {
            try
            {
                npcs = new NamedPipeClientStream(".", Const.PIPE_NAME, PipeDirection.InOut, PipeOptions.Asynchronous);
                // Waits at most 2000 ms; a timeout throws TimeoutException, which is caught below,
                // so the method returns false.
                npcs.Connect(2000);
                if(!npcs.IsConnected)
                {
                    npcs.Dispose();
                    return false;
                }
                reader = new StreamReader(npcs);
                writer = new StreamWriter(npcs);
                return true;
            }
            catch (ArgumentException) { }
            catch (TimeoutException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return false;
        }

        public bool QuickCheck(SoftwareInfo software, Version current)
        {
            try
            {
                if (npcs.IsConnected)
                {
                    // Sends, for example, QUICKCHECK=<id>;1.2.0.0. A reply that bool.Parse
                    // rejects, including "" after a disconnect, throws FormatException and returns
                    // false.
                    writer.WriteLine("QUICKCHECK=" + software.Id.ToString() + ";" + current.ToString());
                    writer.Flush();

                    return bool.Parse(ReadPipe());
                }
            }
            catch (IOException) { }
            catch (FormatException) { }

            return false;
        }

        public bool Check(SoftwareInfo software)
        {
            try
            {
                if (npcs.IsConnected)
                {
                    writer.WriteLine("CHECK=" + software.Id.ToString());
                    writer.Flush();

                    bool result = bool.Parse(ReadPipe());

                    if (result) //If an update was found, listen for the following events
                    {
                        // The listener reads from the same reader as any later request on this
                        // client.
                        ThreadPool.QueueUserWorkItem((x) =>
                        {
                            ListenForEvents();
                        });
                    }
                    return result;
                }
            }
            catch (IOException) { }
            catch (FormatException) { }

            return false;
        }

        public bool Install(SoftwareInfo software)
        {
            try
            {
                if (npcs.IsConnected)
                {
                    writer.WriteLine("INSTALL=" + software.Id.ToString());
                    writer.Flush();

                    bool result = bool.Parse(ReadPipe());

                    if (result) //If an update was found, listen for the following events
                    {
                        // This is the same background listener as in Check, started only on a true
                        // reply.
                        ThreadPool.QueueUserWorkItem((x) =>
                        {
                            ListenForEvents();
                        });
                    }
                    return result;
                }
            }
            catch (IOException) { }
            catch (FormatException) { }

            return false;
        }

        public DateTime LastUpdated(SoftwareInfo software)
        {
            try
            {
                if (npcs.IsConnected)
                {
                    writer.WriteLine("LASTUPDATE=" + software.Id.ToString());
                    writer.Flush();

                    string dateString = ReadPipe();
                    // The reply must match the round-trip "O" pattern exactly. A mismatch or a
                    // lost connection returns DateTime.MinValue.
                    return DateTime.ParseExact(dateString, "O", CultureInfo.CurrentCulture);
                }
            }
            catch (IOException) { }
            catch (FormatException) { }

            return DateTime.MinValue;
        }

        private string ReadPipe()
        {
            // Blank lines are skipped, and a null from ReadLine keeps the loop going until
            // IsConnected turns false. It returns "" when the pipe is gone, which callers treat as
            // failure or as the end of events.
            while (npcs != null && npcs.IsConnected)
            {
                string result = reader.ReadLine();
                if (!string.IsNullOrEmpty(result))
                {
                    Console.WriteLine(result);
                    return result;
                }
            }
            return "";
        }

        private void ListenForEvents()
        {
            string result = ReadPipe();
            // STATUS lines keep the loop running. DOWNLOADCOMPLETE or INSTALLCOMPLETE raise their
            // event and end it, as does "" from a closed pipe.
            while (!string.IsNullOrEmpty(result))
            {
                if (result.StartsWith("DOWNLOADCOMPLETE"))
                {
                    // The keyword is 16 characters, so index 17 skips it and one separator,
                    // leaving the boolean text.
                    bool success = bool.Parse(result.Substring(17));
                    DownloadComplete?.Invoke(this, new DownloadCompleteEventArgs()
                    {
                        Successful = success
                    });

                    return;
                }
                else if (result.StartsWith("INSTALLCOMPLETE"))
                {
                    // This skips the 15-character keyword and one separator. True;False then gives
                    // success without a restart.
                    string[] args = result.Substring(16).Split(';');
                    bool success = bool.Parse(args[0]);
                    bool restart = bool.Parse(args[1]);
                    InstallComplete?.Invoke(this, new InstallCompleteEventArgs()
                    {
                        Successful = success,
                        RestartRequired = restart
                    });

                    return;
                }
                else if (result.StartsWith("STATUS"))
                {
                    // This skips the 6-character keyword and a separator. Downloading;40 gives
                    // status Downloading with progress 40.
                    string[] args = result.Substring(7).Split(';');
                    StatusChanged?.Invoke(this, new StatusChangedEventArgs()
                    {
                        Status = args[0],
                        Progress = int.Parse(args[1])
                    });
                }
                result = ReadPipe();
            }
        }

        public static void LaunchUpdater(SoftwareInfo software)
        {
            try
            {
                Process p = new Process
                {
                    StartInfo = {
                            WorkingDirectory = Const.SMS_PATH,
                            FileName = Const.SMS_PATH + Path.DirectorySeparatorChar + "QuanoVia.exe",
                            Arguments = "Update " + software.Id.ToString()
                        }
                };
                p.Start();
                // Exits this process with code 0 right after the updater starts.
                Environment.Exit(0);
            }
            catch (Exception) { }
            // Reached only when building or starting the process throws, because Environment.Exit
            // does not return.
            MessageBox.Show(SolvoZo.AutoUpdate.Languages.AutoUpdate.StartFailed, SolvoZo.AutoUpdate.Languages.AutoUpdate.NewTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public void Dispose()
        {
            if (reader != null)
            {
                reader = null;
            }
            if (writer != null)
            {
                writer = null;
            }
            if (npcs != null)
            {
                // Once npcs is null, a running listener's ReadPipe returns "" and the listener
                // stops.
                npcs.Dispose();
                npcs = null;
            }
        }
    }
}
