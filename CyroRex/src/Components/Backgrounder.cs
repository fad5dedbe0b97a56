/*
 * Lazily created single instance that registers the download checker with the background
 * aggregator service and starts or stops that service.
 */
using CyroRex.Interfaces;
using Matcha.BackgroundService;

namespace CyroRex.Components
{
    public class Backgrounder
    {
        #region Privates

        private static Backgrounder _Instance;

        #endregion

        #region Properties

        public static Backgrounder Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new Backgrounder();
                }

                return _Instance;
            }
        }

        #endregion

        #region Constructor

        /// <summary>
        /// The private constructor leaves Instance as the only way to obtain an object.
        /// </summary>
        private Backgrounder()
        {
        }

        #endregion

        #region Public Methods

        public void StartBackgroundOperations()
        {
            // The interval comes from ConfigManager.DownloadToolSettings, so those settings must
            // be loaded before the factory runs, or reading the interval throws.
            BackgroundAggregatorService.Add<BackgroundDownloadChecker>(() => new BackgroundDownloadChecker(ConfigManager.DownloadToolSettings.CheckForUpdatesIntervalSeconds));
            BackgroundAggregatorService.StartBackgroundService();
        }

        public void StopBackgroundOperations()
        {
            BackgroundAggregatorService.StopBackgroundService();
        }

        #endregion
    }
}
