namespace IncrementorClient
{
  using System;
  using System.Linq;
  using System.Windows;
  using System.Windows.Controls;
  
  using GroupLab.iNetwork.Tcp;

  using Timer = System.Timers.Timer;

  /// <summary>
  /// Interaction logic for MainWindow.xaml.
  /// </summary>
  public partial class MainWindow : Window
  {
    /// <summary>
    /// A Connection to an Incrementor server.
    /// </summary>
    private Connection _connection;

    
    /// <summary>
    /// Initializes a new instance of the <see cref="MainWindow"/> class.
    /// </summary>
    public MainWindow()
    {
      // The button must exist before discovery can finish and a reply handler can touch it.
      InitializeComponent();

      // Here, we start trying to discover the incrementor service,
      // because we might as well get started while we're
      // finishing the rest of the initialization.
      InitializeConnection();

      // Wire the button up to send out increment messages.
      _incrementButton.Click += OnButtonClick;
    }

    /// <summary>
    /// Initialize our connection to an incrementor service.
    /// </summary>
    private void InitializeConnection()
    {
      // When a Connection is discovered (or there's a failure and a null
      // Connection is passed in instead), we'll OnConnectionDiscovered.
      Connection.Discover("Increment", OnConnectionDiscovered);
    }

    /// <summary>
    /// The Connection discovery delegate.
    /// </summary>
    /// <param name="connection">
    /// The discovered Connection, or null if no Connection was discovered.
    /// </param>
    /// <remarks>
    /// We're executing on a internal iNetwork thread, so we have
    /// to be careful with Dispatcher invocations below.
    /// </remarks>
    private void OnConnectionDiscovered(Connection connection)
    {
      // Store a reference to the connection.
      _connection = connection;

      // A null here means discovery failed. The handler must be attached before Start so that no
      // early reply arrives before anything is listening.
      if(_connection != null)
      {
        // Wire up the message handler, so we'll know when we get a response.
        _connection.MessageReceived += OnMessageReceived;

        // We need to start the connection off, or it's just not going to go.
        _connection.Start();
      }
      else
      {
        // If we didn't get a connection, then our application is
        // effectively FUBAR'd.  Perhaps that's a bit of an
        // overreaction, but it's a simple example.
        Dispatcher.Invoke((Action)delegate { Close(); });
      }
    }

    /// <summary>
    /// The message recieved handler.
    /// </summary>
    /// <param name="sender">The Connection sending the message.</param>
    /// <param name="msg">The message received.</param>
    private void OnMessageReceived(object sender, GroupLab.iNetwork.Message msg)
    {
      // A null message is skipped rather than dereferenced for its name.
      if(msg != null)
      {
        switch (msg.Name)
        {
          // Replies with any other name are ignored, so the button text changes only when the
          // service reports a new value.
          case "ValueIncremented":

            // Here we extract the incremented value from the message and update
            // the button content in response.  Because this method is being
            // executed on an iNetwork-created thread, rather than the main thread,
            // we're going to need to access the Dispatcher to get back on the
            // proper thread.
            int value = msg.GetIntField("value");
            // Invoke blocks this iNetwork thread until the UI thread has set the content, so
            // updates from successive replies are applied in arrival order.
            Dispatcher.Invoke((Action)delegate {
              // The captured value is an int local, so the text shows the counter as the service
              // reported it, e.g. value 7 gives "Increment 7".
              _incrementButton.Content = "Increment " + value;
            });
            break;
        }
      }
    }

    /// <summary>
    /// The incrementButton.Click handler.
    /// </summary>
    /// <param name="sender">The object sending the event.</param>
    /// <param name="e">Event information.</param>
    private void OnButtonClick(object sender, RoutedEventArgs e)
    {
      var request = new GroupLab.iNetwork.Message("IncrementMessage");
      // Until discovery succeeds the field is null, so clicks made in that window send nothing and
      // the request is dropped rather than queued.
      if (_connection != null)
      {
        _connection.SendMessage(request);
      }
    }
  }
}
