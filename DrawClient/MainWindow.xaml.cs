using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GroupLab.iNetwork;
using GroupLab.iNetwork.Tcp;

namespace DrawClient
{
    public partial class MainWindow : Window
    {
        #region Instance Variables
        // Network connection object
        Connection _connection;

        // Unique identifier used to represent this client on the network
        int _clientID;

        // Dictionary mapping client IDs to telepointers
        Dictionary<int, Ellipse> _telepointers;

        // ID of the path currently being drawn by this client
        string _pathID;

        // Dictionary mapping path IDs to paths
        Dictionary<string, Path> _paths;

        // Segments of the most recently created path
        PathSegmentCollection _pathSegments;

        // Currently selected brush color and thickness
        SolidColorBrush _selectedColor = Brushes.Black;
        /// <summary>
        /// Must match the slider's initial Value, since OnThicknessChanged fires only on changes.
        /// </summary>
        double _brushThickness = 1;
        #endregion // Instance Variables

        public MainWindow()
        {
            InitializeComponent();

            // Initialize the network connection
            InitializeConnection();
        }

        #region Connection Code
        private void InitializeConnection()
        {
            // The name must match the one the server publishes. The callback receives null when
            // discovery fails.
            Connection.Discover("Draw", OnConnectionDiscovered);

            // path ID, path
            _paths = new Dictionary<string, Path>();
        }

        private void OnConnectionDiscovered(Connection connection)
        {
            _connection = connection;

            // If we've been unable to connect, then close the app, otherwise
            // initialize the connection
            if (_connection != null)
            {
                // Initialize telepointers dictionary
                _telepointers = new Dictionary<int, Ellipse>();

                // Initialize paths dictionary
                _paths = new Dictionary<string, Path>();

                // Set the method to be invoked when a message is received
                _connection.MessageReceived += OnMessageReceived;

                // Start listening
                _connection.Start();

                // Create a new client ID
                Random randomId = new Random();
                // Random.Next returns a value from 0 to Int32.MaxValue - 1.
                _clientID = randomId.Next();

                // Let the server know we've joined, providing our ID
                Message joinMessage = new Message("OnConnect");
                // The handler is attached and the connection started before this is sent, so
                // replies to the join are not missed.
                joinMessage.AddField("client", _clientID);
                _connection.SendMessage(joinMessage);
            }
            else
            {
                // Close touches the window, so it runs on the dispatcher thread. Invoke waits
                // until it finishes.
                Dispatcher.Invoke(new Action(() =>
                {
                    Close();
                }));
            }
        }

