using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;

using GroupLab.iNetwork;
using GroupLab.iNetwork.Tcp;


namespace ChatClient
{
    public partial class MainWindow : System.Windows.Window
    {
        private Connection _connection;
        private string _username;

        public MainWindow()
        {
            InitializeComponent();
            InitializeConnection();

            // Fires when the user has pressed a key in the _usernameTextbox textbox
            _usernameTextbox.KeyUp += OnUsernameEntered;
        }

        /// <summary>
        /// Discovers a Connection instance using the iNetwork framework.
        /// </summary>
        private void InitializeConnection()
        {
            // Returns at once. The connection is only known once OnConnectionDiscovered runs, and
            // "Chat" must match the name the server is discovered under.
            Connection.Discover("Chat", OnConnectionDiscovered);
        }

        /// <summary>
        /// Called when a connection has been discovered.
        /// </summary>
        /// <param name="connection">The discovered connection instance.</param>
        private void OnConnectionDiscovered(Connection connection)
        {
            // Stored even when null so that OnWindowClosing can tell no connection exists.
            _connection = connection;

            // The handler is subscribed before Start so that no message received after starting is
            // missed.
            if (_connection != null)
            {
                // A connection was discovered; start listening to events...
                _connection.MessageReceived += OnMessageReceived;

                // ...and start the connection
                _connection.Start();
            }
            else
            {
                // There was an error creating the connection.
                Dispatcher.Invoke(new Action(() =>
                {
                    // Close must run on the window's thread, hence the Dispatcher. Closing also
                    // raises OnWindowClosing, which returns early because _connection is null
                    // here.
                    Close();
                }));
            }
        }

        /// <summary>
        /// Called when the application has received a network message.
        /// </summary>
        /// <param name="sender">The sender object that generated the event.</param>
        /// <param name="msg">The message received from the network.</param>
        private void OnMessageReceived(object sender, Message msg)
        {
            // The chat controls belong to the UI thread, so this handler passes its work to the
            // window's Dispatcher instead of touching them from the network callback.
            Dispatcher.Invoke(new Action(() =>
                {
                    if (msg != null)
                    {
                        switch (msg.Name)
                        {
                           case "UserOnline":
                                string username = msg.GetStringField("username");
                                // _messageText is disabled in the XAML and enabled only once a
                                // user name is entered, so events that arrive before that are
                                // dropped rather than logged.
                                if (_messageText.IsEnabled == true)
                                {
                                    _chatLog.AppendText(username + " is now online. \n");
                                }
                                
                                break;

                            case "ChatMessage":
                                string usernameContent = msg.GetStringField("username");
                                string otherMessage = msg.GetStringField("text");
                                if (_messageText.IsEnabled == true)
                                {
                                    _chatLog.AppendText(usernameContent + ": " + otherMessage + "\n");
                                }
                                
                                break;

                            case "UserOffline":
                                string usernameOffline = msg.GetStringField("username");
                                if (_messageText.IsEnabled == true)
                                {
                                    _chatLog.AppendText(usernameOffline + " went offline. \n");
                                }
                                
                                break;

                            default:
                                break;
                        }
                    }
                }));
        }

        private void OnUsernameEntered(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // In WPF, Key.Enter and Key.Return are the same value, so both tests match the one
            // key. KeyUp fires for every key, and only Enter commits the name, once discovery has
            // set _connection.
            if ((e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return) && _connection != null)
            {
                _username = _usernameTextbox.Text;
                _usernameTextbox.Visibility = System.Windows.Visibility.Hidden;
                _instructionLabel.Visibility = System.Windows.Visibility.Hidden;

                _messageText.IsEnabled = true;

                // fires when the user has pressed a key in the _messageText textbox
                _messageText.KeyUp += OnMessageEntered;
                // fires when the user's pressed the send button
                _sendButton.Click += OnSendButtonClick;

                // send that someone is online so that the server can track who's all online 
                Message msg = new Message("UserOnline");
                msg.AddField("username", _username);
                _connection.SendMessage(msg);

            }
        }

        /// <summary>
        /// Called when the user left click the send button
        /// </summary>
        /// <param name="sender">The sender object that generated the event</param>
        /// <param name="e">Never used</param>
        private void OnSendButtonClick(object sender, RoutedEventArgs e)
        {
            SendMessage();
        }

        /// <summary>
        /// Called when the user has pressed the Return key in the _messageText.
        /// </summary>
        /// <param name="sender">The sender object that generated the event.</param>
        /// <param name="e">Never used.</param>
        private void OnMessageEntered(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter || e.Key == System.Windows.Input.Key.Return)
            {
                SendMessage();
            }
        }

        /// <summary>
        /// Called when the window is about to be closed
        /// </summary>
        /// <param name="sender">The sender object that generated the event.</param>
        /// <param name="e">Never used.</param>
        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // _connection is null when discovery failed or has not finished yet. In both cases
            // there is nothing to notify.
            if (_connection == null)
            {
                return;
            }

            Message msg = new Message("UserOffline");
            // _username is still null if the window closes before a name was entered.
            msg.AddField("username", _username);
            _connection.SendMessage(msg);

        }

        /// <summary>
        /// Sends the chat message to the network, and resets the message textbox.
        /// </summary>
        private void SendMessage()
        {
            string messageString = _messageText.Text;
            // Empty input sends nothing and leaves the text box unchanged.
            if (messageString != null && messageString != "")
            {
                // Create a new message; "ChatMessage" is its name.
                Message msg = new Message("ChatMessage");

                // We can "store" variables on a message object by adding fields to it. These are also
                // strongly typed. If you wish to retrieve the fields on a message object, you can use
                // msg.GetIntField(...), msg.GetStringField(...), msg.GetBoolField(...), msg.GetDoubleField(...)
                // and msg.GetFloatField(...).
                msg.AddField("username", _username);
                // The field names "username" and "text" must match what OnMessageReceived reads
                // for "ChatMessage".
                msg.AddField("text", messageString);

                // Send the message object to your peer over the network.
                _connection.SendMessage(msg);

                // Reset the message text box in our own program.
                _messageText.Text = "";
            }
        }
    }
}
