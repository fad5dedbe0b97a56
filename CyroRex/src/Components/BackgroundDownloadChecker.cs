/*
 * Periodic job that asks ApplicationManager's download tool to check for updates, catching every
 * exception so a failed check ends quietly.
 */
using CyroRex.ViewModels;
using Matcha.BackgroundService;
using System;
using System.Threading.Tasks;

namespace CyroRex.Components
{
    public class BackgroundDownloadChecker : IPeriodicTask
    {
        #region Constructor

        public BackgroundDownloadChecker(int seconds)
        {
            Interval = TimeSpan.FromSeconds(seconds);
        }

        #endregion

        #region Public Method Overrides

        public TimeSpan Interval { get; set; }

        public async Task<bool> StartJob()
        {
            try
            {
                // DownloadTool must already be set; if it is still null, the resulting exception
                // is swallowed like any other.
                await ApplicationManager.DownloadTool.CheckForUpdates();
            }
            catch (Exception)
            {
                // Eat all errors, we don't want this to mess up other app functions.
            }

            return true;
        }

        #endregion
    }
}
