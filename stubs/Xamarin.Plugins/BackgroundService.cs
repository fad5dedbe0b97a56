// Stand-in for Matcha.BackgroundService: the background service runs each registered periodic
// task on its own timer, one run at a time, for as long as the task asks to go on.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Matcha.BackgroundService
{
    public interface IPeriodicTask
    {
        TimeSpan Interval { get; }

        /// <summary>Runs the task once; false ends its schedule.</summary>
        Task<bool> StartJob();
    }

    public static class BackgroundAggregatorService
    {
        static readonly object gate = new object();
        static readonly Dictionary<Type, Func<IPeriodicTask>> registered = new Dictionary<Type, Func<IPeriodicTask>>();
        static CancellationTokenSource running;

        /// <summary>Registers the task of a type, replacing an earlier registration of the same type.</summary>
        public static void Add<T>(Func<T> createTask) where T : IPeriodicTask
        {
            lock (gate)
                registered[typeof(T)] = () => createTask();
        }

        public static void StartBackgroundService()
        {
            lock (gate)
            {
                if (Droid.BackgroundAggregator.Context == null)
                    throw new InvalidOperationException("BackgroundAggregator.Init must be called before the background service starts.");
                if (running != null)
                    return;
                running = new CancellationTokenSource();
                foreach (var create in registered.Values)
                    Schedule(create(), running.Token);
            }
        }

        public static void StopBackgroundService()
        {
            lock (gate)
            {
                running?.Cancel();
                running = null;
            }
        }

        static void Schedule(IPeriodicTask task, CancellationToken token)
        {
            Task.Run(async () =>
            {
                try
                {
                    bool goOn = true;
                    while (goOn && await Wait(task.Interval, token).ConfigureAwait(false))
                        goOn = await task.StartJob().ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    Android.Util.Log.Error("BackgroundService", task.GetType().Name + " stopped: " + exception);
                }
            });
        }

        /// <summary>Waits one interval; false when the service stopped meanwhile.</summary>
        static async Task<bool> Wait(TimeSpan interval, CancellationToken token)
        {
            try
            {
                await Task.Delay(interval, token).ConfigureAwait(false);
                return true;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }
    }
}

namespace Matcha.BackgroundService.Droid
{
    public static class BackgroundAggregator
    {
        internal static Android.Content.Context Context { get; private set; }

        /// <summary>Gives the background service the context it runs in.</summary>
        public static void Init(Android.App.Activity activity)
        {
            Context = activity;
        }
    }
}
