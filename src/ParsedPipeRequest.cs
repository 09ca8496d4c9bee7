using System.Text.Json;

namespace CalbeZa.AutoCAD2025
{
    // Parsed request from JSON
    internal sealed record ParsedPipeRequest(
        object? Request,
        string? ErrorKind,
        string? ErrorMessage,
        bool IsDwgRead,
        string? JobId)
    {
        /// <summary>Factory for a failure result with just errorKind + message populated.</summary>
        public static ParsedPipeRequest Failure(string kind, string message, bool isDwgRead = false, string? jobId = null)
            => new(null, kind, message, isDwgRead, jobId);
    }
}
