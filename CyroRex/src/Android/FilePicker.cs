/*
 * Lets the user pick a file through the cross-platform file picker plugin and copies it into the
 * app's ApplicationData folder. It returns a FileInfo for the copy, or null when no file was
 * picked.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using CyroRex.Interfaces;
using Plugin.FilePicker;
using System.IO;
using System;

[assembly: Xamarin.Forms.Dependency(typeof(CyroRex.Android.FilePicker))]
namespace CyroRex.Android
{
    public class FilePicker : IFilePicker
    {
        public async Task<FileInfo> PickFile(List<string> allowedTypes)
        {
            var file = await CrossFilePicker.Current.PickFile(allowedTypes.ToArray());

            if (file != null)
            {
                var bufferSize = 1024 * 1024;
                var baseFolder = System.IO.Path.GetFullPath(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
                // Only the last segment of the picked name is kept, so directory parts in the name
                // cannot move the copy to another folder.
                var path = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                    baseFolder,
                        System.IO.Path.GetFileName(file.FileName)));

                var parentFolder = System.IO.Path.GetDirectoryName(path);
                // Rejects the name unless the resolved path lies directly in the base folder. For
                // example, a name of ".." resolves to the base folder's parent, whose directory is
                // not the base folder, so it throws.
                if (parentFolder == null ||
                    !string.Equals(parentFolder.TrimEnd(System.IO.Path.DirectorySeparatorChar),
                        baseFolder.TrimEnd(System.IO.Path.DirectorySeparatorChar), StringComparison.Ordinal))
                {
                    throw new IOException("Invalid file name: " + file.FileName);
                }

                // FileMode.Create overwrites an earlier copy of the same name. SetLength presizes
                // the output to the input's length, and the loop copies in one-megabyte chunks
                // until Read returns zero.
                using (var outputStream = new FileStream(path, FileMode.Create))
                {
                    var inputStream = file.GetStream();
                    outputStream.SetLength(inputStream.Length);
                    var read = -1;
                    var buffer = new byte[bufferSize];
                    while ((read = inputStream.Read(buffer, 0, bufferSize)) > 0)
                        outputStream.Write(buffer, 0, read);
                }

                var newpath = new System.IO.FileInfo(path);

                return newpath;
            }

            return null;
        }
    }
}
