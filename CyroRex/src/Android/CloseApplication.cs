/*
 * Ends the Android process with exit status zero when the app asks to close through
 * ICloseApplication.
 */
using CyroRex.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(CyroRex.Android.CloseApplication))]
namespace CyroRex.Android
{
	public class CloseApplication : ICloseApplication
	{
		void ICloseApplication.CloseApplication()
		{
			Java.Lang.JavaSystem.Exit(0);
		}
	}
}
