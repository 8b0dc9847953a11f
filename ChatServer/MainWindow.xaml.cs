using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.ComponentModel;
using GroupLab.iNetwork;
using GroupLab.iNetwork.Tcp;

namespace ChatServer
{
    public partial class MainWindow : Window
    {
        // Store the connected clients
        private Server _server;
        private List<Connection> _clients;
        private List<string> _onlineUsers;

        public MainWindow()
        {
            InitializeComponent();
            InitializeServer();
            
            // Handle window closing to stop the server
            this.Closing += OnWindowClosing;
        }
        
        private void InitializeServer()
        {
            _clients = new List<Connection>();
            _onlineUsers = new List<string>();
            
            // Create and start the server with the service type and port
            _server = new Server("Chat", 12345);
            _server.IsDiscoverable = true;
            _server.Connection += OnServerConnection;
            
            // Start the server
            _server.Start();
            
            // Update UI to show server is running
            _statusLabel.Content = "IP: " + _server.Configuration.IPAddress.ToString() + ", Port: " + _server.Configuration.Port.ToString();
        }
        
        private void OnServerConnection(object sender, ConnectionEventArgs e)
        {
            if (e.ConnectionEvent == ConnectionEvents.NewConnection)
            {
                lock (_clients)
                {
                    if (!_clients.Contains(e.Connection))
                    {
                        _clients.Add(e.Connection);
                        
                        // Register for message events
                        e.Connection.MessageReceived += OnConnectionMessage;
                        
                        // Update UI
                        Dispatcher.Invoke(new Action(() => {
                            _clientsList.Items.Add(e.Connection);
                        }));
                    }
                }
            }
            else if (e.ConnectionEvent == ConnectionEvents.LostConnection)
            {
                lock (_clients)
                {
                    if (_clients.Contains(e.Connection))
                    {
                        _clients.Remove(e.Connection);
                        
                        // Unregister from message events
                        e.Connection.MessageReceived -= OnConnectionMessage;
                        
                        // Update UI
                        Dispatcher.Invoke(new Action(() => {
                            _clientsList.Items.Remove(e.Connection);
                        }));
                    }
                }
            }
        }
        
        private void OnConnectionMessage(object sender, Message msg)
        {
            if (msg != null)
            {

                switch (msg.Name)
                {
                    case "UserOnline":
                        string username = msg.GetStringField("username");
                        
                        // Add the user to the online users list if they're not already there
                        lock (_onlineUsers)
                        {
                            if (!_onlineUsers.Contains(username))
                            {
                                _onlineUsers.Add(username);
                                
                                // Forward the user online message
                                _server.BroadcastMessage(msg, (Connection)sender);
                                
                                // Update the UI
                                UpdateClientList();
                            }
                        }
                        break;
                        
                    case "ChatMessage":
                        // Broadcast chat messages to all connected clients
                        _server.BroadcastMessage(msg, null);
                        break;
                        
                    case "UserOffline":
                        string userToRemove = msg.GetStringField("username");
                        
                        // Remove the user from the online users list
                        lock (_onlineUsers)
                        {
                            if (_onlineUsers.Contains(userToRemove))
                            {
                                _onlineUsers.Remove(userToRemove);
                                
                                // Forward the user offline message
                                _server.BroadcastMessage(msg, (Connection)sender);
                                
                                // Update the UI
                                UpdateClientList();
                            }
                        }
                        break;
               }
            }
        }
        
        // Stop the server when the window is closed
        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            if (_server != null && _server.IsRunning)
            {
                _server.Stop();
            }
        }

        private void UpdateClientList()
        {
            // Update the UI to display the current list of online users
            this.Dispatcher.Invoke(new Action(() =>
            {
                _clientsList.Items.Clear();
                
                foreach (string user in _onlineUsers)
                {
                    _clientsList.Items.Add(user);
                }
            }));
        }
    }
}
