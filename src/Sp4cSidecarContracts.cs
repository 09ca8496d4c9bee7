/*
 * Defines the JSON shapes of a drawing job: a request with output settings and raw plan data, a
 * reply with the outcome, and a receipt that pairs a request hash and state with that reply. Every
 * property carries an explicit snake_case JSON name, so the wire names stay fixed if the C# names
 * change.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalbeZa.AutoCAD2025;

/// <summary>
/// Plan, Bindings and Facts stay as unparsed JsonElement values, so any JSON structure passes
/// through deserialization unchanged.
/// </summary>
internal sealed record DrawingRequest(
    [property: JsonPropertyName("protocol_version")] int ProtocolVersion,
    [property: JsonPropertyName("drawing_contract_version")] int DrawingContractVersion,
    [property: JsonPropertyName("job_id")] string JobId,
    [property: JsonPropertyName("nonce")] string Nonce,
    [property: JsonPropertyName("output_root")] string OutputRoot,
    [property: JsonPropertyName("output_dir")] string OutputDir,
    [property: JsonPropertyName("export_pdf")] bool ExportPdf,
    [property: JsonPropertyName("plan")] JsonElement Plan,
    [property: JsonPropertyName("bindings")] JsonElement Bindings,
    [property: JsonPropertyName("facts")] JsonElement Facts,
    [property: JsonPropertyName("profile_digest")] string ProfileDigest);

/// <summary>
/// PdfReferences is the only collection and is declared non-nullable, unlike the path and check
/// fields.
/// </summary>
internal sealed record DrawingReply(
    [property: JsonPropertyName("job_id")] string? JobId,
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("dwg_path")] string? DwgPath,
    [property: JsonPropertyName("pdf_path")] string? PdfPath,
    [property: JsonPropertyName("checks")] DrawingChecks? Checks,
    [property: JsonPropertyName("kind")] string? Kind,
    [property: JsonPropertyName("message")] string? Message,
    [property: JsonPropertyName("pdf_references")] IReadOnlyList<LocalPdfReference> PdfReferences)
{
    /// <summary>
    /// Failure fills PdfReferences with an empty array rather than null, so a serialized failure
    /// carries an empty pdf_references list and readers need no null check.
    /// </summary>
    public static DrawingReply Failure(string kind, string message, string? jobId = null)
    {
        return new DrawingReply(
            JobId: jobId,
            Ok: false,
            DwgPath: null,
            PdfPath: null,
            Checks: null,
            Kind: kind,
            Message: message,
            PdfReferences: Array.Empty<LocalPdfReference>());
    }
}

/// <summary>
/// UpdatedUtc is a DateTimeOffset, so its serialized form keeps the offset with the time.
/// </summary>
internal sealed record DrawingJobReceipt(
    [property: JsonPropertyName("request_sha256")] string RequestSha256,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("updated_utc")] DateTimeOffset UpdatedUtc,
    [property: JsonPropertyName("reply")] DrawingReply Reply);
