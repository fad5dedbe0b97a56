/*
 * Gives a tick timer whose Tick handlers run on the Android main thread. The underlying
 * System.Timers.Timer fires on a background thread. Each elapse is re-posted through Dispatcher.
 * Start wires up the elapse handler the first time it is called. After Dispose, the properties
 * read as zero and false, and Start, Stop and the setters do nothing.
 */
using System;

// Explicitly pick the System.Timers Timer.
using Timer = System.Timers.Timer;

namespace Esri.ArcGISRuntime.Internal
{
    // Simple timer class that mimics the PCL behaviors used by the SDK.
    internal class DispatcherTimer : IDisposable
    {
        private Timer _timer;
        private bool _isInitialized;

        /// <summary>
        /// Reads and writes the underlying timer's interval directly, converting between
        /// milliseconds and TimeSpan.
        /// </summary>
        public TimeSpan Interval
        {
            get
            {
                if (_timer == null)
                    return TimeSpan.Zero;

                return TimeSpan.FromMilliseconds(_timer.Interval);
            }
            set
            {
                if (_timer != null)
                    _timer.Interval = value.TotalMilliseconds;
            }
        }

        public bool IsEnabled
        {
            get
            {
                return _timer != null ? _timer.Enabled : false;
            }
            set
            {
                if (_timer != null)
                    _timer.Enabled = value;
            }
        }

        public DispatcherTimer()
        {
            _timer = new Timer();
            // AutoReset keeps the timer firing at each interval until it is stopped, rather than
            // once.
            _timer.AutoReset = true;
            _isInitialized = false;
        }

        public event EventHandler Tick;

        public void Start()
        {
            if (_timer == null)
                return;

            // The guard stops repeated Start calls from attaching Timer_Elapsed again, which would
            // raise Tick more than once per interval.
            if (!_isInitialized)
            {
                _timer.Interval = Interval.TotalMilliseconds;
                _timer.Elapsed += Timer_Elapsed;
                _isInitialized = true;
            }

            _timer.Start();
        }

        public void Stop()
        {
            if (_timer != null)
            {
                _timer.Stop();
            }
        }

        private void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Handlers are read once here, so the posted callback invokes the handlers that were
            // attached when the timer elapsed.
            EventHandler tick = Tick;
            if (tick != null)
            {
                Dispatcher.RunAsyncAction(() =>
                {
                    // Ticks that were queued before Stop or Dispose are dropped. Once disposed,
                    // _timer is null here and the tick is skipped.
                    Timer timer = _timer;
                    if (tick != null && timer != null && timer.Enabled)
                    {
                        tick(sender, e);
                    }

                });

            }
        }

        public void Dispose()
        {
            if (_timer != null)
            {
                if (_timer.Enabled)
                    _timer.Stop();
                // Detaches the handler only if Start attached it.
                if (_isInitialized)
                    _timer.Elapsed -= Timer_Elapsed;
                _timer.Dispose();
                _timer = null;
            }
        }
    }
}
