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
        }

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
            Assert.Equal(new[] { 65.5f, 70f, 71f, 60f }, levels.Select(x => (float)Math.Round(x, 2)).ToArray());
            Marker overload = Assert.Single(markers);
            Assert.Equal(Marker.SubType.Overload, overload.MarkerSubType);
            Assert.Equal(start.AddSeconds(0.5), overload.Start);
            Assert.Equal(start.AddSeconds(1.5), overload.End);

            // (level + 50) * 100 without overload flags: 300 dB stays 300 dB.
            float[] offset = Core.ConvertTimeHistoryData(UShorts(13530, 35000), "ushort[+50*100];NoOL", start, 1000);
            Assert.Equal(new[] { 85.3f, 300f }, offset.Select(x => (float)Math.Round(x, 2)).ToArray());
        }

        [Fact]
        public void LiveListener_SendsTheStorageStatusToWindowsRegisteredForIt()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            using (TestCore core = new TestCore())
            {
                Thread listen = new Thread(() => core.Listen(new IPEndPoint(IPAddress.Loopback, port))) { IsBackground = true };
                listen.Start();

                LiveClient storage = null, audio = null;
                for (int i = 0; i < 50 && storage == null; i++)
                {
                    try { storage = new LiveClient("127.0.0.1", port, 0, LiveRegisterPacket.RegistrationType.Storage); }
                    catch (SocketException) { Thread.Sleep(100); }
                }
                audio = new LiveClient("127.0.0.1", port, 0, LiveRegisterPacket.RegistrationType.AudioOnly);

                var received = new List<Tuple<string, float>>();
                var audioReceived = new List<string>();
                ManualResetEventSlim got = new ManualResetEventSlim();
                storage.StorageStatusChangedEvent += (status, progress) => { lock (received) received.Add(Tuple.Create(status, progress)); got.Set(); };
                audio.StorageStatusChangedEvent += (status, progress) => { lock (audioReceived) audioReceived.Add(status); };

                // The registrations are read on the listener's threads: repeat until the first arrives.
                for (int i = 0; i < 50 && !got.IsSet; i++)
                {
                    core.Status("Storing audio", 50f);
                    got.Wait(100);
                }
                Assert.True(got.IsSet);
                lock (received)
                {
                    Assert.Equal(Tuple.Create("Storing audio", 50f), received[0]);
                }
                Thread.Sleep(200);
                lock (audioReceived)
                {
                    Assert.Empty(audioReceived);
                }
                storage.Disconnect();
                audio.Disconnect();
            }
        }
    }
}
