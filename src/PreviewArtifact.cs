/*
 * Describes a preview image artifact whose positional properties serialize with fixed snake_case
 * JSON names through System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace CalbeZa.AutoCAD2025
{
    internal sealed record PreviewArtifact(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("width")] int Width,
        [property: JsonPropertyName("height")] int Height,
        [property: JsonPropertyName("sha256")] string Sha256,
        [property: JsonPropertyName("mime_type")] string MimeType,
        [property: JsonPropertyName("artifact_id")] string ArtifactId,
        [property: JsonPropertyName("layout_id")] string LayoutId,
        [property: JsonPropertyName("space_id")] string SpaceId)
    {
        /// <summary>
        /// System.Text.Json skips this path when serializing and deserializing, so it stays empty
        /// unless set in an initializer or a with-expression.
        /// </summary>
        [JsonIgnore]
        public string ArtifactPath { get; init; } = "";
    }
}
