namespace UnholyRites.Spells;

/// <summary>
/// A spell, compiled from its stats.
/// Keep this class free of Unity types so it can move to the shared core later.
/// </summary>
public sealed class SpellDefinition
{
    /// <summary>
    /// The key is the identity used for equality and for the frozen save position in SpellOrder;
    /// DisplayName is only what players see.
    /// </summary>
    public SpellKey Key;
    public string DisplayName;
    public SpellCategory Category;
    public float BaseCost;
    public TargetingKind Targeting;
    public float CastTime;
    public ProjectileArchetype Projectile;
    public DeliverySpec Delivery;
    public TransformSpec Transform;
    public PayloadSpec Payload;
    public CastFlags Flag;

    public bool Internal;

    /// <summary>
    /// Falls back to the key when there is no display name, and to an empty string when the key is
    /// SpellKey.None.
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(DisplayName) ? Key.Value : DisplayName;
}

/// <summary>
/// Stable spell identity. A string rather than an enum so a mod can coin
/// new spells without touching the engine, and saved books stay decodable
/// across versions.
/// </summary>
public readonly struct SpellKey : System.IEquatable<SpellKey>
{
    /// <summary>
    /// default leaves _value null, so None is not valid, its Value is an empty string and it equals
    /// only another default key.
    /// </summary>
    public static readonly SpellKey None = default;

    private readonly string _value;

    public SpellKey(string value) => _value = value;

    public bool IsValid => !string.IsNullOrEmpty(_value);
    public string Value => _value ?? string.Empty;

    /// <summary>
    /// The comparison is ordinal and case-sensitive, so "Fireball" and "fireball" are different
    /// keys. A null value equals only null, never "", which keeps the hash of 0 for null consistent
    /// with Equals.
    /// </summary>
    public bool Equals(SpellKey other) => System.StringComparer.Ordinal.Equals(_value, other._value);
    public override bool Equals(object obj) => obj is SpellKey key && Equals(key);
    public override int GetHashCode() => _value == null ? 0 : _value.GetHashCode();
    public static bool operator ==(SpellKey a, SpellKey b) => a.Equals(b);
    public static bool operator !=(SpellKey a, SpellKey b) => !a.Equals(b);
    public override string ToString() => Value;
}

/// <summary>
/// The page order, frozen. Appending to this list is the only safe edit;
/// removing or reordering an entry would move every later position and
/// silently rewrite every saved book.
///
/// A retired key keeps its entry: a position already written must keep
/// resolving to something recognisable rather than to a different spell.
/// </summary>
public static class SpellOrder
{
    // A retired entry resolves to nothing.
    private const string Retired = null;

    /// <summary>
    /// An entry's position is what a save stores. For example, "sigil" sits at 4 only because the
    /// retired entry at 3 holds its place; dropping that entry would make 4 resolve to "split".
    /// </summary>
    private static readonly string[] Keys =
    {
        "fireball", "frostbolt", "meteor", Retired,
        "sigil", "split", "empower", Retired, Retired,
        "skyfall", "ritual", "onhit", "onmiss", "raise", "grave_goods", "venom", Retired, "lightning", "else", "pulse", "pierce", "concussion", "gather", "next", "brand", "hex", "stone",
        "sanctuary", "radiance", "blood", "catalyst", "vigil", "nail", "stake", "vial", "stitch", "onkill", "bounce", "spare", "bloodrite"
    };

    /// <summary>
    /// Counts retired entries too, so this is the number of positions, not of live spells.
    /// </summary>
    public static int Count => Keys.Length;

    /// <summary>The key at a frozen position; invalid when the position means nothing.</summary>
    public static SpellKey KeyAt(int index)
    {
        // A retired position and an out-of-range position both give None, so a caller cannot tell
        // them apart.
        if (index < 0 || index >= Keys.Length || Keys[index] == null) return SpellKey.None;
        return new SpellKey(Keys[index]);
    }

    /// <summary>A key's frozen position, or -1 when it has none.</summary>
    public static int IndexOf(SpellKey key)
    {
        if (!key.IsValid) return -1;
        for (int i = 0; i < Keys.Length; i++)
            if (Keys[i] != null && Keys[i] == key.Value) return i;
        return -1;
    }
}
