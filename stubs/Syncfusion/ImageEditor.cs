// Stand-in for Syncfusion's SfImageEditor for Xamarin.Forms: the editor holds the image of its
// source under a toolbar whose items can be hidden; its Save offers the image to ImageSaving,
// whose handler may cancel the editor's own save, and otherwise writes it to the device's
// Pictures folder and raises ImageSaved. Nothing is drawn on this host, so no edit is made.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using Xamarin.Forms;

namespace Syncfusion.SfImageEditor.XForms
{
    public delegate void ImageSavingEventHandler(object sender, ImageSavingEventArgs args);

    public delegate void ImageSavedEventHandler(object sender, ImageSavedEventArgs args);

    public class ImageSavingEventArgs : EventArgs
    {
        internal ImageSavingEventArgs(Stream stream)
        {
            Stream = stream;
        }

        /// <summary>The encoded image about to be saved.</summary>
        public Stream Stream { get; }

        /// <summary>Set to stop the editor's own save.</summary>
        public bool Cancel { get; set; }
    }

    public class ImageSavedEventArgs : EventArgs
    {
    }

    public class SfImageEditor : ContentView
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(SfImageEditor));

        static readonly HttpClient http = new HttpClient();
        readonly StackLayout toolbar = new StackLayout { Orientation = StackOrientation.Horizontal };

        /// <summary>The toolbar: Save.</summary>
        public SfImageEditor()
        {
            var save = new Button { Text = "Save" };
            save.Clicked += async (s, e) => await Save();
            toolbar.Children.Add(save);
            Content = toolbar;
        }

        public event ImageSavingEventHandler ImageSaving;

        public event ImageSavedEventHandler ImageSaved;

        /// <summary>The image the editor holds.</summary>
        public ImageSource Source
        {
            get => (ImageSource)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        /// <summary>Shows or hides the toolbar items named in a comma-separated list.</summary>
        public void SetToolbarItemVisibility(string toolbarItemNames, bool isVisible)
        {
            var names = toolbarItemNames.Split(',').Select(n => n.Trim());
            foreach (var item in toolbar.Children.OfType<Button>().Where(b => names.Contains(b.Text, StringComparer.OrdinalIgnoreCase)))
                item.IsVisible = isVisible;
        }

        /// <summary>The toolbar's save: the held image goes to ImageSaving and, unless cancelled, to the Pictures folder.</summary>
        async Task Save()
        {
            var source = Source ?? throw new InvalidOperationException("The editor holds no image.");
            byte[] image = await ReadAsync(source).ConfigureAwait(false);
            string extension;
            using (var codec = SKCodec.Create(new MemoryStream(image)) ?? throw new InvalidDataException("The editor's source is not an image."))
                extension = codec.EncodedFormat == SKEncodedImageFormat.Jpeg ? ".jpg" : "." + codec.EncodedFormat.ToString().ToLowerInvariant();

            var saving = new ImageSavingEventArgs(new MemoryStream(image, false));
            ImageSaving?.Invoke(this, saving);
            if (saving.Cancel)
                return;

            string folder = Path.Combine(Android.OS.Environment.ExternalStorageDirectory.Path, "Pictures");
            Directory.CreateDirectory(folder);
            File.WriteAllBytes(Path.Combine(folder, "ImageEditor_" + DateTime.Now.ToString("yyyyMMdd_HHmmssfff") + extension), image);
            ImageSaved?.Invoke(this, new ImageSavedEventArgs());
        }

        static async Task<byte[]> ReadAsync(ImageSource source)
        {
            switch (source)
            {
                case FileImageSource file:
                    return File.ReadAllBytes(Path.IsPathRooted(file.File) ? file.File : Path.Combine(Android.App.ActivityThread.Folder("drawable"), file.File));
                case UriImageSource uri:
                    return await http.GetByteArrayAsync(uri.Uri).ConfigureAwait(false);
                case StreamImageSource stream:
                    using (var content = await stream.Stream(CancellationToken.None).ConfigureAwait(false))
                    using (var copy = new MemoryStream())
                    {
                        await content.CopyToAsync(copy).ConfigureAwait(false);
                        return copy.ToArray();
                    }
                default:
                    throw new NotSupportedException("Images of " + source.GetType().Name + " are not held.");
            }
        }
    }
}
