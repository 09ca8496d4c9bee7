// Stand-in for AutoCAD 2025's .NET API (Autodesk.AutoCAD.DatabaseServices): only the members this plug-in calls.
// Symbol tables (blocks, layers, linetypes, dimension styles) and their records.
using System.Collections;
using Autodesk.AutoCAD.Colors;

namespace Autodesk.AutoCAD.DatabaseServices;

public abstract class SymbolTableRecord : DBObject
{
    public string Name { get; set; } = "";
}

/// <summary>Records are looked up by name, ignoring case as AutoCAD does; erased records are not found.</summary>
public abstract class SymbolTable : DBObject
{
    private readonly List<SymbolTableRecord> _records = [];

    private protected SymbolTable() { }

    internal IEnumerable<SymbolTableRecord> Records => _records.Where(record => !record.IsErased);

    public ObjectId this[string name] =>
        (Find(name) ?? throw new KeyNotFoundException("No record named " + name + " is in the table.")).ObjectId;

    public bool Has(string name) => Find(name) is not null;

    /// <summary>Adds a record read from a file, which already has its handle.</summary>
    internal void Restore(SymbolTableRecord record) => _records.Add(record);

    private protected ObjectId AddRecord(SymbolTableRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        var database = Owner ?? throw new InvalidOperationException("The table is not in a database.");
        if (string.IsNullOrWhiteSpace(record.Name)) throw new ArgumentException("A table record needs a name.", nameof(record));
        if (Has(record.Name)) throw new ArgumentException("A record named " + record.Name + " is already in the table.", nameof(record));
        database.Add(record);
        _records.Add(record);
        return record.ObjectId;
    }

    private SymbolTableRecord Find(string name) =>
        Records.FirstOrDefault(record => string.Equals(record.Name, name, StringComparison.OrdinalIgnoreCase));
}

public sealed class BlockTable : SymbolTable
{
    internal BlockTable() { }

    public ObjectId Add(BlockTableRecord record) => AddRecord(record);
}

public sealed class LayerTable : SymbolTable
{
    internal LayerTable() { }

    public ObjectId Add(LayerTableRecord record) => AddRecord(record);
}

public sealed class LinetypeTable : SymbolTable
{
    internal LinetypeTable() { }

    public ObjectId Add(LinetypeTableRecord record) => AddRecord(record);
}

public sealed class DimStyleTable : SymbolTable
{
    internal DimStyleTable() { }

    public ObjectId Add(DimStyleTableRecord record) => AddRecord(record);
}

/// <summary>
/// A block definition, model space or a paper space. Enumerating it gives the ids of its entities
/// that are not erased, in the order they were appended.
/// </summary>
public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
{
    public const string ModelSpace = "*Model_Space";
    public const string PaperSpace = "*Paper_Space";

    private readonly List<Entity> _entities = [];

    public bool IsFromExternalReference { get; internal set; }

    public bool IsFromOverlayReference { get; internal set; }

    internal IEnumerable<Entity> Entities => _entities.Where(entity => !entity.IsErased);

    public ObjectId AppendEntity(Entity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        var database = Owner ?? throw new InvalidOperationException("The block record is not in a database.");
        database.Add(entity);
        Restore(entity);
        return entity.ObjectId;
    }

    /// <summary>Adds an entity that is already in the database (read from a file).</summary>
    internal void Restore(Entity entity)
    {
        entity.Block = this;
        _entities.Add(entity);
    }

    public IEnumerator<ObjectId> GetEnumerator() => Entities.Select(entity => entity.ObjectId).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class LayerTableRecord : SymbolTableRecord
{
    public bool IsPlottable { get; set; } = true;

    public Color Color { get; set; } = Color.FromRgb(255, 255, 255);

    public ObjectId LinetypeObjectId { get; set; }
}

public sealed class LinetypeTableRecord : SymbolTableRecord
{
}

/// <summary>The dimension values a style gives to the dimensions that use it.</summary>
internal interface IDimensionValues
{
    double Dimscale { get; set; }
    double Dimtxt { get; set; }
    double Dimlfac { get; set; }
    int Dimdec { get; set; }
    bool Dimtol { get; set; }
    double Dimtp { get; set; }
    double Dimtm { get; set; }
    bool Dimlim { get; set; }
    int Dimtdec { get; set; }
}

/// <summary>A dimension style; a new record starts from AutoCAD's built-in (imperial) defaults.</summary>
public sealed class DimStyleTableRecord : SymbolTableRecord, IDimensionValues
{
    public double Dimscale { get; set; } = 1;
    public double Dimtxt { get; set; } = 0.18;
    public double Dimlfac { get; set; } = 1;
    public int Dimdec { get; set; } = 4;
    public bool Dimtol { get; set; }
    public double Dimtp { get; set; }
    public double Dimtm { get; set; }
    public bool Dimlim { get; set; }
    public int Dimtdec { get; set; } = 4;

    internal static void Copy(IDimensionValues from, IDimensionValues to)
    {
        to.Dimscale = from.Dimscale;
        to.Dimtxt = from.Dimtxt;
        to.Dimlfac = from.Dimlfac;
        to.Dimdec = from.Dimdec;
        to.Dimtol = from.Dimtol;
        to.Dimtp = from.Dimtp;
        to.Dimtm = from.Dimtm;
        to.Dimlim = from.Dimlim;
        to.Dimtdec = from.Dimtdec;
    }
}
