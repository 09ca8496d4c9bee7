// Stand-in for AutoCAD 2025's .NET API (Autodesk.AutoCAD.DatabaseServices): only the members this plug-in calls.
// Dimensions: the measurement comes from the definition points, the values from the dimension style.
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>
/// A dimension keeps its own copy of the style values: they are copied from the style when the
/// dimension gets one (in its constructor, through SetDatabaseDefaults or DimensionStyle), and a
/// value set on the dimension afterwards stays on the dimension. Without a style it starts from a
/// new DimStyleTableRecord's defaults.
/// </summary>
public abstract class Dimension : Entity, IDimensionValues
{
    private ObjectId _dimensionStyle;

    private protected Dimension(string dimText, ObjectId dimStyle)
    {
        DimStyleTableRecord.Copy(new DimStyleTableRecord(), this);
        DimensionText = dimText ?? "";
        DimensionStyle = dimStyle;
    }

    /// <summary>"" or a text containing "&lt;&gt;" shows the measurement.</summary>
    public string DimensionText { get; set; }

    public Point3d TextPosition { get; set; }

    public ObjectId DimensionStyle
    {
        get => _dimensionStyle;
        set
        {
            if (!value.IsNull)
            {
                var style = value.Target as DimStyleTableRecord ?? throw new ArgumentException("The id does not name a dimension style.", nameof(value));
                DimStyleTableRecord.Copy(style, this);
            }
            _dimensionStyle = value;
        }
    }

    /// <summary>The measured distance, scaled by Dimlfac.</summary>
    public double Measurement => MeasuredLength() * Dimlfac;

    public double Dimscale { get; set; }
    public double Dimtxt { get; set; }
    public double Dimlfac { get; set; }
    public int Dimdec { get; set; }
    public bool Dimtol { get; set; }
    public double Dimtp { get; set; }
    public double Dimtm { get; set; }
    public bool Dimlim { get; set; }
    public int Dimtdec { get; set; }

    /// <summary>Gives the dimension the database's current dimension style.</summary>
    public override void SetDatabaseDefaults(Database database)
    {
        base.SetDatabaseDefaults(database);
        DimensionStyle = database.Dimstyle;
    }

    /// <summary>Sets the style read from a file without copying its values over the saved ones.</summary>
    internal void RestoreStyle(ObjectId dimStyle) => _dimensionStyle = dimStyle;

    internal abstract double MeasuredLength();
}

/// <summary>A linear dimension measured along the direction Rotation (radians from the X axis).</summary>
public sealed class RotatedDimension : Dimension
{
    public RotatedDimension(double rotation, Point3d xLine1Point, Point3d xLine2Point, Point3d dimLinePoint, string dimText, ObjectId dimStyle)
        : base(dimText, dimStyle)
    {
        Rotation = rotation;
        XLine1Point = xLine1Point;
        XLine2Point = xLine2Point;
        DimLinePoint = dimLinePoint;
        // The text starts at the middle of the dimension line, which runs through DimLinePoint.
        TextPosition = DimLinePoint + Direction.Times(((XLine1Point - DimLinePoint).DotProduct(Direction) + (XLine2Point - DimLinePoint).DotProduct(Direction)) / 2);
    }

    public double Rotation { get; set; }

    public Point3d XLine1Point { get; set; }

    public Point3d XLine2Point { get; set; }

    public Point3d DimLinePoint { get; set; }

    private Vector3d Direction => new(Math.Cos(Rotation), Math.Sin(Rotation), 0);

    internal override double MeasuredLength() => Math.Abs((XLine2Point - XLine1Point).DotProduct(Direction));
}

/// <summary>A diameter dimension across a circle from ChordPoint to FarChordPoint.</summary>
public sealed class DiametricDimension : Dimension
{
    public DiametricDimension(Point3d chordPoint, Point3d farChordPoint, double leaderLength, string dimText, ObjectId dimStyle)
        : base(dimText, dimStyle)
    {
        ChordPoint = chordPoint;
        FarChordPoint = farChordPoint;
        // The text starts at the end of the leader, outside the circle beyond ChordPoint.
        TextPosition = ChordPoint + (ChordPoint - FarChordPoint).GetNormal().Times(leaderLength);
    }

    public Point3d ChordPoint { get; set; }

    public Point3d FarChordPoint { get; set; }

    internal override double MeasuredLength() => ChordPoint.DistanceTo(FarChordPoint);
}

/// <summary>A radius dimension from Center to ChordPoint.</summary>
public sealed class RadialDimension : Dimension
{
    public RadialDimension(Point3d center, Point3d chordPoint, double leaderLength, string dimText, ObjectId dimStyle)
        : base(dimText, dimStyle)
    {
        Center = center;
        ChordPoint = chordPoint;
        // The text starts at the end of the leader, outside the circle beyond ChordPoint.
        TextPosition = ChordPoint + (ChordPoint - Center).GetNormal().Times(leaderLength);
    }

    public Point3d Center { get; set; }

    public Point3d ChordPoint { get; set; }

    internal override double MeasuredLength() => Center.DistanceTo(ChordPoint);
}
