using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SolvoZo.Betta.Communication.Live
{
    /// <summary>
    /// A window's link to the program's live listener: it connects when made (a SocketException
    /// when nothing listens), registers for what it wants, and raises StorageStatusChangedEvent,
    /// on its own thread, for each storage status the listener sends, until Disconnect or until
    /// the listener closes the link.
    /// </summary>
    public class LiveClient
    {
        public delegate void StorageStatusChangedEventHandler(string status, float progress);

        public event StorageStatusChangedEventHandler StorageStatusChangedEvent;

        private readonly TcpClient client;
        private readonly Thread readThread;

        public LiveClient(string host, int port, int instrument, LiveRegisterPacket.RegistrationType type)
            : this(host, port, instrument, new LiveRegisterPacket.RegistrationType[] { type })
        {
        }

        public LiveClient(string host, int port, int instrument, LiveRegisterPacket.RegistrationType[] types)
        {
            client = new TcpClient();
            client.Connect(host, port);

            NetworkStream stream = client.GetStream();
            byte[] register = Encoding.UTF8.GetBytes(new LiveRegisterPacket(instrument, types).ToLine() + "\n");
            stream.Write(register, 0, register.Length);

            readThread = new Thread(() => Read(stream));
            readThread.IsBackground = true;
            readThread.Name = "Live client";
            readThread.Start();
        }

        public void Disconnect()
        {
            client.Close();
        }

        private void Read(NetworkStream stream)
        {
            try
            {
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        LiveStorageStatusPacket storage = LiveStorageStatusPacket.Parse(line);
                        if (storage != null)
                            StorageStatusChangedEvent?.Invoke(storage.Status, storage.Progress);
                    }
                }
            }
            catch (IOException)
            {
                // The link was closed by Disconnect or dropped by the listener.
            }
            catch (System.ObjectDisposedException)
            {
            }
        }
    }
}
