// Stand-in for AutoCAD 2025's .NET API (Autodesk.AutoCAD.DatabaseServices): only the members this plug-in calls.
// The layout dictionary, layouts and their plot settings, the layout manager and the plot settings validator.
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum PlotPaperUnit
{
    Millimeters,
}

public enum PlotType
{
    Display,
    Layout,
}

public enum PlotRotation
{
    Degrees000,
}

/// <summary>Standard plot scales; StdScale{paper}To{drawing} plots drawing units onto paper units.</summary>
public enum StdScaleType
{
    StdScale1To1,
}

public readonly struct DBDictionaryEntry
{
    public DBDictionaryEntry(ObjectId value) => Value = value;

    public ObjectId Value { get; }
}

/// <summary>Objects by key, ignoring case; enumerated in key order.</summary>
public sealed class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
{
    private readonly SortedDictionary<string, DBObject> _entries = new(StringComparer.OrdinalIgnoreCase);

    internal DBDictionary() { }

    public bool Contains(string entryName) => _entries.ContainsKey(entryName);

    public ObjectId GetAt(string entryName) =>
        _entries.TryGetValue(entryName, out var value) ? value.ObjectId : throw new KeyNotFoundException("No entry " + entryName + " is in the dictionary.");

    /// <summary>Stores the object under the key, adding it to the dictionary's database if it is not there yet.</summary>
    internal ObjectId SetAt(string key, DBObject value)
    {
        if (value.ObjectId.IsNull) Owner.Add(value);
        _entries[key] = value;
        return value.ObjectId;
    }

    public IEnumerator<DBDictionaryEntry> GetEnumerator() =>
        _entries.Values.Select(value => new DBDictionaryEntry(value.ObjectId)).ToList().GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    internal IEnumerable<KeyValuePair<string, DBObject>> Entries => _entries;
}

/// <summary>
/// How to plot a layout. The values are set through PlotSettingsValidator. A new object plots with
/// no device ("None"), in millimetres, unrotated, not to a standard scale.
/// </summary>
public class PlotSettings : DBObject
{
    public PlotSettings(bool modelType)
    {
        ModelType = modelType;
        PlotType = modelType ? PlotType.Display : PlotType.Layout;
    }

    public bool ModelType { get; }

    public string PlotConfigurationName { get; internal set; } = "None";

    public string CanonicalMediaName { get; internal set; } = "";

    public PlotPaperUnit PlotPaperUnits { get; internal set; } = PlotPaperUnit.Millimeters;

    public PlotType PlotType { get; internal set; }

    public PlotRotation PlotRotation { get; internal set; }

    public bool UseStandardScale { get; internal set; }

    public StdScaleType StdScaleType { get; internal set; }

    /// <summary>The ratio of StdScaleType: paper units over drawing units, e.g. 0.5 for 1:2.</summary>
    public double StdScale
    {
        get
        {
            var sides = StdScaleType.ToString()["StdScale".Length..].Split("To");
            return double.Parse(sides[0], CultureInfo.InvariantCulture) / double.Parse(sides[1], CultureInfo.InvariantCulture);
        }
    }

    public bool PlotCentered { get; internal set; }

    /// <summary>Takes every plot value of the other settings; ModelType stays.</summary>
    public void CopyFrom(PlotSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        PlotConfigurationName = settings.PlotConfigurationName;
        CanonicalMediaName = settings.CanonicalMediaName;
        PlotPaperUnits = settings.PlotPaperUnits;
        PlotType = settings.PlotType;
        PlotRotation = settings.PlotRotation;
        UseStandardScale = settings.UseStandardScale;
        StdScaleType = settings.StdScaleType;
        PlotCentered = settings.PlotCentered;
    }
}

/// <summary>A named sheet: model space ("Model") or a paper space with its own block record.</summary>
public sealed class Layout : PlotSettings
{
    internal Layout(string name, BlockTableRecord block, bool modelType) : base(modelType)
    {
        LayoutName = name;
        Block = block;
    }

    public string LayoutName { get; }

    public ObjectId BlockTableRecordId => Block?.ObjectId ?? ObjectId.Null;

    internal BlockTableRecord Block { get; set; }
}

/// <summary>Works on the layouts of the active document's database.</summary>
public sealed class LayoutManager
{
    private LayoutManager() { }

    public static LayoutManager Current { get; } = new();

    /// <summary>The stand-in shows no layout, so setting one only checks that it exists.</summary>
    public string CurrentLayout
    {
        set
        {
            if (FindLayout(WorkingDatabase, value) is null) throw new ArgumentException("No layout named " + value + " exists.", nameof(value));
        }
    }

    private static Database WorkingDatabase =>
        Application.DocumentManager.MdiActiveDocument?.Database ?? throw new InvalidOperationException("There is no active document.");

    public bool LayoutExists(string name) => FindLayout(WorkingDatabase, name) is not null;

