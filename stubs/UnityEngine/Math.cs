/*
 * Plain stand-in for the Unity engine, which can't be had here. This file covers the value types:
 * Vector2, Vector3, Quaternion, Matrix4x4, Bounds, Rect, Color, Color32 and Mathf.
 */
using System;
using System.Globalization;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 zero => new(0, 0);
    public static Vector2 one => new(1, 1);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    public static Vector2 operator *(float d, Vector2 a) => a * d;
    public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
    public override string ToString() => "(" + Mathf.F(x, "F2") + ", " + Mathf.F(y, "F2") + ")";
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public Vector3(float x, float y) : this(x, y, 0) { }
    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 one => new(1, 1, 1);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 down => new(0, -1, 0);
    public static Vector3 forward => new(0, 0, 1);
    public static Vector3 back => new(0, 0, -1);
    public static Vector3 right => new(1, 0, 0);
    public static Vector3 left => new(-1, 0, 0);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => (float)Math.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1E-05f ? this / magnitude : zero;
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
    public static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 9.99999944E-11f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public override bool Equals(object o) => o is Vector3 v && x.Equals(v.x) && y.Equals(v.y) && z.Equals(v.z);
    public override int GetHashCode() => (x, y, z).GetHashCode();
    public override string ToString() => ToString("F2");
    public string ToString(string f) => "(" + Mathf.F(x, f) + ", " + Mathf.F(y, f) + ", " + Mathf.F(z, f) + ")";
}

public struct Quaternion
{
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new(0, 0, 0, 1);
    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        axis = axis.normalized;
        double h = angle * Mathf.Deg2Rad * 0.5;
        float s = (float)Math.Sin(h);
        return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(h));
    }
    /// <summary>Degrees; rotates about z, then x, then y, as Unity does.</summary>
    public static Quaternion Euler(float x, float y, float z) =>
        AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
    public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);
    public static Quaternion Inverse(Quaternion q)
    {
        float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
        return n > 0 ? new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n) : identity;
    }
    public Vector3 eulerAngles
    {
        get
        {
            var m = Matrix4x4.TRS(Vector3.zero, this, Vector3.one);
            double ex = Math.Asin(Mathf.Clamp(-m[1, 2], -1, 1)), ey = Math.Atan2(-m[2, 0], m[0, 0]), ez = 0;
            if (Math.Cos(ex) > 1e-6) { ey = Math.Atan2(m[0, 2], m[2, 2]); ez = Math.Atan2(m[1, 0], m[1, 1]); }
            return new Vector3(Mathf.Repeat((float)ex * Mathf.Rad2Deg, 360), Mathf.Repeat((float)ey * Mathf.Rad2Deg, 360),
                Mathf.Repeat((float)ez * Mathf.Rad2Deg, 360));
        }
    }
    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
        a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    public static Vector3 operator *(Quaternion q, Vector3 v) => Matrix4x4.TRS(Vector3.zero, q, Vector3.one).MultiplyVector(v);
    public override string ToString() => "(" + Mathf.F(x, "F5") + ", " + Mathf.F(y, "F5") + ", " + Mathf.F(z, "F5") + ", " + Mathf.F(w, "F5") + ")";
}

/// <summary>Column-major cells, as Unity's index order.</summary>
public struct Matrix4x4
{
    float[] cells;
    public float this[int i] { get => cells == null ? 0 : cells[i]; set { var c = (float[])(cells ?? new float[16]).Clone(); c[i] = value; cells = c; } }
    public float this[int row, int column] { get => this[row + column * 4]; set => this[row + column * 4] = value; }
    public static Matrix4x4 identity => TRS(Vector3.zero, Quaternion.identity, Vector3.one);
    public static Matrix4x4 TRS(Vector3 p, Quaternion q, Vector3 s)
    {
        float x = q.x, y = q.y, z = q.z, w = q.w;
        return new Matrix4x4 { cells = new[] {
            (1 - 2 * (y * y + z * z)) * s.x, 2 * (x * y + z * w) * s.x, 2 * (x * z - y * w) * s.x, 0,
            2 * (x * y - z * w) * s.y, (1 - 2 * (x * x + z * z)) * s.y, 2 * (y * z + x * w) * s.y, 0,
            2 * (x * z + y * w) * s.z, 2 * (y * z - x * w) * s.z, (1 - 2 * (x * x + y * y)) * s.z, 0, p.x, p.y, p.z, 1 } };
    }
    public Vector3 MultiplyPoint3x4(Vector3 v) => MultiplyVector(v) + new Vector3(this[12], this[13], this[14]);
    public Vector3 MultiplyPoint(Vector3 v) => MultiplyPoint3x4(v) / (this[3] * v.x + this[7] * v.y + this[11] * v.z + this[15]);
    public Vector3 MultiplyVector(Vector3 v) => new(this[0] * v.x + this[4] * v.y + this[8] * v.z,
        this[1] * v.x + this[5] * v.y + this[9] * v.z, this[2] * v.x + this[6] * v.y + this[10] * v.z);
    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
    {
        var r = new float[16];
        for (int i = 0; i < 64; i++) r[i % 16] += a[i % 4 + i / 16 * 4] * b[i / 16 + i % 16 / 4 * 4];
        return new Matrix4x4 { cells = r };
    }
    /// <summary>General inverse by Gauss-Jordan elimination; a singular matrix gives zero.</summary>
    public Matrix4x4 inverse
    {
        get
        {
            var a = new double[4, 8];
            for (int i = 0; i < 4; i++) { for (int j = 0; j < 4; j++) a[i, j] = this[i, j]; a[i, i + 4] = 1; }
            for (int c = 0; c < 4; c++)
            {
                int p = c;
                for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
                if (Math.Abs(a[p, c]) < 1e-12) return new Matrix4x4();
                for (int j = 0; j < 8; j++) (a[c, j], a[p, j]) = (a[p, j], a[c, j]);
                for (int j = 7; j >= c; j--) a[c, j] /= a[c, c];
                for (int r = 0; r < 4; r++)
                    for (int j = 7; j >= c && r != c; j--) a[r, j] -= a[r, c] * a[c, j];
            }
            var m = new Matrix4x4 { cells = new float[16] };
            for (int i = 0; i < 16; i++) m.cells[i] = (float)a[i % 4, i / 4 + 4];
            return m;
        }
    }
}

