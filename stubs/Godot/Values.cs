// Stand-in for Godot 4 (see Godot.cs): value types, math, printing and the engine enums the client uses.

using System.Globalization;

namespace Godot;

public struct Color : IEquatable<Color>
{
    public float R;
    public float G;
    public float B;
    public float A;

    public Color(float r, float g, float b, float a = 1f)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public Color(Color c, float a = 1f) : this(c.R, c.G, c.B, a) { }

    /// <summary>An HTML color code: "#rgb", "#rgba", "#rrggbb", "#rrggbbaa", with or without '#'.</summary>
    public Color(string code)
    {
        // Only HTML codes are accepted here, so a color name such as "red" throws. Godot's
        // Color(string) constructor falls back to its named-color table and throws only for
        // unknown names.
        if (!HtmlIsValid(code)) throw new ArgumentOutOfRangeException(nameof(code), "Invalid Color Name: " + code);
        this = FromHtml(code);
    }

    public Color(string code, float alpha) : this(code) => A = alpha;

    public static bool HtmlIsValid(ReadOnlySpan<char> color)
    {
        if (color.Length > 0 && color[0] == '#') color = color[1..];
        if (color.Length is not (3 or 4 or 6 or 8)) return false;
        foreach (var c in color)
            if (!Uri.IsHexDigit(c)) return false;
        return true;
    }

    public static Color FromHtml(ReadOnlySpan<char> rgba)
    {
        if (rgba.Length > 0 && rgba[0] == '#') rgba = rgba[1..];
        if (!HtmlIsValid(rgba)) throw new ArgumentOutOfRangeException(nameof(rgba), "Invalid color code. Length is " + rgba.Length + ", but a length of 6 or 8 is expected: " + rgba.ToString());
        var shorthand = rgba.Length < 5;
        var hasAlpha = rgba.Length is 4 or 8;
        float Channel(ReadOnlySpan<char> s, int i) => shorthand
            ? int.Parse(s.Slice(i, 1), NumberStyles.HexNumber) / 15f
            : int.Parse(s.Slice(i * 2, 2), NumberStyles.HexNumber) / 255f;
        return new Color(Channel(rgba, 0), Channel(rgba, 1), Channel(rgba, 2), hasAlpha ? Channel(rgba, 3) : 1f);
    }

    public readonly string ToHtml(bool includeAlpha = true)
    {
        static string Hex(float v) => ((byte)Math.Round(Math.Clamp(v * 255f, 0f, 255f))).ToString("x2");
        return Hex(R) + Hex(G) + Hex(B) + (includeAlpha ? Hex(A) : "");
    }

    public readonly Color Lerp(Color to, float weight) =>
        new(R + (to.R - R) * weight, G + (to.G - G) * weight, B + (to.B - B) * weight, A + (to.A - A) * weight);

    public static Color operator +(Color left, Color right) => new(left.R + right.R, left.G + right.G, left.B + right.B, left.A + right.A);

    public static Color operator -(Color left, Color right) => new(left.R - right.R, left.G - right.G, left.B - right.B, left.A - right.A);

    public static Color operator *(Color color, float scale) => new(color.R * scale, color.G * scale, color.B * scale, color.A * scale);

    public static Color operator *(float scale, Color color) => color * scale;

    public static Color operator *(Color left, Color right) => new(left.R * right.R, left.G * right.G, left.B * right.B, left.A * right.A);

    public static bool operator ==(Color left, Color right) => left.Equals(right);

    public static bool operator !=(Color left, Color right) => !left.Equals(right);

    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;

    public override readonly bool Equals(object? obj) => obj is Color other && Equals(other);

    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);

    public override readonly string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"({R}, {G}, {B}, {A})");
}

public static class Colors
{
    public static Color White => new(1f, 1f, 1f);
}

public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;

    public Vector2(float x, float y)
    {
        X = x;
        Y = y;
    }

    public static Vector2 Zero => new(0f, 0f);
    public static Vector2 One => new(1f, 1f);

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);

    public readonly float DistanceTo(Vector2 to) => (to - this).Length();

    public readonly Vector2 Lerp(Vector2 to, float weight) => new(X + (to.X - X) * weight, Y + (to.Y - Y) * weight);

    public readonly Vector2 Abs() => new(MathF.Abs(X), MathF.Abs(Y));

    public readonly Vector2 Round() => new(MathF.Round(X), MathF.Round(Y));

    public readonly Vector2 Clamp(Vector2 min, Vector2 max) => new(Math.Clamp(X, min.X, max.X), Math.Clamp(Y, min.Y, max.Y));

    public static Vector2 operator +(Vector2 left, Vector2 right) => new(left.X + right.X, left.Y + right.Y);

    public static Vector2 operator -(Vector2 left, Vector2 right) => new(left.X - right.X, left.Y - right.Y);

    public static Vector2 operator -(Vector2 vec) => new(-vec.X, -vec.Y);

    public static Vector2 operator *(Vector2 vec, float scale) => new(vec.X * scale, vec.Y * scale);

    public static Vector2 operator *(float scale, Vector2 vec) => new(vec.X * scale, vec.Y * scale);

    public static Vector2 operator *(Vector2 left, Vector2 right) => new(left.X * right.X, left.Y * right.Y);

    public static Vector2 operator /(Vector2 vec, float divisor) => new(vec.X / divisor, vec.Y / divisor);

    public static Vector2 operator /(Vector2 vec, Vector2 divisorv) => new(vec.X / divisorv.X, vec.Y / divisorv.Y);

    public static bool operator ==(Vector2 left, Vector2 right) => left.Equals(right);

    public static bool operator !=(Vector2 left, Vector2 right) => !left.Equals(right);

    public readonly bool Equals(Vector2 other) => X == other.X && Y == other.Y;

    public override readonly bool Equals(object? obj) => obj is Vector2 other && Equals(other);

    public override readonly int GetHashCode() => HashCode.Combine(X, Y);

    public override readonly string ToString() => string.Create(CultureInfo.InvariantCulture, $"({X}, {Y})");
}

