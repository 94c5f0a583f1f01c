using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Mathematics;
using UnholyRites.Spells;
using UnityEngine;

namespace UnholyRites.Rendering;

/// <summary>
/// Everything that decides how a voxel is drawn, grouped so a look can be one value.
/// </summary>
/// <remarks>
/// Each pattern asks for a look through <see cref="VoxelLooks.For"/>; J replaces that with a
/// single look for the whole scene, from <see cref="VoxelLooks.All"/>.
/// </remarks>
internal struct VoxelLook
{
    public string Backend;
    public VoxelShape Shape;
    public VoxelBlending Blending;
    public float Brightness;
    public float Softness;
    public float CoreSharpness;
    public float CoreMix;
    public float Saturation;
    public float Spin;
    public bool AlignToOffset;

    /// <summary>
    /// Describe returns one or the other with no fallback, so every look needs both texts or its
    /// note logs empty in that language.
    /// </summary>
    public string English, Chinese;

    /// <summary>
    /// Reads SpellText.IsChinese on every call, so a language change shows on the next J press
    /// without rebuilding the looks.
    /// </summary>
    public string Describe() => SpellText.IsChinese ? Chinese : English;
}

/// <summary>
/// The named looks J steps through, and the one each pattern asks for by default.
/// </summary>
internal static class VoxelLooks
{
    /// <summary>
    /// What every pattern but <see cref="VoxelPattern.Sigil"/> and <see cref="VoxelPattern.Rise"/> asks for.
    /// </summary>
    internal static readonly VoxelLook Default = new()
    {
        Backend = VoxelBackends.Custom,
        Shape = VoxelShape.Cube,
        Blending = VoxelBlending.Additive,
        Brightness = 0.15f,
        Softness = 0.45f,
        CoreSharpness = 2.5f,
        CoreMix = 0.12f,
        Saturation = 1f,
        Spin = 1f,
        English = "default: glowing debris, blocks at random angles adding up",
        Chinese = "默认渲染方式：发光碎片，随机朝向的方块互相叠加",
    };

    /// <summary>
    /// What <see cref="VoxelPattern.Sigil"/> and <see cref="VoxelPattern.Rise"/> ask for.
    /// </summary>
    internal static readonly VoxelLook Inscribed = new()
    {
        Backend = VoxelBackends.Custom,
        Shape = VoxelShape.Cube,
        Blending = VoxelBlending.Additive,
        Brightness = 0.15f,
        Softness = 0.45f,
        CoreSharpness = 2.5f,
        CoreMix = 0.12f,
        Saturation = 1f,
        Spin = 0f,
        AlignToOffset = true,
        English = "inscribed: every block faces the effect's centre, so rings read as rings",
        Chinese = "铺开：每个方块朝向法术中心，环看起来就是环",
    };

