/*
 * Contract for creating a named app directory under a parent, and for getting a directory's path.
 */
namespace CyroRex.Interfaces
{
    public interface IAppDirectory
    {
        bool GenerateAppDirectory(string dirName, string parentDirName);
        string GetAppDirectory(string dirName);
    }
}
