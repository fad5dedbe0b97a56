/*
 * Runs actions on the Android main thread by posting them to a Handler bound to the main looper.
 */
using System;
using System.Threading.Tasks;
using Android.OS;

namespace Esri.ArcGISRuntime.Internal
{
    class Dispatcher
    {
        /// <summary>
        /// Posted actions run one at a time on the main thread, in the order they were posted.
        /// </summary>
        private static Handler _handler = new Handler(Looper.MainLooper);

        internal static void RunAsyncAction(Action a, bool highPriority = true)
        {
            _handler.Post(a);
        }

        /// <summary>
        /// Returns a task that completes with true after the action runs, or faults with the
        /// exception it threw.
        /// </summary>
        internal static Task InvokeAsync(Action a)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

            RunAsyncAction(() =>
            {
                try
                {
                    a.Invoke();
                    tcs.TrySetResult(true);
                }
                catch (Exception e)
                {
                    tcs.TrySetException(e);
                }
            });

            return tcs.Task;
        }
    }
}
