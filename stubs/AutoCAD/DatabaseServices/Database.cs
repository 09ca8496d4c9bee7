// Stand-in for AutoCAD 2025's .NET API (Autodesk.AutoCAD.DatabaseServices): only the members this plug-in calls.
// The drawing database: its tables, the metric template content, and saving and reading files.
using System.Drawing;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>Drawing units (INSUNITS); the numbers are the ones DWG and DXF files use.</summary>
public enum UnitsValue
{
    Undefined = 0,
    Inches = 1,
    Feet = 2,
    Miles = 3,
    Millimeters = 4,
    Centimeters = 5,
    Meters = 6,
    Kilometers = 7,
    MicroInches = 8,
    Mils = 9,
    Yards = 10,
    Angstroms = 11,
    Nanometers = 12,
    Microns = 13,
    Decimeters = 14,
    Dekameters = 15,
    Hectometers = 16,
    Gigameters = 17,
    Astronomical = 18,
    LightYears = 19,
    Parsecs = 20,
    USSurveyFeet = 21,
    USSurveyInch = 22,
    USSurveyYard = 23,
    USSurveyMile = 24,
}

public enum DwgVersion
{
    Current,
}

public enum FileOpenMode
{
    OpenForReadAndAllShare,
}

/// <summary>Password protection of a saved drawing; the stand-in writes no encrypted drawings.</summary>
public sealed class SecurityParameters
{
}

public sealed class Database : IDisposable
{
    /// <summary>Size of the placeholder thumbnail that saving a document's drawing stores.</summary>
    internal const int DocumentThumbnailWidth = 160;
    internal const int DocumentThumbnailHeight = 120;

    /// <summary>The linetypes of the standard linetype file acad.lin that the plug-in loads.</summary>
    private static readonly HashSet<string> StandardLinetypes = new(["CENTER", "HIDDEN"], StringComparer.OrdinalIgnoreCase);

    private DimStyleTableRecord _dimstyle;
    private FileStream _input;

    /// <summary>
    /// buildDefaultDrawing gives the metric template's content (as acadiso.dwt); otherwise the
    /// database is empty, ready for ReadDwgFile. noDocument is accepted for the API's shape: only
    /// DocumentCollection.Add ties a database to a document.
    /// </summary>
    public Database(bool buildDefaultDrawing, bool noDocument)
    {
        if (buildDefaultDrawing) BuildTemplate();
    }

    public TransactionManager TransactionManager { get; } = new();

    public UnitsValue Insunits { get; set; }

    public ObjectId BlockTableId => IdOf(BlockTable);
    public ObjectId LayerTableId => IdOf(LayerTable);
    public ObjectId LinetypeTableId => IdOf(LinetypeTable);
    public ObjectId LayoutDictionaryId => IdOf(LayoutDictionary);

    /// <summary>The current dimension style.</summary>
    public ObjectId Dimstyle
    {
        get => IdOf(_dimstyle);
        set => _dimstyle = Resolve<DimStyleTableRecord>(value);
    }

    public ObjectId ContinuousLinetype => LinetypeTable is not null && LinetypeTable.Has("Continuous") ? LinetypeTable["Continuous"] : ObjectId.Null;

    /// <summary>Always null: the stand-in's drawings carry no password or signature.</summary>
    public SecurityParameters SecurityParameters => null;

    /// <summary>
    /// The thumbnail saved with the drawing: a blank image of the stored size, or null when there
    /// is none. Setting it keeps the bitmap's size for the next SaveAs.
    /// </summary>
    public Bitmap ThumbnailBitmap
    {
        get => ThumbnailSize is { } size ? new Bitmap(size.Width, size.Height) : null;
        set => ThumbnailSize = value is null ? null : (value.Width, value.Height);
    }

    internal BlockTable BlockTable { get; set; }
    internal LayerTable LayerTable { get; set; }
    internal LinetypeTable LinetypeTable { get; set; }
    internal DimStyleTable DimStyleTable { get; set; }
    internal DBDictionary LayoutDictionary { get; set; }
    internal (int Width, int Height)? ThumbnailSize { get; set; }
    internal long NextHandle { get; set; } = 1;

    /// <summary>Set for the database of a Document; saving it then stores a placeholder thumbnail.</summary>
    internal bool BelongsToDocument { get; set; }

