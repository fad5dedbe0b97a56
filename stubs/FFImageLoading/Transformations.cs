// Stand-in for FFImageLoading's transformations: a transformation turns the decoded image into
// the one shown, and its key tells cached results apart.
using System;
using System.Globalization;
using System.Linq;
using SkiaSharp;

namespace FFImageLoading.Work
{
    public interface ITransformation
    {
        internal string Key { get; }

        internal SKBitmap Transform(SKBitmap source);
    }
}

namespace FFImageLoading.Transformations
{
    using FFImageLoading.Work;

    public static class FFColorMatrix
    {
        /// <summary>Turns each colour channel c into 1 - c and keeps alpha.</summary>
        public static float[][] InvertColorMatrix => new[]
        {
            new[] { -1f, 0f, 0f, 0f, 0f },
            new[] { 0f, -1f, 0f, 0f, 0f },
            new[] { 0f, 0f, -1f, 0f, 0f },
            new[] { 0f, 0f, 0f, 1f, 0f },
            new[] { 1f, 1f, 1f, 0f, 1f }
        };
    }

    /// <summary>
    /// Maps each pixel's row [r g b a 1], channels from 0 to 1, through a 5 by 5 matrix; the
    /// first four columns of the product are the new r, g, b and a.
    /// </summary>
    public class ColorSpaceTransformation : ITransformation
    {
        readonly float[][] rgbawMatrix;

        public ColorSpaceTransformation(float[][] rgbawMatrix)
        {
            if (rgbawMatrix == null || rgbawMatrix.Length != 5 || rgbawMatrix.Any(row => row == null || row.Length != 5))
                throw new ArgumentException("The matrix must have 5 rows of 5 values.", nameof(rgbawMatrix));
            this.rgbawMatrix = rgbawMatrix.Select(row => (float[])row.Clone()).ToArray();
        }

        string ITransformation.Key => "ColorSpace(" + string.Join(",", rgbawMatrix.SelectMany(row => row).Select(v => v.ToString(CultureInfo.InvariantCulture))) + ")";

        SKBitmap ITransformation.Transform(SKBitmap source)
        {
            var result = new SKBitmap(new SKImageInfo(source.Width, source.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
            var input = new float[5];
            for (int y = 0; y < source.Height; y++)
            {
                for (int x = 0; x < source.Width; x++)
                {
                    var color = source.GetPixel(x, y);
                    input[0] = color.Red / 255f;
                    input[1] = color.Green / 255f;
                    input[2] = color.Blue / 255f;
                    input[3] = color.Alpha / 255f;
                    input[4] = 1f;
                    result.SetPixel(x, y, new SKColor(Channel(input, 0), Channel(input, 1), Channel(input, 2), Channel(input, 3)));
                }
            }
            return result;
        }

        byte Channel(float[] input, int column)
        {
            float value = 0f;
            for (int row = 0; row < 5; row++)
                value += input[row] * rgbawMatrix[row][column];
            return (byte)Math.Round(Math.Clamp(value, 0f, 1f) * 255f);
        }
    }
}
