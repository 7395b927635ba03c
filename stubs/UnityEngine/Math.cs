// Stand-in for Unity's math types (UnityEngine.Vector2/3/4, Quaternion, Matrix4x4, Mathf, Random,
// Color, Color32, Bounds): our own plain code, written from the plug-in's calls, for running it
// outside the engine. Left-handed, as Unity is.

using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) => (this.x, this.y) = (x, y);
    public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

    public static Vector3 zero => new(0f, 0f, 0f);
    public static Vector3 one => new(1f, 1f, 1f);
    public static Vector3 up => new(0f, 1f, 0f);
    public static Vector3 down => new(0f, -1f, 0f);
    public static Vector3 forward => new(0f, 0f, 1f);
    public static Vector3 right => new(1f, 0f, 0f);

    public float this[int i]
    {
        get => At(i);
        set => At(i) = value;
    }

    [UnscopedRef]
    private ref float At(int i)
    {
        if ((uint)i >= 3)
            throw new IndexOutOfRangeException("Invalid Vector3 index!");
        return ref Unsafe.Add(ref x, i);
    }

    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
    public void Normalize() => this = normalized;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => a + (b - a) * t;
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 ClampMagnitude(Vector3 v, float max) => v.sqrMagnitude > max * max ? v.normalized * max : v;

    public static float Angle(Vector3 from, Vector3 to)
    {
        float denom = MathF.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
        return denom < 1e-15f ? 0f : MathF.Acos(Mathf.Clamp(Dot(from, to) / denom, -1f, 1f)) * Mathf.Rad2Deg;
    }

    public static Vector3 ProjectOnPlane(Vector3 v, Vector3 n)
    {
        float sqr = Dot(n, n);
        return sqr < Mathf.Epsilon ? v : v - n * (Dot(v, n) / sqr);
    }

    public static Vector3 RotateTowards(Vector3 current, Vector3 target, float maxRadiansDelta, float maxMagnitudeDelta)
    {
        float cm = current.magnitude, tm = target.magnitude;
        if (cm < 1e-5f || tm < 1e-5f)
        {
            Vector3 d = target - current;
            float dist = d.magnitude;
            return dist <= maxMagnitudeDelta || dist == 0f ? target : current + d * (maxMagnitudeDelta / dist);
        }
        // Turn the direction about a x b (any perpendicular axis if opposite) by at most the allowed angle.
        Vector3 a = current / cm, axis = Cross(a, target);
        if (axis.sqrMagnitude < 1e-12f)
            axis = Cross(a, MathF.Abs(a.x) < 0.9f ? right : up);
        float deg = MathF.Min(Angle(a, target), maxRadiansDelta * Mathf.Rad2Deg);
        Vector3 dir = Quaternion.AngleAxis(deg, axis) * a;
        return dir * Mathf.MoveTowards(cm, tm, maxMagnitudeDelta);
    }

    public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
    {
        // Critically damped spring (Game Programming Gems 4, 1.10); exp(-k) by its Taylor-like fit.
        smoothTime = MathF.Max(0.0001f, smoothTime);
        float omega = 2f / smoothTime, k = omega * deltaTime;
        float exp = 1f / (1f + k + 0.48f * k * k + 0.235f * k * k * k);
        Vector3 change = ClampMagnitude(current - target, maxSpeed * smoothTime), goal = target;
        target = current - change;
        Vector3 temp = (currentVelocity + change * omega) * deltaTime;
        currentVelocity = (currentVelocity - temp * omega) * exp;
        Vector3 output = target + (change + temp) * exp;
        if (Dot(goal - current, output - goal) > 0f)
        {
            output = goal; // overshot: stop at the target
            currentVelocity = zero;
        }
        return output;
    }

    public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
}

