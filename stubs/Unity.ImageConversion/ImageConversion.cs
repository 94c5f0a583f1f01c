// Stand-in for Unity's image conversion module: decodes PNG/JPEG/etc. into a Texture2D with StbImageSharp.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        /// <summary>
        /// Decodes <paramref name="data"/> into <paramref name="tex"/>, which takes the image's size and pixels
        /// (rows bottom to top, as in Unity). Returns false, leaving the texture as it was, when the data is not an image.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (tex == null)
            {
                throw new ArgumentNullException(nameof(tex));
            }
            if (data == null || data.Length == 0)
            {
                return false;
            }
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image == null || image.Data == null || image.Width <= 0 || image.Height <= 0)
            {
                return false;
            }
            int w = image.Width, h = image.Height;
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                // The decoder gives the top row first; Unity keeps the bottom row first.
                int src = (h - 1 - y) * w * 4;
                int dst = y * w;
                for (int x = 0; x < w; x++, src += 4)
                {
                    pixels[dst + x] = new Color32(image.Data[src], image.Data[src + 1], image.Data[src + 2], image.Data[src + 3]);
                }
            }
            tex.Reinitialize(w, h, TextureFormat.RGBA32, false);
            tex.SetPixels32(pixels);
            tex.Apply(false, markNonReadable);
            return true;
        }
    }
}
