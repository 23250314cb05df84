/* Stand-in for the engine's small value types and static helpers: Color, Mathf, Random, Time,
   Bounds. Written from the public engine API (not the engine's code). */
using System;

namespace UnityEngine
{
    /// <summary>An RGBA color with float channels.</summary>
    [Serializable]
    public partial struct Color : IEquatable<Color>
    {
        /// <summary>Channels, usually in [0, 1].</summary>
        public float r, g, b, a;

        /// <summary>Makes a color from its channels.</summary>
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        /// <summary>Makes an opaque color.</summary>
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);

        /// <summary>Linear blend, t clamped to [0, 1].</summary>
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);
        public static bool operator ==(Color x, Color y) => x.Equals(y);
        public static bool operator !=(Color x, Color y) => !x.Equals(y);

        public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object o) => o is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    /// <summary>Float maths helpers.</summary>
    public static partial class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;
        public const float Infinity = float.PositiveInfinity;

        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Max(params float[] values) { float m = values[0]; foreach (float v in values) m = v > m ? v : m; return m; }
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Min(params float[] values) { float m = values[0]; foreach (float v in values) m = v < m ? v : m; return m; }
        public static int Min(params int[] values) { int m = values[0]; foreach (int v in values) m = v < m ? v : m; return m; }
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Abs(float f) => MathF.Abs(f);
        public static int Abs(int value) => Math.Abs(value);
        public static float Sign(float f) => f >= 0f ? 1f : -1f;
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Tan(float f) => MathF.Tan(f);
        public static float Exp(float power) => MathF.Exp(power);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Ceil(float f) => MathF.Ceiling(f);
        public static int FloorToInt(float f) => (int)MathF.Floor(f);
        public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
        // Rounds halves to even, as the engine does.
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            MathF.Abs(target - current) <= maxDelta ? target : current + MathF.Sign(target - current) * maxDelta;
        public static float Repeat(float t, float length) => Clamp(t - MathF.Floor(t / length) * length, 0f, length);
    }

    /// <summary>The engine's shared random source.</summary>
    public static partial class Random
    {
        private static readonly System.Random source = new System.Random();

        /// <summary>A number in [0, 1].</summary>
        public static float value => (float)source.NextDouble();
        /// <summary>A float in [minInclusive, maxInclusive].</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        /// <summary>An int in [minInclusive, maxExclusive) (min when the range is empty).</summary>
        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive > minInclusive ? source.Next(minInclusive, maxExclusive) : maxExclusive < minInclusive ? source.Next(maxExclusive + 1, minInclusive + 1) : minInclusive;
        /// <summary>A point inside the unit circle, uniformly.</summary>
        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * 2f * MathF.PI, radius = MathF.Sqrt(value);
                return new Vector2(MathF.Cos(angle) * radius, MathF.Sin(angle) * radius);
            }
        }
    }

    /// <summary>The frame clock; advanced by EngineLoop.Step.</summary>
    public static partial class Time
    {
        /// <summary>Seconds since start, as double.</summary>
        public static double timeAsDouble { get; internal set; }
        /// <summary>Seconds since start.</summary>
        public static float time => (float)timeAsDouble;
        /// <summary>Seconds the current frame covers.</summary>
        public static float deltaTime { get; internal set; }
        /// <summary>The physics step length the engine is configured with.</summary>
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>Frames run so far.</summary>
        public static int frameCount { get; internal set; }
    }

    /// <summary>An axis-aligned box.</summary>
    [Serializable]
    public partial struct Bounds
    {
        /// <summary>Centre of the box.</summary>
        public Vector3 center;
        /// <summary>Half the size.</summary>
        public Vector3 extents;

        /// <summary>Makes a box from its centre and full size.</summary>
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        /// <summary>Full size.</summary>
        public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
        /// <summary>Lowest corner.</summary>
        public Vector3 min { get => center - extents; set => SetMinMax(value, max); }
        /// <summary>Highest corner.</summary>
        public Vector3 max { get => center + extents; set => SetMinMax(min, value); }

        /// <summary>Sets the box from its corners.</summary>
        public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) * 0.5f; center = min + extents; }
        /// <summary>Grows the box to hold point.</summary>
        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        /// <summary>Grows the box to hold bounds.</summary>
        public void Encapsulate(Bounds bounds) { Encapsulate(bounds.min); Encapsulate(bounds.max); }
        /// <summary>Grows the full size by amount on every axis.</summary>
        public void Expand(float amount) => extents += Vector3.one * (amount * 0.5f);

        /// <summary>
        /// Where a ray enters the box: distance along the (unit) ray, or false when it misses or
        /// starts inside.
        /// </summary>
        internal bool Enter(Vector3 origin, Vector3 direction, out float distance)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            Vector3 lo = min, hi = max;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(direction[i]) < 1e-9f)
                {
                    if (origin[i] < lo[i] || origin[i] > hi[i])
                    {
                        distance = 0f;
                        return false;
                    }
                    continue;
                }
                float t1 = (lo[i] - origin[i]) / direction[i], t2 = (hi[i] - origin[i]) / direction[i];
                near = MathF.Max(near, MathF.Min(t1, t2));
                far = MathF.Min(far, MathF.Max(t1, t2));
            }
            distance = near;
            return near <= far && near >= 0f;
        }

        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }
}
