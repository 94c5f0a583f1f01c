using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace UnholyRites.Hud
{
    /// <summary>
    /// The alpha of a staff's own mask image, used as the glass instead of the plain
    /// capsule. Per item, loaded once, kept for the session.
    /// </summary>
    internal sealed class VesselMask
    {
        /// <summary>
        /// Null results are cached as well, so a missing or unreadable mask is looked for once per
        /// item and warned about once.
        /// </summary>
        private static readonly Dictionary<string, VesselMask> Cache = new Dictionary<string, VesselMask>();

        private readonly float[] _alpha;

        private VesselMask(int width, int height, float[] alpha)
        {
            Width = width;
            Height = height;
            _alpha = alpha;
        }

        internal int Width { get; }
        internal int Height { get; }

        /// <summary>The mask for an item, or null when there is none: the capsule survives.</summary>
        internal static VesselMask For(string itemKey)
        {
            if (string.IsNullOrEmpty(itemKey))
            {
                return null;
            }
            if (Cache.TryGetValue(itemKey, out var cached))
            {
                return cached;
            }
            var mask = Load(itemKey);
            Cache[itemKey] = mask;
            return mask;
        }

        private static VesselMask Load(string itemKey)
        {
            // "unholyrites:staff_ash" carries its mask under its bare name.
            var colon = itemKey.IndexOf(':');
            // Without a colon, IndexOf gives -1 and Substring(0) keeps the whole key: "staff_ash"
            // also becomes "vessel_staff_ash.png".
            var name = "vessel_" + itemKey.Substring(colon + 1) + ".png";

            var folder = Path.GetDirectoryName(typeof(VesselMask).Assembly.Location) ?? string.Empty;
            // The icons folder is tried first, then the plugin's own folder.
            var path = Path.Combine(Path.Combine(folder, "icons"), name);
            if (!File.Exists(path))
            {
                path = Path.Combine(folder, name);
            }
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning($"No mana vessel mask '{name}'; the staff shows the plain column.");
                return null;
            }

            // The 2x2 size is only a placeholder; loading the image resizes the texture.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                // The texture is kept readable, because GetPixels32 reads it back just below.
                if (!LoadImage(texture, File.ReadAllBytes(path)))
                {
                    Plugin.Log.LogWarning($"'{path}' is not an image; the staff shows the plain column.");
                    return null;
                }

                var pixels = texture.GetPixels32();
                var alpha = new float[pixels.Length];
                for (var i = 0; i < pixels.Length; i++)
                {
                    alpha[i] = pixels[i].a / 255f;
                }
                return new VesselMask(texture.width, texture.height, alpha);
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogWarning($"The mana vessel mask '{path}' could not be read: {exception.Message}");
                return null;
            }
            finally
            {
                // Runs on every path. Only the alpha array outlives the texture.
                Object.Destroy(texture);
            }
        }

        /// <summary>
        /// ImageConversion is reached by reflection, so this needs no reference to its module.
        /// </summary>
        private static bool LoadImage(Texture2D texture, byte[] bytes)
        {
            var load = System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                              ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
            // Returns false when the method cannot be found, which reads as "not an image".
            return load != null && (bool)load.Invoke(null, new object[] { texture, bytes, false });
        }

        /// <summary>
        /// How much of the staff covers the point (u, v) of a bitmap this shape, by
        /// resampling the mask at that point, scaled to fit and centred.
        /// </summary>
        internal float Coverage(float u, float v, int width, int height)
        {
            // A 0.84 scale leaves an 8% margin on each side, and the smaller ratio keeps the
            // mask's proportions. Example: a 40x120 bitmap and a 64x256 mask give min(0.525,
            // 0.394) = 0.394, drawn at about 25x101.
            var scale = Mathf.Min(width * 0.84f / Width, height * 0.84f / Height);
            var drawnWidth = Width * scale;
            var drawnHeight = Height * scale;

            // Maps the bitmap point back into mask pixels, with the mask centred in the bitmap.
            var x = (u * width - (width - drawnWidth) * 0.5f) / scale;
            var y = (v * height - (height - drawnHeight) * 0.5f) / scale;
            // Stops one short of the far edges, so x0 + 1 and y0 + 1 stay inside the array.
            if (x < 0f || y < 0f || x >= Width - 1 || y >= Height - 1)
            {
                return 0f;
            }

            // Bilinear rather than nearest, so a resampled edge stays smooth.
            var x0 = (int)x;
            var y0 = (int)y;
            var fx = x - x0;
            var fy = y - y0;
            var topLeft = _alpha[y0 * Width + x0];
            var topRight = _alpha[y0 * Width + x0 + 1];
            var bottomLeft = _alpha[(y0 + 1) * Width + x0];
            var bottomRight = _alpha[(y0 + 1) * Width + x0 + 1];
            var top = Mathf.Lerp(topLeft, topRight, fx);
            var bottom = Mathf.Lerp(bottomLeft, bottomRight, fx);
            return Mathf.Lerp(top, bottom, fy);
        }
    }
}
