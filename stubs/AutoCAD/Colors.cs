// Stand-in for AutoCAD 2025's .NET API (Autodesk.AutoCAD.Colors): only the members this plug-in calls.
namespace Autodesk.AutoCAD.Colors;

/// <summary>A true colour; equal colours have equal red, green and blue.</summary>
public sealed class Color : IEquatable<Color>
{
    private Color(byte red, byte green, byte blue)
    {
        Red = red;
        Green = green;
        Blue = blue;
    }

    public byte Red { get; }
    public byte Green { get; }
    public byte Blue { get; }

    public static Color FromRgb(byte red, byte green, byte blue) => new(red, green, blue);

    public bool Equals(Color other) => other is not null && Red == other.Red && Green == other.Green && Blue == other.Blue;
    public override bool Equals(object obj) => Equals(obj as Color);
    public override int GetHashCode() => HashCode.Combine(Red, Green, Blue);
    public override string ToString() => $"{Red},{Green},{Blue}";
}
