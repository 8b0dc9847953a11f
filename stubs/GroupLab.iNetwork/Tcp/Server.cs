// Stand-in for the networking library that the programs import: a TCP server on this machine's
// loopback address that tells of its clients and broadcasts to them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GroupLab.iNetwork.Tcp
{
    /// <summary>
    /// The two connection events; each program names them in its own way.
    /// </summary>
    public enum ConnectionEvents
    {
        Connected,
        Disconnected,
        NewConnection = Connected,
        LostConnection = Disconnected,
        Connection = Connected,
        Closed = Disconnected
    }

    public delegate void ConnectionEventHandler(object sender, ConnectionEventArgs e);

    public class ConnectionEventArgs : EventArgs
    {
        public ConnectionEventArgs(ConnectionEvents connectionEvent, Connection connection)
        {
            ConnectionEvent = connectionEvent;
            Connection = connection;
        }

        public ConnectionEvents ConnectionEvent { get; private set; }

        public Connection Connection { get; private set; }
    }

    /// <summary>
    /// The address and port a started server listens on.
    /// </summary>
    public class ServerConfiguration
    {
        public IPAddress IPAddress { get; internal set; }

        public int Port { get; internal set; }
    }

    /// <summary>
    /// Accepts clients, raises Connection when one comes and goes, and broadcasts to them.
    /// </summary>
    public class Server
    {
        private readonly string _name;
        private readonly int _port;
        private readonly List<Connection> _clients = new List<Connection>();
        private TcpListener _listener;

        public Server(string name, int port)
        {
            _name = name;
            _port = port;
        }

        public event ConnectionEventHandler Connection;

        public bool IsDiscoverable { get; set; }

        public bool IsRunning { get; private set; }

        public ServerConfiguration Configuration { get; private set; }

        /// <summary>
        /// Listens on loopback and, when discoverable, publishes the port under the name.
        /// </summary>
        public void Start()
        {
            _listener = new TcpListener(IPAddress.Loopback, _port);
            _listener.Start();
            Configuration = new ServerConfiguration
            {
                IPAddress = IPAddress.Loopback,
                Port = ((IPEndPoint)_listener.LocalEndpoint).Port
            };
            if (IsDiscoverable)
            {
                File.WriteAllText(Tcp.Connection.DiscoveryFile(_name), Configuration.Port.ToString());
            }
            IsRunning = true;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Closes the listener and every client, without waiting for their threads.
        /// </summary>
        public void Stop()
        {
            IsRunning = false;
            if (IsDiscoverable)
            {
                File.Delete(Tcp.Connection.DiscoveryFile(_name));
            }
            _listener.Stop();
            lock (_clients)
            {
                foreach (Connection client in _clients)
                {
                    client.Close();
                }
            }
        }

        /// <summary>
        /// Sends to every client but the one given. Generic so that a null exclude, which names
        /// no type, binds to the list form.
        /// </summary>
        public void BroadcastMessage<TConnection>(Message msg, TConnection exclude) where TConnection : Connection
        {
            BroadcastMessage(msg, new List<Connection> { exclude });
        }

        /// <summary>
        /// Sends to every client but those listed; a client that has gone away is passed over.
        /// </summary>
        public void BroadcastMessage(Message msg, List<Connection> exclude)
        {
            Connection[] clients;
            lock (_clients)
            {
                clients = _clients.ToArray();
            }
            foreach (Connection client in clients)
            {
                if (exclude == null || !exclude.Contains(client))
                {
                    try
                    {
                        client.SendMessage(msg);
                    }
                    catch (Exception e) when (e is IOException || e is ObjectDisposedException)
                    {
                    }
                }
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    Connection client = new Connection(_listener.AcceptTcpClient());
                    lock (_clients)
                    {
                        _clients.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                // Stop closed the listener.
            }
        }

        /// <summary>
        /// Tells of the client, reads its messages on this thread until it goes, then tells of that.
        /// </summary>
        private void Serve(Connection client)
        {
            Connection?.Invoke(this, new ConnectionEventArgs(ConnectionEvents.Connected, client));
            client.Run();
            lock (_clients)
            {
                _clients.Remove(client);
            }
            Connection?.Invoke(this, new ConnectionEventArgs(ConnectionEvents.Disconnected, client));
        }
    }
}
