/*
 * Backs a GPS simulator panel: text the user enters is parsed to doubles when a command runs and
 * passed to a GpsSimulatorLocationDataSource, which is taken from the main map view's
 * LocationDisplay. When the simulator-loaded event fires, a one-second timer starts and copies the
 * simulator's course, speed and position into the Current* properties. While this tool is the
 * active tool, the view model also listens for the stop-GPS event, which stops polling and the
 * simulator. Parse and simulator errors inside the try blocks are shown and logged through
 * EFMessenger instead of being thrown.
 */
using Esri.ArcGISRuntime.Location;
using CyroRex.Commanding;
using CyroRex.Components;
using static CyroRex.Components.EFEnums;
using CyroRex.Components.GPS;
using CyroRex.Events;
using System;
using System.Runtime.CompilerServices;
using System.Timers;

namespace CyroRex.ViewModels
{
    public class SimulatorToolViewModel : ViewModelWithStackLayoutBase
    {
        //
        // Private field
        //
        private bool _startButtonVisible = true;
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so PollTimer_Tick and the
        /// property changes it causes run off the UI thread.
        /// </summary>
        private Timer _positionPollTimer;
        private string _latitude = string.Empty;
        private string _longitude = string.Empty;
        /// <summary>
        /// These bound inputs are kept as text and parsed only when a command runs, so bad input
        /// surfaces there as a parse exception.
        /// </summary>
        private string _heading = "0";
        private string _speed = "3";
        private string _headingChange = "5";
        private string _moveDistance = "10";
        private string _currentHeading = string.Empty;
        private string _currentSpeed = string.Empty;
        private string _currentLatitude = string.Empty;
        private string _currentLongitude = string.Empty;
        private bool _simulatorLoaded;
        private bool _gpsActive;
        private GpsSimulatorLocationDataSource _simulator;        
        private bool _stopButtonVisible;

        //
        // Constructor
        //
        public SimulatorToolViewModel()
        {
            WireCommands();
            // The static event keeps a reference to this instance for as long as the handler stays
            // subscribed.
            EFEventManager.evSimulatorLoaded += EFEventManager_evSimulatorLoaded;
            // The timer is created stopped and only starts once the simulator-loaded event
            // arrives.
            _positionPollTimer = new Timer(1000);
            _positionPollTimer.Elapsed += PollTimer_Tick;
        }

        //
        // Public properties
        //
        public bool SimulatorVisible
        {
            // This is true only after the simulator has loaded and GPS has not been stopped. It
            // has no setter, so UpdateSimulatorVisible raises its change notice.
            get { return _simulatorLoaded && _gpsActive; }
        }
        public GpsSimulatorLocationDataSource Simulator
        {
            get
            {
                // The cast throws if the data source is some other type. A null data source casts
                // to null, is not cached, and is read again on the next access.
                if (_simulator == null)
                    _simulator = (GpsSimulatorLocationDataSource)ApplicationManager.MainMapView.LocationDisplay.DataSource;
                return _simulator;
            }
        }
        public bool StartButtonVisible
        {
            get { return _startButtonVisible; }
            set
            {
                // The equality guard skips the notification when the value is unchanged; every
                // setter below follows the same pattern.
                if (value == _startButtonVisible)
                    return;

                _startButtonVisible = value;
                OnPropertyChanged();
            }
        }
        public bool StopButtonVisible
        {
            get { return _stopButtonVisible; }
            set
            {
                if (value == _stopButtonVisible)
                    return;

                _stopButtonVisible = value;
                OnPropertyChanged();
            }
        }

        public string Latitude
        {
            get { return _latitude; }
            set
            {
                if (value == _latitude)
                    return;

                _latitude = value;
                OnPropertyChanged();
            }
        }

        public string Longitude
        {
            get { return _longitude; }
            set
            {
                if (value == _longitude)
                    return;

                _longitude = value;
                OnPropertyChanged();
            }
        }

        public string Heading
        {
            get { return _heading; }
            set
            {
                if (value == _heading)
                    return;

                _heading = value;
                OnPropertyChanged();
            }
        }

        public string Speed
        {
            get { return _speed; }
            set
            {
                if (value == _speed)
                    return;

                _speed = value;
                OnPropertyChanged();
            }
        }

        public string HeadingChange
        {
            get { return _headingChange; }
            set
            {
                if (value == _headingChange)
                    return;

                _headingChange = value;
                OnPropertyChanged();
            }
        }

        public string MoveDistance
        {
            get { return _moveDistance; }
            set
            {
                if (value == _moveDistance)
                    return;

                _moveDistance = value;
                OnPropertyChanged();
            }
        }

        public string CurrentHeading
        {
            get { return _currentHeading; }
            set
            {
                if (value == _currentHeading)
                    return;

                _currentHeading = value;
                OnPropertyChanged();
            }
        }

        public string CurrentSpeed
        {
            get { return _currentSpeed; }
            set
            {
                if (value == _currentSpeed)
                    return;

                _currentSpeed = value;
                OnPropertyChanged();
            }
        }

        public string CurrentLatitude
        {
            get { return _currentLatitude; }
            set
            {
                if (value == _currentLatitude)
                    return;

                _currentLatitude = value;
                OnPropertyChanged();
            }
        }

        public string CurrentLongitude
        {
            get { return _currentLongitude; }
            set
            {
                if (value == _currentLongitude)
                    return;

                _currentLongitude = value;
                OnPropertyChanged();
            }
        }

