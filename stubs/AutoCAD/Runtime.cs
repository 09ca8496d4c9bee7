// Stand-in for AutoCAD 2025's .NET API (Autodesk.AutoCAD.Runtime): only the members this plug-in calls.
namespace Autodesk.AutoCAD.Runtime;

/// <summary>AutoCAD calls Initialize when it loads the plug-in and Terminate when it shuts down.</summary>
public interface IExtensionApplication
{
    void Initialize();

    void Terminate();
}
