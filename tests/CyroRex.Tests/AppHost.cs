// Starts the app once for the test run as the start command does (the launcher's Main on a thread
// of its own, with a device folder of its own, its log in console.log there), and runs test code on
// the app's main thread.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using CyroRex.Components;
using CyroRex.Security.Managers;
using Android.Launcher;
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
        static bool configLoaded;
        [ThreadStatic]
        static bool onMain;

        public static string DeviceFolder { get; } = Path.Combine(Path.GetTempPath(), "cyrorex-tests-" + Guid.NewGuid().ToString("N"));

        static TextWriter Start()
        {
            var output = TextWriter.Synchronized(new StringWriter());
            Console.SetOut(output);
            Directory.CreateDirectory(DeviceFolder);
            Console.SetError(TextWriter.Synchronized(new StreamWriter(Path.Combine(DeviceFolder, "console.log")) { AutoFlush = true }));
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
            if (onMain)
                return function();
            T result = default;
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                new Handler(Looper.MainLooper).Post(() =>
                {
                    try
                    {
                        onMain = true;
                        result = function();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    finally
                    {
                        onMain = false;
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

        /// <summary>Runs the task the function starts on the main thread, and waits for it to end.</summary>
        public static void OnMainAsync(Func<Task> function, int milliseconds = 60000)
        {
            var task = OnMain(function);
            if (!task.Wait(milliseconds))
                throw new TimeoutException("The task did not end");
        }

        /// <summary>
        /// Behind sign-in: sets the session a sign-in leaves, then loads the configuration the portal
        /// hands over (the launcher's portal/ApplicationConfig.xml, put where the app prefers it to
        /// the downloaded one) as the app does once signed in.
        /// </summary>
        public static void LoadConfig()
        {
            lock (screen)
            {
                if (configLoaded)
                    return;
                configLoaded = true;
                OnMain(() =>
                {
                    // What a sign-in leaves behind: the session, the user and the portal group.
                    ApplicationManager.LoadAppSettings();
                    var settings = ApplicationManager.AppSetts;
                    ApplicationManager.SessionManager = new SessionManager(settings.ServiceUri, settings.ClientId, settings.RedirectUri, settings.SaveCredentials, settings.PersistSession, settings.TokenLifetime, settings.RefreshTokenFile, settings.ArcGISLicenseFile, settings.UserDetailsFile, settings.IsIntegratedWindowsAuthentication);
                    ApplicationManager.GlobalUserId = "crew1";
                    ApplicationManager.SelectedPortalGroupId = "group1";
                });
                File.Copy(Path.Combine(AppContext.BaseDirectory, "portal", "ApplicationConfig.xml"), Path.Combine(ApplicationManager.DocumentsDirectory, "ApplicationConfig.debug.xml"), true);
                OnMain(() => new ConfigManager(ApplicationManager.AppSetts));
                Assert.True(ConfigManager.ConfigLoaded);
                OnMainAsync(ConfigManager.PostAuthenticationConfiguration);
            }
        }

        /// <summary>Carries out a user's command (tap, type, pick, maptap, answer, back) as the launcher does.</summary>
        public static void Do(string command)
        {
            OnMain(() => Screen.Run(command));
        }

        /// <summary>What the screen shows now, as the launcher prints it.</summary>
        public static string Show()
        {
            return OnMain(() =>
            {
                var printed = new StringWriter();
                var output = Screen.Output;
                Screen.Output = printed;
                try
                {
                    Screen.Print();
                }
                finally
                {
                    Screen.Output = output;
                }
                return printed.ToString();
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
