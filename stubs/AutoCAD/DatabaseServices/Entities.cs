// Stand-in for AutoCAD 2025's .NET API (Autodesk.AutoCAD.DatabaseServices): only the members this plug-in calls.
// Entities other than dimensions. Geometric extents are computed from the geometry of lines,
// straight polylines, circles and arcs, the entities whose extents the plug-in reads.
using System.Collections;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public abstract class Entity : DBObject
{
    private protected Entity() { }

    public string Layer { get; set; } = "0";

    /// <summary>The smallest axis-aligned box around the entity; throws when it has no geometry.</summary>
    public Extents3d GeometricExtents => Extents3d.Of(ExtentPoints());

    /// <summary>The block record (model space, a paper space or a block) the entity was appended to.</summary>
    internal BlockTableRecord Block { get; set; }

    public virtual void SetDatabaseDefaults(Database database) => ArgumentNullException.ThrowIfNull(database);

    /// <summary>Points whose bounding box is the entity's extents; none for the other entity types.</summary>
    internal virtual IEnumerable<Point3d> ExtentPoints() => [];
}

public sealed class Line : Entity
{
    public Line(Point3d startPoint, Point3d endPoint)
    {
        StartPoint = startPoint;
        EndPoint = endPoint;
    }

    public Point3d StartPoint { get; set; }

    public Point3d EndPoint { get; set; }

    internal override IEnumerable<Point3d> ExtentPoints() => [StartPoint, EndPoint];
}

/// <summary>
/// A lightweight polyline in the WCS XY plane at elevation 0 (its normal is +Z). Segment widths
/// are accepted but not kept; its extents are those of its vertices, as for straight segments.
/// </summary>
public sealed class Polyline : Entity
{
    private readonly List<(Point2d Point, double Bulge)> _vertices = [];

    public bool Closed { get; set; }

    public int NumberOfVertices => _vertices.Count;

    public Vector3d Normal => Vector3d.ZAxis;

    public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
    {
        if (index < 0 || index > _vertices.Count) throw new ArgumentOutOfRangeException(nameof(index));
        _vertices.Insert(index, (pt, bulge));
    }

    public Point2d GetPoint2dAt(int index) => _vertices[index].Point;

    public Point3d GetPoint3dAt(int index) => new(_vertices[index].Point.X, _vertices[index].Point.Y, 0);

    public double GetBulgeAt(int index) => _vertices[index].Bulge;

    internal override IEnumerable<Point3d> ExtentPoints() => Enumerable.Range(0, _vertices.Count).Select(GetPoint3dAt);
}

public sealed class Circle : Entity
{
    public Circle(Point3d center, Vector3d normal, double radius)
    {
        Center = center;
        Normal = normal.GetNormal();
        Radius = radius;
    }

    public Point3d Center { get; set; }

    public double Radius { get; set; }

    public Vector3d Normal { get; }

    /// <summary>The point at the given angle, measured from the X axis of the circle's plane (OCS).</summary>
    public Point3d GetPointAtParameter(double value)
    {
        var xAxis = Shapes.OcsXAxis(Normal);
        var yAxis = Normal.CrossProduct(xAxis);
        return Center + xAxis.Times(Radius * Math.Cos(value)).Plus(yAxis.Times(Radius * Math.Sin(value)));
    }

    /// <summary>Along each axis the circle reaches Radius · √(1 − n²) from its centre, n being the normal's part on that axis.</summary>
    internal override IEnumerable<Point3d> ExtentPoints()
    {
        double Reach(double n) => Radius * Math.Sqrt(Math.Max(0, 1 - (n * n)));
        var reach = new Vector3d(Reach(Normal.X), Reach(Normal.Y), Reach(Normal.Z));
        return [Center - reach, Center + reach];
    }
}

/// <summary>A counter-clockwise arc in a plane parallel to the WCS XY plane; its angles are kept in [0, 2π).</summary>
public sealed class Arc : Entity
{
    private double _startAngle;
    private double _endAngle;

    public Arc(Point3d center, double radius, double startAngle, double endAngle)
    {
        Center = center;
        Radius = radius;
        StartAngle = startAngle;
        EndAngle = endAngle;
    }

    public Point3d Center { get; set; }

    public double Radius { get; set; }

    public double StartAngle
    {
        get => _startAngle;
        set => _startAngle = Shapes.NormalizeAngle(value);
    }

    public double EndAngle
    {
        get => _endAngle;
        set => _endAngle = Shapes.NormalizeAngle(value);
    }

    public Vector3d Normal => Vector3d.ZAxis;

    public Point3d StartPoint => Shapes.PointAt(Center, Radius, StartAngle);

    public Point3d EndPoint => Shapes.PointAt(Center, Radius, EndAngle);

    internal override IEnumerable<Point3d> ExtentPoints() =>
        Shapes.ArcPoints(Center, Radius, StartAngle, Shapes.NormalizeAngle(EndAngle - StartAngle));
}

/// <summary>Single-line text.</summary>
public class DBText : Entity
{
    public Point3d Position { get; set; }

    public double Height { get; set; }

    public double Rotation { get; set; }

    public string TextString { get; set; } = "";

    public double WidthFactor { get; set; } = 1;

    public double Oblique { get; set; }
}

