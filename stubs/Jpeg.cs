// Stand-in for the LightBuzz.Jpeg plug-in: its JPEG encoder, handing the encoding on to
// StbImageWriteSharp. Only the members that src/ calls.
using System.IO;
using StbImageWriteSharp;

namespace LightBuzz.Jpeg
{
    /// <summary>The layout of the raw pixels; the default is 4 bytes a pixel, RGBA.</summary>
    public enum PixelFormat
    {
        RGBA
    }

    public enum Flag
    {
        /// <summary>The rows come bottom first, as Unity keeps them.</summary>
        BottomUp = 1
    }

    public class JpegEncoder
    {
        public byte[] Encode(byte[] raw, int width, int height, int quality, PixelFormat format, Flag flags)
        {
            if ((flags & Flag.BottomUp) != 0)
            {
                raw = UnityEngine.Texture.Flip(raw, width, height);
            }
            var jpeg = new MemoryStream();
            new ImageWriter().WriteJpg(raw, width, height, ColorComponents.RedGreenBlueAlpha, jpeg, quality);
            return jpeg.ToArray();
        }
    }
}
