// Stand-in for FFImageLoading's CachedImage for Xamarin.Forms: the view loads its source (a file
// of the device's drawable folder or any path, a stream, or a URI), runs its transformations,
// keeps the result in a memory cache, measures to the image's size, and its Android renderer
// shows it in an ImageView.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FFImageLoading.Work;
using SkiaSharp;
using Xamarin.Forms;

namespace FFImageLoading.Forms
{
    /// <summary>
    /// Loads the source on a background task: a file path that is not rooted is resolved against
    /// the drawable folder, a URI is fetched over HTTP and a stream is read afresh. The decoded
    /// bitmap passes through each transformation in order and is stored as PNG, and file and URI
    /// results are cached under the source and transformation keys. Each Source change or
    /// ReloadImage call counts a load, and only the latest one, back on the main thread, sets
    /// Image, remeasures and raises ImageChanged, which the renderer shows in its ImageView. A
    /// failed load is logged and shows no image.
    /// </summary>
    public class CachedImage : View
    {
        public static readonly BindableProperty SourceProperty = BindableProperty.Create(nameof(Source), typeof(ImageSource), typeof(CachedImage), null, propertyChanged: (bindable, oldValue, newValue) => ((CachedImage)bindable).ReloadImage());

        /// <summary>
        /// This stub keeps every cached image in memory, with no limit and no eviction.
        /// FFImageLoading bounds its memory cache and also keeps a disk cache.
        /// </summary>
        static readonly Dictionary<string, LoadedImage> cache = new Dictionary<string, LoadedImage>();
        static readonly HttpClient http = new HttpClient();
        int loads;

        public ImageSource Source
        {
            get => (ImageSource)GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public List<ITransformation> Transformations { get; } = new List<ITransformation>();

        /// <summary>The image shown: the source after its transformations, or null when there is none or it failed to load.</summary>
        internal LoadedImage Image { get; private set; }

        internal event EventHandler ImageChanged;

        /// <summary>Loads the source again with the transformations as they are now.</summary>
        public void ReloadImage()
        {
            int load = Interlocked.Increment(ref loads);
            var source = Source;
            var transformations = Transformations.ToList();
            Task.Run(async () =>
            {
                LoadedImage image;
                try
                {
                    image = source == null ? null : await LoadAsync(source, transformations).ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    Android.Util.Log.Error("CachedImage", "Image not loaded: " + exception.Message);
                    image = null;
                }
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (load != Volatile.Read(ref loads))
                        return;
                    Image = image;
                    InvalidateMeasure();
                    ImageChanged?.Invoke(this, EventArgs.Empty);
                });
            });
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            var image = Image;
            if (image == null)
                return base.OnMeasure(widthConstraint, heightConstraint);
            double scale = Math.Min(1, Math.Min(widthConstraint / image.Width, heightConstraint / image.Height));
            return new SizeRequest(new Size(image.Width * scale, image.Height * scale));
        }

        static async Task<LoadedImage> LoadAsync(ImageSource source, List<ITransformation> transformations)
        {
            string sourceKey = KeyOf(source);
            string key = sourceKey == null ? null : sourceKey + "|" + string.Join("|", transformations.Select(t => t.Key));
            if (key != null)
            {
                lock (cache)
                {
                    if (cache.TryGetValue(key, out var cached))
                        return cached;
                }
            }
            SKBitmap bitmap;
            using (var stream = await OpenAsync(source).ConfigureAwait(false))
                bitmap = SKBitmap.Decode(stream) ?? throw new InvalidDataException("The source is not an image.");
            foreach (var transformation in transformations)
            {
                var transformed = transformation.Transform(bitmap);
                bitmap.Dispose();
                bitmap = transformed;
            }
            LoadedImage image;
            using (bitmap)
            using (var data = bitmap.Encode(SKEncodedImageFormat.Png, 100))
                image = new LoadedImage(data.ToArray(), bitmap.Width, bitmap.Height);
            if (key != null)
            {
                lock (cache)
                    cache[key] = image;
            }
            return image;
        }

        /// <summary>Files and URIs are cached by name; a stream has no name and is read each time.</summary>
        static string KeyOf(ImageSource source)
        {
            switch (source)
            {
                case FileImageSource file:
                    return "file:" + PathOf(file);
                case UriImageSource uri:
                    return uri.Uri?.AbsoluteUri;
                default:
                    return null;
            }
        }

        static string PathOf(FileImageSource file)
        {
            return Path.IsPathRooted(file.File) ? file.File : Path.Combine(Android.App.ActivityThread.Folder("drawable"), file.File);
        }

        static async Task<Stream> OpenAsync(ImageSource source)
        {
            switch (source)
            {
                case FileImageSource file:
                    return File.OpenRead(PathOf(file));
                case UriImageSource uri:
                    return new MemoryStream(await http.GetByteArrayAsync(uri.Uri).ConfigureAwait(false));
                case StreamImageSource stream:
                    return await stream.Stream(CancellationToken.None).ConfigureAwait(false);
                default:
                    throw new NotSupportedException("Images of " + source.GetType().Name + " are not loaded.");
            }
        }
    }

    /// <summary>An image ready to show: PNG bytes and the size in pixels.</summary>
    sealed class LoadedImage
    {
        public LoadedImage(byte[] png, int width, int height)
        {
            Png = png;
            Width = width;
            Height = height;
        }

        public byte[] Png { get; }

        public int Width { get; }

        public int Height { get; }
    }
}

namespace FFImageLoading.Forms.Platform
{
    using Xamarin.Forms.Platform.Android;

    /// <summary>Shows a CachedImage's loaded image in an Android ImageView.</summary>
    public class CachedImageRenderer : ViewRenderer<CachedImage, Android.Widget.ImageView>
    {
        public CachedImageRenderer(Android.Content.Context context) : base(context)
        {
        }

        /// <summary>
        /// Registers this renderer for CachedImage. This host has one kind of renderer, so the
        /// fast and the wrapped one are the same.
        /// </summary>
        public static void Init(bool enableFastRenderer)
        {
            Xamarin.Forms.Internals.Registrar.Registered.Register(typeof(CachedImage), typeof(CachedImageRenderer));
        }

        protected override void OnElementChanged(ElementChangedEventArgs<CachedImage> e)
        {
            base.OnElementChanged(e);
            if (e.OldElement != null)
                e.OldElement.ImageChanged -= OnImageChanged;
            if (e.NewElement == null)
                return;
            if (Control == null)
                SetNativeControl(new Android.Widget.ImageView(Context));
            e.NewElement.ImageChanged += OnImageChanged;
            Show();
        }

        void OnImageChanged(object sender, EventArgs e)
        {
            Show();
        }

        void Show()
        {
            var image = Element?.Image;
            Control.SetImageBitmap(image == null ? null : Android.Graphics.BitmapFactory.DecodeByteArray(image.Png, 0, image.Png.Length));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Element != null)
                Element.ImageChanged -= OnImageChanged;
            base.Dispose(disposing);
        }
    }
}
