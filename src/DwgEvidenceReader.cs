/*
 * Reads a local DWG file inside AutoCAD and turns it into a JSON evidence artifact, optional
 * thumbnail previews, and a manifest that describes them. ExecuteAsync lets only one read run at a
 * time through a static gate. It runs Read inside AutoCAD's command context and races the result
 * against a 120-second timer. Read checks the request and the folder layout on disk, loads the
 * drawing into a side database, and hands it to the nested EvidenceBuilder. The builder walks
 * model space, each layout and nested block definitions, collecting entities, dimensions,
 * viewports and diagnostics. The serialized evidence is size-checked, written atomically under the
 * job's artifacts folder and hashed into the manifest, and any failure becomes a coded failure
 * reply.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace CalbeZa.AutoCAD2025;

/// <summary>
/// Every member is static except the nested builder, and the read gate is the only mutable state
/// shared between calls.
/// </summary>
internal sealed class DwgEvidenceReader
{
    /// <summary>
    /// A request must match this value and ProtocolVersion exactly, otherwise ValidateInput rejects
    /// it as contract_mismatch.
    /// </summary>
    internal const int ReadContractVersion = 1;
    const int ProtocolVersion = 2;
    /// <summary>
    /// Written into both the evidence JSON and the manifest, so each artifact names the extractor
    /// that produced it.
    /// </summary>
    const string ExtractorVersion = "calbeza-dwg-native-v1";
    /// <summary>
    /// 20 MiB, which is 20,971,520 bytes; a source must be between 1 byte and this size inclusive.
    /// </summary>
    const int MaxSourceBytes = 20 * 1024 * 1024;
    /// <summary>
    /// 16 MiB, applied to the serialized UTF-8 evidence; ReadEntity also uses it as a character cap
    /// on text fields.
    /// </summary>
    const int MaxEvidenceBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Counts entities and dimensions together. EnsureCount throws once the combined total reaches
    /// 10,000, so the limit aborts the whole read rather than truncating it.
    /// </summary>
    const int MaxEntities = 10000;
    /// <summary>
    /// Traversal starts at depth 0 for each space, and a reference found at depth 16 throws.
    /// Sixteen levels of nested definitions are read, and a seventeenth fails the read with
    /// budget_exceeded.
    /// </summary>
    const int MaxBlockDepth = 16;
    /// <summary>
    /// 256 KiB per page, used by PageCount to report manifest page counts.
    /// </summary>
    const int PageBytes = 262144;
    const int MaxPreviews = 8;
    /// <summary>
    /// Allows 1 to 64 ASCII letters, digits, underscores or hyphens. The job id is later compared
    /// with a folder name, so it cannot contain separators or dots.
    /// </summary>
    static readonly Regex JobIdPattern = new("^[A-Za-z0-9_-]{1,64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Accepts lowercase hex only, so an uppercase digest is rejected here even though it would
    /// otherwise match the lowercase hash computed from the file.
    /// </summary>
    static readonly Regex Sha256Pattern = new("^[0-9a-f]{64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A single process-wide slot. ExecuteAsync takes it without waiting and releases it only when
    /// AutoCAD's command task ends, not when the timeout reply is sent.
    /// </summary>
    static readonly SemaphoreSlim ReadGate = new(1, 1);
    static readonly JsonSerializerOptions EvidenceJsonOptions = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        MaxDepth = 32,
        WriteIndented = false
    };

    /// <summary>
    /// Returns a reply on every path instead of throwing. It takes the gate, schedules Read in
    /// AutoCAD's command context, wires a continuation that releases the gate, and returns
    /// whichever comes first: the read result or the 120-second timeout.
    /// </summary>
    public static async Task<DwgReadReply> ExecuteAsync(DwgReadRequest request)
    {
        // A zero timeout makes a second caller fail at once with read_in_progress instead of
        // queuing behind the running extraction.
        if (!await ReadGate.WaitAsync(0).ConfigureAwait(false))
            return DwgReadReply.Failure("read_in_progress", "A local DWG extraction is still running.", request.JobId);
        // RunContinuationsAsynchronously keeps the awaiting caller's code from running on
        // AutoCAD's command thread at the moment that thread calls TrySetResult.
        var completion = new TaskCompletionSource<DwgReadReply>(TaskCreationOptions.RunContinuationsAsynchronously);
        Task commandTask;
        try
        {
            // Task.Run moves the ExecuteInCommandContextAsync call onto a pool thread. The
            // delegate passed to it is where Read actually runs and touches the database.
            commandTask = Task.Run(async () =>
            {
                await Core.Application.DocumentManager.ExecuteInCommandContextAsync(_ =>
                {
                    // TrySetResult is used everywhere, so the first result wins (success, the
                    // inner catch, or the continuation's fallback) and later attempts are ignored.
                    try { completion.TrySetResult(Read(request)); }
                    catch (Exception) { completion.TrySetResult(DwgReadReply.Failure("read_failed", "AutoCAD could not safely read the local DWG source.", request.JobId)); }
                    return Task.CompletedTask;
                }, null);
            });
        }
        catch (Exception)
        {
            // The gate is released here because no command task was created, so the continuation
            // that normally releases it will never run.
            ReadGate.Release();
            return DwgReadReply.Failure("read_failed", "AutoCAD could not start the local DWG read.", request.JobId);
        }
        // Runs whether the command task succeeds, faults or is cancelled. It adds a failure only
        // if nothing set a result, then frees the gate, so the gate stays held until AutoCAD
        // really finishes.
        commandTask.ContinueWith(task =>
        {
            if (task.IsFaulted || task.IsCanceled) completion.TrySetResult(DwgReadReply.Failure("read_failed", "AutoCAD could not finish the local DWG read.", request.JobId));
            ReadGate.Release();
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        var timeout = Task.Delay(TimeSpan.FromSeconds(120));
        // If the timer wins, the caller gets read_timeout_unknown while the gate is still taken.
        // Later calls then see read_in_progress until the native read ends.
        if (await Task.WhenAny(completion.Task, timeout).ConfigureAwait(false) != completion.Task)
            return DwgReadReply.Failure("read_timeout_unknown", "The AutoCAD DWG read exceeded 120 seconds; its native operation may still be running.", request.JobId);
        // The completion task has already finished at this point, so awaiting it only unwraps the
        // reply.
        return await completion.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Runs synchronously where AutoCAD database calls are allowed. The steps are: validate, load,
    /// collect evidence in a transaction, prepare the artifact folder, export previews, serialize,
    /// size-check, write, and build the manifest. Each exception type maps to a failure code.
    /// </summary>
    internal static DwgReadReply Read(DwgReadRequest request)
    {
        // Captured before validation, so failure replies echo whatever id the caller sent, even
        // one that ValidateInput later rejects.
        string? jobId = request?.JobId;
        try
        {
            if (request is null) return DwgReadReply.Failure("invalid_request", "The local DWG read request is missing.", null);
            var input = ValidateInput(request);
            // A side database with no default drawing and no document attached, disposed when Read
            // returns.
            using var database = new Database(false, true);
            // The drawing is opened for read with all sharing allowed, codepage conversion enabled
            // and an empty password.
            database.ReadDwgFile(input.SourcePath, FileOpenMode.OpenForReadAndAllShare, true, "");
            // CloseInput(true) loads all objects into memory and closes the file, so the source is
            // no longer held open during extraction.
            database.CloseInput(true);
            // The builder records a units_unknown warning at construction if the drawing's
            // insertion units have no millimetre factor.
            var builder = new EvidenceBuilder(database.Insunits, input.SourceSha256);
            // An open-close transaction is used only for reading. Committing it afterwards changes
            // nothing in the drawing.
            using (var transaction = database.TransactionManager.StartOpenCloseTransaction())
            {
                builder.ReadDatabase(database, transaction);
                transaction.Commit();
            }
            var artifactRoot = Path.Combine(input.JobRoot, "artifacts", "dwg_source");
            // Confirms the artifact folder lies inside the job root, creates it, and rejects
            // reparse points on its path before anything is written there.
            EnsureDirectorySafe(input.JobRoot, artifactRoot);
            IReadOnlyList<PreviewArtifact> previews;
            try
            {
                // Asks for a single preview with id preview-0001. An empty result means the
                // drawing had no readable thumbnail and is recorded only as a warning, which
                // leaves Complete untouched.
                previews = DwgPreviewExporter.Export(database, artifactRoot,
                    [new PreviewRequest("preview-0001", null, null)]);
                if (previews.Count == 0)
                    builder.AddDiagnostic("preview_unavailable", "The DWG did not contain a readable native thumbnail.", "warning");
            }
            catch (DwgPreviewException)
            {
                // Only DwgPreviewException is absorbed here; any other exporter failure falls
                // through to the generic read_failed reply.
                previews = [];
                builder.AddDiagnostic("preview_unavailable", "AutoCAD could not export the embedded DWG thumbnail.", "warning");
            }
            // Previews are projected into plain dictionaries, so the evidence carries these six
            // fields and not the local ArtifactPath.
            builder.SetPreviews(previews.Select(item => (object)new Dictionary<string, object?>
            {
                ["id"] = item.Id, ["width"] = item.Width, ["height"] = item.Height,
                ["sha256"] = item.Sha256, ["mime_type"] = item.MimeType, ["artifact_id"] = item.ArtifactId
            }).ToArray());
            var evidence = builder.ToEvidence();
            // The whole document is serialized in memory first, so the 16 MiB check applies to the
            // exact bytes that will be written and hashed.
            byte[] evidenceBytes = JsonSerializer.SerializeToUtf8Bytes(evidence, EvidenceJsonOptions);
            if (evidenceBytes.Length > MaxEvidenceBytes) throw new EvidenceBudgetException("evidence_bytes_exceeded");
            // Replaces any earlier evidence.json through a temporary file, so a reader never sees
            // a half-written file.
            WriteAtomic(Path.Combine(artifactRoot, "evidence.json"), evidenceBytes);
            // Evidence is always the first artifact. Its page count rounds up: 600,000 bytes gives
            // (600,000 + 262,143) / 262,144, which is 3 pages.
            var artifacts = new List<DwgArtifactManifest>
            {
                new("evidence", PageCount(evidenceBytes.Length), builder.Complete, builder.Diagnostics.Cast<object>().ToArray())
            };
            // Preview page counts come from the size of each exported file on disk.
            foreach (var preview in previews)
                artifacts.Add(new DwgArtifactManifest(preview.ArtifactId, PageCount(new FileInfo(preview.ArtifactPath).Length), true, Array.Empty<object>()));
            // The manifest pairs the verified source digest with a lowercase SHA-256 of the exact
            // evidence bytes, so consumers can check evidence.json against it.
            var manifest = new DwgReadManifest(
                input.SourceSha256,
                ExtractorVersion,
                Convert.ToHexString(SHA256.HashData(evidenceBytes)).ToLowerInvariant(),
                input.SourceSize,
                artifacts,
                Array.Empty<object>(),
                builder.Complete,
                builder.Diagnostics.Cast<object>().ToArray());
            // The reply reports success even when the builder is incomplete; completeness and
            // diagnostics travel inside the manifest.
            return new DwgReadReply(jobId, true, manifest, null, null);
        }
        catch (EvidenceBudgetException ex)
        {
            // Budget exceptions carry short codes such as entity_count_exceeded or
            // block_depth_exceeded, which are appended to the message.
            return DwgReadReply.Failure("budget_exceeded", "The DWG source exceeds the native extraction budget: " + ex.Message, jobId);
        }
        catch (DwgInputException ex)
        {
            // Keeps the specific input failure code chosen by ValidateInput or
            // EnsureDirectorySafe.
            return DwgReadReply.Failure(ex.Kind, ex.Message, jobId);
        }
        catch (JsonException)
        {
            return DwgReadReply.Failure("evidence_serialization_failed", "The DWG evidence could not be safely serialized.", jobId);
        }
        catch (Exception)
        {
            return DwgReadReply.Failure("read_failed", "AutoCAD could not safely read the local DWG source.", jobId);
        }
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure decides the reply code. SourceRoot must
    /// resolve to a folder named inputs whose parent is named after the job id. The file read is
    /// always inputs/source.dwg, and the job root returned is that parent folder.
    /// </summary>
    private static ValidatedInput ValidateInput(DwgReadRequest request)
    {
        // The null check repeats Read's check so that direct callers of this method are covered
        // too.
        if (request is null || request.ProtocolVersion != ProtocolVersion ||
            request.DwgReadContractVersion != ReadContractVersion || request.Operation != "read_source")
            throw new DwgInputException("contract_mismatch", "The local DWG read contract is not supported.");
        if (string.IsNullOrWhiteSpace(request.JobId) || !JobIdPattern.IsMatch(request.JobId))
            throw new DwgInputException("invalid_job", "The local source task identifier is invalid.");
        // The ?? "" turns a missing digest into a pattern failure instead of a null argument
        // exception.
        if (!Sha256Pattern.IsMatch(request.SourceSha256 ?? ""))
            throw new DwgInputException("invalid_source_hash", "The local source digest is invalid.");
        if (string.IsNullOrWhiteSpace(request.SourceRoot))
            throw new DwgInputException("invalid_source_path", "The local DWG input folder is invalid.");
        string inputDirectory;
        // GetFullPath resolves relative segments such as "..", and malformed paths that make it
        // throw become invalid_source_path.
        try { inputDirectory = Path.GetFullPath(request.SourceRoot); }
        catch (Exception) { throw new DwgInputException("invalid_source_path", "The local DWG input folder is invalid."); }
        // Every existing component from the drive root down is checked for a reparse point before
        // the folder is used at all.
        RejectReparseComponents(inputDirectory);
        var directory = new DirectoryInfo(inputDirectory);
        var jobDirectory = directory.Parent;
        // Names compare case-insensitively, so a SourceRoot of C:\jobs\Abc_1\Inputs passes for job
        // id abc_1.
        if (!directory.Exists || jobDirectory is null || !string.Equals(directory.Name, "inputs", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(jobDirectory.Name, request.JobId, StringComparison.OrdinalIgnoreCase))
            throw new DwgInputException("invalid_source_path", "The DWG input folder must be the task's local inputs directory.");
        // The file name is fixed, so the request chooses only the folder and never the file read.
        var sourcePath = Path.Combine(directory.FullName, "source.dwg");
        // A link or junction at the file itself is reported as source_missing, just like an absent
        // file.
        if (!File.Exists(sourcePath) || (File.GetAttributes(sourcePath) & FileAttributes.ReparsePoint) != 0)
            throw new DwgInputException("source_missing", "The committed local DWG source is unavailable.");
        var source = new FileInfo(sourcePath);
        // Rejects an empty file and anything larger than 20,971,520 bytes.
        if (source.Length is < 1 or > MaxSourceBytes)
            throw new DwgInputException("source_size_invalid", "The local DWG source exceeds its allowed size.");
        if (!string.Equals(source.Extension, ".dwg", StringComparison.OrdinalIgnoreCase))
            throw new DwgInputException("invalid_source_path", "The committed source file is not a DWG.");
        var jobRoot = jobDirectory.FullName;
        // Relative to itself the job root is ".", so the containment test passes, and the call
        // only re-checks the root's path for reparse points.
        EnsureDirectorySafe(jobRoot, jobRoot);
        // The digest computed from disk, not the one in the request, is passed on and later
        // written into the evidence and manifest.
        var actualSha = HashFile(sourcePath);
        if (!FixedDigestEquals(actualSha, request.SourceSha256))
            throw new DwgInputException("source_hash_mismatch", "The local DWG source digest does not match the committed upload.");
        return new ValidatedInput(sourcePath, jobRoot, actualSha, source.Length);
    }

    /// <summary>
    /// Uses a 1 MiB buffer with a sequential-scan hint. FileShare.Read allows other readers but
    /// blocks writers while hashing.
    /// </summary>
    private static string HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, FileOptions.SequentialScan);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Returns false for null or for a length mismatch. Otherwise the ASCII bytes are compared in
    /// time that does not depend on where they first differ.
    /// </summary>
    private static bool FixedDigestEquals(string first, string second) =>
        second is not null && first.Length == second.Length &&
        CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(first), Encoding.ASCII.GetBytes(second));

    /// <summary>
    /// Ceiling division with a minimum of one page: 0 bytes gives 1 and 262,145 bytes gives 2. The
    /// checked cast throws on overflow, which Read reports as read_failed.
    /// </summary>
    private static int PageCount(long size) => Math.Max(1, checked((int)((size + PageBytes - 1) / PageBytes)));

    /// <summary>
    /// Requires candidate to resolve inside root, then creates it and rejects reparse points on its
    /// full path.
    /// </summary>
    private static void EnsureDirectorySafe(string root, string candidate)
    {
        string fullRoot = Path.GetFullPath(root);
        string fullCandidate = Path.GetFullPath(candidate);
        string relative = Path.GetRelativePath(fullRoot, fullCandidate);
        // A rooted result means another drive, and ".." or a leading "..\" means outside root.
        // C:\jobs\b against root C:\jobs\a gives "..\b" and is rejected, while a child named "..x"
        // is allowed.
        if (Path.IsPathRooted(relative) || relative == ".." ||
            relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
            throw new DwgInputException("invalid_artifact_path", "The DWG artifacts must remain inside the task folder.");
        // The folder is created before the reparse walk, so components the walk inspects all
        // exist.
        Directory.CreateDirectory(fullCandidate);
        RejectReparseComponents(fullCandidate);
    }

    /// <summary>
    /// Walks the path one component at a time from its root and fails on the first existing file or
    /// folder marked as a reparse point.
    /// </summary>
    private static void RejectReparseComponents(string path)
    {
        string fullPath = Path.GetFullPath(path);
        string? root = Path.GetPathRoot(fullPath);
        if (string.IsNullOrEmpty(root))
            throw new DwgInputException("invalid_source_path", "The local source path is invalid.");
        string current = root;
        // GetFullPath has normalized the separators, so splitting on DirectorySeparatorChar yields
        // each component; prefixes that do not exist are skipped.
        foreach (string part in fullPath[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, part);
            if ((Directory.Exists(current) || File.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new DwgInputException("invalid_source_path", "The local source path cannot traverse a reparse point.");
        }
    }

    /// <summary>
    /// Writes to a uniquely named sibling file, flushes it to disk, then moves it over the target.
    /// </summary>
    internal static void WriteAtomic(string path, byte[] data)
    {
        // Refuses to replace a target that is itself a reparse point.
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new DwgInputException("invalid_artifact_path", "A source artifact path is a reparse point.");
        // The temporary file sits beside the target, so the final move is a rename inside the same
        // folder.
        string temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew fails rather than reuse an existing file, and FileShare.None keeps others
            // out while the data is written.
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(data);
                // Flush(true) pushes the data through OS buffers to disk before the rename makes
                // it visible.
                stream.Flush(true);
            }
            File.Move(temporaryPath, path, true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists, so this deletes only a
            // file left behind by a failed write or move.
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    private sealed record ValidatedInput(string SourcePath, string JobRoot, string SourceSha256, long SourceSize);

    /// <summary>
    /// Collects one drawing's evidence in memory for a single Read call. Traversal appends to the
    /// lists, and _complete only ever turns false, when an error or critical diagnostic is added.
    /// ToEvidence then assembles the lists into one dictionary graph for the serializer.
    /// </summary>
    private sealed class EvidenceBuilder
    {
        readonly string _sourceSha256;
        readonly List<object> _spaces = [];
        readonly List<object> _layouts = [];
        readonly List<object> _entities = [];
        readonly List<object> _dimensions = [];
        readonly List<object> _diagnostics = [];
        readonly string _unitsName;
        readonly UnitsValue _units;
        /// <summary>
        /// Millimetres per drawing unit, or null when the units are unsupported. When null, every
        /// geometry_mm and measurement_mm value is null.
        /// </summary>
        readonly double? _toMillimeters;
        object[] _previews = Array.Empty<object>();
        bool _complete = true;

        public EvidenceBuilder(UnitsValue units, string sourceSha256)
        {
            _sourceSha256 = sourceSha256;
            _units = units;
            _unitsName = units.ToString();
            _toMillimeters = UnitScale(units);
            // Recorded as a warning, so unknown units do not clear _complete.
            if (_toMillimeters is null) AddDiagnostic("units_unknown", "The DWG insertion units are undefined or unsupported; no millimetres were assumed.", "warning");
        }

        public bool Complete => _complete;
        public IReadOnlyList<object> Diagnostics => _diagnostics;

        /// <summary>
        /// Model space is traversed first under the id "model". The model layout then reuses that
        /// id without a second traversal, so model entities appear once. Each paper layout adds a
        /// "layout:&lt;name&gt;" space and its own traversal, with fresh transforms, path, cycle
        /// set and depth.
        /// </summary>
        public void ReadDatabase(Database database, Transaction transaction)
        {
            _spaces.Add(new Dictionary<string, object?> { ["id"] = "model", ["kind"] = "model", ["name"] = "Model" });
            var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)transaction.GetObject(blockTable[BlockTableRecord.ModelSpace], OpenMode.ForRead);
            ReadBlockRecord(database, transaction, modelSpace, "model", Array.Empty<Matrix3d>(), Array.Empty<string>(),
                new HashSet<ObjectId>(), 0);
            var layoutDictionary = (DBDictionary)transaction.GetObject(database.LayoutDictionaryId, OpenMode.ForRead);
            foreach (DBDictionaryEntry entry in layoutDictionary)
            {
                var layout = (Layout)transaction.GetObject(entry.Value, OpenMode.ForRead);
                bool model = layout.ModelType;
                string spaceId = model ? "model" : "layout:" + layout.LayoutName;
                if (!model) _spaces.Add(new Dictionary<string, object?> { ["id"] = spaceId, ["kind"] = "paper", ["name"] = layout.LayoutName });
                var paper = (BlockTableRecord)transaction.GetObject(layout.BlockTableRecordId, OpenMode.ForRead);
                // Viewports are read only for paper layouts. ReadBlockRecord skips Viewport
                // entities, so viewports appear only in the layout records.
                IReadOnlyList<object> viewports = model ? Array.Empty<object>() : ReadViewports(transaction, paper);
                _layouts.Add(new Dictionary<string, object?> { ["id"] = layout.LayoutName, ["name"] = layout.LayoutName,
                    ["space_ids"] = new[] { spaceId }, ["viewports"] = viewports });
                if (!model) ReadBlockRecord(database, transaction, paper, spaceId, Array.Empty<Matrix3d>(), Array.Empty<string>(),
                    new HashSet<ObjectId>(), 0);
            }
        }

        /// <summary>
        /// Codes are cut to 128 characters and messages to 4,096. Only the severities "error" and
        /// "critical" clear _complete; "warning" or any other string leaves it as is.
        /// </summary>
        public void AddDiagnostic(string code, string message, string severity = "error", IReadOnlyList<string>? entityRefs = null)
        {
            _diagnostics.Add(new Dictionary<string, object?> { ["code"] = Bound(code, 128), ["message"] = Bound(message, 4096), ["severity"] = severity,
                ["entity_refs"] = entityRefs?.ToArray() ?? Array.Empty<string>() });
            if (severity is "error" or "critical") _complete = false;
        }

        public void SetPreviews(object[] previews) => _previews = previews;

        /// <summary>
        /// Returns the live lists rather than copies, so the result must be serialized before the
        /// builder changes again. Undefined units give kind "unitless", supported units give the
        /// lowercase enum name (for example "inches" with to_mm 25.4), and anything else gives
        /// "unknown".
        /// </summary>
        public object ToEvidence()
        {
            var units = new Dictionary<string, object?>
            {
                ["kind"] = _units == UnitsValue.Undefined ? "unitless" : _toMillimeters is null ? "unknown" : _unitsName.ToLowerInvariant(),
                ["insunits"] = _unitsName,
                ["to_mm"] = _toMillimeters
            };
            return new Dictionary<string, object?>
            {
                ["schema"] = "dwg_evidence_v1", ["source_sha256"] = _sourceSha256, ["extractor_version"] = ExtractorVersion,
                ["units"] = units, ["spaces"] = _spaces, ["layouts"] = _layouts, ["entities"] = _entities,
                ["dimensions"] = _dimensions, ["previews"] = _previews, ["diagnostics"] = _diagnostics, ["complete"] = _complete
            };
        }

        /// <summary>
        /// Recursive walk of one block record. The recursion set holds only the definitions on the
        /// current path and is emptied in finally, so a block inserted many times side by side is
        /// read each time. Only a definition that reappears among its own ancestors counts as a
        /// cycle.
        /// </summary>
        void ReadBlockRecord(Database database, Transaction transaction, BlockTableRecord record, string spaceId,
            IReadOnlyList<Matrix3d> transforms, IReadOnlyList<string> blockPath, HashSet<ObjectId> recursion, int depth)
        {
            // A cycle becomes an error diagnostic and this branch is skipped, without an
            // exception.
            if (!recursion.Add(record.ObjectId))
            {
                AddDiagnostic("block_cycle", "A cyclic block reference prevented complete extraction.", "error");
                return;
            }
            try
            {
                foreach (ObjectId id in record)
                {
                    // Non-entities and erased entities are skipped. Dimensions go to their own
                    // list, and viewports are left to ReadViewports.
                    if (transaction.GetObject(id, OpenMode.ForRead, false) is not Entity entity || entity.IsErased) continue;
                    if (entity is Dimension dimension) AddDimension(dimension, transforms, blockPath, spaceId);
                    else if (entity is Viewport) continue;
                    else
                    {
                        string entityId = EntityId(entity, blockPath);
                        var evidence = ReadEntity(transaction, entity, transforms, blockPath, spaceId, entityId);
                        // Throws once the shared limit is reached, which aborts the whole read
                        // instead of returning partial evidence.
                        AddBounded(_entities, evidence);
                        // The reference is recorded as an entity first, then its definition is
                        // walked with the reference's transform appended.
                        if (entity is BlockReference reference)
                        {
                            BlockTableRecord definition;
                            // An unreadable definition adds an error diagnostic and skips to the
                            // next entity; the reference stays recorded.
                            try { definition = (BlockTableRecord)transaction.GetObject(reference.BlockTableRecord, OpenMode.ForRead); }
                            catch (Exception) { AddDiagnostic("block_unreadable", "A block definition could not be read.", "error", new[] { entityId }); continue; }
                            // Xref and overlay definitions are not walked, and the resulting error
                            // marks the evidence incomplete.
                            if (definition.IsFromExternalReference || definition.IsFromOverlayReference)
                                AddDiagnostic("unsupported_xref", "External DWG references are not fetched or resolved by this reader.", "error", new[] { entityId });
                            else
                            {
                                if (depth >= MaxBlockDepth) throw new EvidenceBudgetException("block_depth_exceeded");
                                // The innermost transform goes last, and World applies it first.
                                // The path lists reference handles from outermost to innermost.
                                var childTransforms = transforms.Concat(new[] { reference.BlockTransform }).ToArray();
                                var childPath = blockPath.Concat(new[] { reference.Handle.ToString() }).ToArray();
                                ReadBlockRecord(database, transaction, definition, spaceId, childTransforms, childPath, recursion, depth + 1);
                            }
                        }
                    }
                }
            }
            finally { recursion.Remove(record.ObjectId); }
        }

        /// <summary>
        /// Builds one entity record. Type is the runtime .NET class name, and transform is the
        /// combined block transform. A geometry diagnostic both annotates the record and adds an
        /// error that clears Complete.
        /// </summary>
        Dictionary<string, object?> ReadEntity(Transaction transaction, Entity entity, IReadOnlyList<Matrix3d> transforms,
            IReadOnlyList<string> blockPath, string spaceId, string entityId)
        {
            (object? geometry, object? geometryMm, string? rawText, string? normalizedText, string? diagnostic) data =
                ReadGeometry(entity, transforms);
            var result = new Dictionary<string, object?>
            {
                ["id"] = entityId, ["handle"] = entity.Handle.ToString(), ["block_instance_path"] = blockPath.ToArray(),
                ["space_id"] = spaceId, ["layer"] = Bound(entity.Layer ?? "", 256), ["type"] = entity.GetType().Name,
                ["transform"] = MatrixValues(transforms), ["geometry"] = data.geometry, ["geometry_mm"] = data.geometryMm
            };
            if (data.rawText is not null)
            {
                // Text is capped by character count at the evidence byte limit, and normalized
                // text falls back to the raw text.
                result["raw_text"] = Bound(data.rawText, MaxEvidenceBytes);
                result["normalized_text"] = Bound(data.normalizedText ?? data.rawText, MaxEvidenceBytes);
            }
            // Attributes are read for every block reference, whether or not its definition was
            // walked.
            if (entity is BlockReference reference) result["attributes"] = ReadAttributes(transaction, reference);
            if (data.diagnostic is not null)
            {
                result["diagnostic"] = data.diagnostic;
                AddDiagnostic("unsupported_entity", data.diagnostic, "error", new[] { entityId });
            }
            return result;
        }

        (object? geometry, object? geometryMm, string? rawText, string? normalizedText, string? diagnostic) ReadGeometry(
            Entity entity, IReadOnlyList<Matrix3d> transforms)
        {
            // Returns world-space geometry after applying all block transforms. Millimetre
            // geometry is null when units are unknown or the shape is unsupported, and a non-null
            // diagnostic marks the shape as unsupported. Scale is the uniform block scale, or null
            // when X and Y scale differ.
            double? scale = UniformScale(transforms);
            switch (entity)
            {
                // A line stays a line under any affine transform, so only its endpoints are
                // transformed and no check is needed.
                case Line line:
                    {
                        var start = World(line.StartPoint, transforms);
                        var end = World(line.EndPoint, transforms);
                        return (new Dictionary<string, object?> { ["start"] = Point(start), ["end"] = Point(end) },
                            _toMillimeters is null ? null : new Dictionary<string, object?> { ["start"] = Point(Scale(start, _toMillimeters.Value)), ["end"] = Point(Scale(end, _toMillimeters.Value)) }, null, null, null);
                    }
                // Vertices come out in world coordinates while bulges are copied unchanged. That
                // is only valid if the transform keeps arcs circular and keeps their orientation,
                // which the bulged branch checks.
                case Polyline polyline:
                    var vertices = new List<object>();
                    var verticesMm = new List<object>();
                    // Any vertex with |bulge| above 1e-12 triggers the circularity and orientation
                    // checks below.
                    bool bulged = Enumerable.Range(0, polyline.NumberOfVertices).Any(index => Math.Abs(polyline.GetBulgeAt(index)) > 1e-12);
                    for (int index = 0; index < polyline.NumberOfVertices; index++)
                    {
                        var point = World(polyline.GetPoint3dAt(index), transforms);
                        double bulge = polyline.GetBulgeAt(index);
                        vertices.Add(new Dictionary<string, object?> { ["point"] = Point(point), ["bulge"] = bulge });
                        verticesMm.Add(new Dictionary<string, object?> { ["point"] = _toMillimeters is null ? null : Point(Scale(point, _toMillimeters.Value)), ["bulge"] = bulge });
                    }
                    var polylineGeometry = new Dictionary<string, object?> { ["vertices"] = vertices, ["closed"] = polyline.Closed };
                    if (bulged)
                    {
                        // Builds two perpendicular unit vectors in the polyline's plane from a
                        // seed axis that is not nearly parallel to the normal. For normal Z the
                        // seed is X, so u = Z×X = Y and w = Z×Y = -X.
                        var n = polyline.Normal.GetNormal();
                        var axisSeed = Math.Abs(n.DotProduct(Vector3d.XAxis)) < 0.9 ? Vector3d.XAxis : Vector3d.YAxis;
                        var u = n.CrossProduct(axisSeed).GetNormal();
                        var w = n.CrossProduct(u).GetNormal();
                        var source = polyline.GetPoint3dAt(0);
                        var worldSource = World(source, transforms);
                        // Mapping the basis through the transforms at the first vertex and
                        // subtracting the image of that vertex leaves only the linear part.
                        var worldU = World(source + u, transforms) - worldSource;
                        var worldW = World(source + w, transforms) - worldSource;
                        double uLength = worldU.Length;
                        double wLength = worldW.Length;
                        bool finiteVectors = double.IsFinite(uLength) && double.IsFinite(wLength);
                        // The tolerance is relative. Lengths 2 and 2.0000001 differ by 1e-7, which
                        // is within 2e-7, so they pass as uniform.
                        double uniformityTolerance = finiteVectors ? 1e-07 * Math.Max(uLength, wLength) : double.NaN;
                        double orthogonality = finiteVectors && uLength > 0 && wLength > 0 ? worldU.GetNormal().DotProduct(worldW.GetNormal()) : double.NaN;
                        // Equal lengths plus perpendicular images mean the plane undergoes a
                        // similarity, so arcs stay circular; otherwise native geometry is returned
                        // with no millimetre form.
                        if (!finiteVectors || uLength <= 0 || wLength <= 0 || Math.Abs(uLength - wLength) > uniformityTolerance ||
                            !double.IsFinite(orthogonality) || Math.Abs(orthogonality) > 1e-07)
                        {
                            return (polylineGeometry, null, null, null,
                                "A non-uniform block transform turns a bulged polyline arc into unsupported ellipse geometry.");
                        }
                        var worldZ = World(source + n, transforms) - worldSource;
                        // For the source basis, u×w equals n, so the triple product is positive. A
                        // mirrored transform makes it negative, which would flip the meaning of
                        // every bulge sign.
                        double orientation = worldU.CrossProduct(worldW).DotProduct(worldZ);
                        if (!double.IsFinite(orientation) || orientation <= 0)
                        {
                            return (polylineGeometry, null, null, null,
                                "An orientation-reversing block transform makes a bulged polyline arc unsupported.");
                        }
                    }
                    // Millimetre vertices scale the points only; bulge is a ratio and carries no
                    // units.
                    return (polylineGeometry, _toMillimeters is null ? null : new Dictionary<string, object?> { ["vertices"] = verticesMm, ["closed"] = polyline.Closed }, null, null, null);
                case Circle circle:
                    var circleCenter = World(circle.Center, transforms);
                    // The circle's in-plane axes come from its parameter-0 point and the normal,
                    // and are tested just like the polyline basis.
                    var xAxis = (circle.GetPointAtParameter(0) - circle.Center).GetNormal();
                    var yAxis = circle.Normal.CrossProduct(xAxis).GetNormal();
                    var worldXAxis = World(circle.Center + xAxis, transforms) - circleCenter;
                    var worldYAxis = World(circle.Center + yAxis, transforms) - circleCenter;
                    double xAxisLength = worldXAxis.Length;
                    double yAxisLength = worldYAxis.Length;
                    bool finiteCircleVectors = double.IsFinite(xAxisLength) && double.IsFinite(yAxisLength);
                    double circleUniformityTolerance = finiteCircleVectors ? 1e-07 * Math.Max(xAxisLength, yAxisLength) : double.NaN;
                    double circleOrthogonality = finiteCircleVectors && xAxisLength > 0 && yAxisLength > 0
                        ? worldXAxis.GetNormal().DotProduct(worldYAxis.GetNormal()) : double.NaN;
                    if (!finiteCircleVectors || xAxisLength <= 0 || yAxisLength <= 0 || Math.Abs(xAxisLength - yAxisLength) > circleUniformityTolerance ||
                        !double.IsFinite(circleOrthogonality) || Math.Abs(circleOrthogonality) > 1e-07)
                    {
                        // In the unsupported case the centre is transformed but the radius stays
                        // native, and no millimetre geometry is produced.
                        return (new Dictionary<string, object?> { ["center"] = Point(circleCenter), ["radius"] = circle.Radius }, null, null, null,
                            "A non-uniform block transform turns this circle into unsupported ellipse geometry.");
                    }
                    // Radius times the mean axis length: radius 5 inside a block scaled by 2 gives
                    // 10, and in inches that is 254 mm.
                    double transformedRadius = circle.Radius * ((xAxisLength + yAxisLength) / 2d);
                    var circleMm = _toMillimeters is null ? null : new Dictionary<string, object?> { ["center"] = Point(Scale(circleCenter, _toMillimeters.Value)), ["radius"] = transformedRadius * _toMillimeters.Value };
                    return (new Dictionary<string, object?> { ["center"] = Point(circleCenter), ["radius"] = transformedRadius }, circleMm, null, null, null);
                case Arc arc:
                    var arcCenter = World(arc.Center, transforms);
                    var arcStart = World(arc.StartPoint, transforms);
                    var arcEnd = World(arc.EndPoint, transforms);
                    // The arc's X axis points at its start point, and the uniform-scale test
                    // matches the circle case.
                    var arcXAxis = (arc.StartPoint - arc.Center).GetNormal();
                    var arcYAxis = arc.Normal.CrossProduct(arcXAxis).GetNormal();
                    var worldArcXAxis = World(arc.Center + arcXAxis, transforms) - arcCenter;
                    var worldArcYAxis = World(arc.Center + arcYAxis, transforms) - arcCenter;
                    double arcXAxisLength = worldArcXAxis.Length;
                    double arcYAxisLength = worldArcYAxis.Length;
                    bool finiteArcVectors = double.IsFinite(arcXAxisLength) && double.IsFinite(arcYAxisLength);
                    double arcUniformityTolerance = finiteArcVectors ? 1e-07 * Math.Max(arcXAxisLength, arcYAxisLength) : double.NaN;
                    double arcOrthogonality = finiteArcVectors && arcXAxisLength > 0 && arcYAxisLength > 0
                        ? worldArcXAxis.GetNormal().DotProduct(worldArcYAxis.GetNormal()) : double.NaN;
                    if (!finiteArcVectors || arcXAxisLength <= 0 || arcYAxisLength <= 0 || Math.Abs(arcXAxisLength - arcYAxisLength) > arcUniformityTolerance ||
                        !double.IsFinite(arcOrthogonality) || Math.Abs(arcOrthogonality) > 1e-07)
                    {
                        return (new Dictionary<string, object?> { ["center"] = Point(arcCenter), ["radius"] = arc.Radius }, null, null, null,
                            "A non-uniform block transform turns this arc into unsupported ellipse geometry.");
                    }
                    // Under a uniform scale, the distance from the transformed centre to the
                    // transformed start equals the scaled radius.
                    double transformedArcRadius = arcCenter.DistanceTo(arcStart);
                    var arcMm = _toMillimeters is null ? null : new Dictionary<string, object?>
                    {
                        ["center"] = Point(Scale(arcCenter, _toMillimeters.Value)),
                        ["radius"] = transformedArcRadius * _toMillimeters.Value,
                        ["start_point"] = Point(Scale(arcStart, _toMillimeters.Value)),
                        ["end_point"] = Point(Scale(arcEnd, _toMillimeters.Value))
                    };
                    // Start and end angles are the native values and do not account for block
                    // rotation; the world start and end points carry the transformed positions.
                    return (new Dictionary<string, object?>
                    {
                        ["center"] = Point(arcCenter), ["radius"] = transformedArcRadius, ["start_point"] = Point(arcStart), ["end_point"] = Point(arcEnd),
                        ["start_angle_native"] = arc.StartAngle, ["end_angle_native"] = arc.EndAngle
                    }, arcMm, null, null, null);
                case DBText text:
                    var position = World(text.Position, transforms);
                    // Height is multiplied by the uniform scale, or left native when the scale is
                    // non-uniform. Rotation, width factor and oblique are always native.
                    double textHeight = text.Height * (scale ?? 1);
                    return (new Dictionary<string, object?>
                    {
                        ["position"] = Point(position), ["height"] = textHeight, ["rotation"] = text.Rotation,
                        ["width_factor"] = text.WidthFactor, ["oblique"] = text.Oblique
                    }, _toMillimeters is null ? null : new Dictionary<string, object?> { ["position"] = Point(Scale(position, _toMillimeters.Value)), ["height"] = textHeight * _toMillimeters.Value, ["rotation"] = text.Rotation },
                        text.TextString, text.TextString, null);
                case MText mText:
                    var mtextPosition = World(mText.Location, transforms);
                    double mtextHeight = mText.TextHeight * (scale ?? 1);
                    string raw = mText.Contents;
                    // Only \P paragraph codes become spaces before trimming, so "A\PB" becomes "A
                    // B" and other formatting codes remain.
                    string normalized = raw.Replace("\\P", " ", StringComparison.Ordinal).Trim();
                    return (new Dictionary<string, object?>
                    {
                        ["position"] = Point(mtextPosition), ["height"] = mtextHeight, ["width"] = mText.Width * (scale ?? 1), ["rotation"] = mText.Rotation
                    }, _toMillimeters is null ? null : new Dictionary<string, object?> { ["position"] = Point(Scale(mtextPosition, _toMillimeters.Value)), ["height"] = mtextHeight * _toMillimeters.Value,
                        ["width"] = mText.Width * (scale ?? 1) * _toMillimeters.Value, ["rotation"] = mText.Rotation }, raw, normalized, null);
                case BlockReference reference:
                    // Only the insertion point is transformed; the scale factors and rotation are
                    // this reference's own native values.
                    var insertion = World(reference.Position, transforms);
                    return (new Dictionary<string, object?>
                    {
                        ["name"] = Bound(reference.Name ?? "", 256), ["position"] = Point(insertion), ["scale"] = new[] { reference.ScaleFactors.X, reference.ScaleFactors.Y, reference.ScaleFactors.Z }, ["rotation"] = reference.Rotation
                    }, _toMillimeters is null ? null : new Dictionary<string, object?> { ["name"] = Bound(reference.Name ?? "", 256), ["position"] = Point(Scale(insertion, _toMillimeters.Value)), ["scale"] = new[] { reference.ScaleFactors.X, reference.ScaleFactors.Y, reference.ScaleFactors.Z }, ["rotation"] = reference.Rotation }, null, null, null);
                default:
                    // The two native extents corners are each mapped through the transforms and
                    // stored as [minX, minY, minZ, maxX, maxY, maxZ]. The millimetre form
                    // multiplies all six values.
                    var extents = TryExtents(entity, transforms);
                    var generic = new Dictionary<string, object?> { ["class_name"] = entity.GetType().Name };
                    if (extents is not null) generic["extents"] = extents;
                    // Every type reaching this branch gets a diagnostic; the five named types get
                    // the wording about retained unsupported geometry.
                    return (generic, _toMillimeters is null || extents is null ? null : new Dictionary<string, object?> { ["extents"] = extents.Select(value => value * _toMillimeters.Value).ToArray() }, null, null,
                        (entity.GetType().Name is "Ellipse" or "Spline" or "Region" or "Solid3d" or "RasterImage" ? $"Native {entity.GetType().Name} objects are retained as unsupported geometry; no external assets are loaded." : $"Native {entity.GetType().Name} geometry is not supported by this extractor."));
            }
        }

        /// <summary>
        /// Dimensions share the entity budget but are stored apart with empty entity_refs.
        /// Millimetre measurement needs a readable value, known units and a uniform scale: 100
        /// inches inside a block scaled by 2 gives 100 × 25.4 × 2 = 5,080.
        /// </summary>
        void AddDimension(Dimension dimension, IReadOnlyList<Matrix3d> transforms, IReadOnlyList<string> blockPath, string spaceId)
        {
            EnsureCount();
            double? nativeMeasurement = null;
            // Measurement can throw for some dimensions; the exception is swallowed and the value
            // becomes null.
            try { double value = dimension.Measurement; if (double.IsFinite(value)) nativeMeasurement = value; }
            catch (Exception) { }
            double? scale = UniformScale(transforms);
            double? millimeters = nativeMeasurement is not null && _toMillimeters is not null && scale is not null ? nativeMeasurement.Value * _toMillimeters.Value * scale.Value : null;
            string dimensionText = dimension.DimensionText ?? "";
            // Only an override that is a plain number parses: "125.5" gives 125.5, while "<> mm"
            // and "12 mm" give null.
            double? displayValue = ParseDisplayValue(dimensionText);
            // Definition points are collected by reflection in native coordinates, then moved into
            // world space.
            var points = DimensionPoints(dimension).Select(point => (object)Point(World(point, transforms))).ToArray();
            string id = EntityId(dimension, blockPath);
            var tolerance = new Dictionary<string, object?> { ["enabled"] = dimension.Dimtol, ["upper"] = dimension.Dimtp, ["lower"] = dimension.Dimtm, ["limits"] = dimension.Dimlim, ["format"] = dimension.Dimtdec };
            _dimensions.Add(new Dictionary<string, object?>
            {
                ["id"] = id, ["type"] = dimension.GetType().Name, ["entity_refs"] = Array.Empty<string>(),
                ["definition_points"] = points, ["measurement_native"] = nativeMeasurement, ["measurement_mm"] = millimeters,
                ["dimension_text"] = dimensionText, ["displayed_value"] = displayValue,
                ["dimlfac"] = double.IsFinite(dimension.Dimlfac) ? dimension.Dimlfac : 1, ["dimscale"] = double.IsFinite(dimension.Dimscale) ? dimension.Dimscale : 1, ["units"] = _unitsName, ["tolerances"] = tolerance, ["transform"] = MatrixValues(transforms)
            });
        }

        /// <summary>
        /// Records every Viewport entity in the paper block with its raw view settings. The
        /// coordinate_map groups the same values needed to map WCS points onto paper, and a
        /// viewport number of zero or below becomes null.
        /// </summary>
        List<object> ReadViewports(Transaction transaction, BlockTableRecord paper)
        {
            var viewports = new List<object>();
            foreach (ObjectId id in paper)
            {
                if (transaction.GetObject(id, OpenMode.ForRead, false) is not Viewport viewport) continue;
                var viewDirection = viewport.ViewDirection;
                var viewTarget = viewport.ViewTarget;
                var paperCenter = viewport.CenterPoint;
                int number = viewport.Number;
                viewports.Add(new Dictionary<string, object?>
                {
                    ["number"] = number > 0 ? number : null, ["handle"] = viewport.Handle.ToString(),
                    ["center_point"] = Point(paperCenter), ["width"] = viewport.Width, ["height"] = viewport.Height,
                    ["view_center"] = new[] { viewport.ViewCenter.X, viewport.ViewCenter.Y },
                    ["view_target"] = Point(viewTarget), ["view_direction"] = new[] { viewDirection.X, viewDirection.Y, viewDirection.Z },
                    ["view_height"] = viewport.ViewHeight, ["twist_angle"] = viewport.TwistAngle, ["custom_scale"] = viewport.CustomScale,
                    ["perspective"] = viewport.PerspectiveOn, ["locked"] = viewport.Locked,
                    ["coordinate_map"] = new Dictionary<string, object?>
                    {
                        ["source"] = "WCS to viewport paper coordinates", ["view_direction"] = new[] { viewDirection.X, viewDirection.Y, viewDirection.Z },
                        ["view_target"] = Point(viewTarget), ["view_center"] = new[] { viewport.ViewCenter.X, viewport.ViewCenter.Y },
                        ["view_height"] = viewport.ViewHeight, ["twist_angle"] = viewport.TwistAngle,
                        ["paper_center"] = Point(paperCenter), ["paper_width"] = viewport.Width, ["paper_height"] = viewport.Height,
                        ["model_to_paper_scale"] = viewport.CustomScale
                    }
                });
            }
            return viewports;
        }

        /// <summary>
        /// Maps tag to text with ordinal keys, so duplicate tags keep the last value. An attribute
        /// that cannot be read is skipped without a diagnostic.
        /// </summary>
        Dictionary<string, string> ReadAttributes(Transaction transaction, BlockReference reference)
        {
            var attributes = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (ObjectId id in reference.AttributeCollection)
            {
                try
                {
                    if (transaction.GetObject(id, OpenMode.ForRead, false) is AttributeReference attribute)
                        attributes[Bound(attribute.Tag ?? "", 128)] = Bound(attribute.TextString ?? "", 4096);
                }
                catch (Exception) { }
            }
            return attributes;
        }

        /// <summary>
        /// Reads public Point3d properties whose names contain Point, Center or Origin, ordered by
        /// name so the output order is stable. Points within 1e-10 of one already kept are dropped,
        /// and collection stops at 32.
        /// </summary>
        static IReadOnlyList<Point3d> DimensionPoints(Dimension dimension)
        {
            var points = new List<Point3d>();
            foreach (var property in dimension.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                         .Where(property => property.PropertyType == typeof(Point3d) &&
                             (property.Name.Contains("Point", StringComparison.OrdinalIgnoreCase) ||
                              property.Name.Contains("Center", StringComparison.OrdinalIgnoreCase) ||
                              property.Name.Contains("Origin", StringComparison.OrdinalIgnoreCase)))
                         .OrderBy(property => property.Name, StringComparer.Ordinal))
            {
                try
                {
                    // A getter that throws is ignored, so a dimension type that rejects one
                    // property still yields the rest.
                    if (property.GetValue(dimension) is Point3d value && !points.Any(existing => existing.DistanceTo(value) <= 1e-10))
                        points.Add(value);
                }
                catch (Exception) { }
                if (points.Count >= 32) break;
            }
            return points;
        }

        double[]? TryExtents(Entity entity, IReadOnlyList<Matrix3d> transforms)
        {
            try
            {
                // GeometricExtents throws for entities without extents, and the catch turns that
                // into null so no extents field is written.
                var extents = entity.GeometricExtents;
                var min = World(extents.MinPoint, transforms);
                var max = World(extents.MaxPoint, transforms);
                return [min.X, min.Y, min.Z, max.X, max.Y, max.Z];
            }
            catch (Exception) { return null; }
        }

        void AddBounded(List<object> target, object item) { EnsureCount(); target.Add(item); }
        /// <summary>
        /// Checked before each addition, so entities and dimensions together never exceed 10,000.
        /// </summary>
        void EnsureCount() { if (_entities.Count + _dimensions.Count >= MaxEntities) throw new EvidenceBudgetException("entity_count_exceeded"); }

        /// <summary>
        /// Measures the images of the unit X and Y vectors, and returns their mean if they differ
        /// by no more than 1e-8 of the longer one. Only X and Y are compared. A block scaled (2, 2,
        /// 1) gives 2, (2, 3, 1) gives null, and no transforms gives 1.
        /// </summary>
        double? UniformScale(IReadOnlyList<Matrix3d> transforms)
        {
            if (transforms.Count == 0) return 1;
            var origin = World(Point3d.Origin, transforms);
            double lengthX = World(Point3d.Origin + Vector3d.XAxis, transforms).DistanceTo(origin);
            double lengthY = World(Point3d.Origin + Vector3d.YAxis, transforms).DistanceTo(origin);
            double maximum = Math.Max(lengthX, lengthY);
            if (!double.IsFinite(maximum) || maximum <= 0 || Math.Abs(lengthX - lengthY) > 1e-8 * maximum) return null;
            return (lengthX + lengthY) / 2;
        }

        static string EntityId(Entity entity, IReadOnlyList<string> path) => path.Count == 0 ? entity.Handle.ToString() : entity.Handle + "@" + string.Join(".", path);
        static Point3d World(Point3d point, IReadOnlyList<Matrix3d> transforms)
        {
            // Applies the innermost transform first and the outermost last, matching the order in
            // which ReadBlockRecord appends them.
            for (int index = transforms.Count - 1; index >= 0; index--) point = point.TransformBy(transforms[index]);
            return point;
        }
        /// <summary>
        /// Rebuilds a row-major 4×4 affine matrix from the images of the origin and unit points.
        /// Columns one to three are the axis images, column four is the translation, and an empty
        /// list gives the identity.
        /// </summary>
        static double[] MatrixValues(IReadOnlyList<Matrix3d> transforms)
        {
            var origin = World(Point3d.Origin, transforms);
            var ex = World(new Point3d(1, 0, 0), transforms); var ey = World(new Point3d(0, 1, 0), transforms); var ez = World(new Point3d(0, 0, 1), transforms);
            return new[] { ex.X - origin.X, ey.X - origin.X, ez.X - origin.X, origin.X, ex.Y - origin.Y, ey.Y - origin.Y, ez.Y - origin.Y, origin.Y, ex.Z - origin.Z, ey.Z - origin.Z, ez.Z - origin.Z, origin.Z, 0, 0, 0, 1 };
        }
        static object Point(Point3d point) => new[] { point.X, point.Y, point.Z };
        static Point3d Scale(Point3d point, double scale) => new(point.X * scale, point.Y * scale, point.Z * scale);

        /// <summary>
        /// Millimetres per unit: Feet gives 304.8, so 10 ft is 3,048 mm. Survey units share the
        /// international factors, and Undefined or any unlisted value gives null.
        /// </summary>
        static double? UnitScale(UnitsValue units) => units switch
        {
            UnitsValue.Millimeters => 1, UnitsValue.Centimeters => 10, UnitsValue.Meters => 1000, UnitsValue.Kilometers => 1000000,
            UnitsValue.MicroInches => 0.0000254, UnitsValue.Mils => 0.0254,
            UnitsValue.Inches or UnitsValue.USSurveyInch => 25.4,
            UnitsValue.Feet or UnitsValue.USSurveyFeet => 304.8,
            UnitsValue.Yards or UnitsValue.USSurveyYard => 914.4,
            UnitsValue.Miles or UnitsValue.USSurveyMile => 1609344.0,
            UnitsValue.Microns => 0.001, UnitsValue.Nanometers => 0.000001,
            UnitsValue.Decimeters => 100, UnitsValue.Angstroms => 0.0000001,
            _ => null
        };

        static double? ParseDisplayValue(string text)
        {
            // Text containing "<>" embeds the measured value rather than replacing it, so no
            // displayed number is taken from it.
            if (string.IsNullOrWhiteSpace(text) || text.Contains("<>", StringComparison.Ordinal)) return null;
            if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && double.IsFinite(value)) return value;
            return null;
        }
        /// <summary>
        /// Truncates by UTF-16 character count, not by bytes.
        /// </summary>
        static string Bound(string value, int maximum) => value.Length <= maximum ? value : value[..maximum];
    }

    /// <summary>
    /// The message is a short budget code, which Read appends to its budget_exceeded reply.
    /// </summary>
    sealed class EvidenceBudgetException : Exception
    {
        public EvidenceBudgetException(string message) : base(message) { }
    }

    /// <summary>
    /// Kind becomes the reply's failure code, and Message is returned to the caller as the failure
    /// text.
    /// </summary>
    private sealed class DwgInputException : Exception
    {
        public DwgInputException(string kind, string message) : base(message) { Kind = kind; }
        public string Kind { get; }
    }
}
