/*
 * Hides the soft keyboard for the current activity, which it gets from the CurrentActivity plugin,
 * and then clears focus from that activity's decor view.
 */
using Android.App;
using Android.Content;
using Android.Views.InputMethods;
using CyroRex.Interfaces;
using Plugin.CurrentActivity;

[assembly: Xamarin.Forms.Dependency(typeof(CyroRex.Android.KeyboardHelper))]
namespace CyroRex.Android
{
    public class KeyboardHelper : IKeyboardHelper
    {
        public void HideKeyboard()
        {
            var inputMethodManager = CrossCurrentActivity.Current.Activity.GetSystemService(Context.InputMethodService) as InputMethodManager;

            // Does nothing when the input method service is not available or the current activity
            // is not an Activity.
            if (inputMethodManager != null && CrossCurrentActivity.Current.Activity is Activity)
            {
                var activity = CrossCurrentActivity.Current.Activity as Activity;
                // The null-conditional gives a null token when no view in the activity has focus.
                var token = (CrossCurrentActivity.Current.Activity as Activity).CurrentFocus?.WindowToken;
                inputMethodManager.HideSoftInputFromWindow(token, HideSoftInputFlags.None);

                activity.Window.DecorView.ClearFocus();
            }
        }
    }
}
