/*
 * Each test drives the DWG evidence reader end to end through TestSupport.ReadAsync. It builds or
 * copies a source.dwg under a job folder's inputs, reads it, and then checks the reply and the
 * evidence.json and preview files under artifacts/dwg_source. One test takes its drawing from a
 * drawing job, two build a drawing in memory and save it, and a theory checks that bad requests
 * are refused with a kind and leave no evidence behind. Geometry is checked in drawing units and,
 * where the units are known, in millimetres.
 */
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using static CalbeZa.AutoCAD2025.Tests.TestSupport;

namespace CalbeZa.AutoCAD2025.Tests;

public sealed class DwgReadJobTests
{
    [Fact]
    public async Task ReadJobWritesEvidenceAndPreviewOfADrawingJobsDwg()
    {
        var root = NewFolder();
        // DrawnSource runs a full drawing job and copies its DWG into read-1/inputs, so the read
        // sees a drawing with dimensions, a paper layout and a viewport.
        var jobRoot = await DrawnSource(root, "read-1");

        // ReadRequest hashes the copied source.dwg, so the request's hash matches the file unless
        // a test changes it.
        var reply = await ReadAsync(ReadRequest(jobRoot, "read-1"));

        Assert.True(reply.Ok, reply.Message);
        var manifest = reply.Manifest;
        var artifacts = Path.Combine(jobRoot, "artifacts", "dwg_source");
        var evidenceBytes = File.ReadAllBytes(Path.Combine(artifacts, "evidence.json"));
        // Both values are lowercase hex SHA-256 of file bytes, which ties the manifest to the
        // exact evidence written and the exact source read.
        Assert.Equal(Sha256(evidenceBytes), manifest.EvidenceSha256);
        Assert.Equal(Sha256(File.ReadAllBytes(Path.Combine(jobRoot, "inputs", "source.dwg"))), manifest.SourceSha256);
        Assert.True(manifest.Complete);
        // Artifacts are listed with evidence first and then previews numbered from 0001, and this
        // order is part of the check.
        Assert.Equal(["evidence", "preview-0001"], manifest.Artifacts.Select(artifact => artifact.ArtifactId));

        var evidence = JsonNode.Parse(evidenceBytes)!;
        // Spaces are listed with model first, then one entry per paper layout, named with a
        // layout: prefix.
        Assert.Equal(["model", "layout:Layout1"], evidence["spaces"]!.AsArray().Select(space => (string)space!["id"]!));
        var entities = evidence["entities"]!.AsArray();
        Assert.Equal(7, entities.Count(entity => (string)entity!["space_id"]! == "model"));
        // Every entity, in any space, carries millimetre geometry because the drawn source has
        // known units.
        Assert.All(entities, entity => Assert.NotNull(entity!["geometry_mm"]));
        var dimensions = evidence["dimensions"]!.AsArray();
        // Order() sorts the measurements, so the check does not depend on the order in which
        // dimensions appear in the evidence.
        Assert.Equal([20d, 60d, 200d], dimensions.Select(dimension => (double)dimension!["measurement_mm"]!).Order());
        Assert.All(dimensions, dimension => Assert.Equal(2d, (double)dimension!["dimscale"]!));
        // Single fails if Layout1 is absent or listed twice, and the first viewport of that layout
        // is expected to be at half scale and locked.
        var viewport = evidence["layouts"]!.AsArray().Single(layout => (string)layout!["name"]! == "Layout1")!["viewports"]![0]!;
        Assert.Equal(0.5, (double)viewport["custom_scale"]!);
        Assert.True((bool)viewport["locked"]!);

        var preview = evidence["previews"]![0]!;
        var png = File.ReadAllBytes(Path.Combine(artifacts, "preview-0001.png"));
        // The preview file is checked three ways: by its leading bytes, by the hash recorded in
        // the evidence and by its MIME type.
        Assert.Equal([137, 80, 78, 71], png[..4]);
        Assert.Equal(Sha256(png), (string)preview["sha256"]!);
        Assert.Equal("image/png", (string)preview["mime_type"]!);
    }

