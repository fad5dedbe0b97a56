// Stand-in for Plugin.Media on Android: the camera and the gallery are the host's, reached with
// IMAGE_CAPTURE and PICK intents whose answer names the photo's file. The photo is stored as
// the options ask, in the app's Pictures folder of the device folder, and returned from there.
using System;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Plugin.Media.Abstractions;
using SkiaSharp;

namespace Plugin.Media.Abstractions
{
    /// <summary>Full keeps the photo as taken; Large keeps three quarters of each side.</summary>
    public enum PhotoSize
    {
        Full,
        Large
    }

    public class StoreCameraMediaOptions
    {
        public string Directory { get; set; }

        public PhotoSize PhotoSize { get; set; }

        public bool SaveToAlbum { get; set; }
    }

    public class PickMediaOptions
    {
        public PhotoSize PhotoSize { get; set; }
    }

    public class MediaFile
    {
        internal MediaFile(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public Stream GetStream()
        {
            return File.OpenRead(Path);
        }
    }
}

namespace Plugin.Media
{
    public static class CrossMedia
    {
        public static MediaImplementation Current { get; } = new MediaImplementation();
    }

    public sealed class MediaImplementation
    {
        volatile bool initialized;

        internal MediaImplementation()
        {
        }

        /// <summary>The host's camera and gallery serve once Initialize has prepared the photo folders.</summary>
        public bool IsCameraAvailable => initialized;

        public bool IsTakePhotoSupported => initialized;

        public bool IsPickPhotoSupported => initialized;

        public Task Initialize()
        {
            ActivityThread.Folder("Pictures");
            ActivityThread.Folder("cache");
            initialized = true;
            return Task.CompletedTask;
        }

        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options)
        {
            return Task.Run(() =>
            {
                string taken = HostActivity.ChooseFile("android.media.action.IMAGE_CAPTURE", "image/*");
                if (taken == null || !File.Exists(taken))
                    return null;
                string name = "IMG_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + Path.GetExtension(taken);
                string path = UniquePath(Path.Combine(ActivityThread.Folder("Pictures"), options.Directory ?? string.Empty), name);
                Store(taken, path, options.PhotoSize);
                if (options.SaveToAlbum)
                {
                    string album = Path.Combine(Android.OS.Environment.ExternalStorageDirectory.Path, "Pictures", options.Directory ?? string.Empty);
                    File.Copy(path, UniquePath(album, name));
                }
                return new MediaFile(path);
            });
        }

        public Task<MediaFile> PickPhotoAsync(PickMediaOptions options)
        {
            return Task.Run(() =>
            {
                string picked = HostActivity.ChooseFile("android.intent.action.PICK", "image/*");
                if (picked == null || !File.Exists(picked))
                    return null;
                string path = UniquePath(ActivityThread.Folder("cache"), Path.GetFileName(picked));
                Store(picked, path, options.PhotoSize);
                return new MediaFile(path);
            });
        }

        static string UniquePath(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, name);
            for (int i = 1; File.Exists(path); i++)
                path = Path.Combine(folder, Path.GetFileNameWithoutExtension(name) + "_" + i + Path.GetExtension(name));
            return path;
        }

        /// <summary>Copies the photo, scaled down and encoded again in its own format when the size asks for it.</summary>
        static void Store(string source, string destination, PhotoSize size)
        {
            if (size == PhotoSize.Full)
            {
                File.Copy(source, destination);
                return;
            }
            using (var codec = SKCodec.Create(source) ?? throw new InvalidDataException("Not an image: " + source))
            using (var photo = SKBitmap.Decode(codec))
            using (var scaled = photo.Resize(new SKImageInfo(photo.Width * 3 / 4, photo.Height * 3 / 4), new SKSamplingOptions(SKFilterMode.Linear)))
            using (var data = scaled.Encode(codec.EncodedFormat, 92) ?? scaled.Encode(SKEncodedImageFormat.Png, 100))
            using (var file = File.Create(destination))
            {
                data.SaveTo(file);
            }
        }
    }
}
