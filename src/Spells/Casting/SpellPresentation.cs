using Unity.Mathematics;

namespace UnholyRites.Spells.Casting
{
    // Presentation policy: element colors and the visual budget. The
    // mathematical interpretation of the cast lives in CastGeometry.Resolve
    // and feeds both local and networked visuals.
    //
    // COLOR IS SOLELY AN ELEMENT FACT. No function here may take an optimizer
    // variant, an imprint hash, or any other per-cast value — same element
    // is the same color, on every client, in every build.
    public static class SpellPresentation
    {
        // Main and core colors per element.
        public static void Colors(ElementKind element, out float3 main, out float3 core)
        {
            switch (element)
            {
                case ElementKind.Fire:
                    main = new float3(1f, 0.35f, 0.08f);
                    core = new float3(1f, 0.9f, 0.6f);
                    break;
                case ElementKind.Frost:
                    main = new float3(0.35f, 0.7f, 1f);
                    core = new float3(0.85f, 0.96f, 1f);
                    break;
                case ElementKind.Holy:
                    main = new float3(1f, 0.94f, 0.66f);
                    core = new float3(1f, 1f, 0.92f);
                    break;
                case ElementKind.Dark:
                    main = new float3(0.42f, 0.12f, 0.55f);
                    core = new float3(0.8f, 0.5f, 0.95f);
                    break;
                case ElementKind.Explosive:
                    main = new float3(0.55f, 0.36f, 0.22f);
                    core = new float3(1f, 0.78f, 0.38f);
                    break;
                // Any element without a case gets grey with a white core.
                default:
                    main = new float3(0.8f, 0.8f, 0.8f);
                    core = new float3(1f, 1f, 1f);
                    break;
            }
        }

        // Raised targets read as the Forgotten — dark violet, not Holy's heat.
        public static void RaisedColors(out float3 main, out float3 core)
        {
            main = new float3(0.28f, 0.08f, 0.42f);
            core = new float3(0.95f, 0.95f, 1f);
        }

        // Wisps of raising: a holy green, kept apart from RaisedColors' violet.
        public static void RaisedWispColors(out float3 main, out float3 core)
        {
            main = new float3(0.3f, 0.95f, 0.45f);
            core = new float3(0.82f, 1f, 0.8f);
        }

        // Object-local voxel budget for one emission. Scale-aware but capped.
        public static int VoxelCount(VisualKind visual, float scale, float densityMultiplier)
        {
            int baseCount;
            switch (visual)
            {
                case VisualKind.Cluster: baseCount = 220; break;
                case VisualKind.Beam: baseCount = 48; break;
                default: baseCount = 110; break;
            }

            // Grow gently with world size; never explode the count. The
            // density multiplier thickens or thins the cloud WITHOUT growing
            // its reach.
            float sizeFactor = math.clamp(scale / 0.4f, 0.6f, 2.5f);
            // sizeFactor is 1 at scale 0.4, clamped to 0.6–2.5.
            float density = math.clamp(densityMultiplier, 0.1f, 8f);
            // e.g. a Cluster at scale 0.8 and density 1 gives 220 × 2 = 440; at scale 0.1 the
            // factor clamps to 0.6 for 132. The ceiling is 220 × 2.5 × 8 = 4400, the floor 4, and
            // fractions are truncated.
            return math.max(4, (int)(baseCount * sizeFactor * density));
        }
    }
}