    /// <summary>
    /// The looks J steps through, after the state where each pattern uses its own look.
    /// </summary>
    internal static readonly VoxelLook[] All =
    {
        Default,
        Inscribed,
        new VoxelLook
        {
            Backend = VoxelBackends.Custom,
            Shape = VoxelShape.Cube,
            Blending = VoxelBlending.Additive,
            Brightness = 0.15f,
            Softness = 0.45f,
            CoreSharpness = 2.5f,
            CoreMix = 0.12f,
            Saturation = 1f,
            Spin = 0f,
            English = "default, but every block axis-aligned: no rotation at all",
            Chinese = "默认方式，但方块全部轴对齐：完全不旋转",
        },
        new VoxelLook
        {
            Backend = VoxelBackends.Custom,
            Shape = VoxelShape.Cube,
            Blending = VoxelBlending.Additive,
            Brightness = 0.15f,
            Softness = 0.45f,
            CoreSharpness = 2.5f,
            CoreMix = 0.12f,
            Saturation = 1f,
            Spin = 0.35f,
            AlignToOffset = true,
            English = "facing the centre, rolled a little: tiles without the perfect regularity",
            Chinese = "朝向中心，略带滚转：铺开但不至于太整齐",
        },
        new VoxelLook
        {
            Backend = VoxelBackends.StandIn,
            English = "the game's own projectile material — the baseline everything is judged against",
            Chinese = "游戏自己的子弹材质——所有对比的基准",
        },
        new VoxelLook
        {
            Backend = VoxelBackends.Custom,
            Shape = VoxelShape.Cube,
            Blending = VoxelBlending.Solid,
            Brightness = 1f,            // nothing is added, so this only needs to reach full colour
            Softness = 0.45f,
            CoreSharpness = 2.5f,
            CoreMix = 0.12f,
            Saturation = 1f,
            Spin = 0f,
            English = "voxels proper: axis-aligned solid blocks, so a sigil reads as rings again",
            Chinese = "真正的体素：轴对齐实心方块，法阵能重新看出环和辐条",
        },
        new VoxelLook
        {
            Backend = VoxelBackends.Custom,
            Shape = VoxelShape.Cube,
            Blending = VoxelBlending.Solid,
            Brightness = 1f,
            Softness = 0.45f,
            CoreSharpness = 2.5f,
            CoreMix = 0.12f,
            Saturation = 1f,
            Spin = 1f,
            English = "solid debris: the same blocks occluding each other instead of adding",
            Chinese = "实心碎片：同样的方块，改成互相遮挡而不是叠加",
        },
        // Billboard ends: the shape follows `Shape` and the depth write follows `Blending`.
        new VoxelLook
        {
            Backend = VoxelBackends.Custom,
            Shape = VoxelShape.Billboard,
            Blending = VoxelBlending.Additive,
            Brightness = 0.3f,
            Softness = 0.08f,
            CoreSharpness = 8f,
            CoreMix = 0.0375f,
            Saturation = 1f,
            Spin = 1f,
            English = "hard-edged embers: motes with the blur and the white core taken out",
            Chinese = "硬边余烬：光点，去掉模糊和白核",
        },
        new VoxelLook
        {
            Backend = VoxelBackends.Custom,
            Shape = VoxelShape.Billboard,
            Blending = VoxelBlending.Additive,
            Brightness = 0.3f,
            Softness = 0.45f,
            CoreSharpness = 2.5f,
            CoreMix = 0.12f,
            Saturation = 1f,
            Spin = 1f,
            English = "soft motes, added together: the dreamy end of the billboard",
            Chinese = "柔和光点，叠加：billboard 偏梦幻的那一端",
        },
        new VoxelLook
        {
            Backend = VoxelBackends.Custom,
            Shape = VoxelShape.Billboard,
            Blending = VoxelBlending.Solid,
            Brightness = 1f,
            Softness = 0.05f,
            CoreSharpness = 8f,
            CoreMix = 0.0375f,
            Saturation = 1f,
            Spin = 1f,
            English = "hard discs: billboards that occlude, the flattest the mote gets",
            Chinese = "硬圆片：会遮挡的 billboard，光点最扁平的一端",
        },
    };

    /// <summary>Where J is in the cycle; 0 means no override.</summary>
    private static int index;

    /// <summary>The look a pattern asks for when nothing overrides it.</summary>
    internal static VoxelLook For(VoxelPattern pattern) => pattern switch
    {
        VoxelPattern.Sigil or VoxelPattern.Rise => Inscribed,
        _ => Default,
    };

    /// <summary>
    /// The look every pattern is using, or null when each pattern's own look, from <see cref="For"/>, should decide.
    /// </summary>
    internal static VoxelLook? Override { get; private set; }

    /// <summary>Steps to the next look. Wraps back to the pattern's own look after the last one.</summary>
    internal static void Cycle()
    {
        // There are All.Length + 1 states: 0 means no override, and 1 to All.Length pick All[index
        // - 1]. With the ten looks here the modulus is 11, so a press at 10 returns to 0.
        // VoxelLook is a struct, so Override holds a copy of the entry.
        index = (index + 1) % (All.Length + 1);

        // index 0 is not in `All`: no override, so the pattern's own look is used.
        Override = index == 0 ? null : All[index - 1];

        // With index 3 this logs "Render 3/10: default, but every block axis-aligned: no rotation
        // at all".
        string note = index == 0
            ? SpellText.Get("render.per_spell", "per spell: each pattern drawn with the look it asked for")
            : All[index - 1].Describe();
        Plugin.Log.LogInfo(
            $"{SpellText.Get("render.look", "Render")} {index}/{All.Length}: {note}");
    }
}
