/*
 * Reopens a saved DWG in a side database with no editor document and returns a flat list of
 * CheckRecord results marked "verified", "failed" or "not_checked". ReadSavedDrawing maps model
 * space and the Layout1 paper space into handle-to-ObjectId dictionaries. CheckTrackedEntities
 * then matches each expected tracked entity by handle, checking its type, layer, geometry, extents
 * and dimension measurement, and returns ObservedEntity rows. Those rows drive the count,
 * sheet-clearance, viewport and frame checks. One check list is passed to every helper and only
 * grows, so records keep the order in which checks ran. Any exception after the file-exists test
 * appends a read-back failure and keeps the records already added.
 */
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;

namespace CalbeZa.AutoCAD2025;

/// <summary>
///     Reopens the configured DWG and verifies saved layout, content, and paper-space contracts.
/// </summary>
internal static class NativeDrawingReadback
{
    /// <summary>
    /// Name of the single paper-space layout that ReadLayout looks up; a drawing without it gets no
    /// paper-space entities, so every generated entity reports as missing.
    /// </summary>
    private const string LayoutName = "Layout1";

    /// <summary>
    /// Absolute tolerance for coordinates, extents, arc angles, viewport view direction and twist,
    /// in drawing units.
    /// </summary>
    private const double GeometryTolerance = 1e-4;

    /// <summary>
    /// Slack allowed past the right and top frame lines in the sheet-clearance test, in paper
    /// millimetres.
    /// </summary>
    private const double SheetTolerance = 1e-2;

    /// <summary>
    /// Default tolerance for Close; also the relative factor for dimension measurements and the 1:1
    /// layout-scale test.
    /// </summary>
    private const double MeasurementTolerance = 1e-6;

