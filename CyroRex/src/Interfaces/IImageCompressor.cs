/*
 * Contract for writing a compressed copy of an image at a ratio.
 */
using System.Threading.Tasks;

namespace CyroRex.Interfaces
{
    public interface IImageCompressor
    {
        Task<bool> CompressImage(string imagePath, string compressedFilePath, long ratio);
    }
}
