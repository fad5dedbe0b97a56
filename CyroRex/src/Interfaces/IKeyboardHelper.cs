/*
 * Contract for hiding the on-screen keyboard from shared code.
 */
namespace CyroRex.Interfaces
{
    public interface IKeyboardHelper
    {
        void HideKeyboard();
    }
}
