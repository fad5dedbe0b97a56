/*
 * Contract for opening the file at a given path in another app.
 */
namespace CyroRex.Interfaces
{
    public interface IOpenFile
    {
        void OpenAFile(string fileNameAndPath);
    }
}
