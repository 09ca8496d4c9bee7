/*
 * Holds records describing an expected drawing and its tracked entities, plus check results
 * serialized to JSON under snake_case property names. Check results should be built through Make,
 * which caps the length of each text field.
 */
using System.Text.Json.Serialization;

namespace CalbeZa.AutoCAD2025;

internal sealed record ExpectedDrawing(
    string Sheet,
    string Projection,
    double Scale,
    double Width,
    double Height,
    string CanonicalMediaName,
    IReadOnlyList<TrackedNativeEntity> PlanEntities,
    IReadOnlyList<TrackedNativeEntity> GeneratedEntities);

internal sealed record TrackedNativeEntity(
    string Handle,
    string PlanEntityId,
    string FeatureId,
    string Role,
    string RuntimeType,
    string Layer,
    double[]? ExpectedGeometry,
    bool? ExpectedClosed,
    double[]? ExpectedExtents,
    double? ExpectedMeasurement);

internal sealed record CheckRecord(
    [property: JsonPropertyName("check_id")] string CheckId,
    [property: JsonPropertyName("artifact")] string Artifact,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("expected")] string? Expected,
    [property: JsonPropertyName("measured")] string? Measured,
    [property: JsonPropertyName("reason")] string? Reason)
{
    /// <summary>
    /// Caps id at 120 characters, artifact at 16, expected and measured at 160, and reason at 180;
    /// status is kept whole, and null optional values stay null.
    /// </summary>
    public static CheckRecord Make(string id, string artifact, string status, string? expected = null, string? measured = null, string? reason = null) =>
        new(Bound(id, 120), Bound(artifact, 16), status, expected is null ? null : Bound(expected, 160), measured is null ? null : Bound(measured, 160), reason is null ? null : Bound(reason, 180));

    /// <summary>
    /// Returns the value itself when it fits, otherwise its first limit characters, so a
    /// 200-character reason keeps 180.
    /// </summary>
    private static string Bound(string value, int limit) => value.Length <= limit ? value : value[..limit];
}
