// The host's part of Android for the app on this machine: it starts the activity the app marks
// MainLauncher (or hands a link to the activity that takes it), puts the app's drawables in the
// device folder, runs the main thread, serves the portal settings file, and stands in for the
// screen (Screen.cs).
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.OS;

namespace Android.Launcher
{
    public static class Program
    {
        /// <summary>
        /// Options: --device DIR names the device folder (storage, preferences, logs);
        /// --intent URI hands a link to the app. Commands are read from standard input.
        /// </summary>
        public static int Main(string[] args)
        {
            string device = Path.Combine(Directory.GetCurrentDirectory(), "device");
            string intent = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--device")
                    device = Path.GetFullPath(args[i + 1]);
                else if (args[i] == "--intent")
                    intent = args[i + 1];
            }

            ActivityThread.DeviceFolder = device;
            // The app's drawables come with it, as an installed app's do.
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "drawable")))
                File.Copy(file, Path.Combine(ActivityThread.Folder("drawable"), Path.GetFileName(file)), true);
            Screen.Output = Console.Out;
            Console.SetOut(Console.Error);
            PortalServer.Start(Path.Combine(AppContext.BaseDirectory, "portal"));
            Looper.PrepareMainLooper();
            Screen.Attach();
            var app = typeof(CyroRex.App).Assembly;
            if (intent == null)
                ActivityThread.Launch(app);
            else
                ActivityThread.View(app, Android.Net.Uri.Parse(intent));

            new Thread(ReadCommands) { IsBackground = true, Name = "input" }.Start();
            Looper.Loop();
            return 0;
        }

        /// <summary>Each line is one command, run on the main thread; the screen is shown once the app has settled.</summary>
        static void ReadCommands()
        {
            Thread.Sleep(Screen.SettleMilliseconds);
            Post(Screen.Print);
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                string command = line.Trim();
                if (command.Length == 0)
                    continue;
                if (command == "quit")
                    break;
                Post(() => Screen.Run(command));
                Thread.Sleep(Screen.SettleMilliseconds);
                Post(Screen.Print);
            }
            Looper.MainLooper.Quit();
        }

        static void Post(Action action)
        {
            using (var done = new ManualResetEventSlim())
            {
                new Handler(Looper.MainLooper).Post(() =>
                {
                    try
                    {
                        action();
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
        }
    }
}
