/*
 * Contract for speaking a piece of text aloud from shared code.
 */
namespace CyroRex.Interfaces
{
    public  interface ITextToSpeech
    {
        void Speak(string text);
    }
}