        // Receive messages from connection
        private void OnMessageReceived(object sender, Message msg)
        {
            // If we've received a message, then switch/case based on its name
            if (msg != null)
            {
                int tempId;
                string hexColor;
                Color tempColor;

                switch (msg.Name)
                {
                    // Called when client connects to server
                    case "OnConnect":
                        // The server's echo of our own join creates nothing, because
                        // CreateTelepointer skips _clientID.
                        tempId = msg.GetIntField("client");
                        hexColor = msg.GetStringField("fill");
                        // Colours travel as SolidColorBrush.ToString() text such as "#FF000000".
                        // ConvertFromString throws FormatException on text it cannot parse.
                        tempColor = (Color)ColorConverter.ConvertFromString(hexColor);
                        CreateTelepointer(tempId, tempColor);
                        break;

                    // Called when a client other than ourselves connects to
                    // the server
                    case "AddOtherPointers":
                        tempId = msg.GetIntField("client");
                        hexColor = msg.GetStringField("fill");
                        tempColor = (Color)ColorConverter.ConvertFromString(hexColor);
                        CreateTelepointer(tempId, tempColor);
                        break;

                    // Called when a client moves their mouse
                    case "MoveTelepointer":
                        int id = msg.GetIntField("client");
                        double x = msg.GetDoubleField("x");
                        double y = msg.GetDoubleField("y");
                        MoveTelepointer(id, x, y);
                        break;

                    // Change the color of the telepointer
                    case "ColorSelect":
                        tempId = msg.GetIntField("client");
                        hexColor = msg.GetStringField("fill");
                        tempColor = (Color)ColorConverter.ConvertFromString(hexColor);
                        ChangePointerColor(tempId, tempColor);
                        break;

                    // Called when the server allows this client to draw
                    case "AllowToDraw":
                        Dispatcher.Invoke(new Action(() =>
                        {
                            // Clear button listener
                            _clearButton.Click += OnClearButtonClick;

                            // Set up draw listeners
                            _drawingCanvas.MouseDown += OnMouseDown;
                            _drawingCanvas.MouseMove += OnMouseMove;

                            // Slider listener
                            _brushSlider.ValueChanged += OnThicknessChanged;

                            // Set up color selectors
                            _blackPalette.MouseLeftButtonUp += OnBlackSelect;
                            _yellowPalette.MouseLeftButtonUp += OnYellowSelect;
                            _brownPalette.MouseLeftButtonUp += OnBrownSelect;
                            _redPalette.MouseLeftButtonUp += OnRedSelect;
                            _violetPalette.MouseLeftButtonUp += OnVioletSelect;
                            _bluePalette.MouseLeftButtonUp += OnBlueSelect;
                            _greenPalette.MouseLeftButtonUp += OnGreenSelect;
                        }));
                        break;

                    // Create a new path
                    case "StartPath":
                        // Strokes appear only when a StartPath comes back from the connection.
                        // Local mouse presses only send messages.
                        string pathId = msg.GetStringField("id");
                        string hex = msg.GetStringField("fill");
                        Color tempPathColour = (Color)ColorConverter.ConvertFromString(hex);
                        double tempThickness = msg.GetDoubleField("thickness");
                        double tempPathX = msg.GetDoubleField("x");
                        double tempPathY = msg.GetDoubleField("y");
                        CreateNewPath(pathId, tempPathColour, tempThickness, tempPathX, tempPathY);
                        break;

                    // Build on client's path
                    case "ContinuePath":
                        string id2 = msg.GetStringField("id");
                        double x2 = msg.GetDoubleField("x");
                        double y2 = msg.GetDoubleField("y");
                        BuildOnPath(id2, x2, y2);
                        break;

                    // (Re)draw the canvas - used after a clear
                    case "RedrawPath":
                        DrawCanvas();
                        break;

                    // Clears the canvas and paths dictionary
                    case "Clear":
                        Dispatcher.Invoke(new Action(() =>
                        {
                            // Both are emptied together, so BuildOnPath ignores a ContinuePath for
                            // an old id instead of drawing on a detached path.
                            _drawingCanvas.Children.Clear();
                            _paths.Clear();
                        }));
                        break;
                }
            }
        }
        #endregion // Connection Code

        // Creates a telepointer for a client
        private void CreateTelepointer(int id, Color fill)
        {
            // UI elements may only be touched on the dispatcher thread, so every handler that
            // changes the canvas goes through Dispatcher.Invoke.
            Dispatcher.Invoke(new Action(() =>
            {
                // check to see if telepointer exists in telepointer dictionary
                // and verify it's not our own telepointer
                if (id != _clientID && !_telepointers.ContainsKey(id))
                {
                    SolidColorBrush solidFill = new SolidColorBrush(fill);
                    // create a new ellipse as telepointer
                    Ellipse tempTP = new Ellipse();
                    tempTP.Width = 10;
                    tempTP.Height = 10;
                    tempTP.Fill = solidFill;
                    // Hidden until the first MoveTelepointer positions it, so it is not shown at
                    // the canvas origin.
                    tempTP.Opacity = 0;

                    // add the telepointer to dictionary
                    _telepointers.Add(id, tempTP);
                    // add the telepointer to children for display
                    _extraCanvas.Children.Add(tempTP);
                }
            }));
        }

        // Moves a client's telepointer
        private void MoveTelepointer(int id, double x, double y)
        {
            // check to make sure the telepointer exist in the dictionary
            Dispatcher.Invoke(new Action(() =>
            {
                // Positions arrive relative to _drawingCanvas, which sits 30 down in the window,
                // while _extraCanvas sits at 0,0. The 10x10 ellipse is also shifted back by half
                // its size. A point (100, 50) puts the ellipse's corner at (95, 75), centring it
                // on (100, 80) in window coordinates.
                if (_telepointers.ContainsKey(id) && id != _clientID)
                {
                    // retrieve telepointer from dictionary
                    Ellipse tempTp = _telepointers[id];
                    // make the telepointer visible
                    tempTp.Opacity = 1;
                    // set the telepoint per new x, y coordinate
                    tempTp.RenderTransform = new TranslateTransform(x - 5, y + 25);
                }
            }));
        }

