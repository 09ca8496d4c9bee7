/*
 * Tests DrawingPlanExecutor.ExecuteAsync end to end on requests built by the TestSupport helpers,
 * then reopen the saved DWG through an open-close transaction to check it directly. The cases
 * cover a job with and without PDF export, replays and conflicts judged through the job's receipt
 * file, requests rejected before anything is drawn, and NativeDrawingReadback.ReadSavedDrawing
 * failing its checks against an ExpectedDrawing that does not match the saved file. Each test
 * works in a folder from NewFolder under its own job name.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Xunit;
using static CalbeZa.AutoCAD2025.Tests.TestSupport;

namespace CalbeZa.AutoCAD2025.Tests;

public sealed class DrawingJobTests
{
    /// <summary>
    /// Runs once with PDF export and once without; the checks on the reopened drawing after the if
    /// hold for both runs.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task DrawingJobSavesChecksAndOptionallyPlotsThePlan(bool exportPdf)
    {
        var root = NewFolder();
        var reply = await DrawingPlanExecutor.ExecuteAsync(ToDrawingRequest(DrawingRequestJson(root, "job-1", exportPdf)));

        Assert.True(reply.Ok, reply.Message);
        Assert.Equal(Path.Combine(root, "job-1", "job-1.dwg"), reply.DwgPath);
        var checks = reply.Checks!;
        Assert.Equal("review_required", checks.DeliveryStatus);
        Assert.DoesNotContain(checks.DwgChecks.Concat(checks.PdfChecks), check => check.Status == "failed");
        // Even with no failed check the delivery stays review_required; the not_checked ids are
        // compared sorted and exactly, so a check that gains or loses that status breaks this
        // line.
        Assert.Equal(["dwg.annotation.extents", "dwg.projection.relationship"],
            checks.DwgChecks.Where(check => check.Status == "not_checked").Select(check => check.CheckId).Order());
        // The check reports its measurement as the string "3", while DimensionCount is the int 3;
        // the three are the rotated, radial and diametric dimensions listed for model space below.
        Assert.Equal("3", checks.DwgChecks.Single(check => check.CheckId == "dwg.dimension.count").Measured);
        Assert.Equal(3, checks.DimensionCount);
        if (exportPdf)
        {
            // Only the PDF header is checked, not the page content.
            Assert.StartsWith("%PDF", File.ReadAllText(reply.PdfPath!));
            // Trace for L1: its midpoint (100, 0) times the scale 0.5 is (50, 0), and adding the
            // view origin (60, 100) gives the expected (110, 100).
            Assert.Equal(["C1", "C2", "L1", "L2"], reply.PdfReferences.Select(reference => reference.PlanEntityId));
            // L1 runs from (0,0) to (200,0) in the front view at origin (60,100) and 1:2.
            Assert.Equal([110d, 100d], reply.PdfReferences.Single(reference => reference.PlanEntityId == "L1").ExpectedPagePositionMillimeters);
        }
        else
        {
            // Without export the reply has no PDF path, no PDF file is written, the only PDF check
            // is not_applicable and there are no references.
            Assert.Null(reply.PdfPath);
            Assert.False(File.Exists(Path.Combine(root, "job-1", "job-1.pdf")));
            Assert.Equal("not_applicable", Assert.Single(checks.PdfChecks).Status);
            Assert.Empty(reply.PdfReferences);
        }

        // The saved file is reopened, not taken from the reply; the model-space type names are
        // sorted before comparing, so the order entities were appended in does not matter.
        using var database = Open(reply.DwgPath!);
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        var blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        var model = ((BlockTableRecord)transaction.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead))
            .Cast<ObjectId>().Select(id => transaction.GetObject(id, OpenMode.ForRead)).ToList();
        Assert.Equal(["Arc", "Circle", "Circle", "DBText", "DiametricDimension", "Line", "Line", "Polyline", "RadialDimension", "RotatedDimension"],
            model.Select(item => item.GetType().Name).Order());
        // A view at scale 0.5 gives its dimensions Dimscale 1 / 0.5 = 2; only the first dimension
        // is checked.
        Assert.Equal(1d / 0.5, model.OfType<Dimension>().First().Dimscale);
        var layouts = (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
        var layout = (Layout)transaction.GetObject(layouts.GetAt("Layout1"), OpenMode.ForRead);
        Assert.Equal("ISO_A3_(420.00_x_297.00_MM)", layout.CanonicalMediaName);
        var paper = ((BlockTableRecord)transaction.GetObject(layout.BlockTableRecordId, OpenMode.ForRead))
            .Cast<ObjectId>().Select(id => transaction.GetObject(id, OpenMode.ForRead)).ToList();
        var viewport = Assert.Single(paper.OfType<Viewport>());
        // The viewport's custom scale matches the plan's 0.5, and it is locked.
        Assert.True(viewport.Locked);
        Assert.Equal(0.5, viewport.CustomScale);
        // Four frame edges and eight title-block lines; eight title cells and the profile line.
        Assert.Equal(12, paper.OfType<Line>().Count());
        Assert.Equal(9, paper.OfType<DBText>().Count());
    }

    /// <summary>
    /// The steps share one job folder and run in order: each one depends on the receipt and outputs
    /// that the step before left behind.
    /// </summary>
    [Fact]
    public async Task ReceiptReplaysConflictsAndGuardsExistingOutputs()
    {
        var root = NewFolder();
        var request = DrawingRequestJson(root, "job-2", false);
        var first = await DrawingPlanExecutor.ExecuteAsync(ToDrawingRequest(request));
        Assert.True(first.Ok, first.Message);

        var replay = await DrawingPlanExecutor.ExecuteAsync(ToDrawingRequest(request));
        // Comparing the serialized replies whole shows that the replay returns the first reply
        // unchanged, not a new run with new values.
        Assert.Equal(JsonSerializer.Serialize(first), JsonSerializer.Serialize(replay));

        // The cloned request changes the revision and calls Resign, so it passes its own digest
        // check yet differs from the job already done, giving job_conflict.
        var other = (JsonObject)request.DeepClone();
        other["plan"]!["title_block"]!["revision"] = "B";
        Resign(other);
        Assert.Equal("job_conflict", (await DrawingPlanExecutor.ExecuteAsync(ToDrawingRequest(other))).Kind);

        var receiptPath = Path.Combine(root, "job-2", ".calbeza-autocad-job.json");
        var receipt = JsonNode.Parse(File.ReadAllText(receiptPath))!;
        // A receipt still marked running leaves the earlier outcome unknown, and the executor
        // reports execution_unknown.
        receipt["state"] = "running";
        File.WriteAllText(receiptPath, receipt.ToJsonString());
        Assert.Equal("execution_unknown", (await DrawingPlanExecutor.ExecuteAsync(ToDrawingRequest(request))).Kind);

        // A receipt that is not valid JSON gives status_unreadable.
        File.WriteAllText(receiptPath, "{not json");
        Assert.Equal("status_unreadable", (await DrawingPlanExecutor.ExecuteAsync(ToDrawingRequest(request))).Kind);

        // With the receipt gone, the .dwg from the first run is still in the folder, and the
        // request is refused as output_exists.
        File.Delete(receiptPath);
        Assert.Equal("output_exists", (await DrawingPlanExecutor.ExecuteAsync(ToDrawingRequest(request))).Kind);
    }

    /// <summary>
    /// Each case makes one change to an otherwise valid request and expects its own error kind, and
    /// no job-3.dwg may be written.
    /// </summary>
    [Theory]
    [InlineData("protocol", "invalid_request")]
    [InlineData("output_dir", "invalid_output_path")]
    [InlineData("profile", "profile_digest_mismatch")]
    [InlineData("plan_digest", "plan_digest_mismatch")]
    [InlineData("binding", "invalid_bindings")]
    [InlineData("dimension_binding", "invalid_bindings")]
    [InlineData("fact", "invalid_facts")]
    [InlineData("unresolved", "unresolved_dimensions")]
    [InlineData("title_block_view", "invalid_plan")]
    [InlineData("dimension_value", "invalid_plan")]
    public async Task RequestRulesRejectBeforeDrawing(string change, string kind)
    {
        var root = NewFolder();
        var request = DrawingRequestJson(root, "job-3", false);
        var plan = request["plan"]!;
        var bindings = request["bindings"]!;
        switch (change)
        {
            case "protocol": request["protocol_version"] = 3; break;
            case "output_dir": request["output_dir"] = NewFolder(); break;
            case "profile": request["profile_digest"] = new string('0', 64); break;
            // This case edits the plan without calling Resign and gets plan_digest_mismatch; the
            // later plan edits call Resign so they get past the digest check and reach the rule
            // under test.
            case "plan_digest": plan["title_block"]!["revision"] = "B"; break;
            // Dropping the first entity binding and pointing the first dimension binding's
            // value_fact_id at "bore" both give invalid_bindings.
            case "binding": bindings["entities"]!.AsArray().RemoveAt(0); break;
            case "dimension_binding": bindings["dimensions"]![0]!["value_fact_id"] = "bore"; break;
            case "fact": request["facts"]![0]!["status"] = "proposed"; break;
            case "unresolved": plan["unresolved"]![0]!["required"] = true; Resign(request); break;
            // The front view moved onto the title block, bottom right of the A3 sheet.
            case "title_block_view": plan["views"]![0]!["origin"] = new JsonArray(240, 30); Resign(request); break;
            // Setting entity 5's value to 150 after Resign is caught by the plan rules, as
            // invalid_plan.
            case "dimension_value": plan["entities"]![5]!["value"] = 150; Resign(request); break;
        }

        var reply = await DrawingPlanExecutor.ExecuteAsync(ToDrawingRequest(request));

        Assert.False(reply.Ok);
        Assert.Equal(kind, reply.Kind);
        // Only the .dwg is checked for absence after a rejection.
        Assert.False(File.Exists(Path.Combine(root, "job-3", "job-3.dwg")));
    }

    /// <summary>
    /// Saves a valid drawing, then reads it back against an ExpectedDrawing built not to match it,
    /// and checks which checks fail.
    /// </summary>
    [Fact]
    public async Task ReadbackFailsASavedDrawingThatDiffersFromItsPlan()
    {
        var root = NewFolder();
        var reply = await DrawingPlanExecutor.ExecuteAsync(ToDrawingRequest(DrawingRequestJson(root, "job-4", false)));
        // The handle is kept as its hex string from Handle.ToString, the form TrackedNativeEntity
        // takes.
        string handle;
        using (var database = Open(reply.DwgPath!))
        using (var transaction = database.TransactionManager.StartOpenCloseTransaction())
        {
            var blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            handle = ((BlockTableRecord)transaction.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                .Cast<ObjectId>().Select(id => transaction.GetObject(id, OpenMode.ForRead)).OfType<Line>().First().Handle.ToString();
        }
        // The tracked L1 points at a real line's handle but gives the values [0, 0, 1, 1], so its
        // geometry check fails.
        var moved = new TrackedNativeEntity(handle, "L1", "feature.l1", "part_geometry", "Line", "object",
            [0, 0, 1, 1], null, null, null);
        // The A4 medium name differs from the layout's A3 one, and only one tracked entity is
        // listed with an empty final list, so the media, entity count and dimension count checks
        // are expected to fail.
        var expected = new ExpectedDrawing("A3", "first_angle", 0.5, 420, 297, "ISO_A4_(297.00_x_210.00_MM)", [moved], []);

        var checks = NativeDrawingReadback.ReadSavedDrawing(reply.DwgPath!, expected);

        // The file still reads back as verified; only the checks on its content fail.
        Assert.Contains(checks, check => check.CheckId == "dwg.file.readback" && check.Status == "verified");
        var failed = checks.Where(check => check.Status == "failed").Select(check => check.CheckId).ToList();
        Assert.Contains("dwg.plan_entities.L1.geometry", failed);
        Assert.Contains("dwg.plan_entities.count", failed);
        Assert.Contains("dwg.dimension.count", failed);
        Assert.Contains("dwg.layout.media", failed);
        Assert.Contains("dwg.viewport.count", failed);
        // A file that does not exist gives a single failed check rather than an exception.
        Assert.Equal("failed", NativeDrawingReadback.ReadSavedDrawing(Path.Combine(root, "missing.dwg"), expected).Single().Status);
    }
}
