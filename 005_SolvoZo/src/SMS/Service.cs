using System;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using SolvoZo.SMS.Data;
using SolvoZo.SMS.Error;
using SolvoZo.SMS.Update;

namespace SolvoZo.SMS
{
    /// <summary>
    /// The update service. It answers SMSTaskClient on the pipe "SolvoZo_SMS_Pipe", one request a
    /// line, each reply a line:
    /// QUICKCHECK=id;version: True when the server has a newer version than the one given;
    /// CHECK=id: True when the server has a newer version than the installed one, then downloads
    /// it and sends DOWNLOADCOMPLETE=success;
    /// INSTALL=id: True when there is an update to install, then installs it, sending
    /// STATUS=text;progress lines and at the end INSTALLCOMPLETE=success;restart required;
    /// LASTUPDATE=id: the date of the last update, round-trip format ("O"), MinValue when never.
    /// An id that is not registered is answered False (LASTUPDATE: MinValue).
    /// </summary>
    public class Service : ServiceBase
    {
        private volatile bool listening;
        private Thread listener;

        public Service()
        {
            ServiceName = Const.SERVICE_NAME;
            CanStop = true;
        }

        /// <summary>
        /// Runs as a Windows service (the service manager starts QuanoVia.exe /service).
        /// </summary>
        public static void Run()
        {
            ServiceBase.Run(new Service());
        }

        /// <summary>
        /// Runs the same service in the foreground until Enter is pressed (or for good when there
        /// is no console input).
        /// </summary>
        public static void TestRun()
        {
            Service service = new Service();
            service.OnStart(null);
            Console.WriteLine("QuanoVia service running on pipe " + Const.PIPE_NAME + "; press Enter to stop.");
            if (Console.ReadLine() == null)
                Thread.Sleep(Timeout.Infinite);
            service.OnStop();
        }

        protected override void OnStart(string[] args)
        {
            Logger.LoggerClass = new LoupeLogger();
            Logger.Start("QuanoVia", "Service");
            SMSManager.LoadSMSInfo();
            StartListening();
        }

        protected override void OnStop()
        {
            StopListening();
            Logger.Stop();
        }

        /// <summary>
        /// Opens the pipe and answers clients on a thread of their own each until StopListening.
        /// </summary>
        public void StartListening()
        {
            listening = true;
            NamedPipeServerStream first = CreatePipe();
            listener = new Thread(Listen) { IsBackground = true, Name = "SMS pipe" };
            listener.Start(first);
            Logger.Information(Const.LOGGER_CATEGORY, "Service listening", Const.PIPE_NAME);
        }

        public void StopListening()
        {
            if (!listening)
                return;
            listening = false;
            // Wakes the waiting listener with a connection of our own.
            using (NamedPipeClientStream wake = new NamedPipeClientStream(".", Const.PIPE_NAME, PipeDirection.InOut))
            {
                try
                {
                    wake.Connect(1000);
                }
                catch (Exception ex) when (ex is System.TimeoutException || ex is IOException)
                {
                }
            }
            listener.Join(2000);
        }

        private static NamedPipeServerStream CreatePipe()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // The service runs as LocalSystem; the programs that ask it run as users.
                PipeSecurity security = new PipeSecurity();
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
                return new NamedPipeServerStream(Const.PIPE_NAME, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
            }
            return new NamedPipeServerStream(Const.PIPE_NAME, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        private void Listen(object first)
        {
            NamedPipeServerStream pipe = (NamedPipeServerStream)first;
            while (listening)
            {
                try
                {
                    if (pipe == null)
                        pipe = CreatePipe();
                    pipe.WaitForConnection();
                }
                catch (IOException ex)
                {
                    Logger.Warning(ex, Const.LOGGER_CATEGORY, "Pipe failed", Const.PIPE_NAME);
                    pipe?.Dispose();
                    pipe = null;
                    Thread.Sleep(1000);
                    continue;
                }
                if (!listening)
                    break;
                NamedPipeServerStream connected = pipe;
                pipe = null;
                ThreadPool.QueueUserWorkItem(x => Serve(connected));
            }
            pipe?.Dispose();
        }

        private static void Serve(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                try
                {
                    StreamReader reader = new StreamReader(pipe);
                    StreamWriter writer = new StreamWriter(pipe) { AutoFlush = true };
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (line.Length > 0)
                            Answer(line, writer);
                    }
                }
                catch (IOException)
                {
                    // The client has gone.
                }
            }
        }

        private static void Answer(string request, StreamWriter writer)
        {
            int equals = request.IndexOf('=');
            string command = equals < 0 ? request : request.Substring(0, equals);
            string[] args = equals < 0 ? new string[] { "" } : request.Substring(equals + 1).Split(';');
            SMSManager.LoadSMSInfo();
            Guid id;
            SoftwareInfo software = Guid.TryParse(args[0], out id) ? SMSManager.GetSoftwareInfo(id) : null;

            if (command == "LASTUPDATE")
            {
                writer.WriteLine((software == null ? DateTime.MinValue : software.LastUpdated).ToString("O", CultureInfo.CurrentCulture));
                return;
            }
            if (software == null)
            {
                writer.WriteLine(false.ToString());
                return;
            }

            try
            {
                using (UpdaterV2 updater = new UpdaterV2(software))
                {
                    switch (command)
                    {
                        case "QUICKCHECK":
                            Version current;
                            writer.WriteLine((args.Length > 1 && Version.TryParse(args[1], out current) && updater.FindUpdate(current) != null).ToString());
                            break;
                        case "CHECK":
                            InstallerFile found = updater.FindUpdate(updater.InstalledVersion());
                            writer.WriteLine((found != null).ToString());
                            if (found != null)
                                writer.WriteLine("DOWNLOADCOMPLETE=" + updater.Download(found));
                            break;
                        case "INSTALL":
                            if (updater.FindUpdate(updater.InstalledVersion()) == null)
                            {
                                writer.WriteLine(false.ToString());
                                break;
                            }
                            writer.WriteLine(true.ToString());
                            updater.StatusChanged += (x, y) => writer.WriteLine("STATUS=" + y.Status + ";" + y.Progress);
                            Logger.Information(Const.LOGGER_CATEGORY, "Installing update", software.Name);
                            bool installed = updater.DoInstall();
                            if (installed)
                                SMSManager.SetLastUpdated(software, DateTime.Now);
                            writer.WriteLine("INSTALLCOMPLETE=" + installed + ";" + updater.RestartRequired);
                            break;
                        default:
                            writer.WriteLine(false.ToString());
                            break;
                    }
                }
            }
            catch (IOException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // Every request gets its answer, else the client waits for good.
                Logger.Error(ex, Const.LOGGER_CATEGORY, "Request failed", request);
                writer.WriteLine(false.ToString());
            }
        }
    }
}
