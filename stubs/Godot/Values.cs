// Stand-in for Godot's C# API (GodotSharp 4.4.1): value types (Vector2, Rect2, Color, Rid, ...) and Mathf.
using System;
using System.Globalization;

namespace Godot
{
    public struct Vector2 : IEquatable<Vector2>
    {
        public float X;
        public float Y;
        public Vector2(float x, float y) { X = x; Y = y; }
        public static Vector2 Zero => new(0, 0);
        public static Vector2 One => new(1, 1);
        public float Length() => MathF.Sqrt(X * X + Y * Y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator -(Vector2 v) => new(-v.X, -v.Y);
        public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
        public static Vector2 operator /(Vector2 a, Vector2 b) => new(a.X / b.X, a.Y / b.Y);
        public static Vector2 operator /(Vector2 v, float s) => new(v.X / s, v.Y / s);
        public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
        public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);
        public bool Equals(Vector2 other) => X == other.X && Y == other.Y;
        public override bool Equals(object? obj) => obj is Vector2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X}, {Y})");
    }

    public struct Vector2I : IEquatable<Vector2I>
    {
        public int X;
        public int Y;
        public Vector2I(int x, int y) { X = x; Y = y; }
        public static implicit operator Vector2(Vector2I v) => new(v.X, v.Y);
        public bool Equals(Vector2I other) => X == other.X && Y == other.Y;
        public override bool Equals(object? obj) => obj is Vector2I v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y);
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float X;
        public float Y;
        public float Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vector3 Zero => new(0, 0, 0);
        public bool Equals(Vector3 other) => X == other.X && Y == other.Y && Z == other.Z;
        public override bool Equals(object? obj) => obj is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    }

    public struct Rect2 : IEquatable<Rect2>
    {
        public Vector2 Position { get; set; }
        public Vector2 Size { get; set; }
        public Vector2 End => Position + Size;
        public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
        public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }
        public bool HasPoint(Vector2 point) => point.X >= Position.X && point.Y >= Position.Y && point.X < End.X && point.Y < End.Y;
        public bool Equals(Rect2 other) => Position == other.Position && Size == other.Size;
        public override bool Equals(object? obj) => obj is Rect2 r && Equals(r);
        public override int GetHashCode() => HashCode.Combine(Position, Size);
        public override string ToString() => $"[P: {Position}, S: {Size}]";
    }

    public struct Transform2D : IEquatable<Transform2D>
    {
        public Vector2 X;
        public Vector2 Y;
        public Vector2 Origin;
        public Transform2D(Vector2 xAxis, Vector2 yAxis, Vector2 originPos) { X = xAxis; Y = yAxis; Origin = originPos; }
        public bool Equals(Transform2D other) => X == other.X && Y == other.Y && Origin == other.Origin;
        public override bool Equals(object? obj) => obj is Transform2D t && Equals(t);
        public override int GetHashCode() => HashCode.Combine(X, Y, Origin);
    }

    public struct Color : IEquatable<Color>
    {
        public float R;
        public float G;
        public float B;
        public float A;
        public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
        public Color Lerp(Color to, float weight) => new(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);
        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);
        public bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
        public override bool Equals(object? obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(R, G, B, A);
        public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"({R}, {G}, {B}, {A})");
    }

    public static class Colors
    {
        public static Color White => new(1, 1, 1);
        public static Color Black => new(0, 0, 0);
        public static Color Transparent => new(1, 1, 1, 0);
    }

    public readonly struct Rid : IEquatable<Rid>
    {
        private static ulong _last;
        private readonly ulong _id;
        private Rid(ulong id) { _id = id; }
        /// <summary>
        /// Each Rid here takes the next number of one process-wide counter, so the first is 1 and
        /// every one made is distinct and valid, while only default(Rid) stays invalid; in Godot
        /// the engine's servers hand out RIDs instead.
        /// </summary>
        internal static Rid New() => new(System.Threading.Interlocked.Increment(ref _last));
        public bool IsValid => _id != 0;
        public bool Equals(Rid other) => _id == other._id;
        public override bool Equals(object? obj) => obj is Rid r && Equals(r);
        public override int GetHashCode() => _id.GetHashCode();
        public override string ToString() => $"RID({_id})";
    }

    public static class Mathf
    {
        public const float Tau = MathF.PI * 2;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }
}
