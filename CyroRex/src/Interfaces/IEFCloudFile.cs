/*
 * Contract that maps a file name to its full storage path.
 */
namespace CyroRex.Interfaces
{
	public interface IEFCloudFile
	{
		string GetFilePathAndName(string name);
	}
}
