using Android.Graphics;
using CyroRex.Interfaces;
using System.Threading.Tasks;
using System.IO;
using System;

[assembly: Xamarin.Forms.Dependency(typeof(CyroRex.Android.ImageCompressor))]
namespace CyroRex.Android
{
    /// <summary>
    /// Writes a JPEG copy of an image at the given quality.
    /// </summary>
    public class ImageCompressor : IImageCompressor
    {
        public async Task<bool> CompressImage(string imagePath, string compressedFilePath, long ratio)
        {
            var bitmap = BitmapFactory.DecodeFile(imagePath);

            // Create truncates an existing file, so no trailing bytes of an older file remain past
            // the new data.
            using (var fs = new FileStream(compressedFilePath, FileMode.Create))
            {
                // The ratio is cast to int and used as the JPEG quality, so values are expected in
                // 0 to 100.
                if (!await bitmap.CompressAsync(Bitmap.CompressFormat.Jpeg, (int)ratio, fs))
                {
                    throw new IOException("Could not compress " + imagePath + ".");
                }
            }
            
            return true;
        }
    }
}
