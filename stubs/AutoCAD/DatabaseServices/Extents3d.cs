// Stand-in for AutoCAD 2025's .NET API (Autodesk.AutoCAD.DatabaseServices): only the members this plug-in calls.
// AutoCAD keeps Extents3d with the database types, not in Geometry.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public readonly struct Extents3d
{
    public Extents3d(Point3d min, Point3d max)
    {
        MinPoint = min;
        MaxPoint = max;
    }

    public Point3d MinPoint { get; }
    public Point3d MaxPoint { get; }

    /// <summary>The smallest axis-aligned box holding every point; throws when there is none.</summary>
    internal static Extents3d Of(IEnumerable<Point3d> points)
    {
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity, minZ = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity, maxZ = double.NegativeInfinity;
        var any = false;
        foreach (var point in points)
        {
            any = true;
            minX = Math.Min(minX, point.X);
            minY = Math.Min(minY, point.Y);
            minZ = Math.Min(minZ, point.Z);
            maxX = Math.Max(maxX, point.X);
            maxY = Math.Max(maxY, point.Y);
            maxZ = Math.Max(maxZ, point.Z);
        }
        if (!any) throw new InvalidOperationException("The object has no geometric extents.");
        return new(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ));
    }
}
