// Stand-in for ArcGIS Runtime's jobs: each runs its work once, in the background, and reports its
// status, progress and messages as it goes.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Esri.ArcGISRuntime.Tasks
{
    public enum JobStatus
    {
        NotStarted,
        Started,
        Succeeded,
        Failed
    }

    public sealed class JobMessage
    {
        internal JobMessage(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    /// <summary>Starts once; ends Succeeded when its work completes, Failed when the work throws or the job is cancelled.</summary>
    public abstract class Job
    {
        readonly object gate = new object();
        readonly List<JobMessage> messages = new List<JobMessage>();

        private protected Job()
        {
        }

        public JobStatus Status { get; private set; } = JobStatus.NotStarted;

        public int Progress { get; private set; }

        public Exception Error { get; private set; }

        public IReadOnlyList<JobMessage> Messages
        {
            get
            {
                lock (gate)
                    return messages.ToArray();
            }
        }

        public event EventHandler<EventArgs> JobChanged;

        public event EventHandler<EventArgs> ProgressChanged;

        /// <summary>Starts the work; false if the job has already started.</summary>
        public bool Start()
        {
            lock (gate)
            {
                if (Status != JobStatus.NotStarted)
                    return false;
                Status = JobStatus.Started;
                messages.Add(new JobMessage("Job started."));
            }
            JobChanged?.Invoke(this, EventArgs.Empty);
            Task.Run(RunAsync).ContinueWith(run => End(run.Exception?.GetBaseException()), TaskScheduler.Default);
            return true;
        }

        /// <summary>Ends a running job as failed; false if it is not running.</summary>
        public bool Cancel()
        {
            return End(new TaskCanceledException("The job was cancelled."));
        }

        /// <summary>The job's work; an exception fails the job.</summary>
        private protected abstract Task RunAsync();

        /// <summary>Called once the job has ended, with <see cref="Status"/> and <see cref="Error"/> set.</summary>
        private protected abstract void OnEnded();

        bool End(Exception error)
        {
            lock (gate)
            {
                if (Status != JobStatus.Started)
                    return false;
                Error = error;
                Status = error == null ? JobStatus.Succeeded : JobStatus.Failed;
                if (error == null)
                    Progress = 100;
                messages.Add(new JobMessage(error == null ? "Job succeeded." : "Job failed: " + error.Message));
            }
            if (error == null)
                ProgressChanged?.Invoke(this, EventArgs.Empty);
            JobChanged?.Invoke(this, EventArgs.Empty);
            OnEnded();
            return true;
        }
    }

    public abstract class Job<T> : Job
    {
        readonly TaskCompletionSource<T> result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        T value;

        private protected Job()
        {
        }

        /// <summary>The job's result once it has ended; starts the job if it has not started.</summary>
        public Task<T> GetResultAsync()
        {
            Start();
            return result.Task;
        }

        private protected abstract Task<T> WorkAsync();

        private protected override async Task RunAsync()
        {
            value = await WorkAsync().ConfigureAwait(false);
        }

        private protected override void OnEnded()
        {
            if (Status == JobStatus.Succeeded)
                result.TrySetResult(value);
            else
                result.TrySetException(Error);
        }
    }
}
