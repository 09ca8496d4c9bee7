namespace CalbeZa.AutoCAD2025;

/// <summary>
/// The DWG's embedded thumbnail could not be read or written; DwgEvidenceReader turns it into its
/// preview_unavailable warning.
/// </summary>
internal sealed class DwgPreviewException : Exception
{
    public DwgPreviewException(string message, Exception? innerException = null) : base(message, innerException) { }
}
