using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace CalbeZa.AutoCAD2025;

/// <summary>
/// Serves the plug-in's jobs on the local named pipe "CalbeZa.AutoCAD2025." followed by the first
/// 16 hex digits of the loaded plug-in file's SHA-256. Each connection carries one request: one
/// line of UTF-8 JSON in, one line of JSON out, then the pipe closes. Connections are served at
/// the same time.
/// </summary>
internal sealed class NamedPipeEndpoint : IDisposable
{
    private const string PipeNamePrefix = "CalbeZa.AutoCAD2025.";
    private static readonly UTF8Encoding Utf8 = new(false);
    private readonly string _pipeName;
    private readonly CancellationTokenSource _stopping = new();
    private Task? _listening;

    public NamedPipeEndpoint(string assemblySha256)
    {
        _pipeName = PipeNamePrefix + assemblySha256[..16];
    }

    public void Start()
    {
        _listening = Task.Run(() => ListenAsync(_stopping.Token));
    }

    public void Stop()
    {
        _stopping.Cancel();
        _listening?.Wait();
    }

    public void Dispose()
    {
        _stopping.Dispose();
    }

    private async Task ListenAsync(CancellationToken stopping)
    {
        var server = NewServer();
        while (true)
        {
            try
            {
                await server.WaitForConnectionAsync(stopping).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await server.DisposeAsync().ConfigureAwait(false);
                return;
            }
            var connected = server;
            // The next instance listens before this connection is served, so a client that comes
            // right after this one's reply always finds the pipe.
            server = NewServer();
            // Not awaited: the next connection is accepted while this one is served.
            _ = ServeAsync(connected);
        }
    }

    private NamedPipeServerStream NewServer() =>
        new(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private static async Task ServeAsync(NamedPipeServerStream server)
    {
        await using (server)
        {
            try
            {
                using var reader = new StreamReader(server, Utf8, false, 4096, true);
                var line = await reader.ReadLineAsync().ConfigureAwait(false);
                var reply = await AnswerAsync(Parse(line ?? "")).ConfigureAwait(false);
                await server.WriteAsync(Utf8.GetBytes(reply + "\n")).ConfigureAwait(false);
                await server.FlushAsync().ConfigureAwait(false);
            }
            catch (IOException)
            {
                // The client went away; there is no one left to answer.
            }
        }
    }

    private static ParsedPipeRequest Parse(string line)
    {
        bool isDwgRead = false;
        string? jobId = null;
        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return ParsedPipeRequest.Failure("invalid_request", "The request must be one JSON object.");
            // An "operation" member marks a DWG read; every other object is a drawing request.
            isDwgRead = root.TryGetProperty("operation", out _);
            if (root.TryGetProperty("job_id", out var id) && id.ValueKind == JsonValueKind.String)
                jobId = id.GetString();
            object? request = isDwgRead ? root.Deserialize<DwgReadRequest>() : root.Deserialize<DrawingRequest>();
            return request is null
                ? ParsedPipeRequest.Failure("invalid_request", "The request is empty.", isDwgRead, jobId)
                : new ParsedPipeRequest(request, null, null, isDwgRead, jobId);
        }
        catch (JsonException)
        {
            return ParsedPipeRequest.Failure("invalid_request", "The request is not valid JSON for its record.", isDwgRead, jobId);
        }
    }

    private static async Task<string> AnswerAsync(ParsedPipeRequest parsed)
    {
        if (parsed.ErrorKind is not null)
        {
            return parsed.IsDwgRead
                ? JsonSerializer.Serialize(DwgReadReply.Failure(parsed.ErrorKind, parsed.ErrorMessage ?? "", parsed.JobId))
                : JsonSerializer.Serialize(DrawingReply.Failure(parsed.ErrorKind, parsed.ErrorMessage ?? "", parsed.JobId));
        }
        return parsed.Request is DwgReadRequest read
            ? JsonSerializer.Serialize(await DwgEvidenceReader.ExecuteAsync(read).ConfigureAwait(false))
            : JsonSerializer.Serialize(await DrawingPlanExecutor.ExecuteAsync((DrawingRequest)parsed.Request!).ConfigureAwait(false));
    }
}
