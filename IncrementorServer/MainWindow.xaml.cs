using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using GroupLab.iNetwork;
using GroupLab.iNetwork.Tcp;


namespace IncrementorServer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private GroupLab.iNetwork.Tcp.Server _server;
        private List<GroupLab.iNetwork.Tcp.Connection> _clients;

        private int _valueToIncrement;


        public MainWindow()
        {
            InitializeComponent();

            InitializeServer();

            // The first client to join receives 0.
            _valueToIncrement = 0;

            // shut down the server when the window is closing
            this.Closing += OnWindowClosing;
        }

        private void InitializeServer()
        {
            _clients = new List<Connection>();

            // create server
            _server = new GroupLab.iNetwork.Tcp.Server("Increment", 12346);
            _server.IsDiscoverable = true;
            _server.Connection += OnServerConnection;
            _server.Start();

            // This runs after Start so the configuration shows the address and port the server is
            // actually using.
            _statusLabel.Content = "IP: " + _server.Configuration.IPAddress.ToString() + ", Port: " + _server.Configuration.Port;
        }

        private void OnServerConnection(object sender, ConnectionEventArgs e)
        {
            if (e.ConnectionEvent == ConnectionEvents.Connected)
            {
                lock (_clients)
                {
                    // first time for this client
                    if (! _clients.Contains(e.Connection))
                    {
                        // add to our client list
                        _clients.Add(e.Connection);

                        // listen to new messages on this connection
                        e.Connection.MessageReceived += OnConnectionMessage;

                        // send the current value to this new connection
                        SendIncrementedValue();

                        // Invoke blocks this thread while still holding the _clients lock until
                        // the UI thread adds the item, so any UI-thread code that locks _clients
                        // could deadlock here.
                        this.Dispatcher.Invoke(new Action(delegate()
                        {
                            _clientList.Items.Add(e.Connection);
                        }));
                    }
                }
            }
            else if (e.ConnectionEvent == ConnectionEvents.Disconnected)
            {
                lock (_clients)
                {
                    // Only connections that were added can be removed, so a Disconnected event for
                    // an unknown or already removed connection does nothing.
                    if (_clients.Contains(e.Connection))
                    {
                        _clients.Remove(e.Connection);

                        e.Connection.MessageReceived -= OnConnectionMessage;

                        this.Dispatcher.Invoke(new Action(delegate()
                        {
                            _clientList.Items.Remove(e.Connection);
                        }));
                    }
                }
            }
        }

        private void OnConnectionMessage(object sender, GroupLab.iNetwork.Message msg)
        {
            if (msg != null)
            {
                switch(msg.Name)
                {
                    case "IncrementMessage":
                        // could look at value to determine 
                        // amount to increment instead of just
                        // incrementing by one. The lock is the one a new connection's send of
                        // the value is made under, so each value is counted and sent in turn.
                        lock (_clients)
                        {
                            _valueToIncrement++;
                            SendIncrementedValue();
                        }
                        break;
                }
            }
        }

        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // The check skips Stop when InitializeServer threw before the server was created or
            // the server is already stopped.
            if (_server != null && _server.IsRunning)
            {
                _server.Stop();
            }
        }

        private void SendIncrementedValue()
        {
            GroupLab.iNetwork.Message msg = new GroupLab.iNetwork.Message("ValueIncremented");
            msg.AddField("value", _valueToIncrement);

            _server.BroadcastMessage(msg, null);
        }
    }
}
