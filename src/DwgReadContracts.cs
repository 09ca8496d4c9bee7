namespace CalbeZa.AutoCAD2025
{
    /// <summary>
    /// Incoming read job. Property names are the snake_case wire names, so renaming a C# member
    /// does not change the JSON, but editing a JsonPropertyName attribute does.
    /// </summary>
    internal sealed record DwgReadRequest(
        [property: System.Text.Json.Serialization.JsonPropertyName("protocol_version")] int ProtocolVersion,
        [property: System.Text.Json.Serialization.JsonPropertyName("dwg_read_contract_version")] int DwgReadContractVersion,
        [property: System.Text.Json.Serialization.JsonPropertyName("operation")] string Operation,
        [property: System.Text.Json.Serialization.JsonPropertyName("nonce")] string Nonce,
        [property: System.Text.Json.Serialization.JsonPropertyName("job_id")] string JobId,
        [property: System.Text.Json.Serialization.JsonPropertyName("source_root")] string SourceRoot,
        [property: System.Text.Json.Serialization.JsonPropertyName("source_sha256")] string SourceSha256);

    /// <summary>
    /// Top-level result of one read job. Pages and Diagnostics are typed as object, so
    /// System.Text.Json writes each item by its runtime type but reads them back as JsonElement.
    /// </summary>
    internal sealed record DwgReadManifest(
        [property: System.Text.Json.Serialization.JsonPropertyName("source_sha256")] string SourceSha256,
        [property: System.Text.Json.Serialization.JsonPropertyName("extractor_version")] string ExtractorVersion,
        [property: System.Text.Json.Serialization.JsonPropertyName("evidence_sha256")] string EvidenceSha256,
        [property: System.Text.Json.Serialization.JsonPropertyName("byte_size")] long ByteSize,
        [property: System.Text.Json.Serialization.JsonPropertyName("artifacts")] System.Collections.Generic.IReadOnlyList<DwgArtifactManifest> Artifacts,
        [property: System.Text.Json.Serialization.JsonPropertyName("pages")] System.Collections.Generic.IReadOnlyList<object> Pages,
        [property: System.Text.Json.Serialization.JsonPropertyName("complete")] bool Complete,
        [property: System.Text.Json.Serialization.JsonPropertyName("diagnostics")] System.Collections.Generic.IReadOnlyList<object> Diagnostics);

    internal sealed record DwgArtifactManifest(
        [property: System.Text.Json.Serialization.JsonPropertyName("artifact_id")] string ArtifactId,
        [property: System.Text.Json.Serialization.JsonPropertyName("page_count")] int PageCount,
        [property: System.Text.Json.Serialization.JsonPropertyName("complete")] bool Complete,
        [property: System.Text.Json.Serialization.JsonPropertyName("diagnostics")] System.Collections.Generic.IReadOnlyList<object> Diagnostics);

    internal sealed record DwgReadReply(
        [property: System.Text.Json.Serialization.JsonPropertyName("job_id")] string JobId,
        [property: System.Text.Json.Serialization.JsonPropertyName("ok")] bool Ok,
        [property: System.Text.Json.Serialization.JsonPropertyName("manifest")] DwgReadManifest Manifest,
        [property: System.Text.Json.Serialization.JsonPropertyName("kind")] string Kind,
        [property: System.Text.Json.Serialization.JsonPropertyName("message")] string Message)
    {
        /// <summary>
        /// Builds a failed reply: Ok is false and Manifest is null, so readers must check Ok before
        /// touching Manifest. JobId may be null when the failure happens before a job id is known.
        /// </summary>
        public static DwgReadReply Failure(string kind, string message, string jobId = null)
            => new DwgReadReply(jobId, false, null, kind, message);
    }

    /// <summary>
    /// Carries no JSON name attributes, so it serializes under the C# member names. LayoutId and
    /// SpaceId are both optional.
    /// </summary>
    internal sealed record PreviewRequest(string Id, string LayoutId = null, string SpaceId = null);
}
