namespace UnholyRites.Spells;

/// <summary>
/// A spell row's role in a program.
/// </summary>
public enum SpellCategory
{
    /// <summary>A base spell: it emits something and has an element.</summary>
    Projectile,

    /// <summary>A modifier that acts on the spells inscribed before it.</summary>
    Transform,

    /// <summary>A trigger (on hit, on miss, on kill, else) that carries the spells after it.</summary>
    Payload,

    /// <summary>"Next": splits the program into presses, or divides the two hands.</summary>
    Segment,

    /// <summary>Sets a <see cref="CastFlags"/> on the cast; never cast itself.</summary>
    Flag,
}

/// <summary>
/// How a cast aims. The order is compared: a phase takes the highest targeting of its spells, and
/// unset means <see cref="Forward"/>.
/// </summary>
public enum TargetingKind
{
    Forward,
    Point,
}

/// <summary>
/// How an effect reaches its target. Forward travel is the default, which projectile spells leave
/// unset.
/// </summary>
public enum DeliveryKind
{
    Forward,
    Anchored,
    Descend,
}

/// <summary>
/// How a travelling effect moves along its path. Straight flight is the default, which beam and
/// ground spells leave unset.
/// </summary>
public enum MotionKind
{
    Straight,
    Arc,
    Homing,
    Spiral,
    Orbit,
}

/// <summary>
/// How an effect finds what it hits. None (the default) never hits: the companion visuals leave it
/// unset.
/// </summary>
public enum CollisionKind
{
    None,
    Point,
    Sphere,
}

/// <summary>
/// The voxel budget an effect is drawn with.
/// </summary>
public enum VisualKind
{
    Motes,
    Cluster,
    Beam,
}

/// <summary>
/// The element a spell strikes with. Member names are keys into the element terms, so they must
/// not be renamed.
/// </summary>
public enum ElementKind
{
    None,
    Fire,
    Frost,
    Poison,
    Explosive,
    Dark,
    Holy,
    Electric,
    Arcane,
}

/// <summary>
/// A status a spell leaves on its target. None (the default) leaves nothing.
/// </summary>
public enum MarkKind
{
    None,
    Burn,
    Chill,
    Poison,
    Oil,
    Soak,
    Shock,
    Brand,
    Hex,
    Stone,
    Fear,
    Blind,
}

/// <summary>
/// How the emissions of one group are laid out at launch. Names other than Single are looked up
/// lower-cased as text keys.
/// </summary>
public enum FormationKind
{
    Single,
    Spread,
    Ring,
    Spiral,
}

/// <summary>
/// What a modifier spell does to the emissions before it.
/// </summary>
public enum TransformKind
{
    Multiply,
    Amplify,
    Convert,
    Knockback,
    Bounce,
    Pierce,
    Pulse,
    Shape,
    Deliver,
    Raise,
    Blood,
    Sacrifice,
}

/// <summary>
/// The voxel figure an effect is drawn as. Values run from 0 without gaps, because the renderer
/// indexes arrays by them; 0 is the plain swirling ball that projectiles leave unset.
/// </summary>
public enum VoxelPattern
{
    Ball,
    Sigil,
    Converge,
    Beam,
    Column,
    Burst,
    Rise,
    Wisp,
    Glyph,
}

/// <summary>
/// Per-cast modifiers, each its own bit.
/// </summary>
[System.Flags]
public enum CastFlags
{
    None = 0,

    /// <summary>The cast is stationary.</summary>
    Stands = 1 << 0,

    Catalyst = 1 << 1,
    Nail = 1 << 2,
    Vigil = 1 << 3,
    BloodRite = 1 << 4,

    /// <summary>The cast spares the caster.</summary>
    Spare = 1 << 5,

    Stitch = 1 << 6,

    /// <summary>Left out of a staff program's fingerprint.</summary>
    SwitchStaff = 1 << 7,
}

/// <summary>
/// What a reaction rule does with the mark it consumes.
/// </summary>
public enum ReactionEffect
{
    Convert,
    Chain,
    Detonate,
}

/// <summary>
/// The language of the mod's own texts. Anything other than English reads a Chinese table.
/// </summary>
public enum SpellLanguage
{
    English,

    /// <summary>Simplified Chinese.</summary>
    Chinese,

    /// <summary>Tries the Traditional table, then the Simplified one.</summary>
    TraditionalChinese,
}

/// <summary>
/// The sound an effect arrives with. The default sounds as its element.
/// </summary>
public enum SpellVoice
{
    Element,
    Blast,
}