    /// <summary>The layout's id, or ObjectId.Null when there is no such layout.</summary>
    public ObjectId GetLayoutId(string name) => FindLayout(WorkingDatabase, name)?.ObjectId ?? ObjectId.Null;

    /// <summary>The template's Layout1 is the only sheet the plug-in uses, so the stand-in makes no other.</summary>
    public ObjectId CreateLayout(string name) =>
        throw new NotSupportedException("The stand-in creates no layouts; its template holds Layout1.");

    private static Layout FindLayout(Database database, string name) =>
        name is not null && database.LayoutDictionary.Contains(name) ? (Layout)database.LayoutDictionary.GetAt(name).Target : null;
}

/// <summary>Checks and sets plot settings against the one plot device the stand-in knows, "DWG To PDF.pc3".</summary>
public sealed class PlotSettingsValidator
{
    private PlotSettingsValidator() { }

    public static PlotSettingsValidator Current { get; } = new();

    public void SetPlotConfigurationName(PlotSettings plotSet, string plotDeviceName, string mediaName)
    {
        ArgumentNullException.ThrowIfNull(plotSet);
        if (!PdfPlotter.IsDevice(plotDeviceName)) throw new ArgumentException("The plot device " + plotDeviceName + " is not configured.", nameof(plotDeviceName));
        if (mediaName is null || !PdfPlotter.Media.ContainsKey(mediaName))
            throw new ArgumentException("The plot device has no medium " + mediaName + ".", nameof(mediaName));
        plotSet.PlotConfigurationName = PdfPlotter.DeviceName;
        plotSet.CanonicalMediaName = mediaName;
    }

    /// <summary>The device's lists are fixed, so there is nothing to reload.</summary>
    public void RefreshLists(PlotSettings plotSet) => ArgumentNullException.ThrowIfNull(plotSet);

    /// <summary>The media of the settings' plot device; empty for no device.</summary>
    public StringCollection GetCanonicalMediaNameList(PlotSettings plotSet)
    {
        ArgumentNullException.ThrowIfNull(plotSet);
        var names = new StringCollection();
        if (PdfPlotter.IsDevice(plotSet.PlotConfigurationName)) names.AddRange(PdfPlotter.Media.Keys.ToArray());
        return names;
    }

    public void SetCanonicalMediaName(PlotSettings plotSet, string mediaName)
    {
        ArgumentNullException.ThrowIfNull(plotSet);
        if (mediaName is null || !GetCanonicalMediaNameList(plotSet).Contains(mediaName))
            throw new ArgumentException("The plot device has no medium " + mediaName + ".", nameof(mediaName));
        plotSet.CanonicalMediaName = mediaName;
    }

    public void SetPlotPaperUnits(PlotSettings plotSet, PlotPaperUnit units) => plotSet.PlotPaperUnits = units;

    public void SetPlotType(PlotSettings plotSet, PlotType plotType) => plotSet.PlotType = plotType;

    public void SetUseStandardScale(PlotSettings plotSet, bool useStandard) => plotSet.UseStandardScale = useStandard;

    public void SetStdScaleType(PlotSettings plotSet, StdScaleType scaleType) => plotSet.StdScaleType = scaleType;

    public void SetPlotCentered(PlotSettings plotSet, bool isCentered) => plotSet.PlotCentered = isCentered;

    public void SetPlotRotation(PlotSettings plotSet, PlotRotation rotationType) => plotSet.PlotRotation = rotationType;
}

/// <summary>
/// The "DWG To PDF.pc3" device: the ISO A0 to A4 sheets, each landscape and portrait, named e.g.
/// "ISO_A3_(420.00_x_297.00_MM)" for 420 mm wide by 297 mm high.
/// </summary>
internal static class PdfPlotter
{
    internal const string DeviceName = "DWG To PDF.pc3";

    internal static readonly IReadOnlyDictionary<string, (double Width, double Height)> Media = BuildMedia();

    internal static bool IsDevice(string name) => string.Equals(name, DeviceName, StringComparison.OrdinalIgnoreCase);

    private static Dictionary<string, (double Width, double Height)> BuildMedia()
    {
        var media = new Dictionary<string, (double Width, double Height)>(StringComparer.Ordinal);
        // A0 is 841 x 1189 mm; each next size halves the long side (rounded down) and keeps the short one.
        double shortSide = 841, longSide = 1189;
        for (var size = 0; size <= 4; size++)
        {
            foreach (var (width, height) in new[] { (longSide, shortSide), (shortSide, longSide) })
            {
                var name = string.Create(CultureInfo.InvariantCulture, $"ISO_A{size}_({width:F2}_x_{height:F2}_MM)");
                media[name] = (width, height);
            }
            (shortSide, longSide) = (Math.Floor(longSide / 2), shortSide);
        }
        return media;
    }
}
