/*
 * Creates folders under the application's documents directory, optionally nested one level inside
 * a parent folder, and resolves configured folder names back to full paths. The assembly attribute
 * registers it with the Xamarin.Forms dependency service, so shared code reaches it through
 * IAppDirectory.
 */
using System;
using System.IO;
using CyroRex.Components;
using CyroRex.Interfaces;
using System.Linq;

[assembly: Xamarin.Forms.Dependency(typeof(CyroRex.Android.AppDirectory))]
namespace CyroRex.Android
{
    public class AppDirectory : IAppDirectory
    {
        public bool GenerateAppDirectory(string dirName, string parentDirName)
        {
            var documentsDirectory = string.Empty;
            if (!string.IsNullOrEmpty(parentDirName))
            {
                documentsDirectory = Path.Combine(ApplicationManager.DocumentsDirectory, parentDirName, dirName);
            }
            else
            {
                documentsDirectory = Path.Combine(ApplicationManager.DocumentsDirectory, dirName);
            }

            // Directory.CreateDirectory also creates missing parents and does nothing for a folder
            // that already exists, so calling this again for the same folder is not an error.
            var dir = Directory.CreateDirectory(documentsDirectory);
            return dir.Exists;
        }

        public string GetAppDirectory(string dirName)
        {
            // Names are compared by upper-casing both sides. A name with no configured entry
            // yields an empty string rather than null.
            var item = ConfigManager.GeneralAppSettings.ApplicationDirectories.FirstOrDefault(a => a.Name.ToUpper() == dirName.ToUpper());

            if(item!=null)
            {
                if (!string.IsNullOrEmpty(item.ParentDir))
                {
                    return Path.Combine(ApplicationManager.DocumentsDirectory, item.ParentDir, item.Name);
                }

                return Path.Combine(ApplicationManager.DocumentsDirectory, item.Name);
            }

            return string.Empty;
        }
    }
}
