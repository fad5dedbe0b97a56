// Stand-in for Xamarin.Essentials on this host: preferences and secure storage in files of the
// device folder, the main thread on the main looper, connectivity from this machine's network
// interfaces, and links, shares and speech handed to the host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Android.App;
using Android.Content;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static Activity CurrentActivity => ActivityThread.Current;

        /// <summary>Nothing to set up on this host: the device folder and main looper serve every call.</summary>
        public static void Init(Activity activity, Android.OS.Bundle bundle)
        {
        }
    }

    /// <summary>Key-value pairs kept as JSON in a file of the device folder.</summary>
    sealed class KeyValueFile
    {
        readonly string path;
        readonly object gate = new object();

        public KeyValueFile(string name)
        {
            path = Path.Combine(ActivityThread.Folder("shared_prefs"), name);
        }

        Dictionary<string, string> Read()
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
        }

        public string Get(string key)
        {
            lock (gate)
                return Read().TryGetValue(key, out var value) ? value : null;
        }

        public void Set(string key, string value)
        {
            lock (gate)
            {
                var values = Read();
                if (value == null)
                    values.Remove(key);
                else
                    values[key] = value;
                File.WriteAllText(path, JsonSerializer.Serialize(values));
            }
        }
    }

    public static class Preferences
    {
        static readonly KeyValueFile file = new KeyValueFile("preferences.json");

        public static string Get(string key, string defaultValue)
        {
            return file.Get(key) ?? defaultValue;
        }

        public static void Set(string key, string value)
        {
            file.Set(key, value);
        }

        public static DateTime Get(string key, DateTime defaultValue)
        {
            string value = file.Get(key);
            return value == null ? defaultValue : DateTime.FromBinary(long.Parse(value));
        }

        public static void Set(string key, DateTime value)
        {
            file.Set(key, value.ToBinary().ToString());
        }
    }

    public static class SecureStorage
    {
        static readonly KeyValueFile file = new KeyValueFile("secure_storage.json");

        public static Task<string> GetAsync(string key)
        {
            return Task.FromResult(file.Get(key));
        }

        /// <summary>
        /// SetAsync with a null value removes the key here, where Xamarin.Essentials throws an
        /// ArgumentNullException. Values are also written unchanged into the JSON file, while
        /// Xamarin.Essentials encrypts them with a key kept in the Android keystore.
        /// </summary>
        public static Task SetAsync(string key, string value)
        {
            file.Set(key, value);
            return Task.CompletedTask;
        }
    }

    public enum ConnectionProfile
    {
        Unknown = 0,
        Bluetooth = 1,
        Cellular = 2,
        Ethernet = 3,
        WiFi = 4
    }

    public static class Connectivity
    {
        /// <summary>The kinds of this machine's network interfaces that are up, loopback aside.</summary>
        public static IEnumerable<ConnectionProfile> ConnectionProfiles =>
            NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => Profile(n.NetworkInterfaceType))
                .Distinct()
                .ToList();

        static ConnectionProfile Profile(NetworkInterfaceType type)
        {
            switch (type)
            {
                case NetworkInterfaceType.Ethernet:
                case NetworkInterfaceType.GigabitEthernet:
                case NetworkInterfaceType.FastEthernetT:
                    return ConnectionProfile.Ethernet;
                case NetworkInterfaceType.Wireless80211:
                    return ConnectionProfile.WiFi;
                case NetworkInterfaceType.Ppp:
                case NetworkInterfaceType.Wwanpp:
                case NetworkInterfaceType.Wwanpp2:
                    return ConnectionProfile.Cellular;
                default:
                    return ConnectionProfile.Unknown;
            }
        }
    }

    public static class AppInfo
    {
        static Assembly App => ActivityThread.Current?.GetType().Assembly ?? Assembly.GetEntryAssembly();

        public static Version Version => App.GetName().Version;

        public static string VersionString => Version.ToString(3);

        /// <summary>
        /// Here the build is the revision of the app assembly's version, while on Android
        /// Xamarin.Essentials reads the package's version code.
        /// </summary>
        public static string BuildString => Version.Revision.ToString();
    }

    public static class VersionTracking
    {
        public static string CurrentVersion => AppInfo.VersionString;

        public static string CurrentBuild => AppInfo.BuildString;
    }

    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        readonly string name;

        DevicePlatform(string name)
        {
            this.name = name;
        }

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");

        public static DevicePlatform UWP { get; } = new DevicePlatform("UWP");

        public bool Equals(DevicePlatform other) => name == other.name;

        public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);

        public override int GetHashCode() => name?.GetHashCode() ?? 0;

        public override string ToString() => name ?? string.Empty;

        public static bool operator ==(DevicePlatform left, DevicePlatform right) => left.Equals(right);

        public static bool operator !=(DevicePlatform left, DevicePlatform right) => !left.Equals(right);
    }

    public static class DeviceInfo
    {
        public static DevicePlatform Platform => DevicePlatform.Android;
    }

    public enum DisplayOrientation
    {
        Unknown = 0,
        Portrait = 1,
        Landscape = 2
    }

    public readonly struct DisplayInfo
    {
        public DisplayInfo(double width, double height, double density, DisplayOrientation orientation)
        {
            Width = width;
            Height = height;
            Density = density;
            Orientation = orientation;
        }

        public double Width { get; }

        public double Height { get; }

        public double Density { get; }

        public DisplayOrientation Orientation { get; }
    }

    public static class DeviceDisplay
    {
        public static DisplayInfo MainDisplayInfo
        {
            get
            {
                var metrics = Android.Content.Res.Resources.System.DisplayMetrics;
                // Orientation comes from comparing the pixel sizes, so a square screen counts as
                // portrait. Xamarin.Essentials takes it from the device's configuration.
                var orientation = metrics.HeightPixels >= metrics.WidthPixels ? DisplayOrientation.Portrait : DisplayOrientation.Landscape;
                return new DisplayInfo(metrics.WidthPixels, metrics.HeightPixels, metrics.Density, orientation);
            }
        }
    }

    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action)
        {
            new Android.OS.Handler(Android.OS.Looper.MainLooper).Post(action);
        }
    }

    public static class FileSystem
    {
        public static string CacheDirectory => ActivityThread.Folder("cache");
    }

    public enum PermissionStatus
    {
        Unknown = 0,
        Denied = 1,
        Disabled = 2,
        Granted = 3,
        Restricted = 4
    }

    /// <summary>Permissions are asked of the host, which grants each one asked for.</summary>
    public static class Permissions
    {
        static readonly HashSet<Type> granted = new HashSet<Type>();

        public abstract class BasePermission
        {
        }

        public class LocationAlways : BasePermission
        {
        }

        public class Camera : BasePermission
        {
        }

        /// <summary>
        /// Until RequestAsync has been called for a permission type, this gives Denied whatever the
        /// device allows, while Xamarin.Essentials reports the permission's actual status.
        /// </summary>
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
        {
            lock (granted)
                return Task.FromResult(granted.Contains(typeof(TPermission)) ? PermissionStatus.Granted : PermissionStatus.Denied);
        }

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
        {
            lock (granted)
                granted.Add(typeof(TPermission));
            return Task.FromResult(PermissionStatus.Granted);
        }
    }

    public enum BrowserLaunchMode
    {
        SystemPreferred = 0,
        External = 1
    }

    public static class Browser
    {
        /// <summary>
        /// launchMode is ignored and every link goes to a plain view intent, while
        /// Xamarin.Essentials opens SystemPreferred links in a Chrome Custom Tab.
        /// </summary>
        public static Task<bool> OpenAsync(string uri, BrowserLaunchMode launchMode)
        {
            Application.Context.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(uri)));
            return Task.FromResult(true);
        }
    }

    /// <summary>The device's clipboard: the text of clipboard.txt in the device folder.</summary>
    public static class Clipboard
    {
        public static Task<string> GetTextAsync()
        {
            string path = Path.Combine(ActivityThread.DeviceFolder, "clipboard.txt");
            return Task.FromResult(File.Exists(path) ? File.ReadAllText(path) : null);
        }
    }

    public class ShareFile
    {
        public ShareFile(string fullPath)
        {
            FullPath = fullPath;
        }

        public string FullPath { get; }
    }

    public class ShareFileRequest
    {
        public string Title { get; set; }

        public ShareFile File { get; set; }
    }

    public static class Share
    {
        /// <summary>
        /// The request's Title is not used and the file goes as a file URI in the intent's data.
        /// Xamarin.Essentials shares through a chooser titled with it.
        /// </summary>
        public static Task RequestAsync(ShareFileRequest request)
        {
            var intent = new Intent("android.intent.action.SEND", Android.Net.Uri.FromFile(new Java.IO.File(request.File.FullPath)));
            Application.Context.StartActivity(intent);
            return Task.CompletedTask;
        }
    }

    /// <summary>Speech goes to the host's standard output, the device's speaker here.</summary>
    public static class TextToSpeech
    {
        public static Task SpeakAsync(string text)
        {
            Console.WriteLine("(speech) " + text);
            return Task.CompletedTask;
        }
    }
}