public struct Vector4
{
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);
    public static implicit operator Vector3(Vector4 v) => new(v.x, v.y, v.z);
    public static implicit operator Vector4(Vector3 v) => new(v.x, v.y, v.z, 0f);
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);
    public static Quaternion identity => new(0f, 0f, 0f, 1f);

    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        // v' = v + w t + u × t, with u = q.xyz and t = 2 (u × v)
        Vector3 u = new Vector3(q.x, q.y, q.z), t = Vector3.Cross(u, v) * 2f;
        return v + t * q.w + Vector3.Cross(u, t);
    }

    public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;

    public static Quaternion Normalize(Quaternion q)
    {
        float m = MathF.Sqrt(Dot(q, q));
        return m < Mathf.Epsilon ? identity : new(q.x / m, q.y / m, q.z / m, q.w / m);
    }

    public static Quaternion Inverse(Quaternion q)
    {
        Quaternion n = Normalize(q);
        return new(-n.x, -n.y, -n.z, n.w);
    }

    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        float m = axis.magnitude, half = angle * Mathf.Deg2Rad * 0.5f;
        if (m < 1e-6f)
            return identity;
        Vector3 v = axis * (MathF.Sin(half) / m);
        return new(v.x, v.y, v.z, MathF.Cos(half));
    }

    public static Quaternion Euler(float x, float y, float z) =>
        AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);

    public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);

    public Vector3 eulerAngles
    {
        get
        {
            // For R = Ry(b) Rx(a) Rz(c): m12 = -sin a, (m10, m11) = cos a (sin c, cos c), (m02, m22) = cos a (sin b, cos b).
            Quaternion q = Normalize(this);
            double qx = q.x, qy = q.y, qz = q.z, qw = q.w;
            double m12 = 2 * (qy * qz - qw * qx), a = Math.Asin(Math.Clamp(-m12, -1.0, 1.0));
            // At gimbal lock only b -/+ c is defined: put it all in b, from (m00, m20) = (cos b, -sin b).
            bool locked = Math.Abs(m12) >= 0.999999;
            double b = locked
                ? Math.Atan2(-2 * (qx * qz - qw * qy), 1 - 2 * (qy * qy + qz * qz))
                : Math.Atan2(2 * (qx * qz + qw * qy), 1 - 2 * (qx * qx + qy * qy));
            double c = locked ? 0 : Math.Atan2(2 * (qx * qy + qw * qz), 1 - 2 * (qx * qx + qz * qz));
            return new(Wrap(a), Wrap(b), Wrap(c));
        }
        set => this = Euler(value);
    }

    private static float Wrap(double rad)
    {
        float deg = (float)(rad * (180.0 / Math.PI)) % 360f;
        deg = deg < 0f ? deg + 360f : deg;
        return deg >= 360f ? 0f : deg;
    }

    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);

    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        Vector3 f = forward.normalized, r = Vector3.Cross(upwards, f);
        // This stub returns identity for a zero forward without any message, unlike Unity, which
        // also logs that the look rotation viewing vector is zero.
        if (f.sqrMagnitude < 0.5f)
            return identity;
        if (r.sqrMagnitude < 1e-12f)
            return FromToRotation(Vector3.forward, f);
        r.Normalize();
        Vector3 u = Vector3.Cross(f, r);
        return FromMatrix(r, u, f);
    }

    // Rotation matrix (given by columns) to quaternion, branching on the largest diagonal term (Shepperd).
    // In each branch all four components share one scale factor, so normalizing finishes the job.
    internal static Quaternion FromMatrix(Vector3 c0, Vector3 c1, Vector3 c2)
    {
        float m00 = c0.x, m10 = c0.y, m20 = c0.z, m01 = c1.x, m11 = c1.y, m21 = c1.z, m02 = c2.x, m12 = c2.y, m22 = c2.z;
        float tr = m00 + m11 + m22;
        if (tr > 0f)
            return Normalize(new(m21 - m12, m02 - m20, m10 - m01, 1f + tr));
        if (m00 > m11 && m00 > m22)
            return Normalize(new(1f + m00 - m11 - m22, m01 + m10, m02 + m20, m21 - m12));
        if (m11 > m22)
            return Normalize(new(m01 + m10, 1f + m11 - m00 - m22, m12 + m21, m02 - m20));
        return Normalize(new(m02 + m20, m12 + m21, 1f + m22 - m00 - m11, m10 - m01));
    }

    public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
    {
        Vector3 a = fromDirection.normalized, b = toDirection.normalized, c = Vector3.Cross(a, b);
        float d = Vector3.Dot(a, b);
        if (a.sqrMagnitude < 0.5f || b.sqrMagnitude < 0.5f)
            return identity;
        if (d < -0.999999f)
        {
            Vector3 axis = Vector3.Cross(Vector3.right, a);
            return AngleAxis(180f, axis.sqrMagnitude < 1e-6f ? Vector3.Cross(Vector3.up, a) : axis);
        }
        // (a × b, 1 + a·b) normalized is the rotation by the angle between a and b.
        return Normalize(new(c.x, c.y, c.z, 1f + d));
    }

    public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));

    public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
    {
        float d = Dot(a, b), sb = 1f, wa = 1f - t, wb = t;
        if (d < 0f)
            (sb, d) = (-1f, -d);
        if (d < 0.9995f)
        {
            float th = MathF.Acos(d), s = MathF.Sin(th);
            wa = MathF.Sin((1f - t) * th) / s;
            wb = MathF.Sin(t * th) / s;
        }
        return Blend(a, b, wa, wb * sb);
    }

    private static Quaternion Blend(Quaternion a, Quaternion b, float wa, float wb) =>
        Normalize(new(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb));
}

