/*
 * Copies the drawing's embedded thumbnail into one PNG file per preview request, named by the
 * request id under the artifact root, and returns one PreviewArtifact for each with the image size
 * and the lowercase hex SHA-256 of the written bytes. Read, encode and write failures become
 * DwgPreviewException.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using Autodesk.AutoCAD.DatabaseServices;

namespace CalbeZa.AutoCAD2025;

/// <summary>
/// Writes the DWG's embedded thumbnail as a PNG preview beside the evidence. A drawing without a
/// thumbnail gives no previews.
/// </summary>
internal static class DwgPreviewExporter
{
    public static IReadOnlyList<PreviewArtifact> Export(Database database, string artifactRoot, IReadOnlyList<PreviewRequest> requests)
    {
        var previews = new List<PreviewArtifact>(requests.Count);
        foreach (var request in requests)
        {
            Bitmap? thumbnail;
            // The thumbnail is read again for each request because the using block below disposes
            // each bitmap once its file is written.
            try { thumbnail = database.ThumbnailBitmap; }
            catch (Exception exception) { throw new DwgPreviewException("The DWG thumbnail could not be read.", exception); }
            // A null thumbnail ends the call with an empty list and drops any previews already
            // gathered. With no requests the thumbnail is never read, and the list is also empty.
            if (thumbnail is null) return [];
            using (thumbnail)
            {
                var path = Path.Combine(artifactRoot, request.Id + ".png");
                byte[] png;
                try
                {
                    using var buffer = new MemoryStream();
                    thumbnail.Save(buffer, ImageFormat.Png);
                    png = buffer.ToArray();
                    // Written whole or not at all, as the reader writes evidence.json.
                    DwgEvidenceReader.WriteAtomic(path, png);
                }
                catch (Exception exception)
                {
                    throw new DwgPreviewException("The DWG thumbnail preview could not be written.", exception);
                }
                previews.Add(new PreviewArtifact(request.Id, thumbnail.Width, thumbnail.Height,
                    Convert.ToHexString(SHA256.HashData(png)).ToLowerInvariant(), "image/png", request.Id,
                    request.LayoutId, request.SpaceId)
                {
                    ArtifactPath = path
                });
            }
        }
        return previews;
    }
}
