// Stand-in for Godot 3's C# math value types (Vector2, Vector3, Color, Rect2, Transform2D, Mathf,
// Colors). Real behaviour, written from the game's calls; no renderer is behind them.
using System;
using System.Globalization;

namespace Godot
{
    public struct Vector2 : IEquatable<Vector2>
    {
        public float x;
        public float y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 Zero => new Vector2(0, 0);
        public static Vector2 One => new Vector2(1, 1);
        public static Vector2 Up => new Vector2(0, -1);
        public static Vector2 Down => new Vector2(0, 1);
        public static Vector2 Left => new Vector2(-1, 0);
        public static Vector2 Right => new Vector2(1, 0);

        public float Length() => Mathf.Sqrt(x * x + y * y);
        public float Angle() => Mathf.Atan2(y, x);
        public float DistanceSquaredTo(Vector2 to) => (to.x - x) * (to.x - x) + (to.y - y) * (to.y - y);
        public Vector2 LinearInterpolate(Vector2 to, float weight) => new Vector2(x + (to.x - x) * weight, y + (to.y - y) * weight);
        public Vector2 LimitLength(float length = 1f) { float l = Length(); return l > 0 && length < l ? this / l * length : this; }
        public bool IsEqualApprox(Vector2 other) => Mathf.IsEqualApprox(x, other.x) && Mathf.IsEqualApprox(y, other.y);
        public float Dot(Vector2 with) => x * with.x + y * with.y;

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator *(Vector2 a, float s) => new Vector2(a.x * s, a.y * s);
        public static Vector2 operator *(float s, Vector2 a) => new Vector2(a.x * s, a.y * s);
        public static Vector2 operator /(Vector2 a, Vector2 b) => new Vector2(a.x / b.x, a.y / b.y);
        public static Vector2 operator /(Vector2 a, float s) => new Vector2(a.x / s, a.y / s);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public bool Equals(Vector2 other) => this == other;
        public override bool Equals(object obj) => obj is Vector2 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
        public override string ToString() => "(" + Mathf.Str(x) + ", " + Mathf.Str(y) + ")";
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 Zero => new Vector3(0, 0, 0);
        public Vector3 LinearInterpolate(Vector3 to, float w) => new Vector3(x + (to.x - x) * w, y + (to.y - y) * w, z + (to.z - z) * w);
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 other) => this == other;
        public override bool Equals(object obj) => obj is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
        public override string ToString() => "(" + Mathf.Str(x) + ", " + Mathf.Str(y) + ", " + Mathf.Str(z) + ")";
    }

    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        /// <summary>Godot 3's html form: RRGGBB or AARRGGBB, with or without '#'.</summary>
        public Color(string code)
        {
            string hex = code.StartsWith("#") ? code.Substring(1) : code;
            if (hex.Length != 6 && hex.Length != 8)
                throw new ArgumentException("Invalid color code: " + code);
            int o = hex.Length == 8 ? 2 : 0;
            a = hex.Length == 8 ? Byte(hex, 0) : 1f;
            r = Byte(hex, o);
            g = Byte(hex, o + 2);
            b = Byte(hex, o + 4);
        }

        private static float Byte(string hex, int at) => int.Parse(hex.Substring(at, 2), NumberStyles.HexNumber) / 255f;

        public Color LinearInterpolate(Color c, float t) =>
            new Color(r + (c.r - r) * t, g + (c.g - g) * t, b + (c.b - b) * t, a + (c.a - a) * t);

        public static Color operator *(Color c, float s) => new Color(c.r * s, c.g * s, c.b * s, c.a * s);
        public static Color operator *(Color c, Color d) => new Color(c.r * d.r, c.g * d.g, c.b * d.b, c.a * d.a);
        public static Color operator /(Color c, float s) => new Color(c.r / s, c.g / s, c.b / s, c.a / s);
        public static Color operator +(Color c, Color d) => new Color(c.r + d.r, c.g + d.g, c.b + d.b, c.a + d.a);
        public static Color operator -(Color c, Color d) => new Color(c.r - d.r, c.g - d.g, c.b - d.b, c.a - d.a);
        public static bool operator ==(Color c, Color d) => c.r == d.r && c.g == d.g && c.b == d.b && c.a == d.a;
        public static bool operator !=(Color c, Color d) => !(c == d);
        public bool Equals(Color other) => this == other;
        public override bool Equals(object obj) => obj is Color c && this == c;
        public override int GetHashCode() => r.GetHashCode() ^ (g.GetHashCode() << 2) ^ (b.GetHashCode() >> 2) ^ a.GetHashCode();
        public override string ToString() => "(" + Mathf.Str(r) + ", " + Mathf.Str(g) + ", " + Mathf.Str(b) + ", " + Mathf.Str(a) + ")";
    }

    public static class Colors
    {
        public static Color Aqua => new Color(0, 1, 1);
        public static Color DarkCyan => new Color(0, 0.55f, 0.55f);
        public static Color DarkGray => new Color(0.66f, 0.66f, 0.66f);
        public static Color Gold => new Color(1, 0.84f, 0);
        public static Color GreenYellow => new Color(0.68f, 1, 0.18f);
        public static Color Orange => new Color(1, 0.65f, 0);
        public static Color Silver => new Color(0.75f, 0.75f, 0.75f);
        public static Color Transparent => new Color(1, 1, 1, 0);
        public static Color White => new Color(1, 1, 1);
        public static Color WhiteSmoke => new Color(0.96f, 0.96f, 0.96f);
    }

    public struct Rect2
    {
        public Vector2 Position;
        public Vector2 Size;
        public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
        public Rect2(float x, float y, float w, float h) : this(new Vector2(x, y), new Vector2(w, h)) { }
        public Vector2 GetCenter() => Position + Size / 2;
        public bool HasPoint(Vector2 p) =>
            p.x >= Position.x && p.y >= Position.y && p.x < Position.x + Size.x && p.y < Position.y + Size.y;
        public override string ToString() => Position + ", " + Size;
    }

    /// <summary>A 2D affine transform: columns x, y and origin, as Godot's.</summary>
    public struct Transform2D
    {
        public Vector2 x, y, origin;
        public Transform2D(Vector2 x, Vector2 y, Vector2 origin) { this.x = x; this.y = y; this.origin = origin; }
        public static Transform2D Identity => new Transform2D(new Vector2(1, 0), new Vector2(0, 1), Vector2.Zero);

        public static Transform2D From(Vector2 position, float rotation, Vector2 scale)
        {
            float c = Mathf.Cos(rotation), s = Mathf.Sin(rotation);
            return new Transform2D(new Vector2(c, s) * scale.x, new Vector2(-s, c) * scale.y, position);
        }

        public Vector2 Xform(Vector2 v) => x * v.x + y * v.y + origin;
        public Vector2 BasisXform(Vector2 v) => x * v.x + y * v.y;

        public Transform2D AffineInverse()
        {
            float det = x.x * y.y - y.x * x.y;
            // A zero determinant returns Identity in this stub, whereas Godot's Transform2D fails
            // on a basis that cannot be inverted.
            if (det == 0) return Identity;
            float idet = 1f / det;
            var nx = new Vector2(y.y * idet, -x.y * idet);
            var ny = new Vector2(-y.x * idet, x.x * idet);
            var inv = new Transform2D(nx, ny, Vector2.Zero);
            inv.origin = -inv.BasisXform(origin);
            return inv;
        }

        public static Transform2D operator *(Transform2D a, Transform2D b) =>
            new Transform2D(a.BasisXform(b.x), a.BasisXform(b.y), a.Xform(b.origin));

        /// <summary>
        /// Both parts are lengths, so neither is ever negative in this stub; Godot gives the y part
        /// the sign of the basis determinant, so a mirrored transform reads a negative y scale.
        /// </summary>
        public Vector2 Scale => new Vector2(x.Length(), y.Length());
    }

    public static class Mathf
    {
        public const float Pi = (float)Math.PI;
        public static float Abs(float s) => Math.Abs(s);
        public static int Abs(int s) => Math.Abs(s);
        public static float Sin(float s) => (float)Math.Sin(s);
        public static float Cos(float s) => (float)Math.Cos(s);
        public static float Sqrt(float s) => (float)Math.Sqrt(s);
        public static float Pow(float x, float y) => (float)Math.Pow(x, y);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static float Floor(float s) => (float)Math.Floor(s);
        /// <summary>
        /// Halves round away from zero in this stub, so 2.5 gives 3 and -2.5 gives -3; Godot's C#
        /// Mathf.Round uses Math.Round's default rounding to even, giving 2 and -2. RoundToInt here
        /// inherits the away-from-zero rule.
        /// </summary>
        public static float Round(float s) => (float)Math.Round(s, MidpointRounding.AwayFromZero);
        public static int RoundToInt(float s) => (int)Round(s);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float PosMod(float a, float b) { float c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
        public static int PosMod(int a, int b) { int c = a % b; return (c < 0 && b > 0) || (c > 0 && b < 0) ? c + b : c; }
        public static bool IsEqualApprox(float a, float b) => a == b || Math.Abs(a - b) < Math.Max(1e-5f * Math.Abs(a), 1e-5f);

        internal static string Str(float f) => f.ToString("0.#####", CultureInfo.InvariantCulture);
    }
}
