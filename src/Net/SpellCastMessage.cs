using System;
using Unity.Mathematics;
using UnholyRites.Spells;
using UnholyRites.Spells.Casting;

namespace UnholyRites.Net;

/// <summary>
///     What one spell message says, in a fixed binary encoding.
/// </summary>
/// <remarks>
///     Several kinds share this encoding: casts carrying a spell sequence, wind-up cancels, beam aims and ends,
///     offerings, kills and endowments. The seed makes both ends draw the same result for the same cast.
/// </remarks>
internal struct SpellCastMessage
{
    /// <summary>
    ///     The encoding's version. A payload with any other version is refused.
    /// </summary>
    internal const byte Version = 27;

    /// <summary>
    /// This is the decoder's limit. At 32 spells a payload is 62 + 32 × 2 = 126 bytes.
    /// </summary>
    internal const int MaxProgram = 32;

    // Header is version, flags, program length and kind. The four vectors carry the aim by value, so both ends
    // cast from the same ray and point.
    private const int HeaderBytes = 4;
    private const int VectorBytes = 12;
    /// <summary>
    /// 4 + 12 × 4 + 4 + 4 + 2 = 62 bytes come before the program, so a 3-spell cast is 62 + 6 = 68
    /// bytes.
    /// </summary>
    private const int FixedBytes = HeaderBytes + VectorBytes * 4 + sizeof(uint) + sizeof(float) + sizeof(ushort);

    // The ceiling on a client's claimed offering.
    internal const float MaxClaimedOffering = 10000000f;

    private const byte FlagHasPoint = 0x01;

    internal SpellMessageKind Kind;
    internal float3 Origin;
    internal float3 Direction;
    internal float3 Point;
    internal float3 Caster;
    /// <summary>
    /// HasPoint travels as a flag bit in the header, not as a field of its own.
    /// </summary>
    internal bool HasPoint;
    internal uint Seed;
    internal float Offering;

    /// <summary>
    ///     A small counter on a message: the unit definition of an endowment, and the branch number of a kill.
    /// </summary>
    internal ushort Subject;

    /// <summary>
    /// These are indices into SpellOrder, not keys, so both ends must share the same SpellOrder to
    /// resolve the same spells.
    /// </summary>
    internal ushort[] Program;

    /// <summary>Ends the caster's active wind-up. It carries no spells and no aim.</summary>
    internal static SpellCastMessage Cancel() =>
        new SpellCastMessage { Kind = SpellMessageKind.WindupCancel, Direction = new float3(0f, 0f, 1f), Program = new ushort[0] };

    internal static SpellCastMessage Aim(in CastTarget target, uint seed) =>
        new SpellCastMessage
        {
            Kind = SpellMessageKind.BeamAim,
            Origin = target.Origin,
            Direction = target.Direction,
            Point = target.Point,
            Caster = target.Caster,
            HasPoint = target.HasPoint,
            Seed = seed,
            Program = new ushort[0],
        };

    /// <summary>
    /// Kinds without aim still carry a unit forward direction, because TryDecode refuses a
    /// zero-length one.
    /// </summary>
    internal static SpellCastMessage BeamClosed() =>
        new SpellCastMessage { Kind = SpellMessageKind.BeamEnd, Direction = new float3(0f, 0f, 1f), Program = new ushort[0] };

    /// <summary>
    ///     One body's share of an offering, tagged with the seed of the cast it belongs to.
    /// </summary>
    internal static SpellCastMessage Offer(uint seed, float perBody) =>
        new SpellCastMessage
        {
            Kind = SpellMessageKind.Offering,
            Direction = new float3(0f, 0f, 1f),
            Seed = seed,
            Offering = perBody,
            Program = new ushort[0],
        };

    /// <summary>
    ///     A raised body slain: the seed of the cast that raised it, its branch, where and in which direction it died, and
    ///     its maximum health.
    /// </summary>
    internal static SpellCastMessage Killed(
        uint castSeed,
        ushort branch,
        float3 point,
        float3 direction,
        float maxHealth
    ) =>
        new SpellCastMessage
        {
            Kind = SpellMessageKind.Kill,
            Point = point,
            HasPoint = true,
            Direction = direction,
            Seed = castSeed,
            Subject = branch,
            Offering = maxHealth,
            Program = new ushort[0],
        };

