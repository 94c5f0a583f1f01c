using UnityEngine;

namespace UnholyRites.Hud
{
    /// <summary>
    /// The liquid in the staff's gauge, placed where that gauge lives on the HUD.
    /// <c>Redraw</c> is the one place that writes pixels, and it is run only when the
    /// picture would have to change.
    /// </summary>
    internal sealed class ManaVessel
    {
        /// <summary>
        /// One step of a 256-level bar is the smallest change worth drawing. Mana
        /// regenerates continuously, and redrawing for every fraction of a step would
        /// repaint a region of the HUD far more often than it visibly changes.
        /// </summary>
        private const float RedrawThreshold = 1f / 256f;

        private readonly ManaVesselShape _shape;
        private readonly Texture2D _texture;
        private readonly Color32[] _pixels;
        private float _drawnPhase;
        /// <summary>
        /// Starts outside 0..1, so the first Redraw always differs from it by at least a whole step
        /// and always draws.
        /// </summary>
        private float _drawnFill = -1f;

        /// <summary>The colour of the liquid.</summary>
        internal Color Liquid { get; set; } = new Color(0.35f, 0.62f, 1f);
        /// <summary>The vessel that holds it: the faint colour the gauge takes when
        /// emptied.</summary>
        internal Color Vessel { get; set; } = new Color(0.16f, 0.22f, 0.34f, 0.55f);
        /// <summary>The bright thin band where the liquid meets the empty glass.</summary>
        internal Color Surface { get; set; } = new Color(0.85f, 0.95f, 1f);

        internal ManaVessel(int width, int height, DrainOrder order, VesselMask mask = null)
        {
            _shape = ManaVesselShape.Build(width, height, order, mask);
            _texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave,
            };
            // One buffer is reused for every redraw, so repainting allocates nothing.
            _pixels = new Color32[width * height];
            Sprite = Sprite.Create(_texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f));
            Sprite.hideFlags = HideFlags.HideAndDontSave;
        }

        internal Sprite Sprite { get; }

        /// <summary>
        /// Draws the glass at a <paramref name="fill"/> fraction, with <paramref name="time"/>
        /// in seconds. Does nothing unless the picture would visibly change: the surface
        /// moves with time, so the redraw threshold has to forgive time as well as mana.
        /// </summary>
        internal void Redraw(float fill, float time, bool force = false)
        {
            fill = Mathf.Clamp01(fill);
            // At 1.6 radians a second, the 0.08 phase threshold lets time alone force a redraw at
            // most every 0.05 s, about 20 times a second.
            var phase = time * 1.6f;
            if (!force
                && Mathf.Abs(fill - _drawnFill) < RedrawThreshold
                && Mathf.Abs(phase - _drawnPhase) < 0.08f)
            {
                return;
            }
            _drawnFill = fill;
            _drawnPhase = phase;

            int width = _shape.Width;
            int height = _shape.Height;
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var i = y * width + x;
                    var coverage = _shape.Coverage[i];
                    if (coverage <= 0f)
                    {
                        // Pixels outside the vessel stay fully transparent whatever the fill.
                        _pixels[i] = Empty;
                        continue;
                    }

                    // A shallow wiggle on the surface that moves with time.
                    var wiggle = Mathf.Sin(phase + x * 0.35f) * 0.006f;
                    var rim = fill + wiggle;
                    var order = _shape.Order[i];

                    var soft = 0.02f;
                    // 1 where the rim is at least 0.02 above the pixel's order, 0 where the order
                    // reaches the rim; for example, fill 0.5 and order 0.49 give 0.5. A full vessel
                    // is liquid to the top.
                    var wet = fill >= 1f ? 1f : Mathf.Clamp01((rim - order) / soft);

                    var colour = Color.Lerp(Vessel, Liquid, wet);
                    // A bright rim right where the liquid meets the empty glass.
                    var edge = wet * (1f - wet) * 4f;
                    colour = Color.Lerp(colour, Surface, edge * 0.8f);
                    // Coverage fades the alpha, so the vessel's outline keeps its anti-aliased
                    // edge.
                    colour.a *= coverage;
                    _pixels[i] = colour;
                }
            }
            _texture.SetPixels32(_pixels);
            // The texture was made without mipmaps, so none are rebuilt.
            _texture.Apply(false);
        }

        private static readonly Color32 Empty = new Color32(0, 0, 0, 0);
    }
}