public struct Rect2 : IEquatable<Rect2>
{
    private Vector2 _position;
    private Vector2 _size;

    public Rect2(Vector2 position, Vector2 size)
    {
        _position = position;
        _size = size;
    }

    public Rect2(Vector2 position, float width, float height) : this(position, new Vector2(width, height)) { }

    public Rect2(float x, float y, Vector2 size) : this(new Vector2(x, y), size) { }

    public Rect2(float x, float y, float width, float height) : this(new Vector2(x, y), new Vector2(width, height)) { }

    public Vector2 Position
    {
        readonly get => _position;
        set => _position = value;
    }

    public Vector2 Size
    {
        readonly get => _size;
        set => _size = value;
    }

    public Vector2 End
    {
        readonly get => _position + _size;
        set => _size = value - _position;
    }

    public readonly Vector2 GetCenter() => _position + _size * 0.5f;

    public readonly Rect2 Grow(float by) => new(_position.X - by, _position.Y - by, _size.X + by * 2f, _size.Y + by * 2f);

    public readonly bool HasPoint(Vector2 point) =>
        point.X >= _position.X && point.Y >= _position.Y && point.X < _position.X + _size.X && point.Y < _position.Y + _size.Y;

    public readonly bool Intersects(Rect2 b, bool includeBorders = false)
    {
        if (includeBorders)
            return !(_position.X > b._position.X + b._size.X || _position.X + _size.X < b._position.X
                || _position.Y > b._position.Y + b._size.Y || _position.Y + _size.Y < b._position.Y);
        return !(_position.X >= b._position.X + b._size.X || _position.X + _size.X <= b._position.X
            || _position.Y >= b._position.Y + b._size.Y || _position.Y + _size.Y <= b._position.Y);
    }

    public static bool operator ==(Rect2 left, Rect2 right) => left.Equals(right);

    public static bool operator !=(Rect2 left, Rect2 right) => !left.Equals(right);

    public readonly bool Equals(Rect2 other) => _position == other._position && _size == other._size;

    public override readonly bool Equals(object? obj) => obj is Rect2 other && Equals(other);

    public override readonly int GetHashCode() => HashCode.Combine(_position, _size);

    public override readonly string ToString() => $"{_position}, {_size}";
}

public static class Mathf
{
    public const float Tau = MathF.PI * 2f;
    public const float Pi = MathF.PI;

    public static float Sin(float s) => MathF.Sin(s);
    public static double Sin(double s) => Math.Sin(s);
    public static float Cos(float s) => MathF.Cos(s);
    public static double Cos(double s) => Math.Cos(s);
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Min(float a, float b) => a < b ? a : b;
    public static double Min(double a, double b) => a < b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static double Max(double a, double b) => a > b ? a : b;
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.685889638065037f;
    public static double LinearToDb(double linear) => Math.Log(linear) * 8.685889638065037;
}

public static class GD
{
    public static void Print(string what) => Console.Out.WriteLine(what);

    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);

    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);

    public static double RandRange(double from, double to) => from + Random.Shared.NextDouble() * (to - from);

    public static int RandRange(int from, int to) =>
        from <= to ? Random.Shared.Next(from, to + 1) : Random.Shared.Next(to, from + 1);
}

public enum HorizontalAlignment : long { Left = 0, Center = 1, Right = 2, Fill = 3 }

public enum VerticalAlignment : long { Top = 0, Center = 1, Bottom = 2, Fill = 3 }

public enum MouseButton : long { None = 0, Left = 1, Right = 2, Middle = 3, WheelUp = 4, WheelDown = 5 }

public enum Key : long
{
    None = 0,
    Escape = 4194305,
    Enter = 4194309,
    Home = 4194317,
    Left = 4194319,
    Up = 4194320,
    Right = 4194321,
    Down = 4194322,
    KpSubtract = 4194435,
    KpAdd = 4194437,
    Space = 32,
    Plus = 43,
    Minus = 45,
    Equal = 61,
    F = 70,
}

public enum Error : long
{
    Ok = 0,
    Failed = 1,
    Unavailable = 2,
    Unconfigured = 3,
    FileNotFound = 7,
    FileCantOpen = 12,
    CantCreate = 20,
    CantAcquireResource = 28,
    InvalidData = 30,
    InvalidParameter = 31,
    Busy = 44,
}

public partial class TextServer : RefCounted
{
    internal TextServer() { }

    public enum AutowrapMode : long { Off = 0, Arbitrary = 1, Word = 2, WordSmart = 3 }

    public enum OverrunBehavior : long { NoTrimming = 0, TrimChar = 1, TrimWord = 2, TrimEllipsis = 3, TrimWordEllipsis = 4 }

    [Flags]
    public enum JustificationFlag : long { None = 0, Kashida = 1, WordBound = 2 }

    public enum Direction : long { Auto = 0, Ltr = 1, Rtl = 2, Inherited = 3 }

    public enum Orientation : long { Horizontal = 0, Vertical = 1 }
}
