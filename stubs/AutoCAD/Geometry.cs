// Stand-in for AutoCAD 2025's .NET API (Autodesk.AutoCAD.Geometry): only the members this plug-in calls.
namespace Autodesk.AutoCAD.Geometry;

public readonly struct Point2d
{
    public Point2d(double x, double y)
    {
        X = x;
        Y = y;
    }

    public double X { get; }
    public double Y { get; }

    public double GetDistanceTo(Point2d point) => Math.Sqrt(((X - point.X) * (X - point.X)) + ((Y - point.Y) * (Y - point.Y)));
}

public readonly struct Point3d
{
    public Point3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Point3d Origin => new(0, 0, 0);

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public double DistanceTo(Point3d point) => (this - point).Length;

    public Point3d TransformBy(Matrix3d matrix) => matrix.Apply(this);

    public static Point3d operator +(Point3d point, Vector3d vector) => new(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);
    public static Point3d operator -(Point3d point, Vector3d vector) => new(point.X - vector.X, point.Y - vector.Y, point.Z - vector.Z);
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
}

public readonly struct Vector3d
{
    public Vector3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);

    public double X { get; }
    public double Y { get; }
    public double Z { get; }

    public double Length => Math.Sqrt((X * X) + (Y * Y) + (Z * Z));

    public double DotProduct(Vector3d vector) => (X * vector.X) + (Y * vector.Y) + (Z * vector.Z);

    public Vector3d CrossProduct(Vector3d vector) =>
        new((Y * vector.Z) - (Z * vector.Y), (Z * vector.X) - (X * vector.Z), (X * vector.Y) - (Y * vector.X));

    /// <summary>The unit vector in this direction; a zero vector stays zero.</summary>
    public Vector3d GetNormal()
    {
        var length = Length;
        return length == 0 ? this : Times(1 / length);
    }

    internal Vector3d Times(double factor) => new(X * factor, Y * factor, Z * factor);

    internal Vector3d Plus(Vector3d vector) => new(X + vector.X, Y + vector.Y, Z + vector.Z);
}

/// <summary>An affine 4 x 4 transform, stored row-major; the default value is the identity.</summary>
public readonly struct Matrix3d
{
    private readonly double[] _rows;

    private Matrix3d(double[] rows) => _rows = rows;

    private double this[int row, int column] => _rows?[(row * 4) + column] ?? (row == column ? 1 : 0);

    internal static Matrix3d Displacement(Vector3d vector) =>
        new([1, 0, 0, vector.X, 0, 1, 0, vector.Y, 0, 0, 1, vector.Z, 0, 0, 0, 1]);

    internal static Matrix3d RotationAboutZ(double angle)
    {
        double cos = Math.Cos(angle), sin = Math.Sin(angle);
        return new([cos, -sin, 0, 0, sin, cos, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1]);
    }

    internal static Matrix3d Scaling(Scale3d scale) =>
        new([scale.X, 0, 0, 0, 0, scale.Y, 0, 0, 0, 0, scale.Z, 0, 0, 0, 0, 1]);

    /// <summary>The product applies <paramref name="right"/> first, then <paramref name="left"/>.</summary>
    internal static Matrix3d Multiply(Matrix3d left, Matrix3d right)
    {
        var rows = new double[16];
        for (var row = 0; row < 4; row++)
        {
            for (var column = 0; column < 4; column++)
            {
                double sum = 0;
                for (var k = 0; k < 4; k++) sum += left[row, k] * right[k, column];
                rows[(row * 4) + column] = sum;
            }
        }
        return new(rows);
    }

    internal Point3d Apply(Point3d point) => new(
        (this[0, 0] * point.X) + (this[0, 1] * point.Y) + (this[0, 2] * point.Z) + this[0, 3],
        (this[1, 0] * point.X) + (this[1, 1] * point.Y) + (this[1, 2] * point.Z) + this[1, 3],
        (this[2, 0] * point.X) + (this[2, 1] * point.Y) + (this[2, 2] * point.Z) + this[2, 3]);
}

public readonly struct Scale3d
{
    public Scale3d(double factor) : this(factor, factor, factor) { }

    public Scale3d(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }
    public double Y { get; }
    public double Z { get; }
}
