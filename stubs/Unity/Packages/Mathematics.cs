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
        public float2(float v) { x = v; y = v; }

        public static readonly float2 zero;

        public static float2 operator +(float2 a, float2 b) => new float2(a.x + b.x, a.y + b.y);
        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
        public static float2 operator -(float2 a) => new float2(-a.x, -a.y);
        public static float2 operator *(float2 a, float2 b) => new float2(a.x * b.x, a.y * b.y);
        public static float2 operator *(float2 a, float b) => new float2(a.x * b, a.y * b);
        public static float2 operator *(float a, float2 b) => new float2(a * b.x, a * b.y);
        public static float2 operator /(float2 a, float b) => new float2(a.x / b, a.y / b);
        public static float2 operator /(float2 a, float2 b) => new float2(a.x / b.x, a.y / b.y);

        public static implicit operator float2(float v) => new float2(v);
        public static implicit operator float2(UnityEngine.Vector2 v) => new float2(v.x, v.y);
        public static implicit operator UnityEngine.Vector2(float2 v) => new UnityEngine.Vector2(v.x, v.y);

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
        public float3(float v) { x = v; y = v; z = v; }
        public float3(float2 xy, float z) { x = xy.x; y = xy.y; this.z = z; }

        public static readonly float3 zero;

        public float2 xy => new float2(x, y);
        public float2 xz => new float2(x, z);

        public float this[int index]
        {
            get { switch (index) { case 0: return x; case 1: return y; case 2: return z; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
            set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new ArgumentOutOfRangeException(nameof(index)); } }
        }

        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator +(float3 a, float b) => new float3(a.x + b, a.y + b, a.z + b);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator -(float3 a, float b) => new float3(a.x - b, a.y - b, a.z - b);
        public static float3 operator -(float3 a) => new float3(-a.x, -a.y, -a.z);
        public static float3 operator *(float3 a, float3 b) => new float3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public static float3 operator *(float a, float3 b) => new float3(a * b.x, a * b.y, a * b.z);
        public static float3 operator /(float3 a, float3 b) => new float3(a.x / b.x, a.y / b.y, a.z / b.z);
        public static float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);
        public static float3 operator /(float a, float3 b) => new float3(a / b.x, a / b.y, a / b.z);

        public static implicit operator float3(float v) => new float3(v);
        public static implicit operator float3(UnityEngine.Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator UnityEngine.Vector3(float3 v) => new UnityEngine.Vector3(v.x, v.y, v.z);

        public bool Equals(float3 rhs) => x == rhs.x && y == rhs.y && z == rhs.z;
        public override bool Equals(object o) => o is float3 v && Equals(v);
        public override int GetHashCode() => (int)math.hash(this);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "float3({0}f, {1}f, {2}f)", x, y, z);
        public string ToString(string format, IFormatProvider formatProvider)
            => string.Format("float3({0}f, {1}f, {2}f)", x.ToString(format, formatProvider), y.ToString(format, formatProvider), z.ToString(format, formatProvider));
    }

    public struct float4 : IEquatable<float4>
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public float4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public float4(float3 xyz, float w) { x = xyz.x; y = xyz.y; z = xyz.z; this.w = w; }
        public float4(float v) { x = v; y = v; z = v; w = v; }

        public static readonly float4 zero;

        public float3 xyz => new float3(x, y, z);

        public static float4 operator +(float4 a, float4 b) => new float4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
        public static float4 operator -(float4 a, float4 b) => new float4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
        public static float4 operator *(float4 a, float b) => new float4(a.x * b, a.y * b, a.z * b, a.w * b);
        public static float4 operator *(float a, float4 b) => new float4(a * b.x, a * b.y, a * b.z, a * b.w);
        public static float4 operator *(float4 a, float4 b) => new float4(a.x * b.x, a.y * b.y, a.z * b.z, a.w * b.w);

        public static implicit operator float4(float v) => new float4(v);
        public static implicit operator float4(UnityEngine.Vector4 v) => new float4(v.x, v.y, v.z, v.w);
        public static implicit operator UnityEngine.Vector4(float4 v) => new UnityEngine.Vector4(v.x, v.y, v.z, v.w);

        public bool Equals(float4 rhs) => x == rhs.x && y == rhs.y && z == rhs.z && w == rhs.w;
        public override bool Equals(object o) => o is float4 v && Equals(v);
        public override int GetHashCode() => (int)math.hash(this);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "float4({0}f, {1}f, {2}f, {3}f)", x, y, z, w);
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
        public const float E = 2.71828182845904523536f;
        public const float EPSILON = 1.1920928955078125e-7f;
        public const float INFINITY = float.PositiveInfinity;
        public const float TODEGREES = 57.29577951308232f;
        public const float TORADIANS = 0.017453292519943296f;

        public static float abs(float x) => Math.Abs(x);
        public static int abs(int x) => Math.Abs(x);
        public static float3 abs(float3 x) => new float3(Math.Abs(x.x), Math.Abs(x.y), Math.Abs(x.z));
        public static float acos(float x) => (float)Math.Acos(x);
        public static float asin(float x) => (float)Math.Asin(x);
        public static float atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float cos(float x) => (float)Math.Cos(x);
        public static float sin(float x) => (float)Math.Sin(x);
        public static float tan(float x) => (float)Math.Tan(x);
        public static void sincos(float x, out float s, out float c) { s = (float)Math.Sin(x); c = (float)Math.Cos(x); }
        public static float sqrt(float x) => (float)Math.Sqrt(x);
        public static float rsqrt(float x) => 1f / (float)Math.Sqrt(x);
        public static float exp(float x) => (float)Math.Exp(x);
        public static float exp2(float x) => (float)Math.Pow(2.0, x);
        public static float log(float x) => (float)Math.Log(x);
        public static float log2(float x) => (float)Math.Log(x, 2.0);
        public static float pow(float x, float y) => (float)Math.Pow(x, y);
        public static float floor(float x) => (float)Math.Floor(x);
        public static float ceil(float x) => (float)Math.Ceiling(x);
        public static float round(float x) => (float)Math.Round(x, MidpointRounding.ToEven);
        public static float3 round(float3 x) => new float3(round(x.x), round(x.y), round(x.z));
        public static float frac(float x) => x - (float)Math.Floor(x);
        public static float sign(float x) => x > 0f ? 1f : (x < 0f ? -1f : 0f);
        public static float radians(float x) => x * TORADIANS;
        public static float degrees(float x) => x * TODEGREES;

        public static float min(float x, float y) => x < y ? x : y;
        public static int min(int x, int y) => x < y ? x : y;
        public static uint min(uint x, uint y) => x < y ? x : y;
        public static float3 min(float3 x, float3 y) => new float3(min(x.x, y.x), min(x.y, y.y), min(x.z, y.z));
        public static float max(float x, float y) => x > y ? x : y;
        public static int max(int x, int y) => x > y ? x : y;
        public static uint max(uint x, uint y) => x > y ? x : y;
        public static float3 max(float3 x, float3 y) => new float3(max(x.x, y.x), max(x.y, y.y), max(x.z, y.z));
        public static float clamp(float x, float a, float b) => max(a, min(b, x));
        public static int clamp(int x, int a, int b) => max(a, min(b, x));
        public static float3 clamp(float3 x, float3 a, float3 b) => max(a, min(b, x));
        public static float saturate(float x) => clamp(x, 0f, 1f);
        public static float3 saturate(float3 x) => clamp(x, new float3(0f), new float3(1f));
        public static float lerp(float x, float y, float s) => x + s * (y - x);
        public static float3 lerp(float3 x, float3 y, float s) => x + s * (y - x);
        public static float unlerp(float a, float b, float x) => (x - a) / (b - a);
        public static float smoothstep(float a, float b, float x)
        {
            float t = saturate((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        public static float dot(float2 x, float2 y) => x.x * y.x + x.y * y.y;
        public static float dot(float3 x, float3 y) => x.x * y.x + x.y * y.y + x.z * y.z;
        public static float dot(float4 x, float4 y) => x.x * y.x + x.y * y.y + x.z * y.z + x.w * y.w;
        public static float3 cross(float3 x, float3 y) => new float3(x.y * y.z - x.z * y.y, x.z * y.x - x.x * y.z, x.x * y.y - x.y * y.x);
        public static float length(float2 x) => (float)Math.Sqrt(dot(x, x));
        public static float length(float3 x) => (float)Math.Sqrt(dot(x, x));
        public static float lengthsq(float2 x) => dot(x, x);
        public static float lengthsq(float3 x) => dot(x, x);
        public static float distance(float3 x, float3 y) => length(y - x);
        public static float distancesq(float3 x, float3 y) => lengthsq(y - x);
        public static float2 normalize(float2 x) => x * (1f / (float)Math.Sqrt(dot(x, x)));
        public static float3 normalize(float3 x) => x * (1f / (float)Math.Sqrt(dot(x, x)));

        /// <summary>Normalizes, or gives <paramref name="defaultvalue"/> when the length is too small (or not finite).</summary>
        public static float3 normalizesafe(float3 x, float3 defaultvalue = default)
        {
            float len = dot(x, x);
            return len > 1.175494351e-38f && !float.IsInfinity(len) ? x * (1f / (float)Math.Sqrt(len)) : defaultvalue;
        }

        public static float2 normalizesafe(float2 x, float2 defaultvalue = default)
        {
            float len = dot(x, x);
            return len > 1.175494351e-38f && !float.IsInfinity(len) ? x * (1f / (float)Math.Sqrt(len)) : defaultvalue;
        }

        public static float3 up() => new float3(0f, 1f, 0f);
        public static float3 down() => new float3(0f, -1f, 0f);
        public static float3 forward() => new float3(0f, 0f, 1f);
        public static float3 back() => new float3(0f, 0f, -1f);
        public static float3 left() => new float3(-1f, 0f, 0f);
        public static float3 right() => new float3(1f, 0f, 0f);

        public static uint asuint(float x) => BitConverter.SingleToUInt32Bits(x);
        public static uint3 asuint(float3 x) => new uint3(asuint(x.x), asuint(x.y), asuint(x.z));
        public static int asint(float x) => BitConverter.SingleToInt32Bits(x);
        public static float asfloat(uint x) => BitConverter.UInt32BitsToSingle(x);
        public static float asfloat(int x) => BitConverter.Int32BitsToSingle(x);

        public static bool isfinite(float x) => float.IsFinite(x);
        public static bool3 isfinite(float3 x) => new bool3(float.IsFinite(x.x), float.IsFinite(x.y), float.IsFinite(x.z));
        public static bool isnan(float x) => float.IsNaN(x);
        public static bool all(bool3 x) => x.x && x.y && x.z;
        public static bool any(bool3 x) => x.x || x.y || x.z;

        public static uint csum(uint3 x) => x.x + x.y + x.z;

        /// <summary>The library's hash of a float3: the bit patterns weighted by fixed primes and summed.</summary>
        public static uint hash(float3 v) => csum(asuint(v) * new uint3(0x9B13B92Du, 0x4ABF0813u, 0x86068063u)) + 0xD75513F9u;

        public static uint hash(float2 v) => asuint(v.x) * 0xFA3A3285u + asuint(v.y) * 0xAD612F65u + 0x7D3BBC39u;

        public static uint hash(float4 v) => asuint(v.x) * 0xE69626FFu + asuint(v.y) * 0xBD010EEBu + asuint(v.z) * 0x9CEDE1D1u + asuint(v.w) * 0x43BE0B51u + 0xAF836EE1u;
    }
}