        //
        // Public commands
        //
        public RelayCommand RotateLeftCommand { get; private set; }
        public RelayCommand RotateRightCommand { get; private set; }
        public RelayCommand SetHeadingCommand { get; private set; }
        public RelayCommand StartCommand { get; private set; }
        public RelayCommand StopCommand { get; private set; }
        public RelayCommand SetCoordinatesCommand { get; private set; }
        public RelayCommand MoveToCommand { get; private set; }


        //
        // Protected methods
        //
        protected sealed override void WireCommands()
        {
            RotateLeftCommand = new RelayCommand(RotateLeft) { IsEnabled = true };
            RotateRightCommand = new RelayCommand(RotateRight) { IsEnabled = true };
            SetHeadingCommand = new RelayCommand(SetHeading) { IsEnabled = true };
            StartCommand = new RelayCommand(Start) { IsEnabled = true };
            StopCommand = new RelayCommand(Stop) { IsEnabled = true };
            SetCoordinatesCommand = new RelayCommand(SetCoordinates) { IsEnabled = true };
            MoveToCommand = new RelayCommand(MoveTo) { IsEnabled = true };
        }

        private void RotateLeft(object parameter)
        {
            try
            {
                // double.Parse uses the current culture. The negated value turns the heading left,
                // while RotateRight passes it unchanged.
                var change = double.Parse(HeadingChange);
                Simulator.ChangeHeading(-change);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        private void RotateRight(object parameter)
        {
            try
            {
                var change = double.Parse(HeadingChange);
                Simulator.ChangeHeading(change);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        private void SetHeading(object parameter)
        {
            try
            {
                var heading = double.Parse(Heading);
                Simulator.SetHeading(heading);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        private void Start(object parameter)
        {
            try
            {
                var speed = double.Parse(Speed);
                Simulator.Start(speed);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
            // These lines run after the catch, so the buttons swap even when parsing or starting
            // failed.
            StartButtonVisible = false;
            StopButtonVisible = true;
        }

        private void Stop(object parameter)
        {
            // There is no try block here, so an exception from Stop reaches the caller and the
            // buttons are not swapped.
            Simulator.Stop();
            StopButtonVisible = false;
            StartButtonVisible = true;
        }

        private void SetCoordinates(object parameter)
        {
            try
            {
                // Both values are parsed before the call, so one bad field cancels the whole
                // update. Longitude is passed first, as x.
                var longitude = double.Parse(Longitude);
                var latitude = double.Parse(Latitude);
                Simulator.SetCoordinates(longitude, latitude);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        private void MoveTo(object parameter)
        {
            try
            {
                var distance = double.Parse(MoveDistance);
                // The heading comes from the command parameter, which must be a string. Any other
                // type fails the cast and is reported by the catch.
                var heading = double.Parse((string)parameter);
                _simulator.MoveVector(heading, distance);
            }
            catch (Exception ex)
            {
                EFMessenger.ShowAndLogExceptions(ex);
            }
        }

        //
        // Public methods
        //
        public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e)
        {
            // Selecting this tool subscribes to the stop-GPS event, and any other tool
            // unsubscribes it.
            if (e.CurrentTool == EFTools.SimulatorTool)
                SetTool();
            else
                UnsetTool();
        }
        public override void EFEventManager_evConfigLoaded(object sender, EventArgs e)
        {
            if (ConfigManager.GPSSettings != null)
            {
                double? latitude = ConfigManager.GPSSettings.SimulatorStartLatitude;
                double? longitude = ConfigManager.GPSSettings.SimulatorStartLongitude;

                // The SimulatorStart values are nullable doubles; a missing value turns into an
                // empty string. When GPSSettings is null, the defaults set earlier stay in place.
                Latitude = ConfigManager.GPSSettings.SimulatorStartLatitude.ToString();
                Longitude = ConfigManager.GPSSettings.SimulatorStartLongitude.ToString();
            }
        }
        public void EFEventManager_evSimulatorLoaded(object sender, EventArgs e)
        {
            _simulatorLoaded = true;
            _gpsActive = true;
            // Polling starts here because before this point Simulator has no loaded data source to
            // read.
            _positionPollTimer.Start();
            UpdateSimulatorVisible();
        }
        private void OnStopGPS(object sender, EventArgs e)
        {
            _gpsActive = false;
            _positionPollTimer.Stop();
            // Stop(null) stops the simulator and resets the buttons to the Start state.
            Stop(null);
            UpdateSimulatorVisible();
        }
        private void UpdateSimulatorVisible()
        {
            OnPropertyChanged(nameof(SimulatorVisible));
        }
        private void PollTimer_Tick(object sender, EventArgs e)
        {
            // Each tick reads the location again and writes the four display properties, which
            // raise notices only when their text changes.
            Location loc = Simulator.CurrentLocation;
            CurrentHeading = loc.Course.ToString();
            CurrentSpeed = loc.Velocity.ToString();

            // X is used as longitude and Y as latitude, each rounded to 5 decimals, so
            // -117.1956789 shows as -117.19568.
            var d = Math.Round(loc.Position.X, 5);
            CurrentLongitude = d.ToString();

            d = Math.Round(loc.Position.Y, 5);
            CurrentLatitude = d.ToString();
        }
        /// <summary>
        /// Map tool changes get no response from this view model.
        /// </summary>
        public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e)
        {

        }
        public override void SetTool()
        {
            // Calls to SetTool and UnsetTool must stay paired, because two SetTool calls in a row
            // would subscribe OnStopGPS twice and run it twice for each event.
            EFEventManager.evStopGPS += OnStopGPS;
        }
        public override void UnsetTool()
        {
            EFEventManager.evStopGPS -= OnStopGPS;
        }
    }
}
