/*
 * Contract for a service that returns about information as one string.
 */
namespace CyroRex.Interfaces
{
    public interface IAboutInfo
    {
        string AboutInformation();
    }
}