        // Change the color of the telepointer
        private void ChangePointerColor(int id, Color fill)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                // our own client and unknown clients have no telepointer
                if (!_telepointers.ContainsKey(id))
                {
                    return;
                }
                SolidColorBrush pointerFill = new SolidColorBrush(fill);
                // retrieve telepointer
                Ellipse tempTp = _telepointers[id];
                // set telepointer color
                tempTp.Fill = pointerFill;
            }));
        }

        /// <summary>
        /// Builds one Path with a single figure starting at (x, y) and rounded caps. BuildOnPath
        /// appends its segments later.
        /// </summary>
        private void CreateNewPath(string id, Color fill, double thickness, double x, double y)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                // create a SolidColorBrush of the given color
                SolidColorBrush strokeColor = new SolidColorBrush();
                strokeColor.Color = fill;

                // set the start point
                System.Windows.Point startPoint = new System.Windows.Point(x, y);

                // create the path
                Path tempPath = new Path();
                tempPath.Stroke = strokeColor;
                tempPath.StrokeThickness = thickness;
                tempPath.StrokeStartLineCap = PenLineCap.Round;
                tempPath.StrokeEndLineCap = PenLineCap.Round;

                // create a path geometry
                PathGeometry myPathGeometry = new PathGeometry();
                PathFigure myPathFigure = new PathFigure();

                myPathGeometry.Figures = new PathFigureCollection();
                myPathFigure.StartPoint = startPoint;
                myPathGeometry.Figures.Add(myPathFigure);

                // set pathSegment to a new PathSegmentsCollection
                _pathSegments = myPathFigure.Segments;
                tempPath.Data = myPathGeometry;

                // Add to dictionary
                _paths.Add(id, tempPath);
                // Dictionary.Add throws ArgumentException on a repeated id. The ids come from
                // Guid.NewGuid in OnMouseDown.
                _drawingCanvas.Children.Add(tempPath);
            }));
        }

        /// <summary>
        /// Appends one segment to the path with the given id.
        /// </summary>
        private void BuildOnPath(string id, double x, double y)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                // ignore paths that no longer exist (e.g. after a clear)
                if (id == null || !_paths.ContainsKey(id))
                {
                    // After a Clear there is no path to extend. The same holds for a ContinuePath
                    // sent before any press, which carries a null _pathID.
                    return;
                }

                // retrieve the PathFigureCollection
                PathGeometry pathGeo = (PathGeometry)_paths[id].Data;
                System.Windows.Point currentPoint = new System.Windows.Point(x, y);
                QuadraticBezierSegment joinSegment;

                // check to see if the path already has segments
                if (pathGeo.Figures[0].Segments.Count > 0)
                {
                    // set _pathSegments to the segments of the path's figure
                    _pathSegments = pathGeo.Figures[0].Segments;
                    // retrieve the last bezier point
                    QuadraticBezierSegment qBezierSegment = _pathSegments[_pathSegments.Count - 1] as QuadraticBezierSegment;
                    // Point2 is the end of the previous segment. Using it as the control point,
                    // with the new point as the end, keeps the curve on the straight line between
                    // them. From (10,10) to (20,10) the control point is (10,10). Only
                    // QuadraticBezierSegments are ever added, so the as-cast yields one.
                    System.Windows.Point tempPoint = qBezierSegment.Point2;

                    // connect the last bezier point with the current point
                    joinSegment = new QuadraticBezierSegment(tempPoint, currentPoint, true);
                    joinSegment.IsSmoothJoin = true;
                    pathGeo.Figures[0].Segments.Add(joinSegment);
                }
                else
                {
                    // The first segment starts at the figure's StartPoint, which also serves as
                    // its control point.
                    joinSegment = new QuadraticBezierSegment(pathGeo.Figures[0].StartPoint, currentPoint, true);
                    pathGeo.Figures[0].Segments.Add(joinSegment);
                }
            }));
        }
        /// <summary>
        /// Adds every stored path back to _drawingCanvas.
        /// </summary>
        private void DrawCanvas()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                foreach (KeyValuePair<string, Path> entry in _paths)
                {
                    // A Path can have only one parent, so it must not already be in _drawingCanvas
                    // when this runs.
                    _drawingCanvas.Children.Add(entry.Value);
                }
            }));
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // unique identifier for path
            Guid newGuid = Guid.NewGuid();
            // A fresh id is made for each press. Every ContinuePath sent until the next press
            // carries it.
            _pathID = newGuid.ToString();
            Message pathMessage = new Message("StartPath");
            pathMessage.AddField("id", _pathID);
            pathMessage.AddField("fill", _selectedColor.ToString());
            pathMessage.AddField("thickness", _brushThickness);
            pathMessage.AddField("x", e.GetPosition(_drawingCanvas).X);
            pathMessage.AddField("y", e.GetPosition(_drawingCanvas).Y);
            _connection.SendMessage(pathMessage);
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            Message telepointerMessage = new Message("MoveTelepointer");
            // add unique id
            telepointerMessage.AddField("client", _clientID);
            telepointerMessage.AddField("x", e.GetPosition(_drawingCanvas).X);
            telepointerMessage.AddField("y", e.GetPosition(_drawingCanvas).Y);
            _connection.SendMessage(telepointerMessage);
            // Telepointer moves are sent on every move, but strokes only while the left button is
            // held.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Message pathMessage = new Message("ContinuePath");
                pathMessage.AddField("id", _pathID);
                pathMessage.AddField("x", e.GetPosition(_drawingCanvas).X);
                pathMessage.AddField("y", e.GetPosition(_drawingCanvas).Y);
                _connection.SendMessage(pathMessage);
            }
        }

        // create and send clear message
        private void OnClearButtonClick(object sender, RoutedEventArgs e)
        {
            Message clearMessage = new Message("Clear");
            _connection.SendMessage(clearMessage);
        }

        private void OnBlackSelect(object sender, MouseButtonEventArgs e)
        {
            // XAML Fill="Black" gives a SolidColorBrush, so the cast holds. The other palette
            // handlers follow the same pattern with their own ellipse.
            _selectedColor = (SolidColorBrush)_blackPalette.Fill;
            Message colorMessage = new Message("ColorSelect");
            colorMessage.AddField("client", _clientID);
            colorMessage.AddField("fill", _selectedColor.ToString());
            _connection.SendMessage(colorMessage);
        }

        private void OnYellowSelect(object sender, MouseButtonEventArgs e)
        {
            _selectedColor = (SolidColorBrush)_yellowPalette.Fill;
            Message colorMessage = new Message("ColorSelect");
            colorMessage.AddField("client", _clientID);
            colorMessage.AddField("fill", _selectedColor.ToString());
            _connection.SendMessage(colorMessage);
        }

        private void OnBrownSelect(object sender, MouseButtonEventArgs e)
        {
            _selectedColor = (SolidColorBrush)_brownPalette.Fill;
            Message colorMessage = new Message("ColorSelect");
            colorMessage.AddField("client", _clientID);
            colorMessage.AddField("fill", _selectedColor.ToString());
            _connection.SendMessage(colorMessage);
        }

        private void OnRedSelect(object sender, MouseButtonEventArgs e)
        {
            _selectedColor = (SolidColorBrush)_redPalette.Fill;
            Message colorMessage = new Message("ColorSelect");
            colorMessage.AddField("client", _clientID);
            colorMessage.AddField("fill", _selectedColor.ToString());
            _connection.SendMessage(colorMessage);
        }

        private void OnVioletSelect(object sender, MouseButtonEventArgs e)
        {
            _selectedColor = (SolidColorBrush)_violetPalette.Fill;
            Message colorMessage = new Message("ColorSelect");
            colorMessage.AddField("client", _clientID);
            colorMessage.AddField("fill", _selectedColor.ToString());
            _connection.SendMessage(colorMessage);
        }

        private void OnBlueSelect(object sender, MouseButtonEventArgs e)
        {
            _selectedColor = (SolidColorBrush)_bluePalette.Fill;
            Message colorMessage = new Message("ColorSelect");
            colorMessage.AddField("client", _clientID);
            colorMessage.AddField("fill", _selectedColor.ToString());
            _connection.SendMessage(colorMessage);
        }

        private void OnGreenSelect(object sender, MouseButtonEventArgs e)
        {
            _selectedColor = (SolidColorBrush)_greenPalette.Fill;
            Message colorMessage = new Message("ColorSelect");
            colorMessage.AddField("client", _clientID);
            colorMessage.AddField("fill", _selectedColor.ToString());
            _connection.SendMessage(colorMessage);
        }

        private void OnThicknessChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider keeps this between 1 and 20.
            _brushThickness = _brushSlider.Value;
        }
    }
}