public sealed class AttributeReference : DBText
{
    public string Tag { get; set; } = "";
}

/// <summary>Multi-line text anchored at its top-left corner; "\P" separates its lines.</summary>
public sealed class MText : Entity
{
    public Point3d Location { get; set; }

    public double TextHeight { get; set; }

    public string Contents { get; set; } = "";

    public double Width { get; set; }

    public double Rotation { get; set; }
}

/// <summary>An insert of a block definition, which it shows scaled, then rotated about Z, then moved to Position.</summary>
public sealed class BlockReference : Entity
{
    public BlockReference(Point3d position, ObjectId blockTableRecord)
    {
        Position = position;
        BlockTableRecord = blockTableRecord;
        AttributeCollection = new AttributeCollection(this);
    }

    public Point3d Position { get; set; }

    public Scale3d ScaleFactors { get; set; } = new(1);

    public double Rotation { get; set; }

    public ObjectId BlockTableRecord { get; internal set; }

    /// <summary>The name of the inserted block.</summary>
    public string Name => (BlockTableRecord.Target as BlockTableRecord)?.Name ?? "";

    public Matrix3d BlockTransform => Matrix3d.Multiply(
        Matrix3d.Displacement(Position - Point3d.Origin),
        Matrix3d.Multiply(Matrix3d.RotationAboutZ(Rotation), Matrix3d.Scaling(ScaleFactors)));

    public AttributeCollection AttributeCollection { get; }
}

/// <summary>The attributes of a block reference; enumerating it gives the ids of those not erased.</summary>
public sealed class AttributeCollection : IEnumerable<ObjectId>
{
    private readonly BlockReference _reference;
    private readonly List<AttributeReference> _attributes = [];

    internal AttributeCollection(BlockReference reference) => _reference = reference;

    internal IEnumerable<AttributeReference> Attributes => _attributes.Where(attribute => !attribute.IsErased);

    /// <summary>Adds the attribute to the block reference's database; the reference must be in one.</summary>
    public ObjectId AppendAttribute(AttributeReference attributeReference)
    {
        ArgumentNullException.ThrowIfNull(attributeReference);
        var database = _reference.Owner ?? throw new InvalidOperationException("The block reference is not in a database.");
        database.Add(attributeReference);
        Restore(attributeReference);
        return attributeReference.ObjectId;
    }

    /// <summary>Adds an attribute that is already in the database (read from a file).</summary>
    internal void Restore(AttributeReference attributeReference) => _attributes.Add(attributeReference);

    public IEnumerator<ObjectId> GetEnumerator() => Attributes.Select(attribute => attribute.ObjectId).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A paper-space window onto model space.</summary>
public sealed class Viewport : Entity
{
    public Point3d CenterPoint { get; set; }

    public double Width { get; set; }

    public double Height { get; set; }

    public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;

    public Point3d ViewTarget { get; set; }

    public double TwistAngle { get; set; }

    public bool PerspectiveOn { get; set; }

    public bool GridOn { get; set; }

    public Point2d ViewCenter { get; set; }

    public double ViewHeight { get; set; }

    public double CustomScale { get; set; } = 1;

    public bool Locked { get; set; }

    public bool On { get; set; }

    /// <summary>
    /// The viewport's number in its layout: an On viewport that is in a block record gets 2 for the
    /// first On viewport there, 3 for the next, and so on (1 is the layout's own paper-space view);
    /// any other viewport gets 0.
    /// </summary>
    public int Number
    {
        get
        {
            if (!On || IsErased || Block is null) return 0;
            var onViewports = Block.Entities.OfType<Viewport>().Where(viewport => viewport.On).ToList();
            return 2 + onViewports.IndexOf(this);
        }
    }
}

/// <summary>Plane geometry shared by the entities.</summary>
internal static class Shapes
{
    private const double FullTurn = 2 * Math.PI;

    internal static double NormalizeAngle(double angle)
    {
        var result = angle % FullTurn;
        if (result < 0) result += FullTurn;
        return result >= FullTurn ? 0 : result;
    }

    internal static Point3d PointAt(Point3d center, double radius, double angle) =>
        new(center.X + (radius * Math.Cos(angle)), center.Y + (radius * Math.Sin(angle)), center.Z);

    /// <summary>
    /// The end points of a counter-clockwise arc in a plane parallel to XY, and each axis-extreme
    /// (0°, 90°, 180°, 270°) point that its sweep passes.
    /// </summary>
    internal static IEnumerable<Point3d> ArcPoints(Point3d center, double radius, double startAngle, double sweep)
    {
        yield return PointAt(center, radius, startAngle);
        yield return PointAt(center, radius, startAngle + sweep);
        for (var quadrant = 0; quadrant < 4; quadrant++)
        {
            var angle = quadrant * Math.PI / 2;
            if (NormalizeAngle(angle - startAngle) <= sweep) yield return PointAt(center, radius, angle);
        }
    }

    /// <summary>The X axis of the plane with this normal, by AutoCAD's arbitrary-axis rule.</summary>
    internal static Vector3d OcsXAxis(Vector3d normal)
    {
        var n = normal.GetNormal();
        var seed = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64 ? Vector3d.YAxis : Vector3d.ZAxis;
        return seed.CrossProduct(n).GetNormal();
    }
}