public struct Matrix4x4
{
    // Declared column by column, so field i is [i % 4, i / 4].
    public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;

    public float this[int row, int column]
    {
        get => At(row, column);
        set => At(row, column) = value;
    }

    [UnscopedRef]
    private ref float At(int r, int c)
    {
        if ((uint)r >= 4 || (uint)c >= 4)
            throw new IndexOutOfRangeException("Invalid matrix index!");
        return ref Unsafe.Add(ref m00, r + c * 4);
    }

    public static Matrix4x4 zero => new();

    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
    {
        // Columns are the rotated, scaled basis vectors, then the translation.
        q = Quaternion.Normalize(q);
        Matrix4x4 m = new();
        m.SetColumn(0, q * new Vector3(s.x, 0, 0));
        m.SetColumn(1, q * new Vector3(0, s.y, 0));
        m.SetColumn(2, q * new Vector3(0, 0, s.z));
        m.SetColumn(3, new Vector4(pos.x, pos.y, pos.z, 1));
        return m;
    }

    public static Matrix4x4 Translate(Vector3 v) => TRS(v, Quaternion.identity, Vector3.one);

    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
    {
        Matrix4x4 m = new();
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                for (int k = 0; k < 4; k++)
                    m[i, j] += a[i, k] * b[k, j];
        return m;
    }

    public Matrix4x4 inverse
    {
        get
        {
            // Gauss-Jordan on [M | I] with partial pivoting, in double.
            double[,] a = new double[4, 8];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                    a[i, j] = this[i, j];
                a[i, i + 4] = 1.0;
            }
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++)
                    if (Math.Abs(a[r, c]) > Math.Abs(a[p, c]))
                        p = r;
                if (Math.Abs(a[p, c]) < 1e-12)
                    return zero;
                double inv = 1.0 / a[p, c];
                for (int j = 0; j < 8; j++)
                    (a[c, j], a[p, j]) = (a[p, j], a[c, j]);
                for (int j = 0; j < 8; j++)
                    a[c, j] *= inv;
                for (int r = 0; r < 4; r++)
                {
                    double f = a[r, c];
                    if (r != c && f != 0.0)
                        for (int j = 0; j < 8; j++)
                            a[r, j] -= f * a[c, j];
                }
            }
            Matrix4x4 m = new();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    m[i, j] = (float)a[i, j + 4];
            return m;
        }
    }

    public Vector3 MultiplyPoint3x4(Vector3 p) => MultiplyVector(p) + new Vector3(m03, m13, m23);

    public Vector3 MultiplyVector(Vector3 v) => new(
        m00 * v.x + m01 * v.y + m02 * v.z,
        m10 * v.x + m11 * v.y + m12 * v.z,
        m20 * v.x + m21 * v.y + m22 * v.z);

    public Vector4 GetColumn(int i) => new(this[0, i], this[1, i], this[2, i], this[3, i]);
    public void SetColumn(int i, Vector4 v) => (this[0, i], this[1, i], this[2, i], this[3, i]) = (v.x, v.y, v.z, v.w);

    public Quaternion rotation =>
        Quaternion.FromMatrix(((Vector3)GetColumn(0)).normalized, ((Vector3)GetColumn(1)).normalized, ((Vector3)GetColumn(2)).normalized);
}

