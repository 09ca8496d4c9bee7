/*
 * Turns a drawing request into an AutoCAD DWG, and optionally a PDF, inside a per-task output
 * folder, and returns a reply built from native readback checks. ExecuteAsync validates the
 * request first: paths, plan, facts and provenance bindings. It then uses a JSON receipt in the
 * output folder, so a repeated job ID gets the recorded reply instead of a second drawing. The
 * drawing runs through ExecuteValidatedAsync inside AutoCAD's command context, where CreateDrawing
 * builds a new document, adds the frame, title block and model-space entities, checks native
 * dimension measurements, saves, plots and discards the document. Each entity this code adds is
 * recorded with expected geometry, so the saved file can be compared against the plan, and those
 * checks decide the reply status.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Encodings.Web;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace CalbeZa.AutoCAD2025;

internal static partial class DrawingPlanExecutor
{
    /// <summary>
    /// Upper bound on the magnitude of every plan coordinate, positive size (radius, text height,
    /// dimension value) and numeric fact. ReadPoint, Positive and ValidateFacts all reject values
    /// beyond ±100000.
    /// </summary>
    private const double CoordinateLimit = 100000d;
    /// <summary>
    /// Caps the number of plan entities and the length of each binding list. A plan with 501
    /// entities fails in ValidatePlan before any binding is read.
    /// </summary>
    private const int MaxEntities = 500;
    private const int MaxViews = 6;
    /// <summary>
    /// Inset in paper millimetres between the sheet edge and the drawn frame. ValidatePlacement
    /// keeps every view inside it, and AddFrame draws the frame lines at this distance.
    /// </summary>
    private const double FrameMargin = 5d;
    /// <summary>
    /// Size of the reserved title-block rectangle in paper millimetres, anchored at the lower-right
    /// corner inside the frame. AddTitleBlock draws it and ValidatePlacement forbids views from
    /// overlapping it.
    /// </summary>
    private const double TitleBlockWidth = 180d;
    private const double TitleBlockHeight = 55d;
    private const string AnnotationLayer = "annotation";
    /// <summary>
    /// File name of the per-job receipt in the task folder. ExecuteAsync reads and rewrites it to
    /// reconcile retries of the same job ID.
    /// </summary>
    private const string JobReceiptName = ".calbeza-autocad-job.json";
    /// <summary>
    /// Minimum length or angle difference below which ParseEntity treats a line, polyline segment,
    /// arc or dimension as degenerate.
    /// </summary>
    private const double GeometryEpsilon = 1e-9;
    private const int MaxPolylinePoints = 128;
    private const int MaxTextLength = 256;
    private const double MaxTextHeight = 1000d;
    /// <summary>
    /// Slack used only when testing whether a cardinal angle still lies inside an arc's sweep in
    /// ExpectedModelExtents. A cardinal equal to the end angle up to rounding is therefore still
    /// included.
    /// </summary>
    private const double DoubleTolerance = 1e-12;
    /// <summary>
    /// Maximum number of line and circle references that BuildPdfMatchReferences returns for later
    /// PDF matching.
    /// </summary>
    private const int MaxPdfReferences = 8;

    /// <summary>
    /// Only these plan layer names are accepted. CreateDatabaseContent creates each of them, so
    /// every plan entity lands on a layer this code sets up.
    /// </summary>
    private static readonly HashSet<string> AllowedLayers = new(StringComparer.Ordinal)
    {
        "object", "hidden", "center", "dimension", "annotation",
    };

    /// <summary>
    /// Accepted scale strings, written paper:model. ParseScale turns "1:2" into 0.5 and "2.5:1"
    /// into 2.5.
    /// </summary>
    private static readonly HashSet<string> AllowedScales = new(StringComparer.Ordinal)
    {
        "1:1", "1:2", "1:2.5", "1:5", "1:10", "2:1", "2.5:1", "5:1", "10:1",
    };

    /// <summary>
    /// Required title-block fields. ValidatePlan demands exactly these keys, and AddTitleBlock
    /// places them in pairs across four rows.
    /// </summary>
    private static readonly string[] TitleKeys =
    [
        "drawing_number", "part_name", "material", "designer", "checker", "approver", "date", "revision"
    ];

    /// <summary>
    /// Sheet sizes in millimetres as (long side, short side). ValidatePlan and PaperName assign
    /// them to width and height by orientation, so A4 portrait becomes 210 wide by 297 high.
    /// </summary>
    private static readonly Dictionary<string, (double Width, double Height)> SheetDimensions = new(StringComparer.Ordinal)
    {
        ["A4"] = (297d, 210d),
        ["A3"] = (420d, 297d),
        ["A2"] = (594d, 420d),
    };

    /// <summary>
    /// Validation runs with existing outputs allowed, because a finished earlier run of the same
    /// job leaves its DWG and PDF behind. The receipt logic below decides whether those files
    /// belong to this request. Failures are reported as DrawingReply values rather than thrown.
    /// </summary>
    public static async Task<DrawingReply> ExecuteAsync(DrawingRequest request)
    {
        ValidatedRequest validated;
        try
        {
            validated = ValidateRequest(request, true);
        }
        catch (PlanValidationException exception)
        {
            // Validation failures carry their own kind code. Any other exception during validation
            // becomes a generic execution_error with a fixed message.
            return DrawingReply.Failure(exception.Kind, exception.Message, request.JobId);
        }
        catch (Exception)
        {
            return DrawingReply.Failure("execution_error", "AutoCAD could not complete the local drawing request.", request.JobId);
        }

        var requestDigest = RequestDigest(request);
        var receiptPath = Path.Combine(validated.OutputDir, JobReceiptName);
        DrawingJobReceipt? existingReceipt;
        // A receipt that exists but cannot be parsed stops the job, because the code cannot tell
        // whether a drawing was already produced.
        try { existingReceipt = ReadReceipt(receiptPath); }
        catch (Exception) { return DrawingReply.Failure("status_unreadable", "The local AutoCAD job status is unreadable; drawing was not repeated.", request.JobId); }
        if (existingReceipt is not null)
        {
            // The same job ID with a different digest means a different plan, path, fact set,
            // binding set or profile digest. The earlier outputs are kept and this request is
            // refused.
            if (!FixedDigestEquals(existingReceipt.RequestSha256, requestDigest))
            {
                return DrawingReply.Failure("job_conflict", "This task identifier already belongs to a different local drawing request.", request.JobId);
            }
            // A completed receipt replays its stored reply, so retries are idempotent. A
            // successful reply is not replayed as success if its DWG, or the requested PDF, has
            // since disappeared.
            if (existingReceipt.State == "completed" && existingReceipt.Reply?.JobId == request.JobId)
            {
                if (existingReceipt.Reply.Ok && (!File.Exists(validated.DwgPath) || (request.ExportPdf && !File.Exists(validated.PdfPath))))
                    return DrawingReply.Failure("execution_unknown", "A previous drawing result is recorded, but a required local file is missing.", request.JobId);
                return existingReceipt.Reply;
            }
            // Reached for a "running" receipt, or for a completed one whose stored reply carries a
            // different job ID. A crash in the middle of drawing leaves "running" behind, and the
            // job is then not redrawn automatically.
            return DrawingReply.Failure("execution_unknown", "A previous AutoCAD request may still be running; drawing was not repeated.", request.JobId);
        }
        // With no receipt, any existing file or folder with an output name does not belong to this
        // job and is not overwritten.
        if (File.Exists(validated.DwgPath) || Directory.Exists(validated.DwgPath) || File.Exists(validated.PdfPath) || Directory.Exists(validated.PdfPath))
            return DrawingReply.Failure("output_exists", "A drawing output with this task identifier already exists.", request.JobId);
        // The "running" receipt is written before AutoCAD starts. If the process dies during
        // drawing, the next attempt sees it and answers execution_unknown instead of drawing
        // twice.
        try { WriteReceipt(receiptPath, new DrawingJobReceipt(requestDigest, "running", DateTimeOffset.UtcNow, null)); }
        catch (Exception) { return DrawingReply.Failure("status_write_failed", "AutoCAD could not record the local job state; drawing was not started.", request.JobId); }

        // ExecuteValidatedAsync catches drawing exceptions and returns them as failed replies, so
        // control always reaches the receipt update below.
        var reply = await ExecuteValidatedAsync(validated, request.JobId).ConfigureAwait(false);
        try
        {
            // Failed replies are stored as "completed" too, so a retry replays the failure instead
            // of drawing again.
            WriteReceipt(receiptPath, new DrawingJobReceipt(requestDigest, "completed", DateTimeOffset.UtcNow, reply));
            return reply;
        }
        catch (Exception)
        {
            // If the completed receipt cannot be written, the "running" receipt stays in place. A
            // later retry is then refused with execution_unknown, even though output files may
            // exist.
            return DrawingReply.Failure("execution_unknown", "AutoCAD finished, but could not persist the result for safe retry reconciliation.", request.JobId);
        }
    }

    /// <summary>
    /// Runs CreateDrawing inside AutoCAD's command context and turns each kind of exception into a
    /// failed reply that keeps the job ID. RunContinuationsAsynchronously stops the awaiting code
    /// from resuming inline on the thread that sets the result, which here is inside the
    /// command-context callback.
    /// </summary>
    private static async Task<DrawingReply> ExecuteValidatedAsync(ValidatedRequest validated, string jobId)
    {
        var completion = new TaskCompletionSource<DrawingReply>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            await Application.DocumentManager.ExecuteInCommandContextAsync((_) =>
            {
                try
                {
                    // Each branch calls TrySetResult once, so the completion gets its single
                    // result however the callback ends.
                    completion.TrySetResult(CreateDrawing(validated));
                }
                catch (PlanValidationException exception)
                {
                    completion.TrySetResult(DrawingReply.Failure(exception.Kind, exception.Message, jobId));
                }
                catch (PlotConfigurationException exception)
                {
                    completion.TrySetResult(DrawingReply.Failure(
                        "plot_configuration_unavailable",
                        exception.Message,
                        jobId));
                }
                catch (Exception)
                {
                    completion.TrySetResult(DrawingReply.Failure(
                        "execution_error",
                        "AutoCAD could not complete the local drawing request.",
                        jobId));
                }
                return Task.CompletedTask;
            }, null).ConfigureAwait(false);

            return await completion.Task.ConfigureAwait(false);
        }
        catch (PlanValidationException exception)
        {
            return DrawingReply.Failure(exception.Kind, exception.Message, jobId);
        }
        catch (Exception)
        {
            return DrawingReply.Failure(
                "execution_error",
                "AutoCAD could not complete the local drawing request.",
                jobId);
        }
    }

    /// <summary>
    /// Hashes a newline-joined list that starts with a version tag and covers the job ID, both
    /// paths, the PDF flag, the raw plan, bindings and facts, and the profile digest. GetRawText
    /// keeps the JSON exactly as sent, so the same plan with different whitespace or key order
    /// gives a different digest, and under one job ID that means job_conflict. The result is 64
    /// lowercase hex characters, the form ReadReceipt demands.
    /// </summary>
    private static string RequestDigest(DrawingRequest request)
    {
        var canonical = string.Join("\n", "CalbeZa.AutoCAD.JobRequest.v1", request.JobId, request.OutputRoot, request.OutputDir, request.ExportPdf ? "true":"false", request.Plan.GetRawText(), request.Bindings.GetRawText(), request.Facts.GetRawText(), request.ProfileDigest);
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }
    /// <summary>
    /// Returns null when no receipt exists. Throws InvalidDataException when the JSON deserializes
    /// to null, when the digest is not 64 lowercase hex characters, or when the state is neither
    /// running nor completed. Deserialization errors also propagate, and ExecuteAsync maps any
    /// throw here to status_unreadable.
    /// </summary>
    private static DrawingJobReceipt? ReadReceipt(string path)
    {
        if (!File.Exists(path)) return null;
        var receipt = JsonSerializer.Deserialize<DrawingJobReceipt>(File.ReadAllText(path));
        if (receipt is null || !Regex.IsMatch(receipt.RequestSha256, "^[0-9a-f]{64}$", RegexOptions.CultureInvariant)
            || receipt.State is not ("running" or "completed"))
            throw new InvalidDataException("The local AutoCAD job receipt is malformed.");
        return receipt;
    }
    /// <summary>
    /// Writes to a uniquely named temporary file in the same folder, then moves it over the receipt
    /// with overwrite, so the receipt name only receives a fully written file. The finally block
    /// removes the temporary file when the write or the move failed.
    /// </summary>
    private static void WriteReceipt(string path, DrawingJobReceipt receipt)
    {
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(receipt), new System.Text.UTF8Encoding(false));
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Checks the versions and the job ID, confines the output folder to ROOT\jobId, rejects links
    /// on that path, then validates the plan before the artifact envelope. The order matters:
    /// ValidateBindings indexes raw plan entities by ID with ToDictionary, which relies on
    /// ValidatePlan having already rejected duplicate or malformed IDs.
    /// </summary>
    private static ValidatedRequest ValidateRequest(
        DrawingRequest request,
        bool allowExistingOutputs = false)
    {
        // Only protocol and contract version 2 are accepted. The job ID must be 1–64 letters,
        // digits, underscores or hyphens, which keeps path separators and dots out of the folder
        // and file names built from it.
        if (request.ProtocolVersion != 2
            || request.DrawingContractVersion != 2
            || !Regex.IsMatch(request.JobId, "^[A-Za-z0-9_-]{1,64}$", RegexOptions.CultureInvariant))
        {
            throw new PlanValidationException("invalid_request", "The local CAD task identifier is invalid.");
        }

        var outputRoot = NormalizeExistingDirectory(request.OutputRoot, "output root");
        var outputDir = NormalizeExistingDirectory(request.OutputDir, "task output directory");
        // Example: root C:\out and folder C:\out\job_7 give "job_7", which must equal JobId
        // ignoring case. A folder equal to the root gives "." and a deeper one gives "job_7\sub",
        // and both are rejected. The ".." and rooted tests catch folders outside the root or on
        // another drive.
        var relative = Path.GetRelativePath(outputRoot, outputDir);
        if (!string.Equals(relative, request.JobId, StringComparison.OrdinalIgnoreCase)
            || relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            || Path.IsPathRooted(relative))
        {
            throw new PlanValidationException("invalid_output_path", "The drawing output directory must be the task-ID folder directly below the local root.");
        }
        EnsureNoReparsePoints(outputRoot, outputDir);

        var dwgPath = Path.Combine(outputDir, request.JobId + ".dwg");
        var pdfPath = Path.Combine(outputDir, request.JobId + ".pdf");
        // allowExistingOutputs defaults to false. ExecuteAsync passes true and checks the outputs
        // itself after consulting the receipt.
        if (!allowExistingOutputs
            && (File.Exists(dwgPath) || Directory.Exists(dwgPath) || File.Exists(pdfPath)
            || Directory.Exists(pdfPath)))
        {
            throw new PlanValidationException(
                "output_exists",
                "A drawing output with this task identifier already exists.");
        }

        DrawingPlan plan;
        try
        {
            // Low-level JSON errors from either step, such as a missing property, a wrong value
            // kind or a bad number, become a single invalid_plan. A PlanValidationException passes
            // through with its own kind.
            plan = ValidatePlan(request.Plan);
            ValidateArtifactEnvelope(request);
        }
        catch (PlanValidationException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is JsonException
            or KeyNotFoundException
            or InvalidOperationException
            or FormatException
            or OverflowException)
        {
            throw new PlanValidationException(
                "invalid_plan",
                "The drawing plan is malformed or incomplete.");
        }
        // Maps each plan entity ID to its feature ID. ValidateBindings has already rejected
        // repeated entity IDs, so ToDictionary does not meet a duplicate key here.
        var entityBindings = request.Bindings
            .GetProperty("entities")
            .EnumerateArray()
            .ToDictionary(
                row => ReadString(row, "entity_id", 32),
                row => ReadString(row, "feature_id", 80),
                StringComparer.Ordinal);
        return new ValidatedRequest(
            request.JobId,
            outputRoot,
            outputDir,
            request.ExportPdf,
            dwgPath,
            pdfPath,
            plan,
            entityBindings);
    }

    /// <summary>
    /// Requires plan and bindings to be objects and facts to be an array. The request's profile
    /// digest must equal the SHA-256 of the embedded GB/T profile, the bindings header must be
    /// exact, and plan_digest must equal the canonical hash of the plan. Facts and the entity and
    /// dimension bindings are then checked against each other.
    /// </summary>
    private static void ValidateArtifactEnvelope(DrawingRequest request)
    {
        if (request.Plan.ValueKind != JsonValueKind.Object
            || request.Bindings.ValueKind != JsonValueKind.Object
            || request.Facts.ValueKind != JsonValueKind.Array)
            throw new PlanValidationException("invalid_artifact", "The local drawing artifact has an invalid shape.");

        // Hashing the embedded resource ties each request to the profile built into this assembly.
        // A request computed against any other profile content fails with profile_digest_mismatch.
        var profile = EmbeddedProfileSha256();
        if (string.IsNullOrEmpty(request.ProfileDigest) || !IsSha256(request.ProfileDigest)
            || !FixedDigestEquals(request.ProfileDigest, profile))
            throw new PlanValidationException("profile_digest_mismatch", "The local drawing profile does not match the installed GB/T profile.");

        var bindings = request.Bindings;
        ValidateExactKeys(bindings, new[] { "binding_version", "brief_revision", "plan_digest", "kb_version", "compiler_id", "entities", "dimensions" });
        // binding_version must be exactly 1. brief_revision and kb_version are only range-checked;
        // their values are not used here.
        if (ReadBoundedInt(bindings, "binding_version", 1, 1) != 1)
            throw new PlanValidationException("invalid_bindings", "The local drawing provenance version is unsupported.");
        ReadBoundedInt(bindings, "brief_revision", 0, int.MaxValue);
        ReadBoundedInt(bindings, "kb_version", 1, int.MaxValue);
        if (!IsStableIdentifier(ReadString(bindings, "compiler_id", 80)))
            throw new PlanValidationException("invalid_bindings", "The drawing compiler identifier is invalid.");
        var planDigest = ReadString(bindings, "plan_digest", 64);
        // The canonical hash ignores property order and whitespace, so plan_digest matches however
        // the plan JSON was formatted. RequestDigest, by contrast, is sensitive to formatting.
        var canonicalPlanDigest = CanonicalSha256(request.Plan);
        if (!IsSha256(planDigest) || !FixedDigestEquals(planDigest, canonicalPlanDigest))
            throw new PlanValidationException("plan_digest_mismatch", "The local drawing plan does not match its provenance bindings.");

        var facts = ValidateFacts(request.Facts);
        ValidateBindings(bindings, request.Plan, facts);
    }

    /// <summary>
    /// Checks each fact's exact fields, status, unit and value range, its provenance sources, its
    /// dependencies, and the sizes of its alternatives and history lists. Returns one snapshot per
    /// fact ID for ValidateBindings.
    /// </summary>
    private static Dictionary<string, FactSnapshot> ValidateFacts(JsonElement facts)
    {
        var factCount = facts.GetArrayLength();
        // At least one fact is required, since every plan entity must later bind to at least one
        // fact.
        if (factCount is < 1 or > 128)
            throw new PlanValidationException("invalid_facts", "The local drawing facts exceed the supported limit.");

        var result = new Dictionary<string, FactSnapshot>(StringComparer.Ordinal);
        foreach (var fact in facts.EnumerateArray())
        {
            ValidateExactKeys(
                fact,
                [
                    "fact_id", "key", "fact_revision", "value", "unit", "status", "provenance",
                    "dependencies", "alternatives", "history", "source_value", "source_unit"
                ]);
            var factId = ReadString(fact, "fact_id", 80);
            var key = ReadString(fact, "key", 120);
            var status = ReadString(fact, "status", 24);
            var unit = fact.GetProperty("unit");
            if (!IsStableIdentifier(factId) || string.IsNullOrWhiteSpace(key)
                || status is not ("confirmed" or "derived")
                || unit.ValueKind != JsonValueKind.String)
                throw new PlanValidationException("invalid_facts", "The local drawing contains an unusable or malformed fact.");
            ReadBoundedInt(fact, "fact_revision", 0, int.MaxValue);
            var unitText = unit.GetString() ?? "";
            var valueElement = fact.GetProperty("value");
            // Only numeric units keep a value. Text facts have a null NumericValue, which later
            // stops them from backing a dimension.
            double? numericValue = null;
            if (unitText == "text")
            {
                if (valueElement.ValueKind != JsonValueKind.String
                    || string.IsNullOrWhiteSpace(valueElement.GetString())
                    || valueElement.GetString()!.Length > MaxEntities)
                    throw new PlanValidationException("invalid_facts", "A drawing text fact is malformed.");
            }
            else if (unitText is "mm" or "deg" or "count")
            {
                // Example: with unit "count", 3 passes while 3.5 and -1 fail. With unit "mm", -20
                // passes, because only the magnitude is bounded.
                var number = Finite(valueElement);
                if (Math.Abs(number) > CoordinateLimit
                    || (unitText == "count"
                        && (number < 0 || Math.Truncate(number) != number)))
                    throw new PlanValidationException("invalid_facts", "A drawing numeric fact is outside the supported range.");
                numericValue = number;
            }
            else
            {
                throw new PlanValidationException("invalid_facts", "A drawing fact uses an unsupported canonical unit.");
            }

            var sources = fact.GetProperty("provenance");
            if (sources.ValueKind != JsonValueKind.Array
                || sources.GetArrayLength() is < 1 or > 16)
                throw new PlanValidationException("invalid_facts", "A drawing fact is missing bounded source provenance.");
            foreach (var source in sources.EnumerateArray())
            {
                if (source.ValueKind != JsonValueKind.Object)
                    throw new PlanValidationException("invalid_facts", "A drawing fact source record is malformed.");
                // Source records get their own key rules: no duplicate names, source_type and
                // source_id must be present, and only the six listed names are allowed.
                var sourceProperties = source.EnumerateObject().Select(property => property.Name).ToArray();
                var allowed = new HashSet<string>(
                    ["source_type", "source_id", "locator", "excerpt", "page", "bbox_pt"],
                    StringComparer.Ordinal);
                if (sourceProperties.Length != sourceProperties.Distinct(StringComparer.Ordinal).Count()
                    || !sourceProperties.Contains("source_type", StringComparer.Ordinal)
                    || !sourceProperties.Contains("source_id", StringComparer.Ordinal)
                    || sourceProperties.Any(name => !allowed.Contains(name)))
                    throw new PlanValidationException("invalid_facts", "A drawing fact source record has unsupported fields.");
                if (!IsSourceIdentifier(ReadString(source, "source_id", 128))
                    || ReadString(source, "source_type", 32) is not ("user_text" or "user_answer" or "form_option" or "pdf_text" or "pdf_ocr" or "derived" or "project_convention" or "model_candidate"))
                    throw new PlanValidationException("invalid_facts", "A drawing fact source identifier is invalid.");
                if (source.TryGetProperty("locator", out var locator)
                    && (locator.ValueKind != JsonValueKind.String || (locator.GetString()?.Length ?? 0) > 240))
                    throw new PlanValidationException("invalid_facts", "A drawing fact locator exceeds the supported limit.");
                if (source.TryGetProperty("excerpt", out var excerpt)
                    && (excerpt.ValueKind != JsonValueKind.String || (excerpt.GetString()?.Length ?? 0) > 500))
                    throw new PlanValidationException("invalid_facts", "A drawing fact excerpt exceeds the supported limit.");
                if (source.TryGetProperty("page", out var page)
                    && (page.ValueKind != JsonValueKind.Number || !page.TryGetInt32(out var pageNumber)
                        || pageNumber is < 1 or > 5))
                    throw new PlanValidationException("invalid_facts", "A drawing fact page reference is invalid.");
                // bbox_pt must be four finite numbers. A non-number entry makes Finite throw its
                // own invalid_plan error, which is reported instead of this one.
                if (source.TryGetProperty("bbox_pt", out var bbox)
                    && (bbox.ValueKind != JsonValueKind.Array || bbox.GetArrayLength() != 4
                        || bbox.EnumerateArray().Any(item => !double.IsFinite(Finite(item)))))
                    throw new PlanValidationException("invalid_facts", "A drawing fact page bounding box is invalid.");
            }

            var dependencies = fact.GetProperty("dependencies");
            ValidateArrayLimit(dependencies, 16, "dependencies");
            // Every dependency must be a stable identifier, but dependencies are not resolved
            // against other fact IDs here. A derived fact needs at least one dependency.
            if (dependencies.EnumerateArray().Any(item => item.ValueKind != JsonValueKind.String
                || !IsStableIdentifier(item.GetString() ?? ""))
                || (status == "derived" && dependencies.GetArrayLength() == 0))
                throw new PlanValidationException("invalid_facts", "A derived drawing fact has invalid dependency references.");
            var alternatives = fact.GetProperty("alternatives");
            ValidateArrayLimit(alternatives, 8, "alternatives");
            // alternatives may hold up to 8 entries by shape, but it must be empty to pass. A
            // derived fact also needs at least one provenance source of type "derived".
            if (alternatives.GetArrayLength() != 0 || (status == "derived"
                && !sources.EnumerateArray().Any(source =>
                    source.GetProperty("source_type").GetString() == "derived")))
                throw new PlanValidationException("invalid_facts", "A drawing fact has unsupported alternatives or missing derivation provenance.");
            // history is only size-checked; its entries are not inspected.
            ValidateArrayLimit(fact.GetProperty("history"), 8, "history");
            // TryAdd doubles as the duplicate fact-ID check.
            if (!result.TryAdd(factId, new FactSnapshot(unitText, status, numericValue)))
                throw new PlanValidationException("invalid_facts", "The local drawing contains duplicate fact identifiers.");
        }
        return result;
    }

    /// <summary>
    /// Cross-checks bindings against the raw plan and the facts. Every plan entity needs exactly
    /// one entity binding to known facts. Every dimension needs exactly one dimension binding whose
    /// millimetre fact matches the plan value and whose definition references fit its geometry.
    /// </summary>
    private static void ValidateBindings(
        JsonElement bindings,
        JsonElement rawPlan,
        Dictionary<string, FactSnapshot> facts)
    {
        // Raw JSON entities are used here, not the parsed DrawingPlan, because the reference
        // checks read fields such as type, view_id and points directly.
        var rawEntities = rawPlan.GetProperty("entities").EnumerateArray().ToDictionary(
            entity => ReadString(entity, "id", 32),
            entity => entity,
            StringComparer.Ordinal);
        var entityArray = bindings.GetProperty("entities");
        var dimensionArray = bindings.GetProperty("dimensions");
        if (entityArray.ValueKind != JsonValueKind.Array || entityArray.GetArrayLength() > MaxEntities
            || dimensionArray.ValueKind != JsonValueKind.Array
            || dimensionArray.GetArrayLength() > MaxEntities)
            throw new PlanValidationException("invalid_bindings", "The drawing provenance binding count exceeds the supported limit.");
        var entityFactBindings = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var binding in entityArray.EnumerateArray())
        {
            ValidateExactKeys(binding, ["entity_id", "feature_id", "fact_ids"]);
            var entityId = ReadString(binding, "entity_id", 32);
            var featureId = ReadString(binding, "feature_id", 80);
            if (!rawEntities.ContainsKey(entityId) || !IsStableIdentifier(featureId))
                throw new PlanValidationException("invalid_bindings", "An entity provenance binding references an unknown drawing entity or feature.");
            var factIds = ReadIdentifierArray(binding.GetProperty("fact_ids"), 32, "entity fact IDs");
            // Example: fact_ids ["f1","f2"] passes only if both facts exist. An empty list or an
            // unknown ID fails, and a second binding for the same entity_id fails TryAdd.
            if (factIds.Count == 0
                || factIds.Any(factId => !facts.ContainsKey(factId))
                || !entityFactBindings.TryAdd(entityId, factIds.ToHashSet(StringComparer.Ordinal)))
                throw new PlanValidationException("invalid_bindings", "An entity provenance binding has duplicate or unknown fact references.");
        }
        // Set equality rejects plan entities left without a binding. Bindings for unknown entities
        // were already rejected inside the loop.
        if (!entityFactBindings.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(rawEntities.Keys))
            throw new PlanValidationException("invalid_bindings", "Every plan entity must have exactly one provenance binding.");

        var rawDimensions = rawEntities.Where(pair => ReadString(pair.Value, "type", 32) == "dimension")
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        var seenDimensions = new HashSet<string>(StringComparer.Ordinal);
        foreach (var binding in dimensionArray.EnumerateArray())
        {
            ValidateExactKeys(binding, ["dimension_entity_id", "value_fact_id", "definition_refs"]);
            var dimensionId = ReadString(binding, "dimension_entity_id", 32);
            var factId = ReadString(binding, "value_fact_id", 80);
            // The value fact must be one of the entity's own bound facts, and Close compares the
            // values: a plan value of 25 accepts a fact from 24.999 to 25.001. The
            // entityFactBindings lookup cannot miss, because every plan entity was bound above.
            if (!rawDimensions.TryGetValue(dimensionId, out var dimension)
                || !seenDimensions.Add(dimensionId)
                || !facts.TryGetValue(factId, out var fact)
                || fact.Unit != "mm"
                || !fact.NumericValue.HasValue
                || fact.Status is not ("confirmed" or "derived")
                || !entityFactBindings[dimensionId].Contains(factId)
                || !Close(Finite(dimension.GetProperty("value")), fact.NumericValue.Value))
                throw new PlanValidationException("invalid_bindings", "A dimension binding does not match a confirmed millimeter fact and plan entity.");
            ValidateDefinitionReferences(binding.GetProperty("definition_refs"), dimension, rawEntities);
        }
        if (!seenDimensions.SetEquals(rawDimensions.Keys))
            throw new PlanValidationException("invalid_bindings", "Every plan dimension must have one provenance and geometry binding.");
    }

    /// <summary>
    /// Requires exactly two references whose roles are the two definition points of the kind:
    /// start/end for linear, center/diameter_point for diameter, center/radius_point for radius.
    /// Each reference must target a line, polyline, circle or arc in the dimension's own view,
    /// through a selector that suits that geometry.
    /// </summary>
    private static void ValidateDefinitionReferences(
        JsonElement refs,
        JsonElement dimension,
        Dictionary<string, JsonElement> entities)
    {
        if (refs.ValueKind != JsonValueKind.Array || refs.GetArrayLength() != 2)
            throw new PlanValidationException("invalid_bindings", "Each dimension requires two geometry references.");
        var kind = ReadString(dimension, "kind", 16);
        var requiredRoles = kind switch
        {
            "linear" => new HashSet<string>(["start", "end"], StringComparer.Ordinal),
            "diameter" => new HashSet<string>(["center", "diameter_point"], StringComparer.Ordinal),
            "radius" => new HashSet<string>(["center", "radius_point"], StringComparer.Ordinal),
            _ => throw new PlanValidationException("invalid_bindings", "The drawing dimension kind is unsupported."),
        };
        var seenRoles = new HashSet<string>(StringComparer.Ordinal);
        var viewId = ReadString(dimension, "view_id", 32);
        foreach (var reference in refs.EnumerateArray())
        {
            if (reference.ValueKind != JsonValueKind.Object)
                throw new PlanValidationException("invalid_bindings", "A dimension geometry reference is malformed.");
            var selector = ReadString(reference, "selector", 32);
            // The selector decides the allowed keys: polyline_vertex needs index, curve_point
            // needs point_local_mm, and the others add none. An unknown selector passes this key
            // check and is rejected by the compatibility test below.
            var extraFields = selector switch
            {
                "polyline_vertex" => new[] { "index" },
                "curve_point" => new[] { "point_local_mm" },
                _ => Array.Empty<string>(),
            };
            ValidateExactKeys(
                reference,
                new[] { "role", "target_entity_id", "selector" }.Concat(extraFields).ToArray());
            var role = ReadString(reference, "role", 32);
            var targetId = ReadString(reference, "target_entity_id", 32);
            if (!requiredRoles.Contains(role) || !seenRoles.Add(role)
                || !entities.TryGetValue(targetId, out var target)
                || ReadString(target, "view_id", 32) != viewId
                || ReadString(target, "type", 32) is not ("line" or "polyline" or "circle" or "arc"))
                throw new PlanValidationException("invalid_bindings", "A dimension geometry reference points outside its view or to unsupported geometry.");
            var targetType = ReadString(target, "type", 32);
            var lineSelector = selector is "line_start" or "line_end";
            var lineSelectorValid = lineSelector && targetType == "line";
            var circleCenterValid = selector == "circle_center"
                && targetType is "circle" or "arc";
            var polylineVertexValid = selector == "polyline_vertex"
                && targetType == "polyline";
            var curvePointValid = selector == "curve_point"
                && targetType is "line" or "polyline" or "circle" or "arc";
            // Compatibility rules: line_start and line_end work only on lines, circle_center on
            // circles or arcs, polyline_vertex on polylines, and curve_point on any of the four
            // types.
            var selectorValid = lineSelectorValid || circleCenterValid
                || polylineVertexValid || curvePointValid;
            if (!selectorValid)
                throw new PlanValidationException("invalid_bindings", "A dimension geometry reference uses an incompatible selector.");
            if (selector == "polyline_vertex")
            {
                // The index runs from 0 to 127, one less than MaxPolylinePoints, and must fall
                // inside the target's points. For example, index 3 on a three-point polyline
                // fails.
                var index = ReadBoundedInt(reference, "index", 0, 127);
                if (target.GetProperty("points").GetArrayLength() <= index)
                    throw new PlanValidationException("invalid_bindings", "A polyline dimension reference is outside the referenced geometry.");
                // The plan validator owns the exact geometry; keep the
                // provenance reference bounded and unambiguous here.
            }
            // Endpoint/center semantics are enforced by the native dimension.
            // The coordinates in a retained binding are audit context only.
            if (selector == "line_start" && role != "start"
                || selector == "line_end" && role != "end"
                || selector == "circle_center" && role != "center")
                throw new PlanValidationException("invalid_bindings", "A dimension reference role does not match its geometry selector.");
        }
        // Both roles required by the dimension kind must have been supplied.
        if (!seenRoles.SetEquals(requiredRoles))
            throw new PlanValidationException("invalid_bindings", "Dimension geometry references do not cover every definition point.");
    }

    /// <summary>
    /// Shape and size check shared by the fact lists. It reports invalid_facts whichever list is
    /// checked.
    /// </summary>
    private static void ValidateArrayLimit(JsonElement element, int limit, string label)
    {
        if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() > limit)
            throw new PlanValidationException("invalid_facts", "A drawing fact " + label + " list exceeds the supported limit.");
    }

    /// <summary>
    /// Reads at most limit distinct stable identifiers. An empty list passes here, and callers
    /// decide whether empty is allowed.
    /// </summary>
    private static HashSet<string> ReadIdentifierArray(JsonElement element, int limit, string label)
    {
        if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() > limit)
            throw new PlanValidationException("invalid_bindings", "The " + label + " list exceeds the supported limit.");
        var values = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in element.EnumerateArray())
        {
            if (value.ValueKind != JsonValueKind.String || !IsStableIdentifier(value.GetString() ?? "")
                || !values.Add(value.GetString() ?? ""))
                throw new PlanValidationException("invalid_bindings", "The " + label + " list contains an invalid or duplicate reference.");
        }
        return values;
    }

    /// <summary>
    /// Requires a JSON object with each required key exactly once and no key outside required plus
    /// optional. Duplicate property names, which a JsonElement keeps, are rejected too. Reports
    /// invalid_artifact; ValidateKeys is the same check but reports invalid_plan.
    /// </summary>
    private static void ValidateExactKeys(
        JsonElement element,
        string[] required,
        params string[] optional)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new PlanValidationException("invalid_artifact", "A local drawing artifact object is malformed.");
        var names = element.EnumerateObject().Select(property => property.Name).ToArray();
        var allowed = required.Concat(optional).ToHashSet(StringComparer.Ordinal);
        if (names.Length != names.Distinct(StringComparer.Ordinal).Count()
            || required.Any(name => !names.Contains(name, StringComparer.Ordinal))
            || names.Any(name => !allowed.Contains(name)))
            throw new PlanValidationException("invalid_artifact", "A local drawing artifact has missing or unsupported fields.");
    }

    /// <summary>
    /// Returns a non-empty string of at most maxLength characters. A missing property makes
    /// GetProperty throw KeyNotFoundException, which ValidateRequest turns into invalid_plan when
    /// it happens during plan or envelope validation.
    /// </summary>
    private static string ReadString(JsonElement element, string property, int maxLength)
    {
        var value = element.GetProperty(property);
        if (value.ValueKind != JsonValueKind.String
            || (value.GetString()?.Length ?? 0) < 1 || value.GetString()!.Length > maxLength)
            throw new PlanValidationException("invalid_artifact", "A local drawing artifact string exceeds its supported limit.");
        return value.GetString()!;
    }

    /// <summary>
    /// TryGetInt32 fails for fractional or out-of-range numbers, so 1.5 and 3000000000 are rejected
    /// just like values outside min..max.
    /// </summary>
    private static int ReadBoundedInt(JsonElement element, string property, int min, int max)
    {
        var value = element.GetProperty(property);
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out var result)
            || result < min || result > max)
            throw new PlanValidationException("invalid_artifact", "A local drawing artifact version or revision is invalid.");
        return result;
    }

    /// <summary>
    /// A letter followed by up to 127 letters, digits or _ . : - characters, so at most 128
    /// characters in all.
    /// </summary>
    private static bool IsStableIdentifier(string value) =>
        Regex.IsMatch(value, "^[A-Za-z][A-Za-z0-9_.:-]{0,127}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Same as IsStableIdentifier, except the first character may also be a digit.
    /// </summary>
    private static bool IsSourceIdentifier(string value) =>
        Regex.IsMatch(value, "^[A-Za-z0-9][A-Za-z0-9_.:-]{0,127}$", RegexOptions.CultureInvariant);

    private static bool IsSha256(string value) =>
        Regex.IsMatch(value, "^[0-9a-f]{64}$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Compares two hex digests by their decoded bytes, using a fixed-time comparison. Hex decoding
    /// ignores case. A string that is not even-length hex returns false instead of throwing.
    /// </summary>
    private static bool FixedDigestEquals(string left, string right)
    {
        try
        {
            var leftBytes = Convert.FromHexString(left);
            var rightBytes = Convert.FromHexString(right);
            return leftBytes.Length == rightBytes.Length
                && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static string EmbeddedProfileSha256()
    {
        using var stream = typeof(DrawingPlanExecutor).Assembly.GetManifestResourceStream(
            "CalbeZa.AutoCAD2025.gb_t_v1.json")
            ?? throw new PlanValidationException("profile_unavailable", "The installed GB/T drawing profile is unavailable.");
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Hashes a compact UTF-8 rendering with properties sorted by ordinal name at every level and
    /// arrays kept in their original order. Numbers are copied as written, so 1, 1.0 and 1e0 hash
    /// differently. Strings are re-escaped with the relaxed encoder, which writes most non-ASCII
    /// characters as they are.
    /// </summary>
    private static string CanonicalSha256(JsonElement value)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            Indented = false,
        }))
        {
            WriteCanonicalJson(writer, value);
        }
        return Convert.ToHexString(SHA256.HashData(stream.ToArray())).ToLowerInvariant();
    }

    private static void WriteCanonicalJson(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject().OrderBy(item => item.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Name);
                    WriteCanonicalJson(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var child in element.EnumerateArray()) WriteCanonicalJson(writer, child);
                writer.WriteEndArray();
                break;
            case JsonValueKind.String:
                writer.WriteStringValue(element.GetString());
                break;
            case JsonValueKind.Number:
                writer.WriteRawValue(element.GetRawText());
                break;
            case JsonValueKind.True:
                writer.WriteBooleanValue(true);
                break;
            case JsonValueKind.False:
                writer.WriteBooleanValue(false);
                break;
            case JsonValueKind.Null:
                writer.WriteNullValue();
                break;
            default:
                throw new PlanValidationException("invalid_artifact", "The local drawing plan contains an unsupported JSON value.");
        }
    }

    /// <summary>
    /// The tolerance is 0.001 or one part per million of the reference value, whichever is larger.
    /// For a reference of 50 the limit is 0.001; for 5000 it is 0.005.
    /// </summary>
    private static bool Close(double left, double right) =>
        Math.Abs(left - right) <= Math.Max(0.001, Math.Abs(right) * 0.000001);

    /// <summary>
    /// Resolves a relative path against the process's current directory and requires an existing
    /// folder. It strips a trailing separator, so "C:\out\" and "C:\out" later count as the same
    /// path.
    /// </summary>
    private static string NormalizeExistingDirectory(string value, string label)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new PlanValidationException("invalid_output_path", "The " + label + " is missing.");

        string full;
        try { full = Path.GetFullPath(value); }
        catch { throw new PlanValidationException("invalid_output_path", "The " + label + " is invalid."); }

        if (!Directory.Exists(full))
            throw new PlanValidationException("invalid_output_path", "The " + label + " does not exist.");
        return Path.TrimEndingDirectorySeparator(full);
    }

    /// <summary>
    /// Walks every component from the drive root down to root, then from root down to output. It
    /// fails if any of those directories is a reparse point.
    /// </summary>
    private static void EnsureNoReparsePoints(string root, string output)
    {
        // AutoCAD could otherwise save through a local junction/symlink from
        // the accepted root to an unrelated directory.
        var pathRoot = Path.GetPathRoot(root)
            ?? throw new PlanValidationException("invalid_output_path", "The local task root is invalid.");
        var path = pathRoot;
        // Example: root C:\data\out has path root C:\ and parts data and out, so C:\data and
        // C:\data\out are checked.
        foreach (var part in root.Substring(pathRoot.Length).Split(
            Path.DirectorySeparatorChar,
            StringSplitOptions.RemoveEmptyEntries))
        {
            path = Path.Combine(path, part);
            if ((new DirectoryInfo(path).Attributes & FileAttributes.ReparsePoint) != 0)
                throw new PlanValidationException("invalid_output_path", "The local task root cannot contain a link or junction.");
        }

        var relative = Path.GetRelativePath(root, output);
        path = Path.TrimEndingDirectorySeparator(root);
        foreach (var part in relative.Split(
            Path.DirectorySeparatorChar,
            StringSplitOptions.RemoveEmptyEntries))
        {
            path = Path.Combine(path, part);
            if ((new DirectoryInfo(path).Attributes & FileAttributes.ReparsePoint) != 0)
                throw new PlanValidationException("invalid_output_path", "The task output path cannot contain a link or junction.");
        }
    }

    /// <summary>
    /// Parses the plan into a DrawingPlan. The checks run in this order: top-level keys and
    /// versions, sheet settings, views, unresolved items, entities and their geometry, view
    /// placement on the sheet, and the title block. Each failure throws PlanValidationException, in
    /// almost every case with kind invalid_plan.
    /// </summary>
    private static DrawingPlan ValidatePlan(JsonElement raw)
    {
        ValidateKeys(raw,
            ["schema_version", "profile", "drawing", "title_block", "views", "entities", "unresolved"]);
        if (raw.GetProperty("schema_version").GetInt32() != 1
            || raw.GetProperty("profile").GetString() != "gb_t_v1")
        {
            throw new PlanValidationException("invalid_plan", "The drawing plan version or profile is not supported.");
        }

        var drawing = raw.GetProperty("drawing");
        ValidateKeys(drawing, ["units", "sheet_size", "orientation", "projection", "scale"]);
        if (drawing.GetProperty("units").GetString() != "mm")
            throw new PlanValidationException("invalid_plan", "AutoCAD drawings must use millimeters.");

        var sheet = drawing.GetProperty("sheet_size").GetString() ?? "";
        var orientation = drawing.GetProperty("orientation").GetString() ?? "";
        var projection = drawing.GetProperty("projection").GetString() ?? "";
        var scaleText = drawing.GetProperty("scale").GetString() ?? "";
        if (!SheetDimensions.TryGetValue(sheet, out var dimension)
            || orientation is not ("landscape" or "portrait")
            || projection is not ("first_angle" or "third_angle")
            || !AllowedScales.Contains(scaleText))
        {
            throw new PlanValidationException("invalid_plan", "The sheet, orientation, projection, or scale is unsupported.");
        }

        // Example: A3 landscape gives 420 wide by 297 high; A3 portrait gives 297 by 420.
        var width = orientation == "landscape" ? Math.Max(dimension.Width, dimension.Height) : Math.Min(dimension.Width, dimension.Height);
        var height = orientation == "landscape" ? Math.Min(dimension.Width, dimension.Height) : Math.Max(dimension.Width, dimension.Height);
        var scale = ParseScale(scaleText);

        var viewItems = raw.GetProperty("views");
        // A plan must have between one and MaxViews views.
        if (viewItems.ValueKind != JsonValueKind.Array || viewItems.GetArrayLength() is < 1 or > MaxViews)
            throw new PlanValidationException("invalid_plan", "The drawing plan must contain between one and six views.");

        var views = new Dictionary<string, DrawingView>(StringComparer.Ordinal);
        foreach (var rawView in viewItems.EnumerateArray())
        {
            ValidateKeys(rawView, ["id", "type", "origin"], ["label"]);
            var id = GetString(rawView, "id");
            // View IDs and entity IDs follow the same pattern: a letter, then up to 31 letters,
            // digits, underscores or hyphens.
            if (!Regex.IsMatch(id, "^[A-Za-z][A-Za-z0-9_-]{0,31}$"))
                throw new PlanValidationException("invalid_plan", "A view identifier is invalid.");
            var type = GetString(rawView, "type");
            var origin = ReadPoint(rawView.GetProperty("origin"));
            if (type is not ("front" or "top" or "left" or "right" or "section") || !views.TryAdd(id, new DrawingView(id, type, origin)))
                throw new PlanValidationException("invalid_plan", "The drawing plan contains an unsupported or duplicate view.");
        }

        var unresolved = raw.GetProperty("unresolved");
        if (unresolved.ValueKind != JsonValueKind.Array || unresolved.GetArrayLength() > 64)
            throw new PlanValidationException("invalid_plan", "The unresolved-items field is invalid.");
        // Every unresolved item is shape-checked first. A malformed list therefore reports
        // invalid_plan even if it also contains a required item.
        foreach (var item in unresolved.EnumerateArray())
        {
            ValidateKeys(item, ["field", "question", "required"]);
            if (GetString(item, "field").Length is < 1 or > 120
                || GetString(item, "question").Length is < 1 or > MaxEntities)
                throw new PlanValidationException("invalid_plan", "An unresolved item exceeds the supported text limits.");
            _ = item.GetProperty("required").GetBoolean();
        }
        // Any item marked required stops the job with unresolved_dimensions; optional items do
        // not.
        if (unresolved.EnumerateArray().Any(item => item.GetProperty("required").GetBoolean()))
            throw new PlanValidationException("unresolved_dimensions", "Required drawing dimensions are unresolved; no DWG was created.");

        var entityItems = raw.GetProperty("entities");
        if (entityItems.ValueKind != JsonValueKind.Array || entityItems.GetArrayLength() is < 1 or > MaxEntities)
            throw new PlanValidationException("invalid_plan", "The drawing plan has an unsupported number of entities.");
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var entities = new List<DrawingEntity>();
        foreach (var rawEntity in entityItems.EnumerateArray())
        {
            var id = GetString(rawEntity, "id");
            var type = GetString(rawEntity, "type");
            var viewId = GetString(rawEntity, "view_id");
            var layer = GetString(rawEntity, "layer");
            if (!Regex.IsMatch(id, "^[A-Za-z][A-Za-z0-9_-]{0,31}$") || !ids.Add(id)
                || !views.ContainsKey(viewId) || !AllowedLayers.Contains(layer))
            {
                throw new PlanValidationException("invalid_plan", "The drawing plan has a duplicate ID, unknown view, or unsupported layer.");
            }
            var entity = ParseEntity(rawEntity, id, type, viewId, layer);
            entities.Add(entity);
        }
        // A plan made only of text and dimensions is refused.
        if (!entities.Any(entity => entity.Type is "line" or "polyline" or "circle" or "arc"))
            throw new PlanValidationException("invalid_plan", "The drawing plan contains no part geometry.");
        // Placement is checked with the parsed sheet size and scale before the title block is
        // read.
        ValidatePlacement(entities, views, width, height, scale);

        var titleElement = raw.GetProperty("title_block");
        ValidateKeys(titleElement, TitleKeys);
        var title = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var key in TitleKeys)
        {
            // Empty title-block values are accepted; AddTitleCell then prints only the label.
            var value = GetString(titleElement, key);
            if (value.Length > 120)
                throw new PlanValidationException("invalid_plan", "A title-block field exceeds the supported text limit.");
            title[key] = value;
        }
        return new DrawingPlan(sheet, orientation, projection, scale, width, height, views, entities, title);
    }

    private static void ValidateKeys(
        JsonElement element,
        string[] required,
        params string[] optional)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw new PlanValidationException("invalid_plan", "A drawing plan object has an invalid shape.");
        var allowed = required.Concat(optional).ToHashSet(StringComparer.Ordinal);
        var names = element.EnumerateObject().Select(property => property.Name).ToArray();
        if (names.Length != names.Distinct(StringComparer.Ordinal).Count()
            || required.Any(name => !names.Contains(name, StringComparer.Ordinal))
            || names.Any(name => !allowed.Contains(name)))
        {
            throw new PlanValidationException("invalid_plan", "A drawing plan object has missing or unsupported fields.");
        }
    }

    /// <summary>
    /// The keys of a dimension depend on its kind. An unknown kind yields an empty list, which
    /// ParseEntity reports as an unsupported entity type.
    /// </summary>
    private static string[] DimensionFields(JsonElement element)
    {
        var kind = GetString(element, "kind");
        return kind switch
        {
            "linear" => ["kind", "start", "end", "text_position", "value", "precision"],
            "diameter" => ["kind", "center", "diameter_point", "text_position", "value", "precision"],
            "radius" => ["kind", "center", "radius_point", "text_position", "value", "precision"],
            _ => [],
        };
    }

    /// <summary>
    /// Checks the keys for the entity type and fills the matching DrawingEntity fields, rejecting
    /// degenerate geometry through InvalidGeometry. Some fields are reused across types: Start
    /// holds a text's position, and End holds a dimension's diameter or radius point.
    /// </summary>
    private static DrawingEntity ParseEntity(
        JsonElement element,
        string id,
        string type,
        string viewId,
        string layer)
    {
        string[] common = ["id", "type", "view_id", "layer"];
        string[] specific = type switch
        {
            "line" => ["start", "end"],
            "polyline" => ["points", "closed"],
            "circle" => ["center", "radius"],
            "arc" => ["center", "radius", "start_angle_deg", "end_angle_deg"],
            "text" => ["position", "content", "height", "rotation_deg"],
            "dimension" => DimensionFields(element),
            _ => Array.Empty<string>(),
        };
        if (specific.Length == 0)
            throw new PlanValidationException("invalid_plan", "The drawing plan contains an unsupported entity type.");
        ValidateKeys(element, common.Concat(specific).ToArray());
        var result = new DrawingEntity(id, type, viewId, layer);
        switch (type)
        {
            case "line":
                result.Start = ReadPoint(element.GetProperty("start"));
                result.End = ReadPoint(element.GetProperty("end"));
                if (Distance(result.Start, result.End) < GeometryEpsilon) InvalidGeometry(id);
                break;
            case "polyline":
                result.Points = element.GetProperty("points")
                    .EnumerateArray().Select(ReadPoint).ToArray();
                result.Closed = element.GetProperty("closed").GetBoolean();
                // A closed polyline needs at least three points, and the closing edge from the
                // last point back to the first must not be zero length. For example,
                // [(0,0),(10,0),(0,0)] marked closed fails on that closing edge.
                if (result.Points.Length < 2 || result.Points.Length > MaxPolylinePoints
                    || (result.Closed && result.Points.Length < 3)
                    || result.Points.Zip(result.Points.Skip(1), Distance).Any(length => length < GeometryEpsilon)
                    || (result.Closed && Distance(result.Points[^1], result.Points[0]) < GeometryEpsilon))
                    InvalidGeometry(id);
                break;
            case "circle":
                result.Center = ReadPoint(element.GetProperty("center"));
                result.Radius = Positive(element.GetProperty("radius"));
                break;
            case "arc":
                result.Center = ReadPoint(element.GetProperty("center"));
                result.Radius = Positive(element.GetProperty("radius"));
                result.StartAngle = Finite(element.GetProperty("start_angle_deg"));
                result.EndAngle = Finite(element.GetProperty("end_angle_deg"));
                // Angles are degrees from 0 to 360 and must differ. An end below the start, such
                // as 350 to 10, is a sweep across 0°, handled later by adding a full turn.
                if (result.StartAngle is < 0 or > 360 || result.EndAngle is < 0 or > 360
                    || Math.Abs(result.StartAngle - result.EndAngle) < GeometryEpsilon)
                    InvalidGeometry(id);
                break;
            case "text":
                result.Start = ReadPoint(element.GetProperty("position"));
                result.Content = GetString(element, "content");
                // Positive already limits the height to CoordinateLimit; this check narrows it to
                // MaxTextHeight.
                result.Height = Positive(element.GetProperty("height"));
                result.Rotation = Finite(element.GetProperty("rotation_deg"));
                if (result.Content.Length is < 1 or > MaxTextLength || result.Height > MaxTextHeight
                    || Math.Abs(result.Rotation) > 360)
                    InvalidGeometry(id);
                break;
            case "dimension":
                result.DimensionKind = GetString(element, "kind");
                result.TextPosition = ReadPoint(element.GetProperty("text_position"));
                result.Value = Positive(element.GetProperty("value"));
                result.Precision = element.GetProperty("precision").GetInt32();
                // A dimension must be on the dimension layer and use 0–3 decimal places.
                if (layer != "dimension" || result.Precision is < 0 or > 3) InvalidGeometry(id);
                if (result.DimensionKind == "linear")
                {
                    result.Start = ReadPoint(element.GetProperty("start"));
                    result.End = ReadPoint(element.GetProperty("end"));
                    var measured = Distance(result.Start, result.End);
                    // Example: start (0,0) and end (30,40) measure 50, so the value must be within
                    // 0.001 of 50.
                    if (measured < GeometryEpsilon || Math.Abs(measured - result.Value) > Math.Max(0.001, result.Value * 0.000001))
                        InvalidGeometry(id);
                }
                else if (result.DimensionKind is "diameter" or "radius")
                {
                    result.Center = ReadPoint(element.GetProperty("center"));
                    result.End = ReadPoint(element.GetProperty(result.DimensionKind == "diameter" ? "diameter_point" : "radius_point"));
                    // Example: center (0,0) and point (10,0) are 10 apart, so a diameter dimension
                    // must have value 20 and a radius dimension value 10.
                    if (Math.Abs(Distance(result.Center, result.End) * (result.DimensionKind == "diameter" ? 2 : 1) - result.Value) > Math.Max(0.001, result.Value * 0.000001))
                        InvalidGeometry(id);
                }
                else InvalidGeometry(id);
                break;
        }
        return result;
    }

    /// <summary>
    /// For each view, maps all entity points onto the sheet as origin + scale × point. The box must
    /// stay inside the frame margin and must not overlap the title block. On A3 landscape (420 ×
    /// 297) the title block spans x 235–415 and y 5–60, so a view reaching x 300 must start at or
    /// above y 60; touching edges pass because the overlap test uses strict comparisons.
    /// </summary>
    private static void ValidatePlacement(
        List<DrawingEntity> entities,
        Dictionary<string, DrawingView> views,
        double width,
        double height,
        double scale)
    {
        var titleLeft = width - FrameMargin - TitleBlockWidth;
        var titleRight = width - FrameMargin;
        var titleTop = FrameMargin;
        var titleBottom = FrameMargin + TitleBlockHeight;
        foreach (var group in entities.GroupBy(entity => entity.ViewId))
        {
            var points = group.SelectMany(EntityPoints).ToArray();
            if (points.Length == 0) continue;
            var origin = views[group.Key].Origin;
            var left = origin.X + scale * points.Min(point => point.X);
            var bottom = origin.Y + scale * points.Min(point => point.Y);
            var right = origin.X + scale * points.Max(point => point.X);
            var top = origin.Y + scale * points.Max(point => point.Y);
            if (left < FrameMargin || bottom < FrameMargin || right > width - FrameMargin || top > height - FrameMargin
                || (left < titleRight && right > titleLeft && bottom < titleBottom && top > titleTop))
                throw new PlanValidationException("invalid_plan", "A view falls outside the sheet or overlaps the reserved title block.");
        }
    }

    /// <summary>
    /// Points that bound an entity for placement. Circles and arcs contribute the square around the
    /// full circle, text contributes only its insertion point, and dimensions also include their
    /// text position.
    /// </summary>
    private static IEnumerable<Point2d> EntityPoints(DrawingEntity entity)
    {
        switch (entity.Type)
        {
            case "line":
                yield return entity.Start;
                yield return entity.End;
                break;
            case "polyline":
                foreach (var point in entity.Points) yield return point;
                break;
            case "circle":
            case "arc":
                yield return new Point2d(entity.Center.X - entity.Radius, entity.Center.Y - entity.Radius);
                yield return new Point2d(entity.Center.X + entity.Radius, entity.Center.Y + entity.Radius);
                break;
            case "text":
                yield return entity.Start;
                break;
            case "dimension" when entity.DimensionKind == "linear":
                yield return entity.Start;
                yield return entity.End;
                yield return entity.TextPosition;
                break;
            case "dimension":
                yield return entity.Center;
                yield return entity.End;
                yield return entity.TextPosition;
                break;
        }
    }

    /// <summary>
    /// Builds the PDF references, creates a document from the acadiso.dwt template and makes it
    /// active, then under a document lock adds the content, regenerates, checks native dimension
    /// measurements, saves the DWG and, if requested, plots the PDF. The document is then
    /// discarded, and the saved file is read back. The reply is Ok only with no failed DWG check,
    /// no failed PDF check and no creation exception.
    /// </summary>
    private static DrawingReply CreateDrawing(ValidatedRequest request)
    {
        var documents = Application.DocumentManager;
        Document? document = null;
        var trackedEntities = new List<TrackedNativeEntity>();
        var expectedDimensions = new List<NativeDimensionExpectation>();
        // PDF references are computed from the plan alone, before any AutoCAD work starts.
        var pdfReferences = request.ExportPdf
            ? BuildPdfMatchReferences(request.Plan)
            : Array.Empty<LocalPdfReference>();
        Exception? creationFailure = null;
        string? plotError = null;
        try
        {
            document = documents.Add("acadiso.dwt");
            documents.MdiActiveDocument = document;
            using (document.LockDocument())
            {
                var layoutId = CreateDatabaseContent(
                    document,
                    request.Plan,
                    request.FeatureIds,
                    trackedEntities,
                    expectedDimensions);
                document.Editor.Regen();
                // A measurement mismatch throws before SaveAs, so no DWG is written. The exception
                // is then rethrown below with its dimension_measurement_mismatch kind.
                ValidateNativeDimensionMeasurements(document.Database, expectedDimensions);
                document.Database.SaveAs(request.DwgPath, false, DwgVersion.Current, document.Database.SecurityParameters);
                if (request.ExportPdf)
                {
                    // The DWG remains the primary deliverable. A plotter/printer
                    // or publish-subsystem failure is reported as a PDF failure
                    // after AutoCAD has tried to create the requested sidecar.
                    try
                    {
                        PlotLayout(
                            document, layoutId, request.Plan, request.PdfPath);
                    }
                    catch (Exception exception)
                    {
                        // A plot failure leaves the saved DWG in place. It becomes plotError and
                        // shows up in the PDF checks.
                        plotError = exception is PlotConfigurationException
                            ? exception.Message
                            : "AutoCAD could not finish the requested local PDF export.";
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // The exception is kept rather than rethrown, so the document is still discarded and
            // an existing DWG is still read back and reported.
            creationFailure = exception;
        }
        finally
        {
            // AutoCAD's managed API throws eInvalidContext when explicit Close()
            // is called from the command-context callback. CloseAndDiscard is
            // the recommended lifecycle API; the callback's transactions have
            // already committed the DWG and any PDF plot.
            if (document is not null)
            {
                try
                {
                    document.CloseAndDiscard();
                }
                catch
                {
                    // The requested files have already been produced or the
                    // original validation/AutoCAD failure remains primary.
                }
            }
        }

        // Without a saved DWG there is nothing to check. The stored exception, or an IOException
        // when none was recorded, goes up to ExecuteValidatedAsync, which turns it into a failed
        // reply.
        if (!File.Exists(request.DwgPath))
        {
            if (creationFailure is PlanValidationException validationError) throw validationError;
            if (creationFailure is PlotConfigurationException plotConfigurationError) throw plotConfigurationError;
            if (creationFailure is not null) throw creationFailure;
            throw new IOException("AutoCAD did not save the requested DWG.");
        }

        // Plan-backed entities and generated ones (frame, title block and viewport, marked by a
        // null PlanEntityId) are passed to the readback separately.
        var expected = new ExpectedDrawing(
            request.Plan.Sheet,
            request.Plan.Projection,
            request.Plan.Scale,
            request.Plan.Width,
            request.Plan.Height,
            PaperName(request.Plan.Sheet, request.Plan.Orientation),
            trackedEntities.Where(entity => entity.PlanEntityId is not null).ToArray(),
            trackedEntities.Where(entity => entity.PlanEntityId is null).ToArray());
        // The readback works from the saved DWG path after the document has been discarded.
        var checks = NativeDrawingReadback.ReadSavedDrawing(request.DwgPath, expected).ToList();
        if (creationFailure is not null)
        {
            checks.Add(CheckRecord.Make(
                "dwg.create",
                "dwg",
                "failed",
                "complete validated drawing",
                "AutoCAD creation failed",
                "AutoCAD stopped while creating the drawing; the local file is retained for diagnosis."));
        }
        var pdfChecks = BuildPdfChecks(request, plotError);
        var nativeFailed = checks.Any(check => check.Status == "failed");
        var pdfFailed = pdfChecks.Any(check => check.Status == "failed");
        var readbackUnavailable = checks.Any(check => check.Status == "not_checked")
            || pdfChecks.Any(check => check.Status == "not_checked");
        // A failed DWG check gives "failed". Otherwise a failed PDF check gives "partial", and
        // otherwise any not_checked entry gives "review_required". A successfully exported PDF
        // always adds a not_checked vector-scale check, so with a PDF the best status is
        // "review_required"; only without one can the result be "verified".
        var status = nativeFailed
            ? "failed"
            : pdfFailed
                ? "partial"
                : readbackUnavailable
                    ? "review_required"
                    : "verified";
        var measuredExtents = ExtractMeasuredExtents(checks);
        var dwgChecks = new DrawingChecks(
            status,
            "mm",
            request.Plan.Sheet,
            request.Plan.Projection,
            false,
            request.Plan.Entities.Count,
            request.Plan.Entities.Count(entity => entity.Type == "dimension"),
            measuredExtents,
            checks,
            pdfChecks,
            request.Plan.Entities.Select(entity => entity.Id).ToArray(),
            trackedEntities.Where(entity => entity.PlanEntityId is null)
                .Select(entity => entity.Role).ToArray());
        var message = nativeFailed
            ? "The saved DWG failed a required native readback check; the local diagnostic file was retained."
            : pdfFailed ? "The DWG was retained, but the requested PDF export did not complete." : null;
        var errorCode = nativeFailed ? "dwg_readback_failed" : pdfFailed ? "pdf_export_failed" : null;
        // The PDF path is reported whenever the file exists, even after a plot error.
        var pdfPath = request.ExportPdf && File.Exists(request.PdfPath) ? request.PdfPath : null;
        return new DrawingReply(
            request.JobId,
            !nativeFailed && !pdfFailed && creationFailure is null,
            request.DwgPath,
            pdfPath,
            dwgChecks,
            errorCode,
            message,
            pdfReferences);
    }

    /// <summary>
    /// Sets millimetre units and lets SheetLayoutBuilder create the sheet layout, with a callback
    /// that draws the frame and title block in paper space. It then records the layout's viewport.
    /// In one transaction it creates the five layers, configures dimension text for the plan scale
    /// and adds every plan entity to model space. Returns the layout ID for plotting.
    /// </summary>
    private static ObjectId CreateDatabaseContent(
        Document document,
        DrawingPlan plan,
        IReadOnlyDictionary<string, string> featureIds,
        List<TrackedNativeEntity> trackedEntities,
        List<NativeDimensionExpectation> nativeDimensions)
    {
        var database = document.Database;
        database.Insunits = UnitsValue.Millimeters;
        var layoutId = SheetLayoutBuilder.Create(
            document,
            plan.Width,
            plan.Height,
            plan.Scale,
            PaperName(plan.Sheet, plan.Orientation),
            (paper, transaction) =>
            {
                AddFrame(paper, transaction, plan, trackedEntities);
                AddTitleBlock(paper, transaction, plan, trackedEntities);
            });
        TrackPaperViewport(database, layoutId, trackedEntities);
        // If anything throws before Commit, disposing the transaction aborts it, so model space
        // receives either all plan entities or none.
        using var transaction = database.TransactionManager.StartTransaction();
        var layerTable = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
        EnsureLayer(database, transaction, layerTable, "object", Color.FromRgb(0, 0, 0), null);
        // The hidden and center layers request the HIDDEN and CENTER linetypes. EnsureLayer falls
        // back to continuous if they cannot be loaded.
        EnsureLayer(database, transaction, layerTable, "hidden", Color.FromRgb(90, 90, 90), "HIDDEN");
        EnsureLayer(database, transaction, layerTable, "center", Color.FromRgb(0, 100, 180), "CENTER");
        EnsureLayer(database, transaction, layerTable, "dimension", Color.FromRgb(0, 0, 0), null);
        EnsureLayer(database, transaction, layerTable, AnnotationLayer, Color.FromRgb(0, 0, 0), null);
        ConfigureDimensionText(database, transaction, plan.Scale);

        var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
        var model = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

        // featureIds contains every plan entity ID, because ValidateBindings required exactly one
        // binding per entity.
        foreach (var entity in plan.Entities)
            AddEntity(model, transaction, database, plan, entity, featureIds[entity.Id], trackedEntities, nativeDimensions);
        transaction.Commit();
        return layoutId;
    }

    /// <summary>
    /// Finds viewports on the CalbeZa_VIEWPORT_NONPLOT layer of the layout's paper space and
    /// records them as generated entities. The first is named viewport_top and later ones
    /// viewport_extra_02, viewport_extra_03 and so on.
    /// </summary>
    private static void TrackPaperViewport(
        Database database,
        ObjectId layoutId,
        List<TrackedNativeEntity> trackedEntities)
    {
        // SheetLayoutBuilder creates the viewport internally. Read back
        // its native handle before the feature/entity mapping is
        // finalized, so the fail-closed canonical-drawing policy
        // receives an explicit result for every viewport entity.
        var viewports = new List<TrackedNativeEntity>();
        using (var transaction = database.TransactionManager.StartOpenCloseTransaction())
        {
            var layout = (Layout)transaction.GetObject(layoutId, OpenMode.ForRead);
            var paperSpace = (BlockTableRecord)transaction.GetObject(
                layout.BlockTableRecordId,
                OpenMode.ForRead);
            foreach (ObjectId objectId in paperSpace)
            {
                if (transaction.GetObject(objectId, OpenMode.ForRead) is not Viewport viewport
                    || !string.Equals(viewport.Layer, "CalbeZa_VIEWPORT_NONPLOT", StringComparison.Ordinal))
                {
                    continue;
                }
                var role = viewports.Count == 0
                    ? "viewport_top"
                    : "viewport_extra_" + (viewports.Count + 1).ToString("00", CultureInfo.InvariantCulture);
                viewports.Add(new TrackedNativeEntity(
                    viewport.Handle.ToString(),
                    null,
                    "generated",
                    role,
                    viewport.GetType().Name,
                    viewport.Layer,
                    null,
                    null,
                    null,
                    null));
            }
            // If no such viewport is found, a record with an empty handle still goes into the
            // list, so the readback has an entry for the expected viewport.
            if (viewports.Count == 0)
            {
                viewports.Add(new TrackedNativeEntity(
                    "",
                    null,
                    "generated",
                    "viewport_top",
                    "Viewport",
                    "CalbeZa_VIEWPORT_NONPLOT",
                    null,
                    null,
                    null,
                    null));
            }
            trackedEntities.AddRange(viewports);
        }
    }

    /// <summary>
    /// Predicts an entity's model-space bounding box as [minX, minY, maxX, maxY]. Plan points are
    /// shifted by origin / scale, so multiplying by the scale gives origin + scale × point, the
    /// sheet position that ValidatePlacement checked. Returns null for text and dimensions.
    /// </summary>
    private static double[] ExpectedModelExtents(
        DrawingPlan plan,
        DrawingView view,
        DrawingEntity entity)
    {
        Point2d MapPoint(Point2d point)
        {
            return new Point2d(
                (view.Origin.X / plan.Scale) + point.X,
                (view.Origin.Y / plan.Scale) + point.Y);
        }

        switch (entity.Type)
        {
            case "line":
                return Bounds(MapPoint(entity.Start), MapPoint(entity.End));
            case "polyline":
                return Bounds(entity.Points.Select(MapPoint).ToArray());
            case "circle":
            case "arc":
                var center = MapPoint(entity.Center);
                if (entity.Type == "circle")
                    return Bounds(
                        new Point2d(center.X - entity.Radius, center.Y - entity.Radius),
                        new Point2d(center.X + entity.Radius, center.Y + entity.Radius));
                var start = DegreesToRadians(entity.StartAngle);
                var end = DegreesToRadians(entity.EndAngle);
                // Example: an arc from 350° to 10° gets an end of 370°. The 0° cardinal moves to
                // 360°, which lies inside the sweep, so the rightmost point joins the box; 90°,
                // 180° and 270° fall outside.
                if (end < start) end += Math.PI * 2;
                var angles = new List<double> { start, end };
                foreach (var cardinal in new[] { 0.0, Math.PI / 2, Math.PI, Math.PI * 1.5 })
                {
                    var candidate = cardinal;
                    while (candidate < start) candidate += Math.PI * 2;
                    if (candidate <= end + DoubleTolerance) angles.Add(cardinal);
                }
                return Bounds(angles.Select(angle => new Point2d(
                    center.X + entity.Radius * Math.Cos(angle),
                    center.Y + entity.Radius * Math.Sin(angle))).ToArray());
            default:
                return null;
        }
    }

    private static double[] Bounds(params Point2d[] points)
    {
        return new[]
        {
            points.Min(point => point.X),
            points.Min(point => point.Y),
            points.Max(point => point.X),
            points.Max(point => point.Y),
        };
    }

    /// <summary>
    /// Predicts native geometry values for the readback. Polylines give a flat list of x,y
    /// vertices, circles give center and radius, and arcs give center, radius and start/end
    /// radians. The arc end is raised by a full turn when below the start, matching what AddEntity
    /// passes to the Arc constructor. Other types return null; lines get their expected geometry in
    /// AddLine.
    /// </summary>
    private static double[] ExpectedNativeGeometry(
        DrawingPlan plan,
        DrawingView view,
        DrawingEntity entity)
    {
        Point2d MapPoint(Point2d point)
        {
            return new Point2d(
                (view.Origin.X / plan.Scale) + point.X,
                (view.Origin.Y / plan.Scale) + point.Y);
        }

        switch (entity.Type)
        {
            case "polyline":
                return entity.Points.Select(MapPoint)
                    .SelectMany(point => new[] { point.X, point.Y }).ToArray();
            case "circle":
            {
                var center = MapPoint(entity.Center);
                return new[] { center.X, center.Y, entity.Radius };
            }
            case "arc":
            {
                var center = MapPoint(entity.Center);
                var startAngle = DegreesToRadians(entity.StartAngle);
                var endAngle = DegreesToRadians(entity.EndAngle);
                if (endAngle < startAngle) endAngle += Math.PI * 2;
                return new[] { center.X, center.Y, entity.Radius, startAngle, endAngle };
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// When no PDF was requested, returns a single not_applicable check. Otherwise it adds a file
    /// check that fails on a plot error or a missing or empty file, with plotError as the detail
    /// when one is set. A passing file also adds a not_checked vector-scale check.
    /// </summary>
    private static IReadOnlyList<CheckRecord> BuildPdfChecks(
        ValidatedRequest request,
        string plotError)
    {
        if (!request.ExportPdf)
        {
            return [CheckRecord.Make(
                "pdf.export.requested",
                "pdf",
                "not_applicable",
                "PDF not requested",
                null,
                null)];
        }
        var checks = new List<CheckRecord>();
        var pdfPresent = File.Exists(request.PdfPath) && new FileInfo(request.PdfPath).Length > 0;
        checks.Add(CheckRecord.Make(
            "pdf.export.file",
            "pdf",
            plotError is null && pdfPresent ? "verified" : "failed",
            "non-empty local PDF",
            pdfPresent ? "file exists" : "file missing or empty",
            plotError ?? (plotError is null && pdfPresent
                ? null : "AutoCAD did not create a non-empty PDF.")));

        if (pdfPresent && plotError is null)
        {
            checks.Add(CheckRecord.Make(
                "pdf.vector_scale",
                "pdf",
                "not_checked",
                "PDF vector measurements at requested scale",
                null,
                "Vector matching and absolute-scale measurement are performed by the local Helper."));
        }
        return checks;
    }

    /// <summary>
    /// Parses the measured value of the dwg.geometry.extents check when it looks like
    /// "[x1,y1,x2,y2]"; for example, "[10,5,300,200]" gives four doubles. Any other form, or no
    /// such check, gives null.
    /// </summary>
    private static double[] ExtractMeasuredExtents(IReadOnlyList<CheckRecord> checks)
    {
        var measured = checks.FirstOrDefault(
            check => check.CheckId == "dwg.geometry.extents")?.Measured;
        if (string.IsNullOrEmpty(measured) || measured.Length < 2
            || measured[0] != '[' || measured[^1] != ']')
        {
            return null;
        }
        var parts = measured[1..^1].Split(',');
        return parts.Length == 4
            && parts.All(piece => double.TryParse(
                piece,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out _))
                ? parts.Select(piece => double.Parse(
                    piece,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture)).ToArray()
                : null;
    }

    /// <summary>
    /// Picks up to MaxPdfReferences non-dimension lines and circles with positive size, in ordinal
    /// ID order. Each is described by type, plan size, sheet position (origin + scale × center),
    /// orientation, and up to six nearest non-dimension lines or circles in the same view.
    /// Neighbour offsets and sizes stay in plan millimetres and are not multiplied by the scale.
    /// </summary>
    private static LocalPdfReference[] BuildPdfMatchReferences(DrawingPlan plan)
    {
        var shapes = plan.Entities.Where(entity => entity.Layer != "dimension" && entity.Type is "line" or "circle")
            .Select(entity => (Entity: entity, Shape: GetPlanShape(entity)))
            .Where(candidate => candidate.Shape is not null && candidate.Shape.SizeMm > 0)
            .OrderBy(candidate => candidate.Entity.Id, StringComparer.Ordinal)
            .Take(MaxPdfReferences).ToArray();
        var result = new List<LocalPdfReference>(shapes.Length);
        for (var index = 0; index < shapes.Length; index++)
        {
            var (entity, shape) = shapes[index];
            var view = plan.Views[entity.ViewId];
            var sizeMm = shape.SizeMm;
            var x = view.Origin.X + (plan.Scale * shape.Center.X);
            var y = view.Origin.Y + (plan.Scale * shape.Center.Y);
            var neighbors = plan.Entities
                .Where(other => other.Id != entity.Id && other.ViewId == entity.ViewId
                    && other.Layer != "dimension")
                .Select(other => new { Entity = other, Shape = GetPlanShape(other) })
                .Where(other => other.Shape is not null)
                .Select(other => new
                {
                    other.Entity,
                    other.Shape,
                    Dx = other.Shape.Center.X - shape.Center.X,
                    Dy = other.Shape.Center.Y - shape.Center.Y,
                }).OrderBy(other => Math.Sqrt((other.Dx * other.Dx) + (other.Dy * other.Dy)))
                .Take(6).Select(other => new LocalPdfShapeSignature(
                    PrimitiveName(other.Entity.Type),
                    other.Shape.SizeMm,
                    new[] { other.Dx, other.Dy },
                    other.Shape.OrientationDegrees)).ToArray();
            // Reference IDs follow the sorted order: pdfref_01, pdfref_02 and so on.
            result.Add(new LocalPdfReference(
                "pdfref_" + (index + 1).ToString("00", CultureInfo.InvariantCulture),
                entity.Id,
                PrimitiveName(entity.Type),
                sizeMm,
                new[] { x, y },
                shape.OrientationDegrees,
                neighbors));
        }
        return result.ToArray();
    }

    /// <summary>
    /// A line gives its length, midpoint and an angle in the range 0–180, since negative angles get
    /// 180 added (−45° becomes 135°). A circle gives its diameter and center with no orientation.
    /// Other types return null, which drops them from both references and neighbours.
    /// </summary>
    private static PlanShape GetPlanShape(DrawingEntity entity)
    {
        if (entity.Type == "line")
        {
            var dx = entity.End.X - entity.Start.X;
            var dy = entity.End.Y - entity.Start.Y;
            var length = Math.Sqrt((dx * dx) + (dy * dy));
            var angle = Math.Atan2(dy, dx) * 180.0 / Math.PI;
            if (angle < 0) angle += 180.0;
            return new PlanShape(
                "line",
                length,
                new Point2d((entity.Start.X + entity.End.X) / 2.0, (entity.Start.Y + entity.End.Y) / 2.0),
                angle);
        }
        if (entity.Type == "circle")
        {
            return new PlanShape(
                "circle",
                entity.Radius * 2.0,
                entity.Center,
                null);
        }
        return null;
    }

    private static string PrimitiveName(string entityType)
    {
        return entityType switch
        {
            "line" => "line",
            "circle" => "circle",
            _ => "other",
        };
    }

    private sealed record PlanShape(
        string Type,
        double SizeMm,
        Point2d Center,
        double? OrientationDegrees);

    /// <summary>
    /// Loads the requested linetype from acad.lin even when the layer already exists; an existing
    /// layer keeps its own color and linetype. If loading fails, the continuous linetype is used.
    /// </summary>
    private static void EnsureLayer(
        Database database,
        Transaction transaction,
        LayerTable table,
        string name,
        Color color,
        string? linetype)
    {
        var lineType = database.ContinuousLinetype;
        if (!string.IsNullOrWhiteSpace(linetype))
        {
            try
            {
                database.LoadLineTypeFile(linetype, "acad.lin");
                using var lineTypes = (LinetypeTable)transaction.GetObject(database.LinetypeTableId, OpenMode.ForRead);
                if (lineTypes.Has(linetype)) lineType = lineTypes[linetype];
            }
            catch
            {
                // The standard file is normally installed with AutoCAD/ACADISO.
                // A missing linetype must not hide geometry in a mechanical object layer.
            }
        }
        if (table.Has(name)) return;
        // The table was opened for read, so it is upgraded to write before the record is added.
        table.UpgradeOpen();
        using var record = new LayerTableRecord { Name = name, Color = color, LinetypeObjectId = lineType };
        table.Add(record);
        transaction.AddNewlyCreatedDBObject(record, true);
    }

    /// <summary>
    /// Draws the frame as four separate lines, FrameMargin in from the sheet edges in paper space,
    /// each tracked with its extents. On A4 landscape (297 × 210) they span 5–292 by 5–205.
    /// </summary>
    private static void AddFrame(
        BlockTableRecord paper,
        Transaction transaction,
        DrawingPlan plan,
        List<TrackedNativeEntity> trackedEntities)
    {
        AddLine(paper, transaction, new Point2d(FrameMargin, FrameMargin), new Point2d(plan.Width - FrameMargin, FrameMargin), AnnotationLayer, trackedEntities,
            new EntityTrackingSeed(PlanEntityId: null, ExpectedExtents: [FrameMargin, FrameMargin, plan.Width - FrameMargin, FrameMargin], ExpectedMeasurement: null, FeatureId: "generated", Role: "frame_edge_01"));
        AddLine(
            paper,
            transaction,
            new Point2d(plan.Width - FrameMargin, FrameMargin),
            new Point2d(plan.Width - FrameMargin, plan.Height - FrameMargin),
            AnnotationLayer,
            trackedEntities,
            new EntityTrackingSeed(PlanEntityId: null, ExpectedExtents: [plan.Width - FrameMargin, FrameMargin, plan.Width - FrameMargin, plan.Height - FrameMargin], ExpectedMeasurement: null, FeatureId: "generated", Role: "frame_edge_02"));
        AddLine(
            paper,
            transaction,
            new Point2d(plan.Width - FrameMargin, plan.Height - FrameMargin),
            new Point2d(FrameMargin, plan.Height - FrameMargin),
            AnnotationLayer,
            trackedEntities,
            new EntityTrackingSeed(PlanEntityId: null, ExpectedExtents: [FrameMargin, plan.Height - FrameMargin, plan.Width - FrameMargin, plan.Height - FrameMargin], ExpectedMeasurement: null, FeatureId: "generated", Role: "frame_edge_03"));
        AddLine(paper, transaction, new Point2d(FrameMargin, plan.Height - FrameMargin), new Point2d(FrameMargin, FrameMargin), AnnotationLayer, trackedEntities,
            new EntityTrackingSeed(PlanEntityId: null, ExpectedExtents: [FrameMargin, FrameMargin, FrameMargin, plan.Height - FrameMargin], ExpectedMeasurement: null, FeatureId: "generated", Role: "frame_edge_04"));
    }

    private static void AddTitleBlock(
        BlockTableRecord paper,
        Transaction transaction,
        DrawingPlan plan,
        List<TrackedNativeEntity> trackedEntities)
    {
        var left = plan.Width - FrameMargin - TitleBlockWidth;
        var bottom = FrameMargin;
        var right = plan.Width - FrameMargin;
        var top = bottom + TitleBlockHeight;
        var lineIndex = 0;
        void TitleLine(Point2d start, Point2d end)
        {
            lineIndex += 1;
            AddLine(
                paper,
                transaction,
                start,
                end,
                AnnotationLayer,
                trackedEntities,
                new EntityTrackingSeed(PlanEntityId: null, ExpectedExtents: [Math.Min(start.X, end.X), Math.Min(start.Y, end.Y), Math.Max(start.X, end.X), Math.Max(start.Y, end.Y)], ExpectedMeasurement: null, FeatureId: "generated", Role: "title_block_line_" + lineIndex.ToString("00", CultureInfo.InvariantCulture)));
        }
        TitleLine(new Point2d(left, bottom), new Point2d(right, bottom));
        TitleLine(new Point2d(left, top), new Point2d(right, top));
        TitleLine(new Point2d(left, bottom), new Point2d(left, top));
        TitleLine(new Point2d(right, bottom), new Point2d(right, top));
        TitleLine(new Point2d(left + 90, bottom), new Point2d(left + 90, top));
        const double cellHeight = TitleBlockHeight / 4.0;
        for (var row = 1; row < 4; row++)
        {
            var y = bottom + (row * cellHeight);
            TitleLine(new Point2d(left, y), new Point2d(right, y));
        }

        var rows = new[] { ("drawing_number", "part_name"), ("material", "designer"), ("checker", "approver"), ("date", "revision") };
        var labels = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["drawing_number"] = "图号",
            ["part_name"] = "零件名称",
            ["material"] = "材料",
            ["designer"] = "设计",
            ["checker"] = "校对",
            ["approver"] = "审核",
            ["date"] = "日期",
            ["revision"] = "版本",
        };
        for (var row = 0; row < rows.Length; row++)
        {
            // Each text baseline sits 5 below its row's upper line and 2 right of the column line,
            // so with the bottom at 5 the first row's texts start at y = 13.75. Left-column texts
            // get odd role numbers and right-column texts even ones, so row 0 gives 01 and 02.
            AddTitleCell(paper, transaction, left + 2, bottom + ((row + 1) * cellHeight) - 5, labels[rows[row].Item1], plan.TitleBlock[rows[row].Item1], trackedEntities, "title_block_text_" + (((row * 2) + 1).ToString("00", CultureInfo.InvariantCulture)));
            AddTitleCell(paper, transaction, left + 90 + 2, bottom + ((row + 1) * cellHeight) - 5, labels[rows[row].Item2], plan.TitleBlock[rows[row].Item2], trackedEntities, "title_block_text_" + (((row * 2) + 2).ToString("00", CultureInfo.InvariantCulture)));
        }
        AddText(
            paper,
            transaction,
            "GB/T  |  " + plan.Sheet + "  |  " + plan.Projection,
            new Point2d(left, top + 2),
            2.2,
            0,
            AnnotationLayer,
            trackedEntities,
            new EntityTrackingSeed(PlanEntityId: null, ExpectedExtents: null, ExpectedMeasurement: null, FeatureId: "generated", Role: "title_block_text_09"));
    }

    /// <summary>
    /// Prints the label, a full-width colon and then the value. A blank value leaves only the label
    /// and the colon.
    /// </summary>
    private static void AddTitleCell(
        BlockTableRecord paper,
        Transaction transaction,
        double x,
        double y,
        string label,
        string value,
        List<TrackedNativeEntity> trackedEntities,
        string role)
    {
        var text = string.IsNullOrWhiteSpace(value) ? label + "：" : label + "：" + value;
        AddText(paper, transaction, text, new Point2d(x, y), 2, 0, AnnotationLayer, trackedEntities, new EntityTrackingSeed(PlanEntityId: null, ExpectedExtents: null, ExpectedMeasurement: null, FeatureId: "generated", Role: role));
    }

    /// <summary>
    /// Maps a plan entity into model space at origin / scale + point and appends the matching
    /// native object, with its expected extents and geometry, for the readback. Text is tracked
    /// with the role "annotation", and dimensions go through AddDimension.
    /// </summary>
    private static void AddEntity(
        BlockTableRecord model,
        Transaction transaction,
        Database database,
        DrawingPlan plan,
        DrawingEntity entity,
        string featureId,
        List<TrackedNativeEntity> trackedEntities,
        List<NativeDimensionExpectation> nativeDimensions)
    {
        var view = plan.Views[entity.ViewId];
        Point2d Convert(Point2d point) =>
            new(view.Origin.X / plan.Scale + point.X, view.Origin.Y / plan.Scale + point.Y);
        var expectedExtents = ExpectedModelExtents(plan, view, entity);
        var expectedGeometry = ExpectedNativeGeometry(plan, view, entity);
        switch (entity.Type)
        {
            case "line":
                AddLine(model, transaction, Convert(entity.Start), Convert(entity.End), entity.Layer, trackedEntities,
                    new EntityTrackingSeed(PlanEntityId: entity.Id, ExpectedExtents: expectedExtents, ExpectedMeasurement: null, FeatureId: featureId, Role: "part_geometry"));
                break;
            case "polyline":
                using (var polyline = new Polyline())
                {
                    // Every vertex gets zero bulge and zero width, so all segments are straight.
                    for (var index = 0; index < entity.Points.Length; index++)
                    {
                        var point = Convert(entity.Points[index]);
                        polyline.AddVertexAt(index, point, 0, 0, 0);
                    }
                    polyline.Closed = entity.Closed;
                    polyline.Layer = entity.Layer;
                    Append(model, transaction, polyline, trackedEntities,
                        new EntityTrackingSeed(ExpectedGeometry: expectedGeometry, ExpectedClosed: entity.Closed, PlanEntityId: entity.Id, ExpectedExtents: expectedExtents, ExpectedMeasurement: null, FeatureId: featureId, Role: "part_geometry"));
                }
                break;
            case "circle":
                using (var circle = new Circle(ToPoint3d(Convert(entity.Center)), Vector3d.ZAxis, entity.Radius))
                {
                    circle.Layer = entity.Layer;
                    Append(model, transaction, circle, trackedEntities,
                        new EntityTrackingSeed(ExpectedGeometry: expectedGeometry, PlanEntityId: entity.Id, ExpectedExtents: expectedExtents, ExpectedMeasurement: null, FeatureId: featureId, Role: "part_geometry"));
                }
                break;
            case "arc":
                var start = DegreesToRadians(entity.StartAngle);
                var end = DegreesToRadians(entity.EndAngle);
                if (end < start) end += Math.PI * 2;
                using (var arc = new Arc(ToPoint3d(Convert(entity.Center)), entity.Radius, start, end))
                {
                    arc.Layer = entity.Layer;
                    Append(model, transaction, arc, trackedEntities,
                        new EntityTrackingSeed(ExpectedGeometry: expectedGeometry, PlanEntityId: entity.Id, ExpectedExtents: expectedExtents, ExpectedMeasurement: null, FeatureId: featureId, Role: "part_geometry"));
                }
                break;
            case "text":
                AddText(model, transaction, entity.Content, Convert(entity.Start), entity.Height, entity.Rotation, entity.Layer, trackedEntities,
                    new EntityTrackingSeed(PlanEntityId: entity.Id, FeatureId: featureId, Role: AnnotationLayer, ExpectedExtents: null, ExpectedMeasurement: null));
                break;
            case "dimension":
                AddDimension(model, transaction, database, plan, view, entity, featureId, trackedEntities, nativeDimensions);
                break;
        }
    }

    /// <summary>
    /// Builds the native dimension for the entity's kind with the same origin / scale mapping, then
    /// applies database defaults, the current dimension style, the precision and the text position.
    /// Its ObjectId is queued with the expected value for ValidateNativeDimensionMeasurements.
    /// </summary>
    private static void AddDimension(
        BlockTableRecord model,
        Transaction transaction,
        Database database,
        DrawingPlan plan,
        DrawingView view,
        DrawingEntity entity,
        string featureId,
        List<TrackedNativeEntity> trackedEntities,
        List<NativeDimensionExpectation> nativeDimensions)
    {
        Point3d Point(Point2d source)
        {
            return ToPoint3d(
                new Point2d(view.Origin.X / plan.Scale + source.X, view.Origin.Y / plan.Scale + source.Y));
        }

        Dimension dimension;
        if (entity.DimensionKind == "linear")
        {
            var first = Point(entity.Start);
            var second = Point(entity.End);
            // The rotation equals the direction from start to end, so the dimension measures the
            // straight distance that ParseEntity already matched to the value.
            dimension = new RotatedDimension(
                Math.Atan2(second.Y - first.Y, second.X - first.X),
                first,
                second,
                Point(entity.TextPosition),
                "",
                database.Dimstyle);
        }
        else if (entity.DimensionKind == "diameter")
        {
            var rim = Point(entity.End);
            var center = Point(entity.Center);
            // The opposite rim point is the given point reflected through the center: center (5,5)
            // and point (10,5) give (0,5).
            var opposite = new Point3d(center.X * 2.0 - rim.X, center.Y * 2.0 - rim.Y, 0.0);
            // The leader length is the distance from the text position to the center.
            dimension = new DiametricDimension(rim, opposite, Point(entity.TextPosition).DistanceTo(center), "", database.Dimstyle);
        }
        else
        {
            var center = Point(entity.Center);
            var rim = Point(entity.End);
            dimension = new RadialDimension(center, rim, Point(entity.TextPosition).DistanceTo(center), "", database.Dimstyle);
        }

        using (dimension)
        {
            // SetDatabaseDefaults runs first, so the layer, style, precision and text position
            // assigned after it replace the defaults.
            dimension.SetDatabaseDefaults(database);
            dimension.Layer = entity.Layer;
            dimension.DimensionStyle = database.Dimstyle;
            dimension.Dimdec = entity.Precision;
            dimension.TextPosition = Point(entity.TextPosition);
            Append(
                model,
                transaction,
                dimension,
                trackedEntities,
                new EntityTrackingSeed(
                    PlanEntityId: entity.Id,
                    FeatureId: featureId,
                    Role: "dimension",
                    ExpectedExtents: null,
                    ExpectedMeasurement: entity.Value));
            // The ObjectId is valid here because Append has already added the dimension to the
            // database.
            nativeDimensions.Add(new NativeDimensionExpectation(
                entity.Id,
                dimension.ObjectId,
                entity.Value));
        }
    }

    /// <summary>
    /// After the Regen, reads each dimension's Measurement and throws
    /// dimension_measurement_mismatch when it is not finite or not Close to the plan value. The
    /// transaction only reads and is not committed.
    /// </summary>
    private static void ValidateNativeDimensionMeasurements(
        Database database,
        IReadOnlyList<NativeDimensionExpectation> expectedDimensions)
    {
        using var transaction = database.TransactionManager.StartTransaction();
        foreach (var expected in expectedDimensions)
        {
            var dimension = (Dimension)transaction.GetObject(
                expected.ObjectId, OpenMode.ForRead);
            var measured = dimension.Measurement;
            if (!double.IsFinite(measured)
                || !Close(measured, expected.ExpectedMillimeters))
            {
                throw new PlanValidationException(
                    "dimension_measurement_mismatch",
                    "AutoCAD measured a native dimension that does not match entity " + expected.EntityId + ".");
            }
        }
    }

    /// <summary>
    /// When tracking, the expected geometry is set to the endpoints as passed in: paper coordinates
    /// for frame and title lines, model coordinates for plan lines.
    /// </summary>
    private static void AddLine(
        BlockTableRecord space,
        Transaction transaction,
        Point2d start,
        Point2d end,
        string layer,
        List<TrackedNativeEntity> trackedEntities = null,
        EntityTrackingSeed tracking = null)
    {
        using var line = new Line(ToPoint3d(start), ToPoint3d(end));
        line.Layer = layer;
        if (tracking is not null)
        {
            tracking = tracking with
            {
                ExpectedGeometry = [start.X, start.Y, end.X, end.Y],
            };
        }
        Append(space, transaction, line, trackedEntities, tracking);
    }

    private static void AddText(
        BlockTableRecord space,
        Transaction transaction,
        string content,
        Point2d position,
        double height,
        double rotationDegrees,
        string layer,
        List<TrackedNativeEntity> trackedEntities = null,
        EntityTrackingSeed tracking = null)
    {
        // The rotation arrives in degrees and is converted to radians here.
        using var text = new DBText
        {
            Position = ToPoint3d(position),
            Height = height,
            Rotation = DegreesToRadians(rotationDegrees),
            TextString = content,
        };
        text.Layer = layer;
        Append(space, transaction, text, trackedEntities, tracking);
    }

    /// <summary>
    /// Appends the entity to the block and registers it with the transaction. When both a list and
    /// a seed are given, it records the native handle, type name and layer together with the
    /// expected values; the handle is read after the append, once the entity belongs to the
    /// database.
    /// </summary>
    private static void Append(
        BlockTableRecord space,
        Transaction transaction,
        Entity entity,
        List<TrackedNativeEntity> trackedEntities = null,
        EntityTrackingSeed tracking = null)
    {
        space.AppendEntity(entity);
        transaction.AddNewlyCreatedDBObject(entity, true);
        if (trackedEntities is not null && tracking is not null)
        {
            trackedEntities.Add(new TrackedNativeEntity(
                entity.Handle.ToString(),
                tracking.PlanEntityId,
                tracking.FeatureId,
                tracking.Role,
                entity.GetType().Name,
                entity.Layer,
                tracking.ExpectedGeometry,
                tracking.ExpectedClosed,
                tracking.ExpectedExtents,
                tracking.ExpectedMeasurement));
        }
    }

    /// <summary>
    /// Refuses to start while AutoCAD is already plotting. Copies the layout's settings into
    /// override settings and lets SheetLayoutBuilder set the exact paper. Validation runs with
    /// media matching disabled, so no substitute paper size is chosen. It then runs one page
    /// through the publish engine and checks that a non-empty file appeared.
    /// </summary>
    private static void PlotLayout(
        Document document,
        ObjectId layoutId,
        DrawingPlan plan,
        string outputPath)
    {
        if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
            throw new InvalidOperationException("AutoCAD is already plotting.");
        using var settings = new PlotSettings(false);
        using (var transaction = document.Database.TransactionManager.StartOpenCloseTransaction())
        {
            var layout = (Layout)transaction.GetObject(layoutId, OpenMode.ForRead);
            settings.CopyFrom(layout);
        }
        _ = PlotSettingsValidator.Current;
        SheetLayoutBuilder.ConfigureExactLayoutMedia(
            settings,
            PaperName(plan.Sheet, plan.Orientation));
        var plotInfo = new PlotInfo { Layout = layoutId, OverrideSettings = settings };
        var validator = new PlotInfoValidator
        {
            MediaMatchingPolicy = MatchingPolicy.MatchDisabled,
        };
        try
        {
            validator.Validate(plotInfo);
        }
        catch (Exception)
        {
            // Any validator exception becomes a PlotConfigurationException. CreateDrawing reports
            // its message in the PDF file check.
            throw new PlotConfigurationException(
                "AutoCAD rejected the exact sheet media or 1:1 layout plot settings.");
        }
        using var engine = PlotFactory.CreatePublishEngine();
        engine.BeginPlot(null, null);
        try
        {
            // Plots a single copy to the file at outputPath.
            engine.BeginDocument(plotInfo, document.Name, null, 1, true, outputPath);
            engine.BeginPage(new PlotPageInfo(), plotInfo, true, null);
            engine.BeginGenerateGraphics(null);
            engine.EndGenerateGraphics(null);
            engine.EndPage(null);
            engine.EndDocument(null);
        }
        finally
        {
            // Always close the active engine, including after a per-page
            // failure, so AutoCAD never retains ProcessPlotState=InPlot.
            engine.EndPlot(null);
        }
        if (!File.Exists(outputPath) || new FileInfo(outputPath).Length == 0)
            throw new IOException("AutoCAD did not produce the requested PDF file.");
    }

    /// <summary>
    /// Example: A3 landscape gives ISO_A3_(420.00_x_297.00_MM). The same name feeds layout
    /// creation, the plot media and the readback expectation.
    /// </summary>
    private static string PaperName(string sheet, string orientation)
    {
        var dimension = SheetDimensions[sheet];
        var width = orientation == "landscape" ? Math.Max(dimension.Width, dimension.Height) : Math.Min(dimension.Width, dimension.Height);
        var height = orientation == "landscape" ? Math.Min(dimension.Width, dimension.Height) : Math.Max(dimension.Width, dimension.Height);
        return "ISO_" + sheet + "_(" + width.ToString("F2", CultureInfo.InvariantCulture) + "_x_" + height.ToString("F2", CultureInfo.InvariantCulture) + "_MM)";
    }

    /// <summary>
    /// Splits on the colon: "1:2.5" gives 1 / 2.5 = 0.4, so a paper length is 0.4 times the model
    /// length.
    /// </summary>
    private static double ParseScale(string text)
    {
        var pieces = text.Split(':');
        if (pieces.Length != 2
            || !double.TryParse(pieces[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var paper)
            || !double.TryParse(pieces[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var model)
            || paper <= 0 || model <= 0)
            throw new PlanValidationException("invalid_plan", "The drawing scale is invalid.");
        return paper / model;
    }

    /// <summary>
    /// A point must be exactly two finite numbers, each within ±CoordinateLimit.
    /// </summary>
    private static Point2d ReadPoint(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() != 2)
            throw new PlanValidationException("invalid_plan", "A drawing point is invalid.");
        var values = element.EnumerateArray().Select(Finite).ToArray();
        if (values.Any(value => Math.Abs(value) > CoordinateLimit))
            throw new PlanValidationException("invalid_plan", "A drawing coordinate exceeds the supported range.");
        return new Point2d(values[0], values[1]);
    }

    private static double Positive(JsonElement value)
    {
        var number = Finite(value);
        if (number <= 0 || number > CoordinateLimit)
            throw new PlanValidationException("invalid_plan", "A drawing size is outside the supported range.");
        return number;
    }

    /// <summary>
    /// Non-numbers, unparseable values and infinities all raise invalid_plan, even when the caller
    /// is checking facts.
    /// </summary>
    private static double Finite(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number))
            throw new PlanValidationException("invalid_plan", "The drawing plan contains a non-finite number.");
        return number;
    }

    private static string GetString(JsonElement element, string name)
    {
        var value = element.GetProperty(name);
        if (value.ValueKind != JsonValueKind.String)
            throw new PlanValidationException("invalid_plan", "The drawing plan contains an invalid string field.");
        return value.GetString() ?? "";
    }

    private static double Distance(Point2d first, Point2d second) => first.GetDistanceTo(second);

    private static double DegreesToRadians(double degrees) => degrees * Math.PI / 180.0;

    private static Point3d ToPoint3d(Point2d point) => new(point.X, point.Y, 0);

    private static void InvalidGeometry(string id) =>
        throw new PlanValidationException("invalid_plan", "Drawing entity " + id + " is degenerate or inconsistent.");

    /// <summary>
    /// Result of ValidateRequest. FeatureIds maps each plan entity ID to its bound feature ID.
    /// </summary>
    private sealed record ValidatedRequest(
        string JobId,
        string OutputRoot,
        string OutputDir,
        bool ExportPdf,
        string DwgPath,
        string PdfPath,
        DrawingPlan Plan,
        IReadOnlyDictionary<string, string> FeatureIds);

    /// <summary>
    /// The per-fact data that ValidateBindings needs; NumericValue is null for text facts.
    /// </summary>
    private sealed record FactSnapshot(
        string Unit,
        string Status,
        double? NumericValue);

    /// <summary>
    /// Links a native dimension's ObjectId to the plan entity and the value it must measure.
    /// </summary>
    private sealed record NativeDimensionExpectation(
        string EntityId,
        ObjectId ObjectId,
        double ExpectedMillimeters);

    /// <summary>
    /// Expected values attached to a created entity. A null PlanEntityId marks generated frame,
    /// title-block and viewport content, and AddLine fills ExpectedGeometry itself.
    /// </summary>
    private sealed record EntityTrackingSeed(
        string PlanEntityId,
        string FeatureId,
        string Role,
        double[] ExpectedExtents,
        double? ExpectedMeasurement,
        double[] ExpectedGeometry = null,
        bool? ExpectedClosed = null);

    private sealed record DrawingView(string Id, string Type, Point2d Origin);

    /// <summary>
    /// Width and Height are the oriented sheet size in millimetres, and Scale is paper units per
    /// model unit.
    /// </summary>
    private sealed record DrawingPlan(
        string Sheet,
        string Orientation,
        string Projection,
        double Scale,
        double Width,
        double Height,
        Dictionary<string, DrawingView> Views,
        List<DrawingEntity> Entities,
        Dictionary<string, string> TitleBlock);

    /// <summary>
    /// One mutable shape for every entity type. Only the fields that belong to its Type are set;
    /// the rest keep their defaults.
    /// </summary>
    private sealed class DrawingEntity(string id, string type, string viewId, string layer)
    {
        public string Id { get; } = id;
        public string Type { get; } = type;
        public string ViewId { get; } = viewId;
        public string Layer { get; } = layer;
        public Point2d Start { get; set; }
        public Point2d End { get; set; }
        public Point2d Center { get; set; }
        public Point2d TextPosition { get; set; }
        public Point2d[] Points { get; set; } = Array.Empty<Point2d>();
        public string Content { get; set; } = "";
        public string DimensionKind { get; set; } = "";
        public bool Closed { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
        public double Height { get; set; }
        public double Rotation { get; set; }
        public double Value { get; set; }
        public int Precision { get; set; }
    }

    /// <summary>
    /// Carries a reply error kind alongside the message. The catch blocks copy both into the failed
    /// DrawingReply.
    /// </summary>
    private sealed class PlanValidationException(string kind, string message) : Exception(message)
    {
        public string Kind { get; } = kind;
    }
}
