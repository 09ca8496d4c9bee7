// Stand-in for AutoCAD 2025's .NET API (Autodesk.AutoCAD.Colors): only the members this plug-in calls.
namespace Autodesk.AutoCAD.Colors;

/// <summary>A true colour: red, green and blue.</summary>
public sealed class Color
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
}
