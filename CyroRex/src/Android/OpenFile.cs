/*
 * Opens a file in an external viewer app. It copies the file's bytes to an attachment file in
 * external storage, keeping the original extension, and then starts an ACTION_VIEW intent with the
 * file's MIME type.
 */
using System;
using System.IO;
using Android.Content;
using Android.Net;
using Android.OS;
using CyroRex.Interfaces;
using CyroRex.Utils;
using Java.IO;
using Xamarin.Forms;

[assembly: Xamarin.Forms.Dependency(typeof(CyroRex.Android.OpenFile))]
namespace CyroRex.Android
{
    public class OpenFile : Java.Lang.Object, IOpenFile
    {
        public void OpenAFile(string fileNameAndPath)
        {
            var androidState = global::Android.OS.Environment.ExternalStorageState;
            var extension = Path.GetExtension(fileNameAndPath);
            var mimetype = EFUtils.GetMimeType(fileNameAndPath);
            byte[] data = System.IO.File.ReadAllBytes(fileNameAndPath);
            // The copy's name depends only on the extension, so report.pdf becomes attachment.pdf,
            // and opening another PDF overwrites that same file.
            var androidFileLocation = global::Android.OS.Environment.ExternalStorageDirectory.Path + "/attachment" + extension;
            System.IO.File.WriteAllBytes(androidFileLocation, data);

            Java.IO.File file = new Java.IO.File(androidFileLocation);
            //Make file readable
            file.SetReadable(true);

            global::Android.Net.Uri path = global::Android.Net.Uri.FromFile(file);

            Intent intent = new Intent(Intent.ActionView);
            // The MIME type comes from the full original path and tells Android which apps can
            // handle the file.
            intent.SetDataAndType(path, mimetype);

            intent.SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearWhenTaskReset);

            Forms.Context.StartActivity(intent);
        }
    }
}
