// Stand-in for the networking library that the programs import: one TCP connection between a
// client and a server on this machine.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GroupLab.iNetwork.Tcp
{
    public delegate void SingleConnectionDiscoveryEventHandler(Connection connection);

    public delegate void ConnectionMessageEventHandler(object sender, Message msg);

    /// <summary>
    /// Sends messages to the other end and raises MessageReceived for those it reads.
    /// </summary>
    public class Connection
    {
        private const int DiscoveryMilliseconds = 5000;

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly string _remoteEnd;

        internal Connection(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
            _remoteEnd = client.Client.RemoteEndPoint.ToString();
        }

        public event ConnectionMessageEventHandler MessageReceived;

        /// <summary>
        /// Returns at once; on a thread of its own, hands the handler a connection, not yet
        /// started, to the server published under the name, or null when none is found in time.
        /// </summary>
        public static void Discover(string name, SingleConnectionDiscoveryEventHandler handler)
        {
            new Thread(() => handler(Find(name))) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Reads messages on a thread of its own; those that arrived before this wait until now.
        /// </summary>
        public void Start()
        {
            new Thread(Run) { IsBackground = true }.Start();
        }

        public void SendMessage(Message msg)
        {
            MemoryStream buffer = new MemoryStream();
            msg.Write(new BinaryWriter(buffer));
            lock (_stream)
            {
                _stream.Write(buffer.GetBuffer(), 0, (int)buffer.Length);
            }
        }

        public override string ToString()
        {
            return _remoteEnd;
        }

        /// <summary>
        /// The file in which a discoverable server publishes its port under its name.
        /// </summary>
        internal static string DiscoveryFile(string name)
        {
            return Path.Combine(Path.GetTempPath(), "GroupLab.iNetwork." + name + ".port");
        }

        /// <summary>
        /// Raises MessageReceived for each message read, until the connection closes.
        /// </summary>
        internal void Run()
        {
            BinaryReader reader = new BinaryReader(_stream);
            try
            {
                while (true)
                {
                    Message msg = Message.Read(reader);
                    MessageReceived?.Invoke(this, msg);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                Close();
            }
        }

        internal void Close()
        {
            _client.Close();
        }

        private static Connection Find(string name)
        {
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(DiscoveryMilliseconds);
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    int port = int.Parse(File.ReadAllText(DiscoveryFile(name)));
                    TcpClient client = new TcpClient();
                    client.Connect(IPAddress.Loopback, port);
                    return new Connection(client);
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is FormatException)
                {
                    Thread.Sleep(200);
                }
            }
            return null;
        }
    }
}
