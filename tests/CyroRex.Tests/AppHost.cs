// Starts the app once for the test run as the start command does (the launcher's Main on a thread
// of its own, with a device folder of its own), and runs test code on the app's main thread.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using Android.OS;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyroRex.Tests
{
    public static class AppHost
    {
        static readonly Lazy<TextWriter> screen = new Lazy<TextWriter>(Start);
        static AnonymousPipeServerStream input;

        public static string DeviceFolder { get; } = Path.Combine(Path.GetTempPath(), "cyrorex-tests-" + Guid.NewGuid().ToString("N"));

        static TextWriter Start()
        {
            var output = TextWriter.Synchronized(new StringWriter());
            Console.SetOut(output);
            input = new AnonymousPipeServerStream(PipeDirection.Out);
            Console.SetIn(new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, input.ClientSafePipeHandle)));
            new Thread(() => global::Android.Launcher.Program.Main(new[] { "--device", DeviceFolder })) { IsBackground = true, Name = "main" }.Start();
            if (!SpinWait.SpinUntil(() => Application.Current?.MainPage != null, 60000))
                throw new TimeoutException("The app did not show a page");
            return output;
        }

        /// <summary>Runs the function on the app's main thread and hands back its result or its exception.</summary>
        public static T OnMain<T>(Func<T> function)
        {
            _ = screen.Value;
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                new Handler(Looper.MainLooper).Post(() =>
                {
                    try
                    {
                        result = function();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                if (!done.Wait(60000))
                    throw new TimeoutException("The main thread did not answer");
            }
            if (error != null)
                throw new AggregateException(error);
            return result;
        }

        public static void OnMain(Action action)
        {
            OnMain(() =>
            {
                action();
                return true;
            });
        }

        /// <summary>Waits until the condition, checked on the main thread, holds.</summary>
        public static void Until(Func<bool> condition, int milliseconds = 30000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!OnMain(condition))
            {
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("The app did not reach the state awaited");
                Thread.Sleep(100);
            }
        }
    }
}
