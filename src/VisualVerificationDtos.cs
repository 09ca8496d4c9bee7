/*
 * Immutable records that System.Text.Json maps to snake_case JSON keys through JsonPropertyName
 * attributes on their positional properties. A LocalPdfReference ties one expected PDF primitive
 * to a plan entity and nests LocalPdfShapeSignature entries for nearby shapes, while DrawingChecks
 * gathers a drawing's summary values, counts and check lists.
 */
namespace CalbeZa.AutoCAD2025;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// OrientationDegrees is nullable, so a null orientation_deg stays null instead of becoming 0; the
/// position array's length is not checked here.
/// </summary>
internal sealed record LocalPdfReference(
    [property: JsonPropertyName("ref_id")] string ReferenceId,
    [property: JsonPropertyName("plan_entity_id")] string PlanEntityId,
    [property: JsonPropertyName("primitive_kind")] string PrimitiveKind,
    [property: JsonPropertyName("true_size_mm")] double TrueSizeMillimeters,
    [property: JsonPropertyName("expected_page_position_mm")] double[] ExpectedPagePositionMillimeters,
    [property: JsonPropertyName("orientation_deg")] double? OrientationDegrees,
    [property: JsonPropertyName("nearby_shape_signature")] IReadOnlyList<LocalPdfShapeSignature> NearbyShapeSignature);

/// <summary>
/// Shares primitive_kind, true_size_mm and orientation_deg with LocalPdfReference but gives a
/// relative_position_mm array instead of a page position.
/// </summary>
internal sealed record LocalPdfShapeSignature(
    [property: JsonPropertyName("primitive_kind")] string PrimitiveKind,
    [property: JsonPropertyName("true_size_mm")] double TrueSizeMillimeters,
    [property: JsonPropertyName("relative_position_mm")] double[] RelativePositionMillimeters,
    [property: JsonPropertyName("orientation_deg")] double? OrientationDegrees);

/// <summary>
/// The int and bool values are non-nullable, so they cannot hold null.
/// </summary>
internal sealed record DrawingChecks(
    [property: JsonPropertyName("delivery_status")] string DeliveryStatus,
    [property: JsonPropertyName("units")] string Units,
    [property: JsonPropertyName("sheet")] string Sheet,
    [property: JsonPropertyName("projection")] string Projection,
    [property: JsonPropertyName("projection_relation_verified")] bool ProjectionRelationVerified,
    [property: JsonPropertyName("entity_count")] int EntityCount,
    [property: JsonPropertyName("dimension_count")] int DimensionCount,
    [property: JsonPropertyName("extents")] double[] Extents,
    [property: JsonPropertyName("dwg_checks")] IReadOnlyList<CheckRecord> DwgChecks,
    [property: JsonPropertyName("pdf_checks")] IReadOnlyList<CheckRecord> PdfChecks,
    [property: JsonPropertyName("plan_entity_ids")] IReadOnlyList<string> PlanEntityIds,
    [property: JsonPropertyName("generated_entity_ids")] IReadOnlyList<string> GeneratedEntityIds);
