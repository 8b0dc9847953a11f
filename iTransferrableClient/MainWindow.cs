using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using GroupLab.iNetwork;
using GroupLab.iNetwork.Tcp;

namespace iTransferrableClient
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private Connection _connection;
        private string _username;

        /// <summary>
        /// This function is the constructor of the MainWindow class. It loads the window,
        /// starts looking for the chat server and listens for the username being entered.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            InitializeConnection();

            _usernameTextbox.KeyUp += new System.Windows.Input.KeyEventHandler(OnUsernameEntered);
        }

        /// <summary>
        /// This function attempts to establish a connection with the iLink server. 
        /// </summary>
        private void InitializeConnection()
        {
            // Looks for a server advertised under the name "Chat"; the handler receives null when
            // none is found.
            GroupLab.iNetwork.Tcp.Connection.Discover("Chat", new GroupLab.iNetwork.Tcp.SingleConnectionDiscoveryEventHandler(OnConnectionDiscovered));
        }

        /// <summary>
        /// This is the event handler that gets called when the connection to the Chat server
        /// has been discovered. It registers the message listener and starts the connection,
        /// or closes the window when no connection was found.
        /// </summary>
        /// <param name="connection"> The connection the app makes with the iLink server. </param>
        private void OnConnectionDiscovered(Connection connection)
        {
            _connection = connection;

            if (_connection != null)
            {
                // The handler is attached before Start so no message that arrives once the
                // connection runs is missed.
                _connection.MessageReceived += new ConnectionMessageEventHandler(OnMessageReceived);
                _connection.Start();
            }
            else
            {
                // Closing goes through the Dispatcher because this handler may run off the UI
                // thread, and window calls must run on it.
                Dispatcher.Invoke(new Action(() =>
                {
                    Close();
                }));
            }
        }

        /// <summary>
        /// Handles what should happen when a message is received. The different kinds of messages are 
        /// 1. UserOnline - shows that the user with the given username is now online
        /// 2. ChatMessage - shows the chat message together with the username of its sender
        /// 3. UserOffline - shows that the user with the given username went offline
        /// Messages are only shown once this user has joined the chatroom.
        /// </summary>
        /// <param name="sender">Used to determine who is sending this message.</param>
        /// <param name="msg">The raw message that was received.</param>
        private void OnMessageReceived(object sender, Message msg)
        {
            // Incoming messages are marshalled to the UI thread before touching the chat log.
            Dispatcher.Invoke(new Action(() =>
            {
                if (msg != null)
                {

                    switch (msg.Name)
                    {
                        case "UserOnline":
                            string username;
                            username = msg.GetStringField("username");

                            // _messageText is enabled only after a username is entered, so it
                            // serves as the joined flag; notices before joining are dropped, not
                            // queued.
                            if (_messageText.IsEnabled)
                            {
                                _chatLog.AppendText(username + " is now online. \n");
                            }
                            break;
                        case "ChatMessage":
                            ChatMessage chatmsg;
                            // The field was added as an ITransferable object, so the type is
                            // passed to rebuild it through ChatMessage's stream constructor.
                            chatmsg = msg.GetField("chatmsg", typeof(ChatMessage)) as ChatMessage;

                            string user;
                            string message;
                            user = chatmsg.GetUsername();
                            message = chatmsg.GetMessage();

                            if (_messageText.IsEnabled)
                            {
                                _chatLog.AppendText(user + ": " + message + "\n");
                            }
                            break;

                        case "UserOffline":
                            string usr;
                            usr = msg.GetStringField("username");
                            if (_messageText.IsEnabled)
                            {
                                _chatLog.AppendText(usr + " went offline. \n");
                            }
                            break;
                        // Unknown message names are ignored.
                        default:
                            break;
                    }
                }
            }));
        }

        /// <summary>
        /// Takes the username once ENTER is pressed, hides the username input, enables typing
        /// messages and sending them with ENTER or the SEND button, and tells the server
        /// that this username is now online.
        /// </summary>
        /// <param name="sender">source of the event</param>
        /// <param name="e">parameters associated with the event</param>
        private void OnUsernameEntered(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Check if [Enter] button is clicked when user is entering username, once discovery
            // has set _connection
            if ((e.Key == Key.Enter || e.Key == Key.Return) && _connection != null)
            {
                // The name is taken as typed; an empty box still joins with an empty username.
                _username = _usernameTextbox.Text;
                _usernameTextbox.Visibility = Visibility.Hidden;
                _instructionLabel.Visibility = Visibility.Hidden;

                //enables typing messages and listens for ENTER or the SEND button
                _messageText.IsEnabled = true;
                _sendButton.IsEnabled = true;
                // Handlers are attached here rather than in the constructor so sending is possible
                // only after joining.
                _messageText.KeyUp += new System.Windows.Input.KeyEventHandler(OnMessageEntered);
                _sendButton.Click += new RoutedEventHandler(OnSendButtonClick);

                //send the message to the server telling the server that this username is now online
                Message msg = new Message("UserOnline");
                msg.AddField("username", _username);
                // Announces this user to the server, which relays "UserOnline" to the other
                // clients.
                _connection.SendMessage(msg);
                
            }
        }

        /// <summary>
        /// Client interacts with the Send button. Calls the SendMessage function which collects the text
        /// in the texbox, sends it to the server and then clears the textbox once sent.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The parameters associated with the event </param>
        private void OnSendButtonClick(object sender, RoutedEventArgs e)
        {
            SendMessage();
        }

        /// <summary>
        /// Client interacts with the textbox pressing Enter. Calls the SendMessage function which collects the text
        /// in the texbox, sends it to the server and then clears the textbox once sent.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The parameters associated with the event </param>
        private void OnMessageEntered(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Check if [Enter] button is clicked when user is entering a message
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                SendMessage();
            }
        }

        /// <summary>
        /// Tells the server that this user went offline when the window is closing.
        /// </summary>      
        private void OnWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // _connection stays null when discovery found no server, so nothing is sent then.
            if (_connection != null)
            {
                Message msg = new Message("UserOffline");
                // If the window closes before a name is entered, _username is still null here.
                msg.AddField("username", _username);
                _connection.SendMessage(msg);
            }
        }

        /// <summary>
        /// Collects the text in the input textbox and sends it to the the server.
        /// </summary>
        private void SendMessage()
        {
            string usertext = _messageText.Text;

            // Empty input sends nothing and leaves the box as it is.
            if (usertext != null && usertext != "")
            {
                ChatMessage chatmsg = new ChatMessage(_username, usertext);
                Message msg = new Message("ChatMessage");
                // The field is serialized through ChatMessage's GetStreamData.
                msg.AddField("chatmsg", chatmsg);
                _connection.SendMessage(msg);

                // The box is cleared only after the send call returns.
                _messageText.Text = "";
            }
        }
    }
}
