/*
 * Reads a PNG embedded in the executing assembly under a fixed manifest name and decodes it.
 * Returns the first decoded frame for use as an icon, or null when the decoder yields no frames.
 */
using System.Reflection;
using System.Windows.Media.Imaging;

namespace Finch
{
    public static class EmbeddedResourceHelper
    {
        public static BitmapFrame GetFinchIcon()
        {
            var assembly = Assembly.GetExecutingAssembly();
            var stream = assembly.GetManifestResourceStream("Finch.Finch.logo_24x24.png");
            var decoder = new PngBitmapDecoder(
                stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.Default
            );
            if (decoder.Frames.Count > 0)
            {
                return decoder.Frames[0];
            }
            return null;
        }
    }
}
