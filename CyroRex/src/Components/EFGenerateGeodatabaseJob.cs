using System;
using Esri.ArcGISRuntime.Security;
using Esri.ArcGISRuntime.Tasks;
using Esri.ArcGISRuntime.Tasks.Offline;

namespace CyroRex.Components
{
    /// <summary>
    /// The job that generates a geodatabase through a sync task, with what the download of its
    /// result needs: the credential kind the task used and, on the integrated Windows path, a
    /// token. Its events are raised with this job as the sender.
    /// </summary>
    public class EFGenerateGeodatabaseJob
    {
        private readonly GenerateGeodatabaseJob _generateGeodatabaseJob;
        private readonly GeodatabaseSyncTask _syncTask;

        public EFGenerateGeodatabaseJob(GeodatabaseSyncTask syncTask, GenerateGeodatabaseParameters generateGeodatabaseParameters, string geodatabasePath)
        {
            _syncTask = syncTask;
            _generateGeodatabaseJob = syncTask.GenerateGeodatabase(generateGeodatabaseParameters, geodatabasePath);
            _generateGeodatabaseJob.JobChanged += (sender, e) => JobChanged?.Invoke(this, e);
            _generateGeodatabaseJob.ProgressChanged += (sender, e) => ProgressChanged?.Invoke(this, e);
        }

        public event EventHandler<EventArgs> JobChanged;

        public event EventHandler<EventArgs> ProgressChanged;

        public JobStatus Status => _generateGeodatabaseJob.Status;

        public int Progress => _generateGeodatabaseJob.Progress;

        public Exception Error => _generateGeodatabaseJob.Error;

        /// <summary>
        /// The token handed over for the download on the integrated Windows path; null elsewhere.
        /// </summary>
        public string PossibleToken { get; private set; }

        /// <summary>
        /// True when the sync task was created with a network credential, so the download of the
        /// result needs one too.
        /// </summary>
        public bool UsedNetworkCredential => _syncTask.Credential is ArcGISNetworkCredential;

        public void SetPossibleToken(string possibleToken)
        {
            PossibleToken = possibleToken;
        }

        public bool Start()
        {
            return _generateGeodatabaseJob.Start();
        }

        public bool Cancel()
        {
            return _generateGeodatabaseJob.Cancel();
        }

        public string ToJson()
        {
            return _generateGeodatabaseJob.ToJson();
        }
    }
}