    /// <summary>
    ///     An endowment for the unit known by <paramref name="name" />, naming its unit definition and the
    ///     offering per body.
    /// </summary>
    internal static SpellCastMessage Endow(int name, ushort definition, float perBody) =>
        new SpellCastMessage
        {
            Kind = SpellMessageKind.Endowment,
            Direction = new float3(0f, 0f, 1f),
            Seed = (uint)name,
            Subject = definition,
            Offering = perBody,
            Program = new ushort[0],
        };

    /// <summary>
    /// program must not be null, since its Length is read directly.
    /// </summary>
    internal static SpellCastMessage From(SpellMessageKind kind, in CastTarget target, uint seed, SpellKey[] program)
    {
        var indices = new ushort[program.Length];
        for (int i = 0; i < program.Length; i++)
        {
            indices[i] = (ushort)SpellOrder.IndexOf(program[i]);
        }

        return new SpellCastMessage
        {
            Kind = kind,
            Origin = target.Origin,
            Direction = target.Direction,
            Point = target.Point,
            Caster = target.Caster,
            HasPoint = target.HasPoint,
            Seed = seed,
            Program = indices,
        };
    }

    internal CastTarget ToTarget() =>
        new CastTarget
        {
            Origin = Origin,
            Direction = Direction,
            Point = Point,
            Caster = Caster,
            HasPoint = HasPoint,
        };

    /// <summary>The exact-length buffer this message is carried in.</summary>
    internal byte[] Encode()
    {
        // A null Program encodes as zero spells.
        int count = Program?.Length ?? 0;
        var buffer = new byte[FixedBytes + count * sizeof(ushort)];
        // The layout is version, flags, count and kind, then four vectors, seed, offering, subject
        // and the program, all little-endian.
        buffer[0] = Version;
        buffer[1] = (byte)(HasPoint ? FlagHasPoint : 0);
        buffer[2] = (byte)count;
        buffer[3] = (byte)Kind;

        int write = HeaderBytes;
        write = WriteVector(buffer, write, Origin);
        write = WriteVector(buffer, write, Direction);
        write = WriteVector(buffer, write, Point);
        write = WriteVector(buffer, write, Caster);
        write = WriteUInt(buffer, write, Seed);
        write = WriteFloat(buffer, write, Offering);
        write = WriteUShort(buffer, write, Subject);
        for (int i = 0; i < count; i++)
        {
            write = WriteUShort(buffer, write, Program[i]);
        }

        return buffer;
    }

    /// <summary>Decodes a payload, refusing anything that is not well formed for this version.</summary>
    internal static bool TryDecode(byte[] payload, out SpellCastMessage message, out string reason)
    {
        // Every failure path leaves message at its default.
        message = default;
        // The length is checked first so that the header bytes read next exist.
        if (payload == null || payload.Length < FixedBytes)
        {
            reason = $"payload is {(payload != null ? payload.Length : 0)} bytes, shorter than the {FixedBytes} a cast needs";
            return false;
        }

        if (payload[0] != Version)
        {
            reason = $"version {payload[0]}, expected {Version}";
            return false;
        }

        int count = payload[2];
        if (count > MaxProgram)
        {
            reason = $"program claims {count} spells, more than the {MaxProgram} accepted";
            return false;
        }

        // The match must be exact, so trailing bytes are refused as well as missing ones. After
        // this check every read below stays in bounds.
        int expected = FixedBytes + count * sizeof(ushort);
        if (payload.Length != expected)
        {
            reason = $"payload is {payload.Length} bytes; a {count}-spell cast is {expected}";
            return false;
        }

        message.HasPoint = (payload[1] & FlagHasPoint) != 0;
        byte kind = payload[3];

        // A kind this build does not know is refused before any field is read.
        if (kind > (byte)SpellMessageKind.Consume)
        {
            reason = $"message kind {kind} is not one this build knows";
            return false;
        }

        message.Kind = (SpellMessageKind)kind;

        int read = HeaderBytes;
        read = ReadVector(payload, read, out message.Origin);
        read = ReadVector(payload, read, out message.Direction);
        read = ReadVector(payload, read, out message.Point);
        read = ReadVector(payload, read, out message.Caster);
        read = ReadUInt(payload, read, out message.Seed);
        read = ReadFloat(payload, read, out message.Offering);
        read = ReadUShort(payload, read, out message.Subject);

        // Negative, NaN and infinite offerings become zero.
        if (!(message.Offering >= 0f) || float.IsInfinity(message.Offering))
        {
            message.Offering = 0f;
        }

        if (!IsFinite(message.Origin) || !IsFinite(message.Direction) || !IsFinite(message.Point) || !IsFinite(message.Caster))
        {
            reason = "a coordinate is not a finite number";
            return false;
        }

        // The bound applies to the squared length, so a direction shorter than 0.001 is refused.
        // It comes before normalize, which would give NaN for zero.
        if (math.lengthsq(message.Direction) < 0.000001f)
        {
            reason = "aim direction is zero length";
            return false;
        }

        // Receivers always get a unit direction, whatever length the sender wrote.
        message.Direction = math.normalize(message.Direction);
        message.Program = new ushort[count];
        for (int i = 0; i < count; i++)
        {
            read = ReadUShort(payload, read, out message.Program[i]);
        }

        reason = null;
        return true;
    }

