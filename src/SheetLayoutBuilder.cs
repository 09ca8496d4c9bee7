/*
 * Rebuilds one fixed paper-space layout as a PDF sheet. Create switches to the layout, creating it
 * if absent, then opens one transaction. In it, Create erases the layout's entities, ensures a
 * non-plotting layer, lets the caller draw paper geometry, adds a locked top-view viewport at the
 * requested scale, and binds the layout to the DWG To PDF plotter with exact media. These edits
 * are committed only if every step succeeds. Configuration failures surface as
 * PlotConfigurationException.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace CalbeZa.AutoCAD2025;

internal static class SheetLayoutBuilder
{
    private const string LayoutName = "Layout1";
    private const string NonPlotViewportLayer = "CalbeZa_VIEWPORT_NONPLOT";
    private const double BorderMargin = 5.0d;

    public static ObjectId Create(Document document, double sheetWidth, double sheetHeight, double scale,
        string mediaName, Action<BlockTableRecord, Transaction> addPaperGeometry)
    {
        LayoutManager manager = LayoutManager.Current;
        ObjectId layoutId = manager.LayoutExists(LayoutName)
            ? manager.GetLayoutId(LayoutName)
            : manager.CreateLayout(LayoutName);
        // The layout creation and the tab switch happen before the transaction starts, so they
        // remain even if a later step throws.
        manager.CurrentLayout = LayoutName;

        using Transaction transaction = document.Database.TransactionManager.StartTransaction();
        Layout layout = (Layout)transaction.GetObject(layoutId, OpenMode.ForWrite);
        BlockTableRecord paperSpace = (BlockTableRecord)transaction.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
        EraseExistingPaperObjects(paperSpace, transaction);
        EnsureNonPlotLayer(document.Database, transaction);
        addPaperGeometry(paperSpace, transaction);
        AddLockedTopViewport(paperSpace, transaction, sheetWidth, sheetHeight, scale);
        ConfigureExactLayoutMedia(layout, mediaName);
        transaction.Commit();
        return layoutId;
    }

    private static void EraseExistingPaperObjects(BlockTableRecord paperSpace, Transaction transaction)
    {
        // Erasing every entity lets a rerun replace the sheet instead of stacking geometry.
        // Non-entity objects fall through the as-cast untouched.
        foreach (ObjectId id in paperSpace)
            (transaction.GetObject(id, OpenMode.ForWrite, false) as Entity)?.Erase();
    }

    private static void EnsureNonPlotLayer(Database database, Transaction transaction)
    {
        LayerTable table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        if (table.Has(NonPlotViewportLayer))
        {
            LayerTableRecord existing = (LayerTableRecord)transaction.GetObject(table[NonPlotViewportLayer], OpenMode.ForWrite);
            // An existing layer is forced back to non-plotting in case its setting had been
            // changed.
            existing.IsPlottable = false;
            return;
        }

        // The table was opened for read above, so it must be upgraded before Add.
        table.UpgradeOpen();
        using LayerTableRecord layer = new() { Name = NonPlotViewportLayer, IsPlottable = false };
        table.Add(layer);
        transaction.AddNewlyCreatedDBObject(layer, true);
    }

    private static void AddLockedTopViewport(BlockTableRecord paperSpace, Transaction transaction, double sheetWidth,
        double sheetHeight, double scale)
    {
        // A 420 by 297 sheet yields a 410 by 287 viewport, leaving BorderMargin on every side.
        double width = sheetWidth - (BorderMargin * 2.0d);
        double height = sheetHeight - (BorderMargin * 2.0d);
        if (!double.IsFinite(scale) || scale <= 0.0d || width <= 0.0d || height <= 0.0d)
            throw new PlotConfigurationException("The requested sheet cannot contain a fixed-scale viewport.");
        // ViewCenter and ViewHeight are in model units. At scale 0.5, the centre (210, 148.5) maps
        // to model point (420, 297), and the 287-high viewport shows 574 model units.
        Point2d center = new(sheetWidth / 2.0d, sheetHeight / 2.0d);
        using Viewport viewport = new()
        {
            CenterPoint = new Point3d(center.X, center.Y, 0.0d),
            Width = width,
            Height = height,
            ViewDirection = Vector3d.ZAxis,
            ViewTarget = Point3d.Origin,
            TwistAngle = 0.0d,
            PerspectiveOn = false,
            GridOn = false,
            ViewCenter = new Point2d(center.X / scale, center.Y / scale),
            ViewHeight = height / scale,
            CustomScale = scale,
            Locked = true,
        };
        // Placing the viewport on the non-plotting layer keeps its border out of the output.
        viewport.Layer = NonPlotViewportLayer;
        paperSpace.AppendEntity(viewport);
        transaction.AddNewlyCreatedDBObject(viewport, true);
        // On is set only after the viewport has been appended and registered with the transaction.
        viewport.On = true;
    }

    internal static void ConfigureExactLayoutMedia(PlotSettings settings, string mediaName)
    {
        try
        {
            PlotSettingsValidator validator = PlotSettingsValidator.Current;
            // Selecting the device first and then refreshing lists makes the media query reflect
            // that plotter.
            validator.SetPlotConfigurationName(settings, "DWG To PDF.pc3", mediaName);
            validator.RefreshLists(settings);
            // Ordinal comparison means only an exact canonical name passes.
            if (!validator.GetCanonicalMediaNameList(settings).Cast<string>().Contains(mediaName, StringComparer.Ordinal))
                throw new PlotConfigurationException("The requested sheet media is unavailable in DWG To PDF.pc3.");
            validator.SetCanonicalMediaName(settings, mediaName);
            validator.SetPlotPaperUnits(settings, PlotPaperUnit.Millimeters);
            validator.SetPlotType(settings, PlotType.Layout);
            // Paper plots at standard 1:1, since the drawing scale is carried by the viewport's
            // CustomScale.
            validator.SetUseStandardScale(settings, true);
            validator.SetStdScaleType(settings, StdScaleType.StdScale1To1);
            validator.SetPlotCentered(settings, false);
            validator.SetPlotRotation(settings, PlotRotation.Degrees000);
        }
        catch (PlotConfigurationException)
        {
            // Rethrowing keeps the specific media message instead of replacing it below.
            throw;
        }
        catch (Exception)
        {
            // Any other failure becomes this generic message, and the original exception is not
            // attached.
            throw new PlotConfigurationException("DWG To PDF.pc3 or the exact requested sheet media is unavailable.");
        }
    }
}

internal sealed class PlotConfigurationException : Exception
{
    public PlotConfigurationException(string message) : base(message) { }
}
