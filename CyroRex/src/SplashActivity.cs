/*
 * Launcher activity shown with the splash theme. It immediately starts MainActivity. NoHistory
 * keeps it off the back stack, and the back button is ignored while it is visible.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace CyroRex
{
    [Activity(Icon = "@drawable/icon", Theme = "@style/Theme.Splash", MainLauncher = true, NoHistory = true, Immersive = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class SplashActivity : Activity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // The new intent carries no data, so a link URI reaches MainActivity only when a
            // bramenex link opens it directly.
            var intent = new Intent(this, typeof(MainActivity));
            StartActivity(intent);

        }

        public override void OnBackPressed()
        {
            // disable going back from the splash screen
        }
    }
}
