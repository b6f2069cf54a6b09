/*
 * Turns raw image bytes into an Avalonia bitmap by wrapping them in a memory stream.
 */
using Avalonia.Media.Imaging;
using System.IO;

namespace TalraRel.RLauncher.Utils
{
    public static class BitmapExts
    {
        public static Bitmap ToBitmap(this byte[] imageData)
        {
            var stream = new MemoryStream(imageData) { Position = 0 };
            return new Bitmap(stream);
        }
    }
}
