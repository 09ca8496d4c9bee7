// Stand-in for AutoCAD 2025's .NET API (Autodesk.AutoCAD.EditorInput): only the members this plug-in calls.
namespace Autodesk.AutoCAD.EditorInput;

public sealed class Editor
{
    internal Editor() { }

    /// <summary>Redraws the drawing's display; the stand-in shows nothing, so there is nothing to redraw.</summary>
    public void Regen() { }
}
