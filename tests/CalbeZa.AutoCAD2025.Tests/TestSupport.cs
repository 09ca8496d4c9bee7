using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.DatabaseServices;

// The DWG reader lets one read run at a time in the process, and the pipe name is shared.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CalbeZa.AutoCAD2025.Tests;

internal static class TestSupport
{
    public static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "calbeza-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static string Sha256(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    public static string ProfileDigest()
    {
        using var stream = typeof(PluginEntry).Assembly.GetManifestResourceStream("CalbeZa.AutoCAD2025.gb_t_v1.json")!;
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>The data file's plan, bindings and facts, wrapped in a request for root/jobId.</summary>
    public static JsonObject DrawingRequestJson(string root, string jobId, bool exportPdf)
    {
        var job = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "drawing_job.json")))!.AsObject();
        var outputDir = Path.Combine(root, jobId);
        Directory.CreateDirectory(outputDir);
        return new JsonObject
        {
            ["protocol_version"] = 2, ["drawing_contract_version"] = 2, ["job_id"] = jobId, ["nonce"] = "nonce-1",
            ["output_root"] = root, ["output_dir"] = outputDir, ["export_pdf"] = exportPdf,
            ["plan"] = job["plan"]!.DeepClone(), ["bindings"] = job["bindings"]!.DeepClone(), ["facts"] = job["facts"]!.DeepClone(),
            ["profile_digest"] = ProfileDigest(),
        };
    }

    /// <summary>Re-signs the plan after a test changed it: key-sorted, compact JSON.</summary>
    public static void Resign(JsonObject request)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream)) WriteSorted(writer, request["plan"]!);
        request["bindings"]!["plan_digest"] = Sha256(stream.ToArray());
    }

    private static void WriteSorted(Utf8JsonWriter writer, JsonNode node)
    {
        if (node is JsonObject value)
        {
            writer.WriteStartObject();
            foreach (var property in value.OrderBy(item => item.Key, StringComparer.Ordinal))
            {
                writer.WritePropertyName(property.Key);
                WriteSorted(writer, property.Value!);
            }
            writer.WriteEndObject();
        }
        else if (node is JsonArray array)
        {
            writer.WriteStartArray();
            foreach (var item in array) WriteSorted(writer, item!);
            writer.WriteEndArray();
        }
        else node.WriteTo(writer);
    }

    public static DrawingRequest ToDrawingRequest(JsonObject request) =>
        JsonSerializer.Deserialize<DrawingRequest>(request.ToJsonString())!;

    public static DwgReadRequest ReadRequest(string jobRoot, string jobId, string? sha256 = null)
    {
        var inputs = Path.Combine(jobRoot, "inputs");
        return new DwgReadRequest(2, 1, "read_source", "nonce-2", jobId, inputs,
            sha256 ?? Sha256(File.ReadAllBytes(Path.Combine(inputs, "source.dwg"))));
    }

    /// <summary>
    /// Runs a DWG read. The reader frees its one-read gate when the previous read's command task
    /// ends, a moment after that read's reply, so a "read_in_progress" answer is tried again briefly.
    /// </summary>
    public static async Task<DwgReadReply> ReadAsync(DwgReadRequest request)
    {
        for (var attempt = 1; ; attempt++)
        {
            var reply = await DwgEvidenceReader.ExecuteAsync(request);
            if (reply.Kind != "read_in_progress" || attempt == 100) return reply;
            await Task.Delay(50);
        }
    }

    /// <summary>Runs a drawing job and copies its DWG to root/jobId/inputs/source.dwg for a read.</summary>
    public static async Task<string> DrawnSource(string root, string jobId)
    {
        var reply = await DrawingPlanExecutor.ExecuteAsync(ToDrawingRequest(DrawingRequestJson(root, "drawn", false)));
        var jobRoot = Path.Combine(root, jobId);
        Directory.CreateDirectory(Path.Combine(jobRoot, "inputs"));
        File.Copy(reply.DwgPath!, Path.Combine(jobRoot, "inputs", "source.dwg"));
        return jobRoot;
    }

    public static string PipeName() =>
        "CalbeZa.AutoCAD2025." + Sha256(File.ReadAllBytes(typeof(PluginEntry).Assembly.Location))[..16];

    /// <summary>Sends one line and reads the reply; the client writes and reads at once, as a script does.</summary>
    public static async Task<JsonObject> SendAsync(string line, int connectTimeout = 10000)
    {
        using var client = new NamedPipeClientStream(".", PipeName(), PipeDirection.InOut);
        await client.ConnectAsync(connectTimeout);
        client.Write(Encoding.UTF8.GetBytes(line + "\n"));
        using var reader = new StreamReader(client, Encoding.UTF8);
        return JsonNode.Parse(reader.ReadLine()!)!.AsObject();
    }

    /// <summary>Opens a saved drawing through the AutoCAD stand-in, as the readback does.</summary>
    public static Database Open(string path)
    {
        var database = new Database(false, true);
        database.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, "");
        database.CloseInput(true);
        return database;
    }
}
