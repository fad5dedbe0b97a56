// Stand-in for ZXing.Net.Mobile.Forms: the scanner page looks at the device's camera, whose
// frames are the image files the host writes into the device folder's camera folder, and
// decodes each frame with ZXing.Net while it is scanning.
using System;
using System.IO;
using SkiaSharp;
using Xamarin.Forms;

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerPage : ContentPage
    {
        readonly BarcodeReaderGeneric reader = new BarcodeReaderGeneric();
        FileSystemWatcher camera;
        volatile bool isScanning;

        public event Action<Result> OnScanResult;

        /// <summary>While false, frames from the camera are not decoded.</summary>
        public bool IsScanning
        {
            get => isScanning;
            set => isScanning = value;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            camera = new FileSystemWatcher(global::Android.App.ActivityThread.Folder("camera"));
            camera.Created += OnFrame;
            camera.Changed += OnFrame;
            camera.Renamed += OnFrame;
            camera.EnableRaisingEvents = true;
            IsScanning = true;
        }

        protected override void OnDisappearing()
        {
            IsScanning = false;
            camera?.Dispose();
            camera = null;
            base.OnDisappearing();
        }

        void OnFrame(object sender, FileSystemEventArgs e)
        {
            if (!IsScanning)
                return;
            Result result;
            try
            {
                using (var frame = SKBitmap.Decode(e.FullPath))
                {
                    if (frame == null)
                        return;
                    using (var pixels = frame.Copy(SKColorType.Bgra8888))
                    {
                        lock (reader)
                            result = reader.Decode(pixels.Bytes, pixels.Width, pixels.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
                    }
                }
            }
            catch (IOException)
            {
                // A frame the host is still writing is read again when its next change arrives.
                return;
            }
            if (result != null && IsScanning)
                OnScanResult?.Invoke(result);
        }
    }
}

namespace ZXing.Net.Mobile.Forms.Android
{
    public static class Platform
    {
        /// <summary>Prepares the camera: its folder in the device folder, where the host writes frames.</summary>
        public static void Init()
        {
            global::Android.App.ActivityThread.Folder("camera");
        }
    }
}