public static class Mathf
{
    public const float PI = MathF.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI;
    public static readonly float Epsilon = float.Epsilon;

    public static float Abs(float f) => MathF.Abs(f);
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;

    public static float SmoothStep(float from, float to, float t)
    {
        t = Clamp01(t);
        return from + (to - from) * (-2f * t * t * t + 3f * t * t);
    }

    public static float Sqrt(float f) => MathF.Sqrt(f);
    public static float Pow(float f, float p) => MathF.Pow(f, p);
    public static float Sin(float f) => MathF.Sin(f);
    public static float Cos(float f) => MathF.Cos(f);
    public static float Exp(float f) => MathF.Exp(f);
    public static float Sign(float f) => f >= 0f ? 1f : -1f;
    public static float MoveTowards(float cur, float target, float maxDelta) => MathF.Abs(target - cur) <= maxDelta ? target : cur + Sign(target - cur) * maxDelta;
    public static int RoundToInt(float f) => (int)MathF.Round(f); // banker's rounding, as Unity
}

public static class Random
{
    /// <summary>
    /// The generator is seeded with a fixed 0, so every run gives the same sequence, unlike Unity,
    /// which seeds its generator randomly at startup.
    /// </summary>
    private static System.Random rng = new System.Random(0);

    /// <summary>
    /// NextDouble never returns 1, so value lies in [0, 1) and the float Range never returns max,
    /// unlike Unity, whose Random.value and float Random.Range include both ends.
    /// </summary>
    public static float value => (float)rng.NextDouble();
    public static float Range(float min, float max) => min + (max - min) * value;
    public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);

    // sqrt of a uniform radius gives uniform density over the disc.
    public static Vector2 insideUnitCircle => Polar(MathF.Sqrt(value), value * 2f * MathF.PI);

    // Uniform z with uniform azimuth is uniform on the sphere (Archimedes).
    public static Vector3 onUnitSphere
    {
        get
        {
            float z = Range(-1f, 1f);
            Vector2 p = Polar(MathF.Sqrt(MathF.Max(0f, 1f - z * z)), value * 2f * MathF.PI);
            return new(p.x, p.y, z);
        }
    }

    public static Vector3 insideUnitSphere => onUnitSphere * MathF.Cbrt(value);

    private static Vector2 Polar(float r, float a) => new Vector2(r * MathF.Cos(a), r * MathF.Sin(a));
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);

    public static Color white => new(1f, 1f, 1f, 1f);
    public static Color black => new(0f, 0f, 0f, 1f);
}

public struct Color32
{
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
    private static byte B(float f) => (byte)MathF.Round(Mathf.Clamp01(f) * 255f);
    public static implicit operator Color32(Color c) => new Color32(B(c.r), B(c.g), B(c.b), B(c.a));
}

public struct Bounds
{
    public Bounds(Vector3 center, Vector3 size) => (this.center, extents) = (center, size * 0.5f);

    public Vector3 center { get; set; }
    public Vector3 extents { get; set; }
    public Vector3 min => center - extents;
    public Vector3 max => center + extents;

    public void Encapsulate(Vector3 p)
    {
        Vector3 lo = min, hi = max;
        lo = new Vector3(MathF.Min(lo.x, p.x), MathF.Min(lo.y, p.y), MathF.Min(lo.z, p.z));
        hi = new Vector3(MathF.Max(hi.x, p.x), MathF.Max(hi.y, p.y), MathF.Max(hi.z, p.z));
        (center, extents) = ((lo + hi) * 0.5f, (hi - lo) * 0.5f);
    }
}
