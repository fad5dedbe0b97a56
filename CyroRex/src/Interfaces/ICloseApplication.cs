/*
 * Contract for ending the running application from shared code.
 */
namespace CyroRex.Interfaces
{
	public interface ICloseApplication
	{
        void CloseApplication();
    }
}
