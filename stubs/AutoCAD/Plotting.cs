// Stand-in for AutoCAD 2025's .NET API (Autodesk.AutoCAD.PlottingServices): only the members this plug-in calls.
// The engine writes each page as a blank PDF page of the medium's size; no plot is rendered.
using Autodesk.AutoCAD.DatabaseServices;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace Autodesk.AutoCAD.PlottingServices;

public enum ProcessPlotState
{
    NotPlotting,
    ForegroundPlotting,
}

/// <summary>Only exact media: the stand-in never substitutes a close medium.</summary>
public enum MatchingPolicy
{
    MatchDisabled,
}

public static class PlotFactory
{
    private static int _plotting;

    /// <summary>ForegroundPlotting from an engine's BeginPlot to its EndPlot, NotPlotting otherwise.</summary>
    public static ProcessPlotState ProcessPlotState =>
        Volatile.Read(ref _plotting) == 1 ? ProcessPlotState.ForegroundPlotting : ProcessPlotState.NotPlotting;

    public static PlotEngine CreatePublishEngine() => new();

    internal static bool TryStartPlot() => Interlocked.CompareExchange(ref _plotting, 1, 0) == 0;

    internal static void EndPlot() => Volatile.Write(ref _plotting, 0);
}

public sealed class PlotProgressDialog
{
}

public sealed class PlotPageInfo
{
}

/// <summary>What to plot: a layout, and settings that override the layout's own; the stand-in plots the settings.</summary>
public sealed class PlotInfo
{
    public ObjectId Layout
    {
        set { }
    }

    public PlotSettings OverrideSettings { get; set; }

    /// <summary>The settings a PlotInfoValidator accepted; an engine plots only a validated PlotInfo.</summary>
    internal PlotSettings ValidatedSettings { get; set; }
}

public sealed class PlotInfoValidator
{
    /// <summary>Only exact media are matched, whatever the policy.</summary>
    public MatchingPolicy MediaMatchingPolicy
    {
        set { }
    }

    /// <summary>
    /// Accepts the override settings when they name the "DWG To PDF.pc3" device and one of its
    /// media; no other medium is matched.
    /// </summary>
    public void Validate(PlotInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        var settings = info.OverrideSettings ?? throw new ArgumentException("The plot info has no override settings.", nameof(info));
        if (!PdfPlotter.IsDevice(settings.PlotConfigurationName))
            throw new InvalidOperationException("The plot device " + settings.PlotConfigurationName + " is not configured.");
        if (!PdfPlotter.Media.ContainsKey(settings.CanonicalMediaName ?? ""))
            throw new InvalidOperationException("The plot device has no medium " + settings.CanonicalMediaName + ".");
        info.ValidatedSettings = settings;
    }
}

/// <summary>
/// Plots in the order BeginPlot, BeginDocument, then for each page BeginPage, BeginGenerateGraphics,
/// EndGenerateGraphics, EndPage, then EndDocument and EndPlot; EndDocument writes the PDF file named
/// in BeginDocument, one page per plotted page, each the size of its medium in millimetres.
/// </summary>
public sealed class PlotEngine : IDisposable
{
    private readonly List<(double Width, double Height)> _pages = [];
    private Stage _stage = Stage.Idle;
    private string _fileName;
    private string _documentName;

    private enum Stage
    {
        Idle,
        Plot,
        Document,
        Page,
        Graphics,
        GraphicsDone,
        Done,
    }

    internal PlotEngine() { }

    public void BeginPlot(PlotProgressDialog plotProgressDialog, object parameters)
    {
        Expect(Stage.Idle);
        if (!PlotFactory.TryStartPlot()) throw new InvalidOperationException("Another plot is in progress.");
        _stage = Stage.Plot;
    }

    public void BeginDocument(PlotInfo plotInfo, string documentName, object parameters, int copies, bool plotToFile, string fileName)
    {
        Expect(Stage.Plot);
        ArgumentNullException.ThrowIfNull(plotInfo);
        if (plotInfo.ValidatedSettings is null) throw new InvalidOperationException("The plot info was not validated.");
        if (!plotToFile || string.IsNullOrWhiteSpace(fileName)) throw new NotSupportedException("The stand-in plots to a file only.");
        _fileName = fileName;
        _documentName = documentName ?? "";
        _pages.Clear();
        _stage = Stage.Document;
    }

    public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object parameters)
    {
        Expect(Stage.Document);
        ArgumentNullException.ThrowIfNull(plotInfo);
        var settings = plotInfo.ValidatedSettings ?? throw new InvalidOperationException("The plot info was not validated.");
        _pages.Add(PdfPlotter.Media[settings.CanonicalMediaName]);
        _stage = Stage.Page;
    }

    public void BeginGenerateGraphics(object parameters)
    {
        Expect(Stage.Page);
        _stage = Stage.Graphics;
    }

    public void EndGenerateGraphics(object parameters)
    {
        Expect(Stage.Graphics);
        _stage = Stage.GraphicsDone;
    }

    public void EndPage(object parameters)
    {
        Expect(Stage.GraphicsDone);
        _stage = Stage.Document;
    }

    public void EndDocument(object parameters)
    {
        Expect(Stage.Document);
        using var document = new PdfDocument();
        document.Info.Title = _documentName;
        foreach (var (width, height) in _pages)
        {
            var page = document.AddPage();
            page.Width = XUnit.FromMillimeter(width);
            page.Height = XUnit.FromMillimeter(height);
        }
        document.Save(_fileName);
        _stage = Stage.Done;
    }

    /// <summary>Ends the plot from any stage, so a failed page still frees the plot engine.</summary>
    public void EndPlot(object parameters)
    {
        if (_stage == Stage.Idle) throw new InvalidOperationException("No plot was begun.");
        PlotFactory.EndPlot();
        _stage = Stage.Idle;
    }

    public void Dispose()
    {
        if (_stage != Stage.Idle) EndPlot(null);
    }

    private void Expect(Stage stage)
    {
        if (_stage != stage) throw new InvalidOperationException("The plot engine cannot do this while in stage " + _stage + ".");
    }
}
