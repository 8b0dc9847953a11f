/*
 * Runs a shared-drawing relay server. It accepts TCP connections and passes pointer, color and
 * stroke messages between clients, keeping enough state to bring a newcomer up to date. Each
 * joining client triggers one "AddOtherPointers" message per known pointer color and a replay of
 * every stroke recorded since the last clear, followed by "AllowToDraw". The client list, pointer
 * map and stroke history are each guarded by a lock on itself, taken in the order _clients, then
 * _clientIDs or _drawnPaths, and list-box updates go through the Dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using GroupLab.iNetwork;
using GroupLab.iNetwork.Tcp;
using System.Linq;

namespace DrawServer {

	public partial class MainWindow : System.Windows.Window {
        private GroupLab.iNetwork.Tcp.Server _server;
        private System.Collections.Generic.List<GroupLab.iNetwork.Tcp.Connection> _clients;
        /// <summary>
        /// Maps each client id, as sent in its "OnConnect" message, to its fill color string; a
        /// later "ColorSelect" overwrites the entry.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, string> _clientIDs;
        /// <summary>
        /// Stroke history: every "StartPath" and "ContinuePath" message in arrival order since the
        /// last "Clear", replayed on each join.
        /// </summary>
        private System.Collections.Generic.List<Message> _drawnPaths;

        public MainWindow() {
            this.InitializeComponent();
            InitializeServer();
            Closing += new System.ComponentModel.CancelEventHandler(OnWindowClosing);
		}
        
        private void InitializeServer() {
            _clients = new System.Collections.Generic.List<Connection>();
            _drawnPaths = new System.Collections.Generic.List<Message>();
            _clientIDs = new System.Collections.Generic.Dictionary<int, string>();
            _server = new GroupLab.iNetwork.Tcp.Server("Draw", 12348);
            _server.IsDiscoverable = true;
            _server.Connection += new ConnectionEventHandler(this.OnServerConnection);
            _server.Start();
            // Set after Start so the label shows the address and port of the running server.
            _statusLabel.Content = "IP: " + _server.Configuration.IPAddress.ToString() + ", Port: " + _server.Configuration.Port.ToString();
        }

        private void OnServerConnection(object sender, GroupLab.iNetwork.Tcp.ConnectionEventArgs e) {
            if (e.ConnectionEvent == GroupLab.iNetwork.Tcp.ConnectionEvents.Connection) {
                lock (_clients) {
                    // The Contains check turns a repeated Connection event for the same connection
                    // into a no-op, so it is neither subscribed twice nor replayed to twice.
                    if (!_clients.Contains(e.Connection)) {
                        _clients.Add(e.Connection);
                        e.Connection.MessageReceived += new ConnectionMessageEventHandler(OnConnectionMessage);

                        lock (_clientIDs) {
                            foreach (System.Collections.Generic.KeyValuePair<int,string> pair in _clientIDs) {
                                Message message = new Message("AddOtherPointers");
                                message.AddField("client", pair.Key);
                                message.AddField("fill", pair.Value);
                                // One message per known pointer, so with entries for clients 3 and
                                // 7 two messages go out; the second argument lists every
                                // connection except the new one, as in RedrawPath.
                                _server.BroadcastMessage(message, _clients.Where(client => client != e.Connection).ToList());
                            }
                        }
                        
                        // Redraw all of the current paths to the new client
                        RedrawPath(e.Connection);

                        // Broadcast that the client has permission to draw
                        Message allowDrawingMessage = new Message("AllowToDraw");
                        // Sent after the replay and still under the _clients lock, so another join
                        // cannot interleave its own replay.
                        _server.BroadcastMessage(allowDrawingMessage, null);

                        // Invoke blocks while _clients is still locked, so UI-thread code that
                        // locks _clients could deadlock here.
                        this.Dispatcher.Invoke(new Action(() => {
                            _clientsList.Items.Add(e.Connection);
                        }));   
                    }
                }
            } else if (e.ConnectionEvent == GroupLab.iNetwork.Tcp.ConnectionEvents.Closed) {
                lock (_clients) {
                    if (_clients.Contains(e.Connection)) {
                        _clients.Remove(e.Connection);
                        // The closed client's _clientIDs entry is kept, so later joiners are still
                        // sent its pointer.
                        e.Connection.MessageReceived -= new ConnectionMessageEventHandler(OnConnectionMessage);
                        this.Dispatcher.Invoke(new Action(() => {
                            _clientsList.Items.Remove(e.Connection);
                        }));                       
                    }
                }
            }
        }

        private void OnConnectionMessage(object sender, Message msg) {
            if (msg != null) {
                switch (msg.Name) {
                    case "OnConnect":
                        // GetIntField casts the stored field, so an "OnConnect" without an int
                        // "client" field throws here.
                        int clientID = msg.GetIntField("client");
                        // The fill is written into the message before relaying, so receivers get
                        // the same black value that is stored below.
                        msg.AddField("fill", System.Windows.Media.Brushes.Black.ToString());
                        lock (_clientIDs) {
                            _clientIDs[clientID] = System.Windows.Media.Brushes.Black.ToString();
                        }
                        // Relayed with the sender as the second argument, unlike the null used for
                        // pointer moves and strokes.
                        _server.BroadcastMessage(msg, ((Connection)sender));
                        break;
                    case "MoveTelepointer":
                        _server.BroadcastMessage(msg, null);
                        break;
                    case "ColorSelect":
                        int client = msg.GetIntField("client");
                        string fill = msg.GetStringField("fill");
                        lock (_clientIDs) {
                            _clientIDs[client] = fill;
                        }
                        _server.BroadcastMessage(msg, ((Connection)sender));
                        break;
                    case "StartPath":
                        _server.BroadcastMessage(msg, null);
                        lock (_drawnPaths) {
                            // Appended in arrival order so RedrawPath replays a StartPath before
                            // the ContinuePath messages that follow it.
                            _drawnPaths.Add(msg);
                        }
                        break;
                    case "ContinuePath":
                        _server.BroadcastMessage(msg, null);
                        lock (_drawnPaths) {
                            _drawnPaths.Add(msg);
                        }
                        break;
                    case "Clear":
                        _server.BroadcastMessage(msg, null);
                        lock (_drawnPaths) {
                            // Emptying the history means clients that join later get no replay of
                            // the cleared strokes.
                            _drawnPaths.Clear();
                        }
                        break;
                    default:
                        break;
                }
            }
        }

        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e) {
            // Skips Stop when the server was never created or is already stopped.
            if (_server != null && _server.IsRunning) {
                _server.Stop();
            }
        }

        /// <summary>
        /// Reads _clients without taking its lock, so callers must already hold the _clients lock,
        /// as OnServerConnection does.
        /// </summary>
        private void RedrawPath(Connection newClient) {
            lock (_drawnPaths) {
                foreach (Message message in _drawnPaths) {
                    _server.BroadcastMessage(message, _clients.Where(client => client != newClient).ToList());
                }
            }
        }
    }
}
