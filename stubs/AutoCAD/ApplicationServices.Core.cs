// Stand-in for AutoCAD 2025's .NET API (Autodesk.AutoCAD.ApplicationServices.Core): only the members this plug-in calls.
namespace Autodesk.AutoCAD.ApplicationServices.Core;

public static class Application
{
    public static DocumentCollection DocumentManager { get; } = new();
}
