/*
 * Turns a name into a path inside the application documents directory by joining the two with
 * Path.Combine.
 */
using CyroRex.Components;
using CyroRex.Interfaces;

[assembly: Xamarin.Forms.Dependency(typeof(CyroRex.Android.EFCloudFile))]
namespace CyroRex.Android
{
	public class EFCloudFile : IEFCloudFile
	{
		public string GetFilePathAndName(string name)
		{
			return System.IO.Path.Combine(ApplicationManager.DocumentsDirectory, name);
		}
	}
}
