// Stand-in for Plugin.CurrentActivity: the current activity is the one on top of this host's
// activity stack, or the one given to Init while the stack is empty.
using Android.App;
using Android.OS;

namespace Plugin.CurrentActivity
{
    public static class CrossCurrentActivity
    {
        public static CurrentActivityImplementation Current { get; } = new CurrentActivityImplementation();
    }

    public sealed class CurrentActivityImplementation
    {
        Activity initialActivity;

        internal CurrentActivityImplementation()
        {
        }

        public Activity Activity => ActivityThread.Current ?? initialActivity;

        public void Init(Activity activity, Bundle bundle)
        {
            initialActivity = activity;
        }
    }
}