    [Theory]
    [InlineData("contract", "contract_mismatch")]
    [InlineData("job", "invalid_job")]
    [InlineData("hash", "invalid_source_hash")]
    [InlineData("folder", "invalid_source_path")]
    [InlineData("missing", "source_missing")]
    [InlineData("mismatch", "source_hash_mismatch")]
    [InlineData("not_a_drawing", "read_failed")]
    public async Task InputRulesRejectTheRead(string change, string kind)
    {
        var root = NewFolder();
        // No drawing job runs here, because source.dwg holds plain text. Every case fails, but
        // only the not_a_drawing case gets past the request checks to the reader itself.
        var jobRoot = Path.Combine(root, "read-2");
        Directory.CreateDirectory(Path.Combine(jobRoot, "inputs"));
        var source = Path.Combine(jobRoot, "inputs", "source.dwg");
        File.WriteAllText(source, "not a drawing");
        var request = ReadRequest(jobRoot, "read-2");
        // Each change breaks one rule: a contract version of 2, a job id with a space, an
        // uppercase hash, a source root that is the job folder instead of its inputs, or a
        // well-formed hash that differs from the file's.
        request = change switch
        {
            "contract" => request with { DwgReadContractVersion = 2 },
            "job" => request with { JobId = "read 2" },
            "hash" => request with { SourceSha256 = request.SourceSha256.ToUpperInvariant() },
            "folder" => request with { SourceRoot = jobRoot },
            "mismatch" => request with { SourceSha256 = new string('0', 64) },
            _ => request,
        };
        // The file is deleted after ReadRequest, so the request still carries its real hash and
        // the read must report the file as missing, not as a mismatch.
        if (change == "missing") File.Delete(source);

        var reply = await ReadAsync(request);

        Assert.False(reply.Ok);
        Assert.Equal(kind, reply.Kind);
        // However the read is refused, evidence.json must not be written.
        Assert.False(File.Exists(Path.Combine(jobRoot, "artifacts", "dwg_source", "evidence.json")));
    }

