/*
 * Fetches the log entries from LogManager once when constructed and shows one entry at a time,
 * with back and forward commands moving through them and stopping at either end. Along with the
 * shown text it exposes a 1-based position and the total count, both 0 when there are no entries,
 * and copies the screen size into the window dimensions. The tool and configuration event
 * overrides do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyroRex.Components;
using CyroRex.Models;
using CyroRex.Commanding;
using CyroRex.Utils;
using CyroRex.Events;
using Esri.ArcGISRuntime.Geometry;
using CyroRex.Logging;

namespace CyroRex.ViewModels
{
    public class LogViewModel : ViewModelBase
    {
        /// <summary>
        /// LoadLogFile is async void, so the constructor returns before the logs arrive and LogList
        /// stays null until they do; the navigation commands check for that.
        /// </summary>
        public LogViewModel()
        : base("")
        {
            WindowHeight = ApplicationManager.screenHeight;
            WindowWidth = ApplicationManager.screenWidth;
            WireCommands();
            LoadLogFile();
        }

        /// <summary>
        /// Zero-based index of the shown entry, kept between 0 and Count - 1 by the navigation
        /// methods; CurrentLogIndex shows it plus one.
        /// </summary>
        private int LogIndex;

        private IList<string> _logList;
        public IList<string> LogList
        {
            get
            {
                return _logList;
            }
            set
            {
                if (_logList != value)
                {
                    _logList = value;
                    OnPropertyChanged("LogList");
                }
            }
        }

        private string _currentLog;
        public string CurrentLog
        {
            get
            {
                return _currentLog;
            }
            set
            {
                if (_currentLog != value)
                {
                    _currentLog = value;
                    OnPropertyChanged("CurrentLog");
                }
            }
        }

        private double _windowHeight;
        public double WindowHeight
        {
            get
            {
                return _windowHeight;
            }
            set
            {
                if (_windowHeight != value)
                {
                    _windowHeight = value;
                    OnPropertyChanged("WindowHeight");
                }
            }
        }

        private double _windowWidth;
        public double WindowWidth
        {
            get
            {
                return _windowWidth;
            }
            set
            {
                if (_windowWidth != value)
                {
                    _windowWidth = value;
                    OnPropertyChanged("WindowWidth");
                }
            }
        }

        private int _currentLogIndex;

        public int CurrentLogIndex
        {
            get { return _currentLogIndex; }
            set
            {
                if (_currentLogIndex != value)
                {
                    _currentLogIndex = value;
                    OnPropertyChanged("CurrentLogIndex");
                }
            }
        }

        private int _totalLogCount;

        public int TotalLogCount
        {
            get { return _totalLogCount; }
            set
            {
                if (_totalLogCount != value)
                {
                    _totalLogCount = value;
                    OnPropertyChanged("TotalLogCount");
                }
            }
        }

        public RelayCommand GoBackCommand { get; private set; }
        public RelayCommand GoForwardCommand { get; private set; }
        
        void WireCommands()
        {
            GoBackCommand = new RelayCommand(param => GoBack(param))
            {
                IsEnabled = true
            };
            GoForwardCommand = new RelayCommand(param => GoForward(param))
            {
                IsEnabled = true
            };
        }

        /// <summary>
        /// With three entries this shows LogList[0], position 1 and total 3; with none it shows "No
        /// Logs Found!" with position and total 0.
        /// </summary>
        private async void LoadLogFile()
        {
            LogList = await LogManager.GetLogs();
            CurrentLog = LogList.Any() ? LogList[LogIndex] : "No Logs Found!";
            CurrentLogIndex = LogList.Count > 0 ? LogIndex+1 : 0;
            TotalLogCount = LogList.Count > 0 ? LogList.Count : 0;
        }

        /// <summary>
        /// Does nothing until logs are loaded and non-empty; at the first entry the index stays 0,
        /// so with three entries it keeps showing position 1 of 3.
        /// </summary>
        private void GoBack(object parameter)
        {
            if (LogList == null || !LogList.Any()) return;
            if (LogIndex > 0)
            {
                LogIndex--;
            }
            CurrentLog = LogList.Any() ? LogList[LogIndex] : "No Logs Found!";
            CurrentLogIndex = LogList.Count > 0 ? LogIndex + 1 : 0;
            TotalLogCount = LogList.Count > 0 ? LogList.Count : 0;
        }

        /// <summary>
        /// Stops at the last entry: with three entries at index 2 the index stays 2 and the display
        /// stays at position 3 of 3.
        /// </summary>
        private void GoForward(object parameter)
        {
            if (LogList == null || !LogList.Any()) return;
            if (LogIndex < LogList.Count-1)
            {
                LogIndex++;
            }
            CurrentLog = LogList.Any() ? LogList[LogIndex] : "No Logs Found!";
            CurrentLogIndex = LogList.Count > 0 ? LogIndex + 1 : 0;
            TotalLogCount = LogList.Count > 0 ? LogList.Count : 0;
        }

        /// <summary>
        /// Log viewing doesn't react to configuration loads or tool changes, so these overrides and
        /// the tool set/unset hooks are left empty.
        /// </summary>
        public override void EFEventManager_evConfigLoaded(object sender, EventArgs e)
        {
        }

        public override void EFEventManager_evEFToolChanged(object sender, EFToolChangedEventArgs e)
        {
        }

        public override void EFEventManager_evMapToolChanged(object sender, EFMapToolChangedEventArgs e)
        {
        }

        public override void SetTool() { }

        public override void UnsetTool() { }

    }
}