    /// <summary>
    /// Runs every read-back check in a fixed order and always returns a list; it never throws for a
    /// missing or unreadable file.
    /// </summary>
    public static IReadOnlyList<CheckRecord> ReadSavedDrawing(string path, ExpectedDrawing expected)
    {
        var checks = new List<CheckRecord>();
        // A missing file yields exactly one failed record, and no database is created.
        if (!File.Exists(path))
        {
            checks.Add(CheckRecord.Make(
                "dwg.file.readback",
                "dwg",
                "failed",
                "saved DWG is readable",
                "file missing",
                "The saved drawing file is missing."));
            return checks;
        }

        try
        {
            // No default drawing content is built and the database is not tied to a document; the
            // using declaration disposes it when the try block exits, including on the exception
            // path.
            using var database = new Database(false, true);
            // Opens for read with all sharing allowed, permits code-page conversion and passes an
            // empty password.
            database.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
            // Loads every object and releases the file, so the database no longer depends on the
            // file being open.
            database.CloseInput(true);
            checks.Add(CheckRecord.Make(
                "dwg.file.readback",
                "dwg",
                "verified",
                "saved DWG is readable",
                "read-only snapshot opened"));

            // Open-close transaction used only for reads and never committed; it is disposed
            // before the database because it was declared later.
            using var transaction = database.TransactionManager.StartOpenCloseTransaction();
            checks.Add(CheckRecord.Make(
                "dwg.units.mm",
                "dwg",
                database.Insunits == UnitsValue.Millimeters ? "verified" : "failed",
                UnitsValue.Millimeters.ToString(),
                database.Insunits.ToString(),
                database.Insunits == UnitsValue.Millimeters ? null : "The saved drawing does not use millimetres."));

            var modelEntities = ReadSpace(database, transaction, BlockTableRecord.ModelSpace);
            var layout = ReadLayout(database, transaction, expected, checks);
            // With no layout, an empty map makes every generated entity fail as missing instead of
            // stopping the run.
            var paperEntities = layout is null
                ? new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase)
                : ReadSpace(transaction, layout.BlockTableRecordId);

            // Both calls append their per-entity records to checks before any of the count records
            // below.
            var modelObserved = CheckTrackedEntities(
                transaction,
                modelEntities,
                expected.PlanEntities,
                "dwg",
                "dwg.plan_entities",
                checks);
            var paperObserved = CheckTrackedEntities(
                transaction,
                paperEntities,
                expected.GeneratedEntities,
                "dwg",
                "dwg.generated_entities",
                checks);
            // Counts every entity in model space, tracked or not, so an untracked extra entity
            // fails this check even when every tracked handle matched.
            var presentPlanEntities = modelEntities.Values.Count;
            checks.Add(CheckRecord.Make(
                "dwg.plan_entities.count",
                "dwg",
                presentPlanEntities == expected.PlanEntities.Count ? "verified" : "failed",
                expected.PlanEntities.Count.ToString(CultureInfo.InvariantCulture),
                presentPlanEntities.ToString(CultureInfo.InvariantCulture),
                presentPlanEntities == expected.PlanEntities.Count
                    ? null
                    : "Plan entities did not all map to saved native objects."));
            // Expected count comes from the Role tag, observed count from the runtime type, so a
            // dimension saved under a different role still counts as observed.
            var expectedDimensions = expected.PlanEntities.Count(item => item.Role == "dimension");
            var observedDimensions = modelEntities.Values.Count(
                id => transaction.GetObject(id, OpenMode.ForRead, false) is Dimension);
            checks.Add(CheckRecord.Make(
                "dwg.dimension.count",
                "dwg",
                observedDimensions == expectedDimensions ? "verified" : "failed",
                expectedDimensions.ToString(CultureInfo.InvariantCulture),
                observedDimensions.ToString(CultureInfo.InvariantCulture),
                observedDimensions == expectedDimensions
                    ? null
                    : "The saved native dimension count differs from the validated plan."));
            // Present only means the handle resolved to an entity; a present entity whose type or
            // layer check failed still counts here.
            var presentGeneratedEntities = paperObserved.Count(entity => entity.Present);
            checks.Add(CheckRecord.Make(
                "dwg.generated_entities.count",
                "dwg",
                presentGeneratedEntities == expected.GeneratedEntities.Count ? "verified" : "failed",
                expected.GeneratedEntities.Count.ToString(CultureInfo.InvariantCulture),
                presentGeneratedEntities.ToString(CultureInfo.InvariantCulture),
                presentGeneratedEntities == expected.GeneratedEntities.Count
                    ? null
                    : "One or more tracked generated paper-space entities are missing."));

            // Only entities whose extents were read back take part, both in the sheet-clearance
            // checks and in the combined extents.
            var geometryExtents = new List<double[]>();
            foreach (var entity in modelObserved.Where(entity => entity.Present && entity.MeasuredExtents is not null))
            {
                geometryExtents.Add(entity.MeasuredExtents!);
                if (entity.Reference.ExpectedExtents is null)
                {
                    continue;
                }
                // Multiplying by the scale turns model extents into paper millimetres, which
                // matches the viewport mapping CheckViewport expects (view center C/S shown at
                // sheet center C). For example, [0,0,1000,500] at scale 0.1 becomes [0,0,100,50].
                var scaled = ScaleExtents(entity.MeasuredExtents!, expected.Scale);
                // The frame sits 5 mm inside the sheet. With Width 420, a left or bottom edge
                // below 4.99 fails, and a right edge above 415.01 fails.
                var outsideFrame = scaled[0] < 4.99 ||
                                   scaled[1] < 4.99 ||
                                   scaled[2] > expected.Width - 5.0 + SheetTolerance ||
                                   scaled[3] > expected.Height - 5.0 + SheetTolerance;
                // Title block zone is x from Width-185 to Width-5 and y from 5 to 60, so for Width
                // 420 it is x 235 to 415. Geometry that only touches its border does not count as
                // overlapping.
                var overlapsTitle = Intersects(scaled, expected.Width - 185.0, 5.0, expected.Width - 5.0, 60.0);
                var failed = outsideFrame || overlapsTitle;
                checks.Add(CheckRecord.Make(
                    $"dwg.entity.{entity.Reference.PlanEntityId}.paper_clearance",
                    "dwg",
                    failed ? "failed" : "verified",
                    "inside frame and outside title block",
                    Format(scaled),
                    failed ? "Saved geometry is clipped or overlaps the title block." : null));
            }

            // With no readable extents the combined record is "not_checked" rather than failed.
            var combinedGeometry = Union(geometryExtents);
            checks.Add(CheckRecord.Make(
                "dwg.geometry.extents",
                "dwg",
                combinedGeometry is null ? "not_checked" : "verified",
                "read-back extents of plan geometry",
                combinedGeometry is null ? null : Format(combinedGeometry),
                combinedGeometry is null
                    ? "No readable plan geometry extents were available."
                    : null));
            // Added once whenever any text or dimension is expected, and always "not_checked", so
            // it never fails the run.
            if (expected.PlanEntities.Any(entity => entity.RuntimeType == "DBText") ||
                expected.PlanEntities.Any(entity => entity.Role == "dimension") ||
                expected.GeneratedEntities.Any(entity => entity.RuntimeType == "DBText"))
            {
                checks.Add(CheckRecord.Make(
                    "dwg.annotation.extents",
                    "dwg",
                    "not_checked",
                    "complete rendered text and dimension extents",
                    null,
                    "Saved text and dimension rendering bounds are not reliably available from this readback."));
            }

            // Viewports are recognised by the role prefix, so the count passes only when exactly
            // one is expected and exactly one resolved to an entity.
            var expectedViewports = expected.GeneratedEntities
                .Where(entity => entity.Role.StartsWith("viewport_", StringComparison.Ordinal))
                .ToArray();
            var presentViewports = paperObserved.Count(
                entity => entity.Present && entity.Reference.Role.StartsWith("viewport_", StringComparison.Ordinal));
            checks.Add(CheckRecord.Make(
                "dwg.viewport.count",
                "dwg",
                expectedViewports.Length == 1 && presentViewports == 1 ? "verified" : "failed",
                "one generated top viewport",
                presentViewports.ToString(CultureInfo.InvariantCulture),
                expectedViewports.Length == 1 && presentViewports == 1
                    ? null
                    : "The saved layout does not contain exactly one tracked viewport."));
            // The detailed viewport checks run only when a viewport_top role is expected, whatever
            // the count result above.
            if (expectedViewports.Any(entity => entity.Role == "viewport_top"))
            {
                CheckViewport(transaction, paperEntities, expected, checks);
            }

            // Always recorded as "not_checked".
            checks.Add(CheckRecord.Make(
                "dwg.projection.relationship",
                "dwg",
                "not_checked",
                "declared projection relation verified against shared geometry facts",
                null,
                "A general 2D file cannot prove projection relationships without a template-specific relation check."));

            // Requires exactly four present frame_edge_ roles; three or five both fail.
            var frameEdges = paperObserved.Count(
                entity => entity.Present && entity.Reference.Role.StartsWith("frame_edge_", StringComparison.Ordinal));
            checks.Add(CheckRecord.Make(
                "dwg.frame.present",
                "dwg",
                frameEdges == 4 ? "verified" : "failed",
                "4 paper-space frame edges",
                frameEdges.ToString(CultureInfo.InvariantCulture),
                frameEdges == 4 ? null : "One or more generated paper-space frame edges are missing."));

            return checks;
        }
        catch (Exception)
        {
            // Exceptions from the helpers, such as a missing block-table name, also land here,
            // after the records already added.
            checks.Add(CheckRecord.Make(
                "dwg.file.readback",
                "dwg",
                "failed",
                "saved DWG is readable",
                "read-back failed",
                "AutoCAD could not reopen or inspect the saved drawing."));
            return checks;
        }
    }

    /// <summary>
    /// Builds a handle-string-to-ObjectId map of the entities owned by one block table record;
    /// objects that are not entities, and erased ones, are left out.
    /// </summary>
    private static Dictionary<string, ObjectId> ReadSpace(
        Transaction transaction,
        ObjectId recordId)
    {
        var record = (BlockTableRecord)transaction.GetObject(recordId, OpenMode.ForRead);
        var found = new Dictionary<string, ObjectId>(StringComparer.OrdinalIgnoreCase);
        foreach (var objectId in record)
        {
            var entity = transaction.GetObject(objectId, OpenMode.ForRead, false) as Entity;
            if (entity is null)
            {
                continue;
            }

            // Handles are unique within a database, so no key is overwritten. Case-insensitive
            // keys let expected handles match whatever their hex letter case.
            found[entity.Handle.ToString()] = objectId;
        }

        return found;
    }

    /// <summary>
    /// Resolves a space by block name, then delegates; the block-table indexer throws on an unknown
    /// name, which the caller's catch reports.
    /// </summary>
    private static Dictionary<string, ObjectId> ReadSpace(
        Database database,
        Transaction transaction,
        string spaceName)
    {
        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        return ReadSpace(transaction, blockTable[spaceName]);
    }

    /// <summary>
    /// Looks up Layout1, records its presence and plot settings, and returns it even when settings
    /// fail, so paper-space checks still run. It returns null only when the layout is absent.
    /// </summary>
    private static Layout? ReadLayout(
        Database database,
        Transaction transaction,
        ExpectedDrawing expected,
        ICollection<CheckRecord> checks)
    {
        var layoutDictionary = (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
        if (!layoutDictionary.Contains(LayoutName))
        {
            checks.Add(CheckRecord.Make(
                "dwg.layout.present",
                "dwg",
                "failed",
                LayoutName,
                "missing",
                "The expected paper-space layout is missing."));
            return null;
        }

        var layout = (Layout)transaction.GetObject(layoutDictionary.GetAt(LayoutName), OpenMode.ForRead);
        checks.Add(CheckRecord.Make(
            "dwg.layout.present",
            "dwg",
            "verified",
            LayoutName,
            layout.LayoutName));
        // Plot settings are compared as exact strings, enums by their names, against fixed values
        // or the expected media name.
        AddPropertyCheck(checks, "dwg.layout.plotter", "DWG To PDF.pc3", layout.PlotConfigurationName);
        AddPropertyCheck(checks, "dwg.layout.media", expected.CanonicalMediaName, layout.CanonicalMediaName);
        AddPropertyCheck(checks, "dwg.layout.paper_units", PlotPaperUnit.Millimeters.ToString(),
            layout.PlotPaperUnits.ToString());
        AddPropertyCheck(checks, "dwg.layout.plot_type", PlotType.Layout.ToString(), layout.PlotType.ToString());
        AddPropertyCheck(checks, "dwg.layout.rotation", PlotRotation.Degrees000.ToString(),
            layout.PlotRotation.ToString());
        AddPropertyCheck(checks, "dwg.layout.standard_scale_enabled", "True", layout.UseStandardScale.ToString());
        AddPropertyCheck(checks, "dwg.layout.standard_scale_type", StdScaleType.StdScale1To1.ToString(),
            layout.StdScaleType.ToString());
        // Format(1.0) yields "1", so this passes only for a scale of exactly one.
        AddPropertyCheck(checks, "dwg.layout.plot_scale", "1", Format(layout.StdScale));
        // This combined scale record is added only on failure; a correct scale adds nothing here
        // beyond the property records above.
        if (!layout.UseStandardScale ||
            layout.StdScaleType != StdScaleType.StdScale1To1 ||
            Math.Abs(layout.StdScale - 1.0) > MeasurementTolerance)
        {
            checks.Add(CheckRecord.Make(
                "dwg.layout.scale",
                "dwg",
                "failed",
                "locked 1:1 layout plot scale",
                $"standard={layout.StdScaleType}; std_scale={Format(layout.StdScale)}",
                "The saved layout plot scale is not 1:1."));
        }

        return layout;
    }

    /// <summary>
    /// Returns one ObservedEntity for each expected reference, in the same order, and appends that
    /// entity's records to checks. Missing handles and non-entity objects produce a "present"
    /// failure and Present=false.
    /// </summary>
    private static List<ObservedEntity> CheckTrackedEntities(
        Transaction transaction,
        IReadOnlyDictionary<string, ObjectId> objects,
        IReadOnlyList<TrackedNativeEntity> expected,
        string artifact,
        string prefix,
        ICollection<CheckRecord> checks)
    {
        var observed = new List<ObservedEntity>(expected.Count);
        foreach (var reference in expected)
        {
            if (!objects.TryGetValue(reference.Handle, out var objectId))
            {
                observed.Add(new ObservedEntity(reference, false, null));
                AddMissingEntityCheck(reference, artifact, prefix, checks);
                continue;
            }

            if (transaction.GetObject(objectId, OpenMode.ForRead, false) is not Entity entity)
            {
                observed.Add(new ObservedEntity(reference, false, null));
                AddMissingEntityCheck(reference, artifact, prefix, checks);
                continue;
            }

            // A missing PlanEntityId falls back to Role for record ids, which keeps generated
            // entities, which may lack a plan id, distinguishable.
            var logicalId = reference.PlanEntityId ?? reference.Role;
            var runtimeType = entity.GetType().Name;
            // Compares the runtime class name, such as "Line" or "DBText", as an exact string.
            AddPropertyCheck(checks, $"{prefix}.{logicalId}.type", reference.RuntimeType, runtimeType);
            AddPropertyCheck(checks, $"{prefix}.{logicalId}.layer", reference.Layer, entity.Layer);
            double[]? geometryExtents = null;
            if (reference.ExpectedGeometry is not null)
            {
                double[]? measured = null;
                bool? measuredClosed = null;
                // Unsupported entity types return null, and a read exception is turned into null
                // too, so both end as "not_checked" rather than "failed".
                try
                {
                    (measured, measuredClosed) = ReadGeometry(entity);
                }
                catch
                {
                    measured = null;
                    measuredClosed = null;
                }

                // Values must agree in count and each within GeometryTolerance; closedness counts
                // only when the reference states it.
                var geometryMatches = measured is not null &&
                                      SameNumbers(reference.ExpectedGeometry, measured) &&
                                      (reference.ExpectedClosed is null || reference.ExpectedClosed == measuredClosed);
                checks.Add(CheckRecord.Make(
                    $"{prefix}.{logicalId}.geometry",
                    artifact,
                    measured is null ? "not_checked" : geometryMatches ? "verified" : "failed",
                    Format(reference.ExpectedGeometry) +
                    (reference.ExpectedClosed is null ? "" : $"; closed={reference.ExpectedClosed}"),
                    measured is null
                        ? null
                        : Format(measured) + (measuredClosed is null ? "" : $"; closed={measuredClosed}"),
                    measured is null
                        ? "Native geometry values were unavailable."
                        : geometryMatches
                            ? null
                            : "Saved native geometry differs from its validated plan."));
            }

            // MeasuredExtents is filled only in this branch, so entities without expected extents
            // never reach the clearance or combined-extents steps.
            if (reference.ExpectedExtents is not null)
            {
                try
                {
                    // GeometricExtents can throw for entities with no extents, such as empty text;
                    // that yields "not_checked". Z values are dropped.
                    geometryExtents = ToArray(entity.GeometricExtents);
                }
                catch
                {
                    geometryExtents = null;
                }

                var extentMatches = geometryExtents is not null &&
                                    SameExtents(reference.ExpectedExtents, geometryExtents);
                checks.Add(CheckRecord.Make(
                    $"{prefix}.{logicalId}.extents",
                    artifact,
                    geometryExtents is null ? "not_checked" : extentMatches ? "verified" : "failed",
                    Format(reference.ExpectedExtents),
                    geometryExtents is null ? null : Format(geometryExtents),
                    geometryExtents is null
                        ? "Native geometric extents were unavailable."
                        : extentMatches ? null : "Saved native geometry differs from its validated plan."));
            }

            double? measurement = null;
            if (reference.ExpectedMeasurement is not null)
            {
                try
                {
                    // The cast throws for a non-dimension; the empty catch leaves the measurement
                    // null, so the record becomes "not_checked".
                    measurement = ((Dimension)entity).Measurement;
                }
                catch
                {
                }

                // The tolerance is the larger of 1e-6 and a relative 1e-6. For expected 2500 it is
                // 0.0025, and for expected 0.5 it stays 1e-6.
                var close = measurement is not null && Math.Abs(measurement.Value - reference.ExpectedMeasurement.Value) <=
                    Math.Max(MeasurementTolerance,
                        Math.Abs(reference.ExpectedMeasurement.Value) * MeasurementTolerance);
                // The id always uses the "dwg.dimension." prefix, whatever prefix the caller
                // passed.
                checks.Add(CheckRecord.Make(
                    $"dwg.dimension.{logicalId}.measurement",
                    artifact,
                    measurement is null ? "not_checked" : close ? "verified" : "failed",
                    Format(reference.ExpectedMeasurement.Value),
                    measurement is null ? null : Format(measurement.Value),
                    measurement is null
                        ? "Native dimension measurement was unavailable after reopening."
                        : close ? null : "Saved native dimension differs from the bound millimetre value."));
            }

            // Present is true even if type, layer or geometry checks failed above.
            observed.Add(new ObservedEntity(reference, true, geometryExtents));
        }

        return observed;
    }

    /// <summary>
    /// Failure record for a handle that is absent or does not resolve to an entity; the expected
    /// value is the runtime type.
    /// </summary>
    private static void AddMissingEntityCheck(
        TrackedNativeEntity reference,
        string artifact,
        string prefix,
        ICollection<CheckRecord> checks)
    {
        var logicalId = reference.PlanEntityId ?? reference.Role;
        checks.Add(CheckRecord.Make(
            $"{prefix}.{logicalId}.present",
            artifact,
            "failed",
            reference.RuntimeType,
            "missing",
            "A tracked native entity is missing from the saved drawing."));
    }

    /// <summary>
    /// Finds the top viewport by handle and checks its lock, scale, view direction and the
    /// sheet-to-model mapping. A missing or wrong-typed object gives one failure record and nothing
    /// more.
    /// </summary>
    private static void CheckViewport(
        Transaction transaction,
        IReadOnlyDictionary<string, ObjectId> paper,
        ExpectedDrawing expected,
        ICollection<CheckRecord> checks)
    {
        // SingleOrDefault throws when two references carry viewport_top, and ReadSavedDrawing's
        // catch then reports a read-back failure.
        var topReference = expected.GeneratedEntities.SingleOrDefault(entity => entity.Role == "viewport_top");
        if (topReference is null ||
            !paper.TryGetValue(topReference.Handle, out var id) ||
            transaction.GetObject(id, OpenMode.ForRead, false) is not Viewport viewport)
        {
            checks.Add(CheckRecord.Make("dwg.viewport.present", "dwg", "failed", "one top viewport", "missing"));
            return;
        }

        AddPropertyCheck(checks, "dwg.viewport.locked", true.ToString(), viewport.Locked.ToString());
        // Both scales go through G17 formatting, so this needs bit-identical values; for example
        // 0.1 formats as 0.10000000000000001.
        AddPropertyCheck(checks, "dwg.viewport.scale", Format(expected.Scale), Format(viewport.CustomScale));
        // A top view means the view direction is +Z within GeometryTolerance.
        var topView = Math.Abs(viewport.ViewDirection.X) <= GeometryTolerance &&
                      Math.Abs(viewport.ViewDirection.Y) <= GeometryTolerance &&
                      Math.Abs(viewport.ViewDirection.Z - 1.0) <= GeometryTolerance;
        checks.Add(CheckRecord.Make(
            "dwg.viewport.top_view",
            "dwg",
            topView && !viewport.PerspectiveOn && Math.Abs(viewport.TwistAngle) <= GeometryTolerance
                ? "verified"
                : "failed",
            "WCS XY, no perspective, zero twist",
            $"direction=({Format(viewport.ViewDirection.X)},{Format(viewport.ViewDirection.Y)},{Format(viewport.ViewDirection.Z)}); perspective={viewport.PerspectiveOn}; twist={Format(viewport.TwistAngle)}"));
        // Expected mapping for a 5 mm margin. For a 420×297 sheet at scale 0.01, that gives center
        // (210,148.5), size 410×287, ViewCenter (21000,14850) and ViewHeight 28700, each within an
        // absolute 1e-6.
        var expectedCenterX = expected.Width / 2.0;
        var expectedCenterY = expected.Height / 2.0;
        var mapped = Close(viewport.CenterPoint.X, expectedCenterX) &&
                     Close(viewport.CenterPoint.Y, expectedCenterY) &&
                     Close(viewport.Width, expected.Width - 10.0) &&
                     Close(viewport.Height, expected.Height - 10.0) &&
                     Close(viewport.ViewCenter.X, expectedCenterX / expected.Scale) &&
                     Close(viewport.ViewCenter.Y, expectedCenterY / expected.Scale) &&
                     Close(viewport.ViewHeight, (expected.Height - 10.0) / expected.Scale);
        checks.Add(CheckRecord.Make(
            "dwg.viewport.mapping",
            "dwg",
            mapped ? "verified" : "failed",
            "center C; view center C/S; ViewHeight=viewport height/S",
            $"center=({Format(viewport.CenterPoint.X)},{Format(viewport.CenterPoint.Y)}); viewCenter=({Format(viewport.ViewCenter.X)},{Format(viewport.ViewCenter.Y)}); viewHeight={Format(viewport.ViewHeight)}"));
    }

    /// <summary>
    /// Ordinal, case-sensitive equality decides the status; the artifact is always "dwg".
    /// </summary>
    private static void AddPropertyCheck(
        ICollection<CheckRecord> checks,
        string id,
        string expected,
        string measured)
    {
        checks.Add(CheckRecord.Make(
            id,
            "dwg",
            string.Equals(expected, measured, StringComparison.Ordinal) ? "verified" : "failed",
            expected,
            measured,
            string.Equals(expected, measured, StringComparison.Ordinal)
                ? null
                : "Saved native drawing settings differ from the requested contract."));
    }

    /// <summary>
    /// The [minX, minY, maxX, maxY] order is relied on by ScaleExtents, Union, Intersects and
    /// SameExtents.
    /// </summary>
    private static double[] ToArray(Extents3d extents)
    {
        return
        [
            extents.MinPoint.X, extents.MinPoint.Y, extents.MaxPoint.X, extents.MaxPoint.Y
        ];
    }

    /// <summary>
    /// Flattens supported curve types to number arrays whose layout must match the plan's
    /// ExpectedGeometry. Closed is reported only for polylines; any other type gives (null, null).
    /// </summary>
    private static (double[]? Geometry, bool? Closed) ReadGeometry(Entity entity)
    {
        switch (entity)
        {
            case Line line:
                return
                ([
                    line.StartPoint.X, line.StartPoint.Y,
                    line.EndPoint.X, line.EndPoint.Y
                ], null);
            // Lightweight polylines become x,y pairs per vertex; bulges and Z are not read, so arc
            // segments compare only by their vertices.
            case Polyline polyline:
                return
                (Enumerable.Range(0, polyline.NumberOfVertices)
                    .SelectMany(index =>
                    {
                        var point = polyline.GetPoint2dAt(index);
                        return new[] { point.X, point.Y };
                    })
                    .ToArray(), polyline.Closed);
            case Circle circle:
                return
                ([
                    circle.Center.X, circle.Center.Y, circle.Radius
                ], null);
            case Arc arc:
                return (ReadArcGeometry(arc), null);
            default:
                return (null, null);
        }
    }

    /// <summary>
    /// Returns center, radius and start and end angles in radians, with the end raised so it is
    /// never below the start.
    /// </summary>
    private static double[] ReadArcGeometry(Arc arc)
    {
        var start = arc.StartAngle;
        var end = arc.EndAngle;
        // For example, start 5.5 and end 0.5 become end 0.5+2π ≈ 6.783, which keeps the sweep
        // positive.
        if (end < start)
        {
            end += Math.PI * 2.0;
        }

        return
        [
            arc.Center.X, arc.Center.Y, arc.Radius, start, end
        ];
    }

    /// <summary>
    /// Scales all four extents values alike; it assumes the model-to-paper mapping has no offset.
    /// </summary>
    private static double[] ScaleExtents(double[] extents, double scale)
    {
        return
        [
            extents[0] * scale, extents[1] * scale, extents[2] * scale, extents[3] * scale
        ];
    }

    /// <summary>
    /// Bounding box of all boxes by index; an empty list gives null, which the caller reports as
    /// "not_checked".
    /// </summary>
    private static double[]? Union(IReadOnlyList<double[]> values)
    {
        if (values.Count == 0)
        {
            return null;
        }

        return
        [
            values.Min(item => item[0]),
            values.Min(item => item[1]),
            values.Max(item => item[2]),
            values.Max(item => item[3])
        ];
    }

    /// <summary>
    /// Requires exactly four values on each side, so a malformed expected box fails rather than
    /// throwing.
    /// </summary>
    private static bool SameExtents(double[] expected, double[] actual)
    {
        return expected.Length == 4 && actual.Length == 4 &&
               expected.Zip(actual).All(pair => Close(pair.First, pair.Second, GeometryTolerance));
    }

    /// <summary>
    /// Requires equal lengths, so a polyline with a different vertex count fails without comparing
    /// values.
    /// </summary>
    private static bool SameNumbers(double[] expected, double[] actual)
    {
        return expected.Length == actual.Length &&
               expected.Zip(actual).All(pair => Close(pair.First, pair.Second, GeometryTolerance));
    }

    /// <summary>
    /// Strict inequalities, so boxes that share only an edge do not intersect.
    /// </summary>
    private static bool Intersects(double[] extents, double x0, double y0, double x1, double y1)
    {
        return extents[0] < x1 && extents[2] > x0 && extents[1] < y1 && extents[3] > y0;
    }

    /// <summary>
    /// Any NaN or infinite input returns false, even when both inputs are the same infinity.
    /// </summary>
    private static bool Close(double first, double second, double tolerance = MeasurementTolerance)
    {
        return double.IsFinite(first) && double.IsFinite(second) && Math.Abs(first - second) <= tolerance;
    }

    /// <summary>
    /// G17 with the invariant culture gives round-trippable text that does not depend on the
    /// machine's locale.
    /// </summary>
    private static string Format(double value)
    {
        return value.ToString("G17", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Produces bracketed, comma-separated values with no spaces, such as "[0,0,100,50]".
    /// </summary>
    private static string Format(double[] values)
    {
        return "[" + string.Join(",", values.Select(Format)) + "]";
    }

    /// <summary>
    /// One row per expected entity; MeasuredExtents is non-null only when extents were expected and
    /// could be read.
    /// </summary>
    private sealed record ObservedEntity(
        TrackedNativeEntity Reference,
        bool Present,
        double[]? MeasuredExtents);
}
