using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SolvoZo.Betta.Communication;
using SolvoZo.Betta.Communication.Live;
using Xunit;

namespace Goldfish.Tests
{
    /// <summary>
    /// The connection types over loopback: each is made from its prototype with Create and a
    /// ConnectionInfo that points at a listener of the test on 127.0.0.1.
    /// </summary>
    public class CommunicationTests
    {
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        private static string ReadLine(NetworkStream stream)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                sb.Append((char)b);
                if (b == '\n')
                    break;
            }
            return sb.ToString();
        }

        [Fact]
        public void LiveClient_RegistersAndRaisesTheStorageStatusItIsSent()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var statuses = new List<Tuple<string, float>>();
                var done = new ManualResetEventSlim();

                var client = new LiveClient("127.0.0.1", port, 3, LiveRegisterPacket.RegistrationType.Storage);
                client.StorageStatusChangedEvent += (status, progress) =>
                {
                    lock (statuses) statuses.Add(Tuple.Create(status, progress));
                    if (status == "")
                        done.Set();
                };

                using (TcpClient peer = listener.AcceptTcpClient())
                {
                    NetworkStream stream = peer.GetStream();
                    stream.ReadTimeout = 10000;
                    LiveRegisterPacket register = LiveRegisterPacket.Parse(ReadLine(stream));
                    Assert.Equal(3, register.Instrument);
                    Assert.Equal(new[] { LiveRegisterPacket.RegistrationType.Storage }, register.Types);

                    byte[] lines = Encoding.UTF8.GetBytes(
                        new LiveStorageStatusPacket("Storing audio 2 of 5", -1f).ToLine() + "\n" +
                        "NOT A PACKET\n" +
                        new LiveStorageStatusPacket("", 100f).ToLine() + "\n");
                    stream.Write(lines, 0, lines.Length);
                    Assert.True(done.Wait(Wait));
                }
                client.Disconnect();

                Assert.Equal(new[] { Tuple.Create("Storing audio 2 of 5", -1f), Tuple.Create("", 100f) }, statuses);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
