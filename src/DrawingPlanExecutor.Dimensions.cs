using Autodesk.AutoCAD.DatabaseServices;

namespace CalbeZa.AutoCAD2025;

internal static partial class DrawingPlanExecutor
{
    private const double SheetTextHeight = 3.5d;

    /// <summary>
    /// Sets the current dimension style so dimension text reaches the sheet at the GB/T height of
    /// 3.5 mm through the viewport at the plan scale; the linear factor stays 1 so measurements
    /// remain true size.
    /// </summary>
    private static void ConfigureDimensionText(Database database, Transaction transaction, double scale)
    {
        var style = (DimStyleTableRecord)transaction.GetObject(database.Dimstyle, OpenMode.ForWrite);
        style.Dimtxt = SheetTextHeight;
        style.Dimscale = 1d / scale;
        style.Dimlfac = 1d;
    }
}
