// Stand-in for Android.OS: the main looper and its handlers, bundles, build facts and storage of this host.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Android.OS
{
    public interface IBinder : Android.Runtime.IJavaObject
    {
    }

    public class Bundle : Java.Lang.Object
    {
    }

    /// <summary>
    /// The main thread's message queue. The host prepares it on its own main thread and runs
    /// <see cref="Loop"/>; when no host has done so, a plain background thread runs it.
    /// </summary>
    public sealed class Looper : Java.Lang.Object
    {
        static Looper mainLooper;
        static readonly object gate = new object();
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        Looper()
        {
        }

        public Java.Lang.Thread Thread { get; private set; }

        public static Looper MainLooper
        {
            get
            {
                lock (gate)
                {
                    if (mainLooper == null)
                    {
                        var looper = new Looper();
                        var thread = new System.Threading.Thread(() => Run(looper)) { IsBackground = true, Name = "main" };
                        looper.Thread = Java.Lang.Thread.ForThread(thread);
                        mainLooper = looper;
                        thread.Start();
                    }
                    return mainLooper;
                }
            }
        }

        public static void PrepareMainLooper()
        {
            lock (gate)
            {
                if (mainLooper != null)
                    throw new InvalidOperationException("The main Looper has already been prepared.");
                mainLooper = new Looper { Thread = Java.Lang.Thread.CurrentThread() };
            }
        }

        /// <summary>Runs the main queue on the calling thread until <see cref="Quit"/>.</summary>
        public static void Loop()
        {
            Run(mainLooper);
        }

        static void Run(Looper looper)
        {
            SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(looper));
            foreach (var action in looper.queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    // An exception from a posted action is logged and the loop goes on, where on
                    // Android it ends the main thread and the app.
                    Android.Util.Log.Error("Looper", exception.ToString());
                }
            }
        }

        public void Quit()
        {
            // Actions already queued still run before the loop ends here, while Android's quit
            // drops the messages still pending.
            queue.CompleteAdding();
        }

        internal bool Post(Action action)
        {
            if (queue.IsAddingCompleted)
                return false;
            queue.Add(action);
            return true;
        }

        internal bool IsCurrentThread => Thread == Java.Lang.Thread.CurrentThread();

        sealed class LooperSynchronizationContext : SynchronizationContext
        {
            readonly Looper looper;

            public LooperSynchronizationContext(Looper looper)
            {
                this.looper = looper;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                looper.Post(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (looper.IsCurrentThread)
                {
                    d(state);
                    return;
                }
                using (var done = new ManualResetEventSlim())
                {
                    looper.Post(() => { try { d(state); } finally { done.Set(); } });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy()
            {
                return new LooperSynchronizationContext(looper);
            }
        }
    }

    public class Handler : Java.Lang.Object
    {
        readonly Looper looper;

        public Handler(Looper looper)
        {
            this.looper = looper;
        }

        public bool Post(Action action)
        {
            return looper.Post(action);
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            System.Threading.Tasks.Task.Delay(TimeSpan.FromMilliseconds(delayMillis)).ContinueWith(t => looper.Post(action));
            // Gives true even when the looper has quit and the action will be dropped, unlike
            // Android, which then returns false.
            return true;
        }
    }

    public enum BuildVersionCodes
    {
        Lollipop = 21,
        M = 23,
        N = 24,
        O = 26,
        P = 28,
        Q = 29
    }

    public static class Build
    {
        public static string Model => "generic";

        public static string Device => System.Environment.MachineName;

        public static string Manufacturer => "generic";

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Q;

            public static string Release => "10";
        }
    }

    /// <summary>Sizes of the file system that holds a path, read from this host.</summary>
    public class StatFs : Java.Lang.Object
    {
        /// <summary>
        /// Fixed here, while Android reports the block size of the file system itself.
        /// </summary>
        const long BlockSize = 4096;
        readonly DriveInfo drive;

        public StatFs(string path)
        {
            drive = new DriveInfo(Path.GetFullPath(path));
        }

        public long BlockSizeLong => BlockSize;

        public long BlockCountLong => drive.TotalSize / BlockSize;

        public long AvailableBlocksLong => drive.AvailableFreeSpace / BlockSize;

        public long FreeBlocksLong => drive.TotalFreeSpace / BlockSize;
    }

    /// <summary>The device's storage: folders under the device folder that the host names.</summary>
    public static class Environment
    {
        public const string MediaMounted = "mounted";

        public static Java.IO.File ExternalStorageDirectory => new Java.IO.File(Android.App.ActivityThread.Folder("sdcard"));

        public static string ExternalStorageState => MediaMounted;
    }
}
