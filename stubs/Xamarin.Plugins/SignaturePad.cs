// Stand-in for SignaturePad.Forms: the pad keeps the strokes drawn on it, its Android renderer
// turns the touches the host delivers into strokes, and the signature is rendered with SkiaSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(SignaturePad.Forms.SignaturePadView), typeof(SignaturePad.Forms.SignaturePadRenderer))]

namespace SignaturePad.Forms
{
    /// <summary>
    /// SignaturePad.Forms also offers Jpeg. Here only Png exists, and any other value throws at
    /// 258.
    /// </summary>
    public enum SignatureImageFormat
    {
        Png
    }

    public class SignaturePadView : View
    {
        /// <summary>
        /// The ink is always black and 3 units wide. The real pad draws with its StrokeColor and
        /// StrokeWidth properties, which this stub lacks.
        /// </summary>
        const float InkWidth = 3f;

        public static readonly BindableProperty BackgroundImageProperty = BindableProperty.Create(nameof(BackgroundImage), typeof(ImageSource), typeof(SignaturePadView));

        readonly List<List<SKPoint>> strokes = new List<List<SKPoint>>();

        /// <summary>The image shown behind the strokes; it is not part of the signature.</summary>
        public ImageSource BackgroundImage
        {
            get => (ImageSource)GetValue(BackgroundImageProperty);
            set => SetValue(BackgroundImageProperty, value);
        }

        public void Clear()
        {
            lock (strokes)
                strokes.Clear();
        }

        /// <summary>
        /// The strokes in black on the pad's background colour, the size of the pad or, when
        /// cropped, of the strokes; null while nothing is signed.
        /// </summary>
        public Task<Stream> GetImageStreamAsync(SignatureImageFormat imageFormat, bool shouldCrop)
        {
            List<SKPoint[]> ink;
            lock (strokes)
                ink = strokes.Select(s => s.ToArray()).ToList();
            var background = BackgroundColor;
            var padSize = new SKSize((float)Width, (float)Height);
            var format = imageFormat == SignatureImageFormat.Png ? SKEncodedImageFormat.Png : throw new ArgumentOutOfRangeException(nameof(imageFormat));
            return Task.Run(() => Render(ink, background, padSize, shouldCrop, format));
        }

        internal void BeginStroke(SKPoint point)
        {
            lock (strokes)
                strokes.Add(new List<SKPoint> { point });
        }

        internal void ContinueStroke(SKPoint point)
        {
            lock (strokes)
            {
                if (strokes.Count > 0)
                    strokes[strokes.Count - 1].Add(point);
            }
        }

        static Stream Render(List<SKPoint[]> ink, Color background, SKSize padSize, bool shouldCrop, SKEncodedImageFormat format)
        {
            var points = ink.SelectMany(s => s).ToList();
            if (points.Count == 0)
                return null;
            var bounds = new SKRect(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y));
            bounds.Inflate(InkWidth, InkWidth);
            var area = shouldCrop || padSize.Width <= 0 || padSize.Height <= 0 ? bounds : new SKRect(0, 0, padSize.Width, padSize.Height);
            using (var surface = SKSurface.Create(new SKImageInfo((int)Math.Ceiling(area.Width), (int)Math.Ceiling(area.Height))))
            using (var pen = new SKPaint { Color = SKColors.Black, StrokeWidth = InkWidth, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round, IsAntialias = true })
            {
                var canvas = surface.Canvas;
                canvas.Clear(background.IsDefault ? SKColors.Transparent : new SKColor((byte)(background.R * 255), (byte)(background.G * 255), (byte)(background.B * 255), (byte)(background.A * 255)));
                canvas.Translate(-area.Left, -area.Top);
                foreach (var stroke in ink)
                    canvas.DrawPoints(stroke.Length == 1 ? SKPointMode.Points : SKPointMode.Polygon, stroke, pen);
                using (var image = surface.Snapshot())
                using (var data = image.Encode(format, 100))
                    return new MemoryStream(data.ToArray());
            }
        }
    }

    /// <summary>The pad on Android: each touch from down to up draws one stroke while the pad is enabled.</summary>
    sealed class SignaturePadRenderer : VisualElementRenderer<SignaturePadView>
    {
        public SignaturePadRenderer(global::Android.Content.Context context) : base(context)
        {
        }

        public override bool OnTouchEvent(global::Android.Views.MotionEvent e)
        {
            if (Element == null || !Element.IsEnabled)
                return false;
            float density = global::Android.Content.Res.Resources.System.DisplayMetrics.Density;
            var point = new SKPoint(e.GetX() / density, e.GetY() / density);
            switch (e.ActionMasked)
            {
                case global::Android.Views.MotionEventActions.Down:
                    Element.BeginStroke(point);
                    return true;
                case global::Android.Views.MotionEventActions.Move:
                case global::Android.Views.MotionEventActions.Up:
                    Element.ContinueStroke(point);
                    return true;
                default:
                    return false;
            }
        }
    }
}
