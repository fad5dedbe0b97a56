// Stand-in for Android.App and Android.Content: activities, intents and the context, with
// ActivityThread as the host's part (it starts activities the way Android's activity manager does).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.OS;

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags
    {
        ClearTop = 0x04000000,
        NewTask = 0x10000000,
        ClearWhenTaskReset = 0x00080000,
        SingleTop = 0x20000000
    }

    public enum FileCreationMode
    {
        Private = 0
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionMain = "android.intent.action.MAIN";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        /// <summary>
        /// The context argument is ignored here and only the type is kept, whereas Android takes
        /// the package name from that context to build the component.
        /// </summary>
        public Intent(Context packageContext, Type type)
        {
            Component = type;
        }

        internal Type Component { get; }

        public string Action { get; set; }

        public Android.Net.Uri Data { get; set; }

        public string Type { get; private set; }

        public ActivityFlags Flags { get; private set; }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public override string ToString()
        {
            return $"Intent {{ act={Action} dat={Data} typ={Type} cmp={Component?.FullName} }}";
        }
    }

    public interface ISharedPreferences : Android.Runtime.IJavaObject
    {
        int GetInt(string key, int defValue);

        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor : Android.Runtime.IJavaObject
    {
        ISharedPreferencesEditor PutInt(string key, int value);

        bool Commit();
    }

    public abstract class Context : Java.Lang.Object
    {
        public const string WindowService = "window";
        public const string InputMethodService = "input_method";
        public const string ActivityService = "activity";

        public virtual Looper MainLooper => Looper.MainLooper;

        public virtual Android.Content.Res.Resources Resources => Android.Content.Res.Resources.System;

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case WindowService:
                    return Android.Views.WindowManager.Instance;
                case InputMethodService:
                    return Android.Views.InputMethods.InputMethodManager.Instance;
                case ActivityService:
                    return new Android.App.ActivityManager();
                default:
                    return null;
            }
        }

        public virtual void StartActivity(Intent intent)
        {
            Android.App.ActivityThread.StartActivity(this, intent);
        }

        /// <summary>
        /// The mode is ignored, and the values are kept as key=value text lines rather than in
        /// Android's XML preferences file.
        /// </summary>
        public virtual ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            return new SharedPreferences(Path.Combine(Android.App.ActivityThread.Folder("shared_prefs"), name + ".txt"));
        }

        /// <summary>Shared preferences kept as key=value lines in a file of the device folder.</summary>
        sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences, ISharedPreferencesEditor
        {
            readonly string file;
            readonly Dictionary<string, string> values = new Dictionary<string, string>();

            public SharedPreferences(string file)
            {
                this.file = file;
                if (System.IO.File.Exists(file))
                {
                    foreach (var line in System.IO.File.ReadAllLines(file))
                    {
                        int split = line.IndexOf('=');
                        if (split > 0)
                            values[line.Substring(0, split)] = line.Substring(split + 1);
                    }
                }
            }

            /// <summary>
            /// A stored value that is not an integer gives the default here, whereas Android throws
            /// a ClassCastException.
            /// </summary>
            public int GetInt(string key, int defValue)
            {
                return values.TryGetValue(key, out var value) && int.TryParse(value, out var number) ? number : defValue;
            }

            /// <summary>
            /// The editor is the preferences object itself, so PutInt changes what GetInt returns
            /// at once, whereas Android buffers editor changes until Commit or Apply.
            /// </summary>
            public ISharedPreferencesEditor Edit()
            {
                return this;
            }

            public ISharedPreferencesEditor PutInt(string key, int value)
            {
                values[key] = value.ToString();
                return this;
            }

            public bool Commit()
            {
                System.IO.File.WriteAllLines(file, values.Select(v => v.Key + "=" + v.Value));
                return true;
            }
        }
    }

    public class ContextWrapper : Context
    {
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 0x0080,
        ScreenSize = 0x0400
    }

    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }
}

