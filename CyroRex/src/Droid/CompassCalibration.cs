/*
 * Registers an Android implementation of ICompassCalibration with the Xamarin.Forms
 * DependencyService through the assembly attribute so that shared code can resolve it; deriving
 * from Java.Lang.Object lets instances be handed to Java APIs.
 */
using Android.Runtime;
using Android.Speech.Tts;
using CyroRex.Interfaces;
using Java.Lang;

[assembly: Xamarin.Forms.Dependency(typeof(CyroRex.Droid.CompassCalibration))]
namespace CyroRex.Droid
{
    public class CompassCalibration : Java.Lang.Object, ICompassCalibration
    {
        public CompassCalibration()
        {

        }

        public void ToggleCalibrationDisplay(bool enabled)
        {
        }

        public void OnInit([GeneratedEnum] OperationResult status)
        {
            if(status== OperationResult.Success)
            {

            }
        }

    }
}