    /// <summary>
    ///     Resolves indices to live definitions, or says why it could not. One unknown index refuses the whole cast.
    /// </summary>
    internal bool TryResolve(SpellCatalog catalog, out SpellDefinition[] program, out string reason)
    {
        // An empty program resolves to an empty array. A null catalogue refuses any non-empty
        // program.
        program = null;
        int count = Program?.Length ?? 0;
        var resolved = new SpellDefinition[count];
        for (int i = 0; i < count; i++)
        {
            SpellKey key = SpellOrder.KeyAt(Program[i]);
            if (!key.IsValid)
            {
                reason = $"spell id {Program[i]} is not one this build knows";
                return false;
            }

            SpellDefinition definition = catalog?.Get(key.Value);
            if (definition == null)
            {
                reason = $"spell '{key}' is named but not in the catalogue";
                return false;
            }

            resolved[i] = definition;
        }

        program = resolved;
        reason = null;
        return true;
    }

    private static bool IsFinite(float3 v) => math.all(math.isfinite(v));

    // Little-endian fixed-width fields, written and read by hand.

    private static int WriteVector(byte[] buffer, int at, float3 value)
    {
        at = WriteFloat(buffer, at, value.x);
        at = WriteFloat(buffer, at, value.y);
        return WriteFloat(buffer, at, value.z);
    }

    private static int ReadVector(byte[] buffer, int at, out float3 value)
    {
        at = ReadFloat(buffer, at, out float x);
        at = ReadFloat(buffer, at, out float y);
        at = ReadFloat(buffer, at, out float z);
        value = new float3(x, y, z);
        return at;
    }

    /// <summary>
    /// This copies the bit pattern, so every float round-trips exactly, NaN included. TryDecode
    /// filters such values after reading.
    /// </summary>
    private static int WriteFloat(byte[] buffer, int at, float value) => WriteUInt(buffer, at, math.asuint(value));

    private static int ReadFloat(byte[] buffer, int at, out float value)
    {
        at = ReadUInt(buffer, at, out uint raw);
        value = math.asfloat(raw);
        return at;
    }

    private static int WriteUInt(byte[] buffer, int at, uint value)
    {
        // The least significant byte comes first, so 0x12345678 is written as 78 56 34 12.
        buffer[at] = (byte)value;
        buffer[at + 1] = (byte)(value >> 8);
        buffer[at + 2] = (byte)(value >> 16);
        buffer[at + 3] = (byte)(value >> 24);
        return at + 4;
    }

    private static int ReadUInt(byte[] buffer, int at, out uint value)
    {
        // The top byte shifted by 24 can set the int's sign bit, and the cast to uint keeps those
        // bits.
        value = (uint)(buffer[at] | (buffer[at + 1] << 8) | (buffer[at + 2] << 16) | (buffer[at + 3] << 24));
        return at + 4;
    }

    private static int WriteUShort(byte[] buffer, int at, ushort value)
    {
        buffer[at] = (byte)value;
        buffer[at + 1] = (byte)(value >> 8);
        return at + 2;
    }

    private static int ReadUShort(byte[] buffer, int at, out ushort value)
    {
        value = (ushort)(buffer[at] | (buffer[at + 1] << 8));
        return at + 2;
    }
}
