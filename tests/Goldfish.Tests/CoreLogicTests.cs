using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SolvoZo.Betta;
using SolvoZo.Betta.Communication.Live;
using SolvoZo.Betta.Data;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// The core's own jobs: decoding stored time histories and telling the windows how the
    /// storage of a download goes.
    /// </summary>
    public class CoreLogicTests
    {
        /// <summary>
        /// Exposes protected members of Core to the tests.
        /// </summary>
        private class TestCore : Core
        {
            public static void Convert(byte[] data, string parameterData, IList<float> levels, IList<Marker> markers, DateTime start, double sampleRate)
            {
                ConvertTimeHistoryData(data, parameterData, levels, markers, start, sampleRate);
            }

            public void Listen(IPEndPoint endPoint)
            {
                LiveListenThread(endPoint);
            }

            public void Status(string status, float progress)
            {
                InvokeStorageStatusChanged(status, progress);
            }

            public IList<RemoteInstrument> Lookup(string directory, IList<RemoteInstrument> instruments)
            {
                optimusDynamicLookup = directory;
                return ODLookup(instruments);
            }
        }

        /// <summary>
        /// Each value is cut to ushort and written in BitConverter's byte order, which is the
        /// machine's own.
        /// </summary>
        private static byte[] UShorts(params int[] values)
        {
            return values.SelectMany(x => BitConverter.GetBytes((ushort)x)).ToArray();
        }

        [Fact]
        public void TimeHistory_DecodesItsStoredFormAndMarksOverloads()
        {
            DateTime start = new DateTime(2024, 5, 1, 12, 0, 0);
            List<float> levels = new List<float>();
            List<Marker> markers = new List<Marker>();
            // ushort*100 with overload flags: 65.5, overloaded 70 (stored as 326), overloaded 71, 60.
            TestCore.Convert(UShorts(6550, 32600, 32700, 6000), "ushort*100", levels, markers, start, 2);
            // Rounded to two decimals because the division by 100 leaves float error.
            Assert.Equal(new[] { 65.5f, 70f, 71f, 60f }, levels.Select(x => (float)Math.Round(x, 2)).ToArray());
            Marker overload = Assert.Single(markers);
            Assert.Equal(Marker.SubType.Overload, overload.MarkerSubType);
            // At 2 samples per second, samples 1 and 2 start at 0.5 s and 1.0 s. The marker runs
            // from the start of the first overloaded sample to the end of the last, 1.5 s.
            Assert.Equal(start.AddSeconds(0.5), overload.Start);
            Assert.Equal(start.AddSeconds(1.5), overload.End);

            // (level + 50) * 100 without overload flags: 300 dB stays 300 dB.
            float[] offset = Core.ConvertTimeHistoryData(UShorts(13530, 35000), "ushort[+50*100];NoOL", start, 1000);
            Assert.Equal(new[] { 85.3f, 300f }, offset.Select(x => (float)Math.Round(x, 2)).ToArray());
        }

        [Fact]
        public void LiveListener_SendsTheStorageStatusToTheDownloadAndPartialDownloadWindows()
        {
            // Finds a free port, then frees it so the core's listener can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            using (TestCore core = new TestCore())
            {
                // LiveListenThread blocks, so it runs on a background thread that does not keep
                // the process alive.
                Thread listen = new Thread(() => core.Listen(new IPEndPoint(IPAddress.Loopback, port))) { IsBackground = true };
                listen.Start();

                LiveClient storage = null, audio = null;
                // The constructor throws SocketException while nothing listens yet; up to 50 tries
                // 100 ms apart give the listener about 5 s to start.
                for (int i = 0; i < 50 && storage == null; i++)
                {
                    try { storage = new LiveClient("127.0.0.1", port, 0, LiveRegisterPacket.RegistrationType.Storage); }
                    catch (SocketException) { Thread.Sleep(100); }
                }
                // By now the listener accepts connections, so no retry is needed.
                audio = new LiveClient("127.0.0.1", port, 0, LiveRegisterPacket.RegistrationType.AudioOnly);

                var received = new List<Tuple<string, float>>();
                var audioReceived = new List<string>();
                ManualResetEventSlim got = new ManualResetEventSlim(), audioGot = new ManualResetEventSlim();
                storage.StorageStatusChangedEvent += (status, progress) => { lock (received) received.Add(Tuple.Create(status, progress)); got.Set(); };
                audio.StorageStatusChangedEvent += (status, progress) => { lock (audioReceived) audioReceived.Add(status); audioGot.Set(); };

                // The registrations are read on the listener's threads: repeat until both have arrived.
                for (int i = 0; i < 50 && !(got.IsSet && audioGot.IsSet); i++)
                {
                    // A status sent before a registration is read reaches nobody, so it is sent
                    // again. The lists can end up holding repeats.
                    core.Status("Storing audio", 50f);
                    got.Wait(100);
                    audioGot.Wait(100);
                }
                lock (received)
                {
                    // Only the first entry is checked, because later repeats are expected.
                    Assert.Equal(Tuple.Create("Storing audio", 50f), received[0]);
                }
                // PartialDownload registers AudioOnly for the same storing progress.
                lock (audioReceived)
                {
                    Assert.Equal("Storing audio", audioReceived[0]);
                }
                storage.Disconnect();
                audio.Disconnect();
            }
        }
    
        [Fact]
        public void InstrumentDirectory_GivesTheAddressesOfTheInstrumentsAskedFor()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string asked = null;
            using (HttpListener directory = new HttpListener())
            {
                // An HttpListener prefix has to end with a slash.
                directory.Prefixes.Add("http://127.0.0.1:" + port + "/lookup/");
                directory.Start();
                Thread serve = new Thread(() =>
                {
                    try
                    {
                        // Serves exactly one request. GetContext throws once the listener is
                        // closed.
                        HttpListenerContext context = directory.GetContext();
                        asked = new System.IO.StreamReader(context.Request.InputStream).ReadToEnd();
                        // The reply holds G1, and G9, which was not asked for. G2 was asked for
                        // but is missing.
                        byte[] reply = System.Text.Encoding.UTF8.GetBytes("[{\"serial\":\"G1\",\"ipAddress\":\"127.0.0.5\",\"ipAddress2\":\"127.0.0.6\",\"port\":5000,\"authKey\":\"k1\",\"lastUpdated\":\"2024-05-01T10:00:00Z\"},{\"serial\":\"G9\",\"ipAddress\":\"127.0.0.9\"}]");
                        context.Response.OutputStream.Write(reply, 0, reply.Length);
                        context.Response.Close();
                    }
                    catch (Exception)
                    {
                        // The listener closed before a request came: the assertions below tell.
                    }
                }) { IsBackground = true };
                serve.Start();

                using (TestCore core = new TestCore())
                {
                    IList<RemoteInstrument> found = core.Lookup("http://127.0.0.1:" + port + "/lookup/", new[] { new RemoteInstrument("G1", "cpu1") { type = "CR:171" }, new RemoteInstrument("G2", null) });
                    // The serials go in the request body, comma-joined and URL-encoded (%2C).
                    Assert.Equal("serials=G1%2CG2", asked);
                    // Only G1 comes back: G9 was not asked for and G2 got no answer.
                    RemoteInstrument g1 = Assert.Single(found);
                    // serial, cpuId and type come from the instrument asked for; the addresses,
                    // port and key come from the reply.
                    Assert.Equal(new object[] { "G1", "cpu1", "CR:171", "127.0.0.5", "127.0.0.6", 5000, "k1" }, new object[] { g1.serial, g1.cpuId, g1.type, g1.ipAddress, g1.ipAddress2, g1.port, g1.authKey });
                    // Compared in UTC because the "Z" time may be stored as local time.
                    Assert.Equal(new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc), g1.LastUpdated.ToUniversalTime());
                }
            }
        }
    }
}
