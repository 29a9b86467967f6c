using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using SolvoZo.Betta.Communication;

namespace Goldfish.Tests
{
    /// <summary>
    /// Test stand-in for a line-based instrument behind a Connection (no device is rebuilt): the
    /// test gives the reply lines for each command (by the command's start); the lines go back one at a time, on their own
    /// thread, as the transports hand on what they receive. The ESC byte is answered as the
    /// command "ESC".
    /// </summary>
    internal class InstrumentStandIn : Connection
    {
        private readonly Dictionary<string, string[]> replies;
        private readonly BlockingCollection<string> outgoing = new BlockingCollection<string>();
        private readonly StringBuilder command = new StringBuilder();

        public InstrumentStandIn(Dictionary<string, string[]> replies)
        {
            this.replies = replies;
            type = "Stand-in";
            Thread sender = new Thread(() =>
            {
                foreach (string line in outgoing.GetConsumingEnumerable())
                {
                    lock (bufferLock)
                    {
                        buffer.Enqueue(line);
                    }
                    InvokeDataReceived();
                }
            });
            sender.IsBackground = true;
            sender.Start();
        }

        /// <summary>The commands received, in order, without their line ends.</summary>
        public List<string> Commands { get; } = new List<string>();

        public override int Send(byte[] data)
        {
            foreach (byte b in data)
            {
                if (b == 27)
                {
                    Answer("ESC");
                }
                else if (b == '\n')
                {
                    Answer(command.ToString().TrimEnd('\r'));
                    command.Clear();
                }
                else
                {
                    command.Append((char)b);
                }
            }
            return data.Length;
        }

        private void Answer(string received)
        {
            lock (Commands)
            {
                Commands.Add(received);
            }
            foreach (KeyValuePair<string, string[]> reply in replies)
            {
                if (received.StartsWith(reply.Key))
                {
                    foreach (string line in reply.Value)
                    {
                        outgoing.Add(line);
                    }
                    break;
                }
            }
        }

        protected override void Receive()
        {
        }

        public override Connection Create(ConnectionInfo connInfo)
        {
            return new InstrumentStandIn(replies);
        }

        public override IList<ConnectionInfo> ListDevices()
        {
            return new List<ConnectionInfo>();
        }

        public override bool SupportsAutoDetect
        {
            get { return false; }
        }

        public override int Priority
        {
            get { return 0; }
        }

        public override ConnectionMethod Method
        {
            get { return ConnectionMethod.Serial; }
        }
    }
}