namespace Android.App
{
    using Android.Content;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Icon { get; set; }
        public string Label { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public bool Immersive { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
    }

    public class Application : ContextWrapper
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : ContextWrapper
    {
        public Intent Intent { get; set; }

        public Android.Views.Window Window { get; } = new Android.Views.Window();

        public Android.Views.View CurrentFocus => Window.DecorView.FindFocus();

        public bool IsFinishing { get; private set; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
        }

        public void RunOnUiThread(Action action)
        {
            if (MainLooper.IsCurrentThread)
                action();
            else
                new Handler(MainLooper).Post(action);
        }

        /// <summary>
        /// OnDestroy runs at once on the caller's thread, with no OnPause or OnStop first, whereas
        /// Android moves the activity through those callbacks later.
        /// </summary>
        public virtual void Finish()
        {
            if (IsFinishing)
                return;
            IsFinishing = true;
            ActivityThread.Finished(this);
            OnDestroy();
        }

        /// <summary>
        /// Only OnCreate and OnResume run, with no OnStart in between, whereas Android calls
        /// onCreate, onStart and then onResume.
        /// </summary>
        internal void PerformCreate(Bundle savedInstanceState)
        {
            OnCreate(savedInstanceState);
            OnResume();
        }
    }

    /// <summary>
    /// The host's part of Android: starts the activity an intent names on the main looper, keeps
    /// the back stack, and hands intents that name no activity of this app to whoever listens
    /// (the host shows them; there is no other app on this device).
    /// </summary>
    public static class ActivityThread
    {
        static readonly List<Activity> stack = new List<Activity>();
        static string deviceFolder;

        /// <summary>The device folder: storage, preferences and files live under it.</summary>
        public static string DeviceFolder
        {
            get => deviceFolder ?? (deviceFolder = Path.Combine(Path.GetTempPath(), "android-device"));
            set => deviceFolder = value;
        }

        public static event EventHandler<Activity> ActivityStarted;

        public static event EventHandler<Intent> IntentSent;

        public static Activity Current
        {
            get { lock (stack) return stack.LastOrDefault(); }
        }

        public static string Folder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(DeviceFolder, name)).FullName;
        }

        /// <summary>Starts the activity of the assembly marked MainLauncher, as the device's launcher does.</summary>
        public static void Launch(Assembly assembly, Android.Net.Uri data = null)
        {
            var launcher = assembly.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            StartActivity(null, new Intent(Intent.ActionMain) { Data = data }, launcher);
        }

        /// <summary>Hands a link to the activity whose intent filter takes its scheme.</summary>
        public static void View(Assembly assembly, Android.Net.Uri data)
        {
            var target = assembly.GetTypes().FirstOrDefault(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.DataScheme == data.Scheme));
            var intent = new Intent(Intent.ActionView, data);
            if (target == null)
                IntentSent?.Invoke(null, intent);
            else
                StartActivity(null, intent, target);
        }

        internal static void StartActivity(Context from, Intent intent)
        {
            if (intent.Component == null || !typeof(Activity).IsAssignableFrom(intent.Component))
                IntentSent?.Invoke(from, intent);
            else
                StartActivity(from, intent, intent.Component);
        }

        /// <summary>
        /// Intent flags such as ClearTop, SingleTop and NewTask are ignored, so every start makes a
        /// new instance on top of the stack.
        /// </summary>
        static void StartActivity(Context from, Intent intent, Type type)
        {
            new Handler(Looper.MainLooper).Post(() =>
            {
                var previous = Current;
                var activity = (Activity)Activator.CreateInstance(type);
                activity.Intent = intent;
                lock (stack)
                    stack.Add(activity);
                ActivityStarted?.Invoke(from, activity);
                activity.PerformCreate(null);
                if (previous != null && previous.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
                    previous.Finish();
            });
        }

        internal static void Finished(Activity activity)
        {
            lock (stack)
                stack.Remove(activity);
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly System.Uri uri;

        Uri(System.Uri uri)
        {
            this.uri = uri;
        }

        /// <summary>
        /// Only absolute URIs are accepted, and a malformed string throws UriFormatException,
        /// whereas Android's Uri.parse accepts relative strings and does not throw.
        /// </summary>
        public static Uri Parse(string uriString)
        {
            return new Uri(new System.Uri(uriString, UriKind.Absolute));
        }

        public static Uri FromFile(Java.IO.File file)
        {
            return new Uri(new System.Uri(file.AbsolutePath));
        }

        public string Scheme => uri.Scheme;

        public string Host => uri.Host;

        public string Path => System.Uri.UnescapeDataString(uri.AbsolutePath);

        public string Query => uri.Query.Length == 0 ? null : System.Uri.UnescapeDataString(uri.Query.Substring(1));

        public override string ToString()
        {
            return uri.OriginalString;
        }
    }
}
