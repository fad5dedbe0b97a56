/*
 * Contract exposing total, free and available internal storage as long values.
 */
namespace CyroRex.Interfaces
{
    public interface IDeviceStats
    {
        long TotalInternalStorage { get; set; }
        long FreeInternalStorage { get; set; }
        long AvailableInternalStorage { get; set; }
    }
}
