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
        /// <summary>
        /// Upper bound for every wait on a message or event in this class, so a test that receives
        /// nothing fails after 10 s instead of hanging.
        /// </summary>
        private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Collects what a connection announces through DataReceived.
        /// </summary>
        private sealed class Received
        {
            /// <summary>
            /// Messages in arrival order; the event handler and Next both touch the list only under
            /// a lock on it, because they may run on different threads.
            /// </summary>
            private readonly List<string> messages = new List<string>();
            /// <summary>
            /// Counts messages not yet taken: one Release per message added and one Wait per Next,
            /// so Next can only remove an entry that exists.
            /// </summary>
            private readonly SemaphoreSlim arrived = new SemaphoreSlim(0);

            public Received(Connection conn)
            {
                conn.DataReceived += sender =>
                {
                    // Drains every message pending when the event is raised, not just one, and
                    // releases the semaphore once per message.
                    while (sender.HasData)
                    {
                        lock (messages) messages.Add(sender.GetData());
                        arrived.Release();
                    }
                };
            }

            public string Next()
            {
                // Fails the test with "no message arrived" if nothing comes within Wait; otherwise
                // it takes the oldest message (first in, first out).
                Assert.True(arrived.Wait(Wait), "no message arrived");
                lock (messages)
                {
                    string m = messages[0];
                    messages.RemoveAt(0);
                    return m;
                }
            }
        }

        /// <summary>
        /// Casts each byte to a char, so it fits ASCII lines only. It returns the text including
        /// its '\n', or whatever arrived before the end of the stream (possibly ""). The caller's
        /// ReadTimeout bounds each byte read.
        /// </summary>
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
        public void TCPIP_ExchangesLinesWithAListener()
        {
            // Port 0 makes the system pick a free port; the chosen number is read back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                Connection conn = new TCPIP().Create(new ConnectionInfo("127.0.0.1", port));
                conn.EnableBufferClear = false;
                // Subscribed before Connect, so data raised right after connecting is not lost.
                var received = new Received(conn);

                Assert.True(conn.Connect());
                // Connect has already returned true, so the dial is queued and AcceptTcpClient
                // returns at once.
                using (TcpClient peer = listener.AcceptTcpClient())
                {
                    NetworkStream stream = peer.GetStream();
                    stream.ReadTimeout = 10000;
                    Assert.True(conn.IsConnected);

                    // Send reports the 5 bytes of "PING\n": four letters and the newline.
                    Assert.Equal(5, conn.Send("PING\n"));
                    Assert.Equal("PING\n", ReadLine(stream));

                    // Lines are cut at the newline; the rest waits for its own newline.
                    byte[] reply = Encoding.ASCII.GetBytes("PONG\nPAR");
                    stream.Write(reply, 0, reply.Length);
                    Assert.Equal("PONG\n", received.Next());
                    // The pause gives the leftover "PAR" time to arrive; HasData still false shows
                    // that a partial line is held back.
                    Thread.Sleep(100);
                    Assert.False(conn.HasData);
                    reply = Encoding.ASCII.GetBytes("T\n");
                    stream.Write(reply, 0, reply.Length);
                    // "T\n" completes the held "PAR" into one line.
                    Assert.Equal("PART\n", received.Next());

                    // In binary mode each read is passed on as it comes.
                    conn.BinaryMode = true;
                    stream.Write(new byte[] { 0x01, 0xFF }, 0, 2);
                    // Each byte comes back as one char of the same value (0x01 and 0xFF), with no
                    // newline needed.
                    Assert.Equal("\u0001\u00FF", received.Next());

                    conn.Disconnect();
                    Assert.False(conn.IsConnected);
                    // -1 is end of stream on the peer's side, which shows Disconnect closed the
                    // socket.
                    Assert.Equal(-1, stream.ReadByte());
                }
            }
            finally
            {
                // Runs even when an assertion fails, so the port is freed for other tests.
                listener.Stop();
            }
        }

        /// <summary>A TCPIP connection to this machine's port that reconnects by itself, connected.</summary>
        private static Connection ConnectAutoReconnecting(int port, out Received received)
        {
            // Connect's result is not checked here; callers check it by accepting the dial on
            // their listener.
            Connection conn = new TCPIP().Create(new ConnectionInfo("127.0.0.1", port) { AutoReconnect = true });
            conn.EnableBufferClear = false;
            received = new Received(conn);
            conn.Connect();
            return conn;
        }

        [Fact]
        public void TCPIP_WithAutoReconnectDialsAgainAfterTheLinkIsReset()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                Received received;
                Connection conn = ConnectAutoReconnecting(port, out received);
                try
                {
                    // Closing with a zero linger resets the link.
                    Socket first = listener.AcceptSocket();
                    first.LingerState = new LingerOption(true, 0);
                    // The zero linger makes Close reset the link instead of ending it normally.
                    first.Close();

                    // The connection stays up while it waits and dials the same address again.
                    Assert.True(listener.Server.Poll(15 * 1000 * 1000, SelectMode.SelectRead), "no second dial");
                    // IsConnected still reads true while the connection waits to dial again.
                    Assert.True(conn.IsConnected);
                    using (TcpClient second = listener.AcceptTcpClient())
                    {
                        byte[] line = Encoding.ASCII.GetBytes("AGAIN\n");
                        second.GetStream().Write(line, 0, line.Length);
                        Assert.Equal("AGAIN\n", received.Next());
                    }
                }
                finally
                {
                    conn.Disconnect();
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void TCPIP_WithAutoReconnectKeepsDiallingWhileTheHostIsStillUnreachable()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            // ReuseAddress lets the second listener bind the same port after this one is stopped.
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Received received;
            Connection conn = ConnectAutoReconnecting(port, out received);
            try
            {
                // The link is reset and nothing listens on the port any more, so the first
                // dial again (after the 5 s pause) is refused.
                Socket first = listener.AcceptSocket();
                // Stopped before the reset, so nothing is listening when the connection dials
                // again.
                listener.Stop();
                first.LingerState = new LingerOption(true, 0);
                first.Close();
                // 7 s covers the 5 s pause plus the refused dial, so the host only comes back
                // after at least one attempt has failed.
                Thread.Sleep(7000);

                // The host is back: the connection dials it once more.
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                Assert.True(listener.Server.Poll(15 * 1000 * 1000, SelectMode.SelectRead), "no dial after the refused one");
                using (TcpClient second = listener.AcceptTcpClient())
                {
                    byte[] line = Encoding.ASCII.GetBytes("BACK\n");
                    second.GetStream().Write(line, 0, line.Length);
                    Assert.Equal("BACK\n", received.Next());
                }
            }
            finally
            {
                conn.Disconnect();
                // Stops whichever listener is current: the second one if it was made.
                listener.Stop();
            }
        }

        [Fact]
        public void UDPIP_ReceivesDatagramsOnItsPort()
        {
            int port;
            // A probe bound to port 0 learns a free UDP port and releases it when disposed; the
            // connection is then opened on that number.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;

            Connection conn = new UDPIP().Create(new ConnectionInfo("127.0.0.1", port));
            conn.EnableBufferClear = false;
            var received = new Received(conn);
            Assert.True(conn.Connect());
            try
            {
                using (var peer = new UdpClient())
                {
                    byte[] datagram = Encoding.ASCII.GetBytes("HELLO\n");
                    // The peer sends to the port given in ConnectionInfo, which is the port UDPIP
                    // receives on.
                    peer.Send(datagram, datagram.Length, new IPEndPoint(IPAddress.Loopback, port));
                    Assert.Equal("HELLO\n", received.Next());
                }
            }
            finally
            {
                conn.Disconnect();
            }

            // Disconnect frees the port, so the connection can be made again.
            Assert.True(conn.Connect());
            conn.Disconnect();
        }

        [Fact]
        public void TCPIP_ThatCannotConnectReportsUnableToOpenPort()
        {
            // A port that was just free: nothing listens there.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopping the listener frees the port, so the dial is refused.
            listener.Stop();

            Connection conn = new TCPIP().Create(new ConnectionInfo("127.0.0.1", port));
            // The refusal comes back as a CommunicationException with the message
            // "UnableToOpenPort" and the SocketException kept as its inner exception.
            var e = Assert.Throws<CommunicationException>(() => conn.Connect());
            Assert.Equal("UnableToOpenPort", e.Message);
            Assert.IsType<SocketException>(e.InnerException);
            Assert.False(conn.IsConnected);
        }
    

        [Theory]
        [InlineData("RS232")]
        [InlineData("Modem")]
        public void SerialConnectionThatCannotOpenItsPortReportsUnableToOpenPort(string type)
        {
            // The cast gives both branches of the conditional the type Connection.
            Connection prototype = type == "Modem" ? new Modem() : (Connection)new RS232();
            Connection conn = prototype.Create(new ConnectionInfo(NoSuchPort, 19200, System.IO.Ports.Handshake.None, "000000"));

            var e = Assert.Throws<CommunicationException>(() => conn.Connect());
            Assert.Equal("UnableToOpenPort", e.Message);
            Assert.IsAssignableFrom<System.IO.IOException>(e.InnerException);
            Assert.False(conn.IsConnected);

            // Nothing is written to a port that is not open.
            Assert.Equal("Port Null", Assert.Throws<CommunicationException>(() => conn.Send("AT\r")).Message);
        }

        private static string NoSuchPort
        {
            // Uses a device path on Unix and a COM name elsewhere, both named so that no such port
            // exists.
            get { return Environment.OSVersion.Platform == PlatformID.Unix ? "/dev/ttyGoldfishNone" : "COM250"; }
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

                // The 3 given here comes back as the Instrument of the registration packet that
                // the peer reads.
                var client = new LiveClient("127.0.0.1", port, 3, LiveRegisterPacket.RegistrationType.Storage);
                client.StorageStatusChangedEvent += (status, progress) =>
                {
                    lock (statuses) statuses.Add(Tuple.Create(status, progress));
                    // The empty status is the last packet written, so it signals that every line
                    // has been handled.
                    if (status == "")
                        done.Set();
                };

                using (TcpClient peer = listener.AcceptTcpClient())
                {
                    NetworkStream stream = peer.GetStream();
                    stream.ReadTimeout = 10000;
                    // The first line the client sends is its registration, which is parsed with
                    // the same packet class.
                    LiveRegisterPacket register = LiveRegisterPacket.Parse(ReadLine(stream));
                    Assert.Equal(3, register.Instrument);
                    Assert.Equal(new[] { LiveRegisterPacket.RegistrationType.Storage }, register.Types);

                    // Three lines: a status with progress -1, a line that is not a packet, and the
                    // final empty status with progress 100.
                    byte[] lines = Encoding.UTF8.GetBytes(
                        new LiveStorageStatusPacket("Storing audio 2 of 5", -1f).ToLine() + "\n" +
                        "NOT A PACKET\n" +
                        new LiveStorageStatusPacket("", 100f).ToLine() + "\n");
                    stream.Write(lines, 0, lines.Length);
                    Assert.True(done.Wait(Wait));
                }
                client.Disconnect();

                // Only two events were raised, so the line that is not a packet raised nothing;
                // the order of the list matters.
                Assert.Equal(new[] { Tuple.Create("Storing audio 2 of 5", -1f), Tuple.Create("", 100f) }, statuses);
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
