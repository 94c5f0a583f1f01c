// Stand-in for Unity.Mathematics: float2/3/4 and math, computed for real.
using System;
using System.Globalization;

#pragma warning disable CS8981 // The library's own lower-case type names.

namespace Unity.Mathematics
{
    public struct bool3
    {
        public bool x;
        public bool y;
        public bool z;

        public bool3(bool x, bool y, bool z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct float2 : IEquatable<float2>
    {
        public float x;
        public float y;

        public float2(float x, float y) { this.x = x; this.y = y; }

        public static readonly float2 zero;

        public bool Equals(float2 rhs) => x == rhs.x && y == rhs.y;
        public override bool Equals(object o) => o is float2 v && Equals(v);
        public override int GetHashCode() => (int)math.hash(this);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "float2({0}f, {1}f)", x, y);
    }

    public struct float3 : IEquatable<float3>, IFormattable
    {
        public float x;
        public float y;
        public float z;

        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static readonly float3 zero;

        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator -(float3 a) => new float3(-a.x, -a.y, -a.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public static float3 operator *(float a, float3 b) => new float3(a * b.x, a * b.y, a * b.z);
        public static float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);
        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);

        public bool Equals(float3 rhs) => x == rhs.x && y == rhs.y && z == rhs.z;
        public override bool Equals(object o) => o is float3 v && Equals(v);
        public override int GetHashCode() => (int)math.hash(this);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "float3({0}f, {1}f, {2}f)", x, y, z);
        public string ToString(string format, IFormatProvider formatProvider)
            => string.Format("float3({0}f, {1}f, {2}f)", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider));
    }

    public struct uint3
    {
        public uint x;
        public uint y;
        public uint z;

        public uint3(uint x, uint y, uint z) { this.x = x; this.y = y; this.z = z; }

        public static uint3 operator *(uint3 a, uint3 b) => new uint3(a.x * b.x, a.y * b.y, a.z * b.z);
    }

    public static class math
    {
        public const float PI = 3.14159265358979323846f;
        public const float TORADIANS = 0.017453292519943296f;

        public static float abs(float x) => Math.Abs(x);
        public static float acos(float x) => (float)Math.Acos(x);
        public static float cos(float x) => (float)Math.Cos(x);
        public static float sin(float x) => (float)Math.Sin(x);
        public static void sincos(float x, out float s, out float c) { s = (float)Math.Sin(x); c = (float)Math.Cos(x); }
        public static float sqrt(float x) => (float)Math.Sqrt(x);
        public static float exp2(float x) => (float)Math.Pow(2.0, x);
        public static float log2(float x) => (float)Math.Log(x, 2.0);
        public static float pow(float x, float y) => (float)Math.Pow(x, y);
        public static float floor(float x) => (float)Math.Floor(x);
        public static float round(float x) => (float)Math.Round(x, MidpointRounding.ToEven);
        public static float3 round(float3 x) => new float3(round(x.x), round(x.y), round(x.z));
        public static float frac(float x) => x - (float)Math.Floor(x);
        public static float radians(float x) => x * TORADIANS;

        public static float min(float x, float y) => x < y ? x : y;
        public static int min(int x, int y) => x < y ? x : y;
        public static float max(float x, float y) => x > y ? x : y;
        public static int max(int x, int y) => x > y ? x : y;
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static float saturate(float x) => clamp(x, 0f, 1f);
        public static float lerp(float x, float y, float s) => x + s * (y - x);
        public static float smoothstep(float a, float b, float x)
        {
            float t = saturate((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }
        public static float dot(float3 x, float3 y) => x.x * y.x + x.y * y.y + x.z * y.z;
        public static float3 cross(float3 x, float3 y) => new float3(x.y * y.z - x.z * y.y, x.z * y.x - x.x * y.z, x.x * y.y - x.y * y.x);
        public static float length(float3 x) => (float)Math.Sqrt(dot(x, x));
        public static float lengthsq(float3 x) => dot(x, x);
        public static float3 normalize(float3 x) => x * (1f / (float)Math.Sqrt(dot(x, x)));

        /// <summary>Normalizes, or gives <paramref name="defaultvalue"/> when the length is too small (or not finite).</summary>
        public static float3 normalizesafe(float3 x, float3 defaultvalue = default)
        {
            float len = dot(x, x);
            // An infinite squared length gives defaultvalue here too, whereas Unity.Mathematics
            // only checks that it exceeds the smallest normal float, so there x is scaled by a
            // reciprocal square root of zero instead.
            return len > 1.175494351e-38f && !float.IsInfinity(len) ? x * (1f / (float)Math.Sqrt(len)) : defaultvalue;
        }

        public static float3 up() => new float3(0f, 1f, 0f);

        public static uint asuint(float x) => BitConverter.SingleToUInt32Bits(x);
        public static uint3 asuint(float3 x) => new uint3(asuint(x.x), asuint(x.y), asuint(x.z));
        public static float asfloat(uint x) => BitConverter.UInt32BitsToSingle(x);
        public static bool3 isfinite(float3 x) => new bool3(float.IsFinite(x.x), float.IsFinite(x.y), float.IsFinite(x.z));
        public static bool all(bool3 x) => x.x && x.y && x.z;

        public static uint csum(uint3 x) => x.x + x.y + x.z;

        /// <summary>The library's hash of a float3: the bit patterns weighted by fixed primes and summed.</summary>
        public static uint hash(float3 v) => csum(asuint(v) * new uint3(0x9B13B92Du, 0x4ABF0813u, 0x86068063u)) + 0xD75513F9u;

        public static uint hash(float2 v) => asuint(v.x) * 0xFA3A3285u + asuint(v.y) * 0xAD612F65u + 0x7D3BBC39u;
    }
}
