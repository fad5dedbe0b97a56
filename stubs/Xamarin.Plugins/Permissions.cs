// Stand-in for Plugin.Permissions on Android: a request is put to the host the way Android does,
// by answering the current activity's OnRequestPermissionsResult on the main looper; this host
// grants every permission asked for, and the activity hands the answer back through
// PermissionsImplementation.Current.OnRequestPermissionsResult.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Plugin.Permissions.Abstractions;
using AndroidPermission = Android.Content.PM.Permission;

namespace Plugin.Permissions.Abstractions
{
    public enum Permission
    {
        Camera,
        Location,
        Storage
    }

    /// <summary>
    /// Plugin.Permissions also has Restricted and Unknown, which this stub never returns.
    /// </summary>
    public enum PermissionStatus
    {
        Denied,
        Disabled,
        Granted
    }
}

namespace Plugin.Permissions
{
    public static class CrossPermissions
    {
        public static PermissionsImplementation Current => PermissionsImplementation.Current;
    }

    public sealed class PermissionsImplementation
    {
        static readonly Dictionary<Permission, string[]> androidNames = new Dictionary<Permission, string[]>
        {
            [Permission.Camera] = new[] { "android.permission.CAMERA" },
            [Permission.Location] = new[] { "android.permission.ACCESS_FINE_LOCATION", "android.permission.ACCESS_COARSE_LOCATION" },
            [Permission.Storage] = new[] { "android.permission.READ_EXTERNAL_STORAGE", "android.permission.WRITE_EXTERNAL_STORAGE" }
        };

        readonly HashSet<string> granted = new HashSet<string>();
        readonly Dictionary<int, TaskCompletionSource<bool>> pending = new Dictionary<int, TaskCompletionSource<bool>>();
        int nextRequestCode;

        PermissionsImplementation()
        {
        }

        public static PermissionsImplementation Current { get; } = new PermissionsImplementation();

        /// <summary>
        /// The status comes only from answers recorded by OnRequestPermissionsResult in this
        /// process, not from the OS as in the real plugin. So it reads Denied until a request has
        /// been answered.
        /// </summary>
        public Task<PermissionStatus> CheckPermissionStatusAsync(Permission permission)
        {
            return Task.FromResult(StatusOf(permission));
        }

        public async Task<Dictionary<Permission, PermissionStatus>> RequestPermissionsAsync(params Permission[] permissions)
        {
            var names = permissions.Where(p => StatusOf(p) != PermissionStatus.Granted).SelectMany(p => androidNames[p]).Distinct().ToArray();
            if (names.Length > 0)
            {
                var answered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                int requestCode;
                lock (pending)
                {
                    requestCode = ++nextRequestCode;
                    pending[requestCode] = answered;
                }
                new Handler(Looper.MainLooper).Post(() => AskHost(requestCode, names));
                await answered.Task.ConfigureAwait(false);
            }
            return permissions.Distinct().ToDictionary(p => p, StatusOf);
        }

        /// <summary>Completes the request the code names with the answers the activity received.</summary>
        public void OnRequestPermissionsResult(int requestCode, string[] permissions, AndroidPermission[] grantResults)
        {
            TaskCompletionSource<bool> answered;
            lock (pending)
            {
                if (!pending.Remove(requestCode, out answered))
                    return;
            }
            lock (granted)
            {
                for (int i = 0; i < permissions.Length && i < grantResults.Length; i++)
                {
                    if (grantResults[i] == AndroidPermission.Granted)
                        granted.Add(permissions[i]);
                    else
                        granted.Remove(permissions[i]);
                }
            }
            answered.TrySetResult(true);
        }

        PermissionStatus StatusOf(Permission permission)
        {
            lock (granted)
                return androidNames[permission].Any(granted.Contains) ? PermissionStatus.Granted : PermissionStatus.Denied;
        }

        /// <summary>
        /// The host grants each permission asked for and answers through the current activity,
        /// which forwards it here; with no activity running the answer comes here directly.
        /// </summary>
        void AskHost(int requestCode, string[] names)
        {
            var answers = names.Select(n => AndroidPermission.Granted).ToArray();
            var activity = ActivityThread.Current;
            if (activity == null)
                OnRequestPermissionsResult(requestCode, names, answers);
            else
                activity.OnRequestPermissionsResult(requestCode, names, answers);
        }
    }
}