public struct Bounds
{
    public Vector3 center, extents;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
    public Vector3 size { get => extents * 2f; set => extents = value * 0.5f; }
    public Vector3 min => center - extents;
    public Vector3 max => center + extents;
    public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) * 0.5f; center = min + extents; }
    public void Encapsulate(Vector3 p) => SetMinMax(Vector3.Min(min, p), Vector3.Max(max, p));
    public void Encapsulate(Bounds b) { Encapsulate(b.min); Encapsulate(b.max); }
    public bool Contains(Vector3 p) => Vector3.Min(min, p) == min && Vector3.Max(max, p) == max;
}

public struct Rect
{
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}

public struct Color
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static Color black => new(0, 0, 0);
    public static Color white => new(1, 1, 1);
    public static Color clear => new(0, 0, 0, 0);
    public static Color red => new(1, 0, 0);
    public static Color gray => new(.5f, .5f, .5f);
    public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b;
    public static Color Lerp(Color a, Color b, float t) => a + (b - a) * Mathf.Clamp01(t);
    public static Color operator *(Color a, Color b) => new(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
    public static Color operator *(Color a, float d) => new(a.r * d, a.g * d, a.b * d, a.a * d);
    public static Color operator *(float d, Color a) => a * d;
    public static Color operator +(Color a, Color b) => new(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
    public static Color operator -(Color a, Color b) => new(a.r - b.r, a.g - b.g, a.b - b.b, a.a - b.a);
    public static implicit operator Color32(Color c) => new(Mathf.B(c.r), Mathf.B(c.g), Mathf.B(c.b), Mathf.B(c.a));
    public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    public override string ToString() => "RGBA(" + Mathf.F(r, "F3") + ", " + Mathf.F(g, "F3") + ", " + Mathf.F(b, "F3") + ", " + Mathf.F(a, "F3") + ")";
}

public struct Color32
{
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
}

public static class Mathf
{
    public const float PI = (float)Math.PI, Deg2Rad = PI / 180f, Rad2Deg = 180f / PI, Epsilon = float.Epsilon;
    internal static string F(float v, string f) => v.ToString(f, CultureInfo.InvariantCulture);
    internal static byte B(float v) => (byte)Math.Round(Clamp01(v) * 255f);
    public static float Abs(float v) => Math.Abs(v);
    public static int Abs(int v) => Math.Abs(v);
    /// <summary>
    /// These four overloads read v[0] first, so an empty array throws here, while Unity's params
    /// Min and Max return 0 for an empty array.
    /// </summary>
    public static float Min(params float[] v) { float m = v[0]; foreach (var x in v) m = Math.Min(m, x); return m; }
    public static int Min(params int[] v) { int m = v[0]; foreach (var x in v) m = Math.Min(m, x); return m; }
    public static float Max(params float[] v) { float m = v[0]; foreach (var x in v) m = Math.Max(m, x); return m; }
    public static int Max(params int[] v) { int m = v[0]; foreach (var x in v) m = Math.Max(m, x); return m; }
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float MoveTowards(float c, float target, float d) => Math.Abs(target - c) <= d ? target : c + Math.Sign(target - c) * d;
    public static float Repeat(float t, float length) => Clamp(t - (float)Math.Floor(t / length) * length, 0f, length);
    public static float Pow(float f, float p) => (float)Math.Pow(f, p);
    public static float Sqrt(float f) => (float)Math.Sqrt(f);
    public static float Sin(float f) => (float)Math.Sin(f);
    public static float Cos(float f) => (float)Math.Cos(f);
    public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
    public static float Floor(float f) => (float)Math.Floor(f);
    public static int FloorToInt(float f) => (int)Math.Floor(f);
    public static int RoundToInt(float f) => (int)Math.Round(f);
    public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    public static bool Approximately(float a, float b) => Math.Abs(b - a) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), Epsilon * 8f);
    public static int NextPowerOfTwo(int v)
    {
        v--; v |= v >> 1; v |= v >> 2; v |= v >> 4; v |= v >> 8; v |= v >> 16;
        return v + 1;
    }
}
