// Stand-in for AutoCAD 2025's .NET API (Autodesk.AutoCAD.DatabaseServices): only the members this plug-in calls.
// AutoCAD keeps Extents3d with the database types, not in Geometry.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public readonly struct Extents3d : IEquatable<Extents3d>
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

    /// <summary>The eight corners of the box.</summary>
    internal IEnumerable<Point3d> Corners()
    {
        foreach (var x in new[] { MinPoint.X, MaxPoint.X })
            foreach (var y in new[] { MinPoint.Y, MaxPoint.Y })
                foreach (var z in new[] { MinPoint.Z, MaxPoint.Z })
                    yield return new Point3d(x, y, z);
    }

    public bool Equals(Extents3d other) => MinPoint.Equals(other.MinPoint) && MaxPoint.Equals(other.MaxPoint);
    public override bool Equals(object obj) => obj is Extents3d other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(MinPoint, MaxPoint);
    public static bool operator ==(Extents3d a, Extents3d b) => a.Equals(b);
    public static bool operator !=(Extents3d a, Extents3d b) => !a.Equals(b);
    public override string ToString() => $"({MinPoint},{MaxPoint})";
}
