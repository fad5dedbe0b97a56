// Stand-in for the activity results the Android plugins wait for: the plugin sends an intent,
// the host (Android's other apps on a device) answers it by setting the intent's data to the
// file it chose, and an intent left without data is a cancelled one.
using Android.Content;

namespace Plugin
{
    static class HostActivity
    {
        /// <summary>Sends the intent to the host and returns the path of the file it named, or null.</summary>
        public static string ChooseFile(string action, string type)
        {
            var intent = new Intent(action).SetDataAndType(null, type);
            Android.App.Application.Context.StartActivity(intent);
            return intent.Data?.Path;
        }
    }
}
