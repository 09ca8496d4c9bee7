/*
 * Defines immutable records that System.Text.Json binds to fixed snake_case keys for a DWG read
 * request, the manifest and per-artifact entries it yields, and the reply that wraps them. A reply
 * carries either a manifest or, through its failure factory, a kind and message with no manifest.
 */
using System.Text.Json.Serialization;

namespace CalbeZa.AutoCAD2025
{
    /// <summary>
    /// Carries a protocol version and a separate read-contract version, alongside a nonce, job id,
    /// source root and source hash.
    /// </summary>
    internal sealed record DwgReadRequest(
        [property: JsonPropertyName("protocol_version")] int ProtocolVersion,
        [property: JsonPropertyName("dwg_read_contract_version")] int DwgReadContractVersion,
        [property: JsonPropertyName("operation")] string Operation,
        [property: JsonPropertyName("nonce")] string Nonce,
        [property: JsonPropertyName("job_id")] string JobId,
        [property: JsonPropertyName("source_root")] string SourceRoot,
        [property: JsonPropertyName("source_sha256")] string SourceSha256);

    /// <summary>
    /// Pages and diagnostics are typed as object lists, so no element shape is fixed here.
    /// </summary>
    internal sealed record DwgReadManifest(
        [property: JsonPropertyName("source_sha256")] string SourceSha256,
        [property: JsonPropertyName("extractor_version")] string ExtractorVersion,
        [property: JsonPropertyName("evidence_sha256")] string EvidenceSha256,
        [property: JsonPropertyName("byte_size")] long ByteSize,
        [property: JsonPropertyName("artifacts")] IReadOnlyList<DwgArtifactManifest> Artifacts,
        [property: JsonPropertyName("pages")] IReadOnlyList<object> Pages,
        [property: JsonPropertyName("complete")] bool Complete,
        [property: JsonPropertyName("diagnostics")] IReadOnlyList<object> Diagnostics);

    internal sealed record DwgArtifactManifest(
        [property: JsonPropertyName("artifact_id")] string ArtifactId,
        [property: JsonPropertyName("page_count")] int PageCount,
        [property: JsonPropertyName("complete")] bool Complete,
        [property: JsonPropertyName("diagnostics")] IReadOnlyList<object> Diagnostics);

    internal sealed record DwgReadReply(
        [property: JsonPropertyName("job_id")] string JobId,
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("manifest")] DwgReadManifest Manifest,
        [property: JsonPropertyName("kind")] string Kind,
        [property: JsonPropertyName("message")] string Message)
    {
        /// <summary>
        /// Ok is false and Manifest is null; if jobId is omitted, JobId stays null.
        /// </summary>
        public static DwgReadReply Failure(string kind, string message, string jobId = null)
            => new DwgReadReply(jobId, false, null, kind, message);
    }

    /// <summary>
    /// Unlike the records above, it has no JsonPropertyName attributes, and both scope ids default
    /// to null.
    /// </summary>
    internal sealed record PreviewRequest(string Id, string LayoutId = null, string SpaceId = null);
}
