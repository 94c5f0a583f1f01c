using UnityEngine;

namespace UnholyRites.Hud
{
    /// <summary>
    /// The shape of the vessel the liquid is drawn into, and the order it leaves it.
    /// </summary>
    internal sealed class ManaVesselShape
    {
        /// <summary>Width and height of the bitmap, in pixels.</summary>
        internal int Width { get; }
        internal int Height { get; }

        /// <summary>
        /// How present each pixel of the vessel is, from 0 (outside) to 1 (inside): taken
        /// from the staff's mask when there is one, and from a rounded capsule otherwise.
        /// </summary>
        internal float[] Coverage { get; }

        /// <summary>
        /// Where in the gauge each pixel is emptied, scaled so that the last pixel to go
        /// sits at 1. Pixels with a higher value empty first as the fill drops.
        /// </summary>
        internal float[] Order { get; }

        private ManaVesselShape(int width, int height)
        {
            Width = width;
            Height = height;
            Coverage = new float[width * height];
            Order = new float[width * height];
        }

        internal static ManaVesselShape Build(int width, int height, DrainOrder order, VesselMask mask = null)
        {
            var shape = new ManaVesselShape(width, height);

            // A small positive start means the division below never divides by zero, even when no
            // pixel is covered.
            var max = 0.0001f;
            for (var y = 0; y < height; y++)
            {
                // Sampled at pixel centres: with a height of 4, v runs 0.125, 0.375, 0.625, 0.875.
                var v = (y + 0.5f) / height;
                for (var x = 0; x < width; x++)
                {
                    var u = (x + 0.5f) / width;
                    var i = y * width + x;

                    var coverage = mask != null ? mask.Coverage(u, v, width, height) : Capsule(u, v, width, height);
                    shape.Coverage[i] = coverage;
                    // Uncovered pixels keep an order of 0; Redraw never reads it, because their
                    // coverage is 0.
                    if (coverage <= 0f)
                    {
                        continue;
                    }

                    var raw = order == DrainOrder.Spiral ? SpiralOrder(u, v) : LevelOrder(v);
                    shape.Order[i] = raw;
                    if (raw > max)
                    {
                        max = raw;
                    }
                }
            }

            // Scaled by the largest value among the covered pixels, so a full gauge
            // covers them all and an empty one none.
            for (var i = 0; i < shape.Order.Length; i++)
            {
                // Level order over 4 covered rows gives 0.125..0.875, which becomes about 0.14..1.
                shape.Order[i] /= max;
            }

            return shape;
        }

        /// <summary>
        /// Coverage of an upright capsule with rounded caps: the plain column drawn when
        /// the staff has no mask.
        /// </summary>
        private static float Capsule(float u, float v, int width, int height)
        {
            const float HalfWidth = 0.34f;
            var dx = Mathf.Abs(u - 0.5f);

            // Past the straight part, the edge is the nearest point of the end cap rather
            // than the edge of the rectangle.
            var aspect = height / (float)width;
            // The cap height in v units. For a 40x120 bitmap, aspect is 3 and each cap takes about
            // 0.113 of the height.
            var cap = HalfWidth / aspect;
            var dy = 0f;
            if (v < cap)
            {
                // Multiplied by aspect, so dy is in width units like dx and the cap comes out
                // round.
                dy = (cap - v) * aspect;
            }
            else if (v > 1f - cap)
            {
                dy = (v - (1f - cap)) * aspect;
            }

            var distance = Mathf.Sqrt(dx * dx + dy * dy);
            // One pixel in u units, so the edge fades across a single pixel.
            var antiAlias = 1f / width;
            return Mathf.Clamp01((HalfWidth - distance) / antiAlias);
        }

        /// <summary>Level: row by row, the top going first.</summary>
        private static float LevelOrder(float v) => v;

        /// <summary>
        /// Outwards from the middle, and round. The centre is the last to go, and the
        /// points far from the middle go first.
        /// </summary>
        private static float SpiralOrder(float u, float v)
        {
            var dx = u - 0.5f;
            var dy = v - 0.5f;
            // The radius is 1 at the middle of an edge; corners are clamped to 1 as well.
            var radius = Mathf.Clamp01(Mathf.Sqrt(dx * dx + dy * dy) / 0.5f);
            // The angle is mapped to 0..1 around the middle.
            var angle = (Mathf.Atan2(dy, dx) + Mathf.PI) / (2f * Mathf.PI);

            // The radius is weighted by a number of turns, and the fraction of a turn
            // winds the order round the middle.
            const float Turns = 3f;
            // This runs from 0 to 4. A full turn of angle equals one third of the radius, so the
            // values climb steadily along a spiral of three turns with no jump at the seam.
            return radius * Turns + angle;
        }
    }
}
