/*
 * Contract for switching a compass calibration display on or off.
 */
namespace CyroRex.Interfaces
{
    public interface ICompassCalibration
    {
        void ToggleCalibrationDisplay(bool enabled);
    }
}