    public void LoadLineTypeFile(string lineTypeName, string fileName)
    {
        if (!string.Equals(Path.GetFileName(fileName ?? ""), "acad.lin", StringComparison.OrdinalIgnoreCase))
            throw new FileNotFoundException("The linetype file was not found.", fileName);
        if (lineTypeName is null || !StandardLinetypes.TryGetValue(lineTypeName, out var name))
            throw new ArgumentException("The linetype " + lineTypeName + " is not defined in " + fileName + ".", nameof(lineTypeName));
        if (LinetypeTable.Has(name)) throw new InvalidOperationException("The linetype " + name + " is already loaded.");
        LinetypeTable.Add(new LinetypeTableRecord { Name = name });
    }

    public void SaveAs(string fileName, DwgVersion version) => SaveAs(fileName, false, version, SecurityParameters);

    /// <summary>Writes the drawing over any file of that name; no .bak copy is kept.</summary>
    public void SaveAs(string fileName, bool bBakAndRename, DwgVersion version, SecurityParameters security)
    {
        var thumbnail = ThumbnailSize ?? (BelongsToDocument ? (DocumentThumbnailWidth, DocumentThumbnailHeight) : null);
        DwgFile.Write(this, fileName, thumbnail);
    }

    /// <summary>
    /// Replaces the content with the drawing in the file. The file stays open (shared for reading,
    /// writing and deleting) until CloseInput(true) or Dispose; a file not in the stand-in's form throws.
    /// </summary>
    public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
    {
        var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        try
        {
            DwgFile.Read(this, stream);
        }
        catch
        {
            stream.Dispose();
            throw;
        }
        _input?.Dispose();
        _input = stream;
    }

    /// <summary>Everything is already in memory after ReadDwgFile, so this only releases the file.</summary>
    public void CloseInput(bool closeInput)
    {
        if (!closeInput) return;
        _input?.Dispose();
        _input = null;
    }

    public void Dispose()
    {
        _input?.Dispose();
        _input = null;
    }

    /// <summary>Gives the object the next free handle in this database.</summary>
    internal void Add(DBObject obj) => obj.Join(this, new Handle(NextHandle++));

    /// <summary>Puts an object read from a file back under its saved handle.</summary>
    internal void Restore(DBObject obj, long handle)
    {
        obj.Join(this, new Handle(handle));
        NextHandle = Math.Max(NextHandle, handle + 1);
    }

    internal T Resolve<T>(ObjectId id) where T : DBObject
    {
        if (id.IsNull) return null;
        if (id.Target is not T target || !ReferenceEquals(target.Owner, this))
            throw new ArgumentException("The id does not name a " + typeof(T).Name + " of this database.");
        return target;
    }

    private static ObjectId IdOf(DBObject obj) => obj?.ObjectId ?? ObjectId.Null;

    /// <summary>The content of the metric template acadiso.dwt that the plug-in relies on.</summary>
    private void BuildTemplate()
    {
        BlockTable = new BlockTable();
        LayerTable = new LayerTable();
        LinetypeTable = new LinetypeTable();
        DimStyleTable = new DimStyleTable();
        LayoutDictionary = new DBDictionary();
        foreach (DBObject root in new DBObject[] { BlockTable, LayerTable, LinetypeTable, DimStyleTable, LayoutDictionary }) Add(root);

        var modelSpace = new BlockTableRecord { Name = BlockTableRecord.ModelSpace };
        var paperSpace = new BlockTableRecord { Name = BlockTableRecord.PaperSpace };
        BlockTable.Add(modelSpace);
        BlockTable.Add(paperSpace);
        LinetypeTable.Add(new LinetypeTableRecord { Name = "Continuous" });
        LayerTable.Add(new LayerTableRecord { Name = "0", LinetypeObjectId = ContinuousLinetype });
        var iso25 = new DimStyleTableRecord { Name = "ISO-25", Dimtxt = 2.5, Dimdec = 2, Dimtdec = 2 };
        Dimstyle = DimStyleTable.Add(iso25);
        LayoutDictionary.SetAt("Model", new Layout("Model", modelSpace, true));
        LayoutDictionary.SetAt("Layout1", new Layout("Layout1", paperSpace, false));
        Insunits = UnitsValue.Millimeters;
    }
}
