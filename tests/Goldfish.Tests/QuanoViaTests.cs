using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using SolvoZo.SMS;
using SolvoZo.SMS.Data;
using SolvoZo.SMS.Error;
using SolvoZo.SMS.Update;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// The update program QuanoVia: its service answering SMSTaskClient on the pipe, UpdaterV2
    /// installing from a local update server, SMSManager's file. These share SMSManager's static
    /// file setting, so they stay in one class (xunit runs a class's tests one after another).
    /// </summary>
    public class QuanoViaTests : IDisposable
    {
        /// <summary>
        /// A new folder for every test, since xunit makes a new instance for each.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "QuanoViaTests", Guid.NewGuid().ToString("N"));
        private readonly string marker;

        public QuanoViaTests()
        {
            Directory.CreateDirectory(folder);
            marker = Path.Combine(folder, "installed.txt");
            // SMSManager's file lies in this test's own folder.
            SMSManager.InfoFile = Path.Combine(folder, "SMS.json");
        }

        public void Dispose()
        {
            try
            {
                // Installers are downloaded to the temp folder under QuanoVia and the program's
                // Id, outside this folder.
                foreach (SoftwareInfo software in SMSManager.Software)
                {
                    string downloads = Path.Combine(Path.GetTempPath(), "QuanoVia", software.Id.ToString());
                    if (Directory.Exists(downloads))
                        Directory.Delete(downloads, true);
                }
                // An IOException while cleaning up, such as a file still held open, is swallowed
                // so it cannot fail the test.
                Directory.Delete(folder, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Registers a program whose executable is this test assembly (version 0.0.0.0).
        /// </summary>
        private SoftwareInfo Register(string name)
        {
            string self = typeof(QuanoViaTests).Assembly.Location;
            SMSManager.Register(new SoftwareInfo { Name = name, Executable = Path.GetFileName(self), InstallPath = Path.GetDirectoryName(self) });
            // Read back by name to get the Id the manager gave the program.
            return SMSManager.GetSoftwareInfo(new SoftwareInfo { Name = name });
        }

        /// <summary>
        /// Makes an installer: a .NET program that writes the marker file and ends with exitCode.
        /// </summary>
        private byte[] MakeInstaller(int exitCode)
        {
            // The exit code is part of the name, so installers with different codes do not share a
            // file.
            string name = "setup" + exitCode;
            // AssemblyBuilderAccess.Save writes the assembly to disk, which only .NET Framework
            // and Mono support.
            AssemblyBuilder ab = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Save, folder);
            ModuleBuilder mb = ab.DefineDynamicModule(name, name + ".exe");
            TypeBuilder tb = mb.DefineType("Setup", TypeAttributes.Public | TypeAttributes.Class);
            MethodBuilder main = tb.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(int), new[] { typeof(string[]) });
            ILGenerator il = main.GetILGenerator();
            // Pushes the marker path and its text, calls File.WriteAllText, then returns exitCode
            // from Main as the process's exit code.
            il.Emit(OpCodes.Ldstr, marker);
            il.Emit(OpCodes.Ldstr, "installed");
            il.Emit(OpCodes.Call, typeof(File).GetMethod("WriteAllText", new[] { typeof(string), typeof(string) }));
            il.Emit(OpCodes.Ldc_I4, exitCode);
            il.Emit(OpCodes.Ret);
            tb.CreateType();
            ab.SetEntryPoint(main, PEFileKinds.ConsoleApplication);
            ab.Save(name + ".exe");
            return File.ReadAllBytes(Path.Combine(folder, name + ".exe"));
        }

        private static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
        }

        /// <summary>
        /// Serves, for the program name, a version file naming version 2.0 and the installer.
        /// </summary>
        private static LocalUpdateServer ServeUpdate(string name, byte[] installer, string hash)
        {
            // Version 1.5 has an empty hash and an installer the server never serves, so only
            // picking 2.0 can install.
            string json = "{\"installers\":[{\"version\":\"1.5\",\"hash\":\"\",\"installer\":\"old.exe\"},"
                + "{\"version\":\"2.0\",\"hash\":\"" + hash + "\",\"installer\":\"setup.exe\"}]}";
            LocalUpdateServer server = new LocalUpdateServer();
            server.Files["/" + name + "/release/installers.json"] = Encoding.UTF8.GetBytes(json);
            server.Files["/" + name + "/release/setup.exe"] = installer;
            // UpdateServer is static, so every test points it at its own server.
            SMSManager.UpdateServer = server.BaseAddress;
            return server;
        }

        /// <summary>
        /// The pipe is one socket file for the whole machine (on Windows one name): a service
        /// started by another run of these tests takes it over. Holds a lock on a file beside it
        /// so that one run at a time serves it.
        /// </summary>
        private static FileStream LockPipe()
        {
            // FileShare.ReadWrite lets another run open the file too and then wait on the lock.
            FileStream file = new FileStream(Path.Combine(Path.GetTempPath(), "QuanoViaTests.pipe.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            for (Stopwatch waited = Stopwatch.StartNew(); ; Thread.Sleep(100))
            {
                try
                {
                    // A byte held by another run throws IOException. The loop retries every 100
                    // ms, and after two minutes the exception is let through.
                    file.Lock(0, 1);
                    return file;
                }
                catch (IOException) when (waited.Elapsed < TimeSpan.FromMinutes(2))
                {
                }
            }
        }

        [Fact]
        public void Service_AnswersSMSTaskClientOnThePipe()
        {
            byte[] installer = MakeInstaller(0);
            // The lock is held until after the service stops listening.
            using (LockPipe())
            using (ServeUpdate("PipeTool", installer, Sha256(installer)))
            {
                SoftwareInfo software = Register("PipeTool");
                DateTime updated = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Local);
                SMSManager.SetLastUpdated(software, updated);
                // A fresh Id, never registered.
                SoftwareInfo unknown = new SoftwareInfo { Id = Guid.NewGuid(), Name = "PipeTool" };

                Service service = new Service();
                service.StartListening();
                try
                {
                    using (SMSTaskClient client = new SMSTaskClient())
                    {
                        Assert.True(client.Connect());
                        // 1.9 is below the served 2.0, while 2.0 itself is not an update.
                        Assert.True(client.QuickCheck(software, new Version(1, 9)));
                        Assert.False(client.QuickCheck(software, new Version(2, 0)));
                        Assert.False(client.QuickCheck(unknown, new Version(1, 0)));
                        Assert.False(client.Check(unknown));
                        // A program that is not registered has DateTime.MinValue as its date.
                        Assert.Equal(DateTime.MinValue, client.LastUpdated(unknown));
                        Assert.Equal(updated, client.LastUpdated(software));

                        // CHECK compares with the installed version (0.0.0.0) and then downloads.
                        bool? downloaded = null;
                        using (ManualResetEventSlim done = new ManualResetEventSlim())
                        {
                            // Attached before Check, so a download finishing at once is not
                            // missed.
                            client.DownloadComplete += (x, y) => { downloaded = y.Successful; done.Set(); };
                            Assert.True(client.Check(software));
                            Assert.True(done.Wait(TimeSpan.FromSeconds(20)));
                        }
                        Assert.True(downloaded);
                    }
                }
                finally
                {
                    // Stopped in finally, so the pipe is given up even when an assertion fails.
                    service.StopListening();
                }
            }
        }

        /// <summary>
        /// The installer is not signed by the maker (whose certificate cannot be had): the service
        /// downloads it, refuses to run it and reports an unsuccessful install over the pipe.
        /// </summary>
        [Fact]
        public void Service_ReportsARefusedInstallToSMSTaskClient()
        {
            byte[] installer = MakeInstaller(0);
            using (LockPipe())
            using (ServeUpdate("ServiceTool", installer, Sha256(installer)))
            {
                SoftwareInfo software = Register("ServiceTool");
                // One second before now, so a date stamped during this test and stored to the
                // whole second still does not fall below it.
                DateTime before = DateTime.Now.AddSeconds(-1);

                Service service = new Service();
                service.StartListening();
                try
                {
                    using (SMSTaskClient client = new SMSTaskClient())
                    using (ManualResetEventSlim done = new ManualResetEventSlim())
                    {
                        List<string> statuses = new List<string>();
                        SMSTaskClient.InstallCompleteEventArgs complete = null;
                        client.StatusChanged += (x, y) => statuses.Add(y.Status);
                        client.InstallComplete += (x, y) => { complete = y; done.Set(); };

                        Assert.True(client.Connect());
                        Assert.True(client.Install(software));
                        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));

                        Assert.False(complete.Successful);
                        Assert.False(complete.RestartRequired);
                        Assert.Contains(SolvoZo.AutoUpdate.Languages.AutoUpdate.Failed, statuses);
                        // No BeginUpdate shows the installer was never started.
                        Assert.DoesNotContain(SolvoZo.AutoUpdate.Languages.AutoUpdate.BeginUpdate, statuses);
                        Assert.False(File.Exists(marker));
                        // A refused install leaves the date as it was.
                        Assert.True(client.LastUpdated(software) < before);
                    }
                }
                finally
                {
                    service.StopListening();
                }
            }
        }

        /// <summary>
        /// The newest installer is downloaded and its hash checked; not signed by the maker, it is
        /// not run.
        /// </summary>
        [Fact]
        public void UpdaterV2_DoInstall_DoesNotRunAnInstallerNotSignedByTheMaker()
        {
            byte[] installer = MakeInstaller(0);
            SoftwareInfo software = Register("InstallTool");
            using (ServeUpdate("InstallTool", installer, Sha256(installer)))
            using (UpdaterV2 updater = new UpdaterV2(software))
            {
                List<string> statuses = new List<string>();
                updater.StatusChanged += (x, y) => statuses.Add(y.Status);

                Assert.False(updater.DoInstall());

                // The installer was downloaded whole and kept, so the refusal came after the
                // download.
                Assert.Equal(installer, File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "QuanoVia", software.Id.ToString(), "setup.exe")));
                Assert.False(File.Exists(marker));
                Assert.Equal(SolvoZo.AutoUpdate.Languages.AutoUpdate.Failed, statuses[statuses.Count - 1]);
            }
        }

        [Fact]
        public void UpdaterV2_DoInstall_DoesNotRunAnInstallerWhoseHashDiffers()
        {
            byte[] installer = MakeInstaller(0);
            // The hash of other bytes never matches the installer.
            using (ServeUpdate("HashTool", installer, Sha256(new byte[] { 1, 2, 3 })))
            using (UpdaterV2 updater = new UpdaterV2(Register("HashTool")))
            {
                Assert.False(updater.DoInstall());
                Assert.False(File.Exists(marker));
            }
        }

        [Fact]
        public void SMSManager_KeepsRegistrationAndLastUpdateInItsFile()
        {
            SoftwareInfo software = Register("KeptTool");
            DateTime updated = new DateTime(2023, 1, 2, 3, 4, 5, DateTimeKind.Local);
            SMSManager.SetLastUpdated(software, updated);

            // Registering again (as each start of the program does) keeps the Id and the date.
            SMSManager.Register(new SoftwareInfo { Name = "KeptTool", Executable = "Other.exe", InstallPath = folder });
            // Reading the file again shows the values were written, not only held in memory.
            SMSManager.LoadSMSInfo();

            SoftwareInfo read = SMSManager.GetSoftwareInfo(software.Id);
            Assert.Equal(updated, read.LastUpdated);
            Assert.Equal("Other.exe", read.Executable);
            // The same name registered twice is one entry.
            Assert.Single(SMSManager.Software);
        }
    }

    public class CertificateCheckerTests
    {
        private static void Run(string tool, string arguments, string folder)
        {
            // Input is redirected and closed at once, so a tool asking for input gets end of input
            // instead of waiting.
            ProcessStartInfo psi = new ProcessStartInfo(tool, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
            using (Process p = Process.Start(psi))
            {
                p.StandardInput.Close();
                // Output is read to the end, so a full pipe cannot block the tool.
                p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(30000));
                Assert.Equal(0, p.ExitCode);
            }
        }

        /// <summary>
        /// Only the maker's certificate passes, and it is not to be had: a file signed with a
        /// certificate made here, and an unsigned file, are both refused. Signs with Mono's
        /// makecert, cert2spc and signcode (mono-devel).
        /// </summary>
        [Fact]
        public void CertificatesMatch_RefusesFilesNotSignedByTheMaker()
        {
            string folder = Path.Combine(Path.GetTempPath(), "QuanoViaCert", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string unsigned = Path.Combine(folder, "unsigned.exe");
                string signed = Path.Combine(folder, "signed.exe");
                File.Copy(typeof(CertificateChecker).Assembly.Location, unsigned);
                File.Copy(unsigned, signed);
                Run("makecert", "-n \"CN=QuanoVia Test\" -sv test.pvk test.cer", folder);
                Run("cert2spc", "test.cer test.spc", folder);
                Run("signcode", "-spc test.spc -v test.pvk signed.exe", folder);
                // Shows the signing worked, so a refusal below is the checker's and not a failed
                // signature.
                Assert.Equal("CN=QuanoVia Test", X509Certificate.CreateFromSignedFile(signed).Subject);

                Assert.False(CertificateChecker.CertificatesMatch(signed));
                Assert.False(CertificateChecker.CertificatesMatch(unsigned));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }

    public class SimpleSettingsTests
    {
        private static byte[] Chunk(string name, byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            // A chunk is a 4-character ASCII name ("id c" has a space), a little-endian uint32
            // length, then the data.
            w.Write(Encoding.ASCII.GetBytes(name));
            w.Write((uint)data.Length);
            w.Write(data);
            return ms.ToArray();
        }

        private static byte[] File(params byte[][] chunks)
        {
            MemoryStream body = new MemoryStream();
            // The RIFF body starts with the form type "SET ": byte 0 is "R" and byte 8 is "S", the
            // bytes the header test spoils.
            body.Write(Encoding.ASCII.GetBytes("SET "), 0, 4);
            foreach (byte[] c in chunks)
                body.Write(c, 0, c.Length);
            return Chunk("RIFF", body.ToArray());
        }

        /// <summary>
        /// An "id c" chunk: serial (16), board revision (8), firmware major/minor/build, CPU id
        /// (16 bytes), SHARC and backup firmware builds, minimum NoiseTools version.
        /// </summary>
        private static byte[] IdC()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("SN123456".PadRight(16, '\0')));
            w.Write(Encoding.ASCII.GetBytes("REV-B".PadRight(8, '\0')));
            w.Write((ushort)3); w.Write((ushort)1); w.Write((ushort)42);
            // The bytes 0x00, 0x11, … 0xFF (15 × 17 = 255), read back as the hex string below.
            for (byte i = 0; i < 16; i++)
                w.Write((byte)(i * 17));
            // In all 16 + 8 + 6 + 16 + 6 = 52 bytes.
            w.Write((ushort)7); w.Write((ushort)9); w.Write((ushort)5);
            return ms.ToArray();
        }

        [Fact]
        public void OpenRead_ReadsTheIdChunkOfAWrittenFileAndSkipsOthers()
        {
            string path = Path.GetTempFileName();
            try
            {
                // The 5-byte chunk comes first with no pad byte after it, and the id chunk follows
                // directly.
                System.IO.File.WriteAllBytes(path, File(Chunk("junk", new byte[5]), Chunk("id c", IdC())));

                SimpleSettings.IdCChunk id = Assert.IsType<SimpleSettings.IdCChunk>(SimpleSettings.OpenRead(path).Instrument);

                Assert.Equal("SN123456", id.serial);
                Assert.Equal("REV-B", id.boardRevision);
                Assert.Equal(new Version(3, 1, 42), id.FirmwareVersion);
                // The SHARC and backup versions take major and minor, 3.1, from the firmware, with
                // builds of their own.
                Assert.Equal(new Version(3, 1, 7), id.SharcFirmwareVersion);
                Assert.Equal(new Version(3, 1, 9), id.BackupFirmwareVersion);
                Assert.Equal(5, id.minimumNoiseToolsVersion);
                Assert.Equal("00112233445566778899AABBCCDDEEFF", id.CpuId);
            }
            finally
            {
                System.IO.File.Delete(path);
            }
        }

        [Fact]
        public void Constructor_RefusesWrongHeadersAndWrongIdChunkSizes()
        {
            byte[] notRiff = File(Chunk("id c", IdC()));
            notRiff[0] = (byte)'X';
            Assert.Throws<IOException>(() => new SimpleSettings(new MemoryStream(notRiff)));

            byte[] notSet = File(Chunk("id c", IdC()));
            notSet[8] = (byte)'X';
            Assert.Throws<IOException>(() => new SimpleSettings(new MemoryStream(notSet)));

            // 40 bytes, shorter than the 52 an id chunk holds.
            byte[] shortId = new byte[40];
            Assert.Throws<IOException>(() => new SimpleSettings(new MemoryStream(File(Chunk("id c", shortId)))));
        }
    }

    /// <summary>
    /// A small update server of the tests' own on 127.0.0.1: serves the files put in Files.
    /// </summary>
    internal class LocalUpdateServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Thread thread;

        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();

        public string BaseAddress { get; }

        public LocalUpdateServer()
        {
            // Port 0 lets the system pick a free port, which the HttpListener then takes.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end in "/".
            BaseAddress = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(BaseAddress);
            listener.Start();
            // A background thread, so a server not disposed does not keep the process alive.
            thread = new Thread(Serve) { IsBackground = true };
            thread.Start();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // GetContext throws once the listener is stopped, and that ends the thread.
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                byte[] data;
                lock (Files)
                    Files.TryGetValue(Uri.UnescapeDataString(context.Request.Url.AbsolutePath), out data);
                // A path not in Files, such as old.exe, gets 404.
                context.Response.StatusCode = data == null ? 404 : 200;
                if (data != null)
                    context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Stop();
            listener.Close();
        }
    }
}