    [Fact]
    public async Task EvidencePlacesBlockContentsByTransformAndConvertsInches()
    {
        var jobRoot = Path.Combine(NewFolder(), "read-3");
        string referenceHandle, lineHandle;
        using (var database = new Database(true, true))
        {
            // Inches make the reader scale values by 25.4, and the 64 by 48 thumbnail becomes the
            // preview whose height is checked below.
            database.Insunits = UnitsValue.Inches;
            database.ThumbnailBitmap = new System.Drawing.Bitmap(64, 48);
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForWrite);
                var block = new BlockTableRecord { Name = "BOLT" };
                var blockId = blocks.Add(block);
                transaction.AddNewlyCreatedDBObject(block, true);
                var line = new Line(new Point3d(0, 0, 0), new Point3d(1, 0, 0));
                block.AppendEntity(line);
                transaction.AddNewlyCreatedDBObject(line, true);
                // Handles are captured while the objects are open, so evidence ids can still be
                // matched after the database is disposed.
                lineHandle = line.Handle.ToString();

                var model = (BlockTableRecord)transaction.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                // The reference is inserted at (10,5), scaled by 2 and turned 90 degrees, so the
                // block's unit line maps to a line from (10,5) to (10,7).
                var reference = new BlockReference(new Point3d(10, 5, 0), blockId) { ScaleFactors = new Scale3d(2), Rotation = Math.PI / 2 };
                model.AppendEntity(reference);
                transaction.AddNewlyCreatedDBObject(reference, true);
                referenceHandle = reference.Handle.ToString();
                var attribute = new AttributeReference { Tag = "PART", TextString = "A-1" };
                reference.AttributeCollection.AppendAttribute(attribute);
                transaction.AddNewlyCreatedDBObject(attribute, true);
                // The \P paragraph break in the contents is expected to come back as a single
                // space in normalized_text.
                var mText = new MText { Location = new Point3d(1, 2, 0), TextHeight = 0.25, Width = 4, Contents = "FIRST\\PSECOND" };
                model.AppendEntity(mText);
                transaction.AddNewlyCreatedDBObject(mText, true);
                transaction.Commit();
            }
            Directory.CreateDirectory(Path.Combine(jobRoot, "inputs"));
            // The drawing is saved after the commit and inside the using block, while the database
            // is still alive.
            database.SaveAs(Path.Combine(jobRoot, "inputs", "source.dwg"), DwgVersion.Current);
        }

        var reply = await ReadAsync(ReadRequest(jobRoot, "read-3"));

        Assert.True(reply.Ok, reply.Message);
        var evidence = JsonNode.Parse(File.ReadAllBytes(Path.Combine(jobRoot, "artifacts", "dwg_source", "evidence.json")))!;
        Assert.Equal(25.4, (double)evidence["units"]!["to_mm"]!);
        var entities = evidence["entities"]!.AsArray();
        // The reference keeps its own handle as its id, and its attribute appears as a map from
        // tag to text.
        var insert = entities.Single(entity => (string)entity!["id"]! == referenceHandle)!;
        Assert.Equal("A-1", (string)insert["attributes"]!["PART"]!);
        // Multiplying the insertion point (10,5) by 25.4 gives (254, 127).
        Assert.Equal([254d, 127d, 0d], insert["geometry_mm"]!["position"]!.AsArray().Select(value => (double)value!));
        // The block's line from (0,0) to (1,0), scaled by 2 and turned a quarter, starts at the insert.
        var placed = entities.Single(entity => (string)entity!["id"]! == lineHandle + "@" + referenceHandle)!;
        // A block entity placed by a reference has an id of the form line handle @ reference
        // handle. Its end is (10,5) plus (1,0) scaled to (2,0) and turned to (0,2), which gives
        // (10,7). The check allows for rounding to 9 decimal places.
        var end = placed["geometry"]!["end"]!.AsArray().Select(value => (double)value!).ToArray();
        Assert.Equal(10, end[0], 9);
        Assert.Equal(7, end[1], 9);
        // 7 drawing units times 25.4 gives 177.8 mm.
        Assert.Equal(7 * 25.4, (double)placed["geometry_mm"]!["end"]![1]!, 9);
        var text = entities.Single(entity => (string)entity!["type"]! == "MText")!;
        Assert.Equal("FIRST SECOND", (string)text["normalized_text"]!);
        // A height of 0.25 inches becomes 6.35 mm.
        Assert.Equal(0.25 * 25.4, (double)text["geometry_mm"]!["height"]!, 9);
        Assert.Equal(48, (int)evidence["previews"]![0]!["height"]!);
    }

    [Fact]
    public async Task UnitlessDrawingWithoutThumbnailIsReadWithWarnings()
    {
        var jobRoot = Path.Combine(NewFolder(), "read-4");
        Directory.CreateDirectory(Path.Combine(jobRoot, "inputs"));
        using (var database = new Database(true, true))
        {
            // Undefined units and the absence of a thumbnail bitmap together cause the two
            // warnings checked below.
            database.Insunits = UnitsValue.Undefined;
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var blocks = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
                var model = (BlockTableRecord)transaction.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                var shape = new Circle(new Point3d(3, 4, 0), Vector3d.ZAxis, 2);
                model.AppendEntity(shape);
                transaction.AddNewlyCreatedDBObject(shape, true);
                transaction.Commit();
            }
            database.SaveAs(Path.Combine(jobRoot, "inputs", "source.dwg"), DwgVersion.Current);
        }

        var reply = await ReadAsync(ReadRequest(jobRoot, "read-4"));

        Assert.True(reply.Ok, reply.Message);
        Assert.True(reply.Manifest.Complete);
        // The warnings are diagnostics on a manifest that is still complete, and they appear in
        // this order.
        Assert.Equal(["units_unknown", "preview_unavailable"],
            reply.Manifest.Diagnostics.Select(diagnostic => ((Dictionary<string, object?>)diagnostic)["code"]));
        // Without a thumbnail, no preview artifact is written.
        Assert.Equal(["evidence"], reply.Manifest.Artifacts.Select(artifact => artifact.ArtifactId));
        var evidence = JsonNode.Parse(File.ReadAllBytes(Path.Combine(jobRoot, "artifacts", "dwg_source", "evidence.json")))!;
        Assert.Equal("unitless", (string)evidence["units"]!["kind"]!);
        var circle = evidence["entities"]![0]!;
        Assert.Equal(2d, (double)circle["geometry"]!["radius"]!);
        // Unitless geometry stays in drawing units only, so no millimetre copy is written.
        Assert.Null(circle["geometry_mm"]);
    }
}
