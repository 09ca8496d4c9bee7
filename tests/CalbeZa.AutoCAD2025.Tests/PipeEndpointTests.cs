/*
 * The tests reach the plugin only through its named pipe. Initialize starts the endpoint,
 * SendAsync writes one line and parses one JSON reply line, and Terminate in each finally block
 * stops the endpoint. Together they cover a drawing job served end to end, malformed lines
 * answered as invalid_request in the shape of the operation they name, and a run of sequential
 * clients that each find a listener.
 */
using Xunit;
using static CalbeZa.AutoCAD2025.Tests.TestSupport;

namespace CalbeZa.AutoCAD2025.Tests;

public sealed class PipeEndpointTests
{
    [Fact]
    public async Task PluginServesADrawingRequestOverItsPipeUntilTerminated()
    {
        var root = NewFolder();
        var plugin = new PluginEntry();
        plugin.Initialize();
        try
        {
            // With the drawing request's export_pdf flag set to true, the job runs fully over the
            // pipe, and the reply's dwg_path must name a file that exists.
            var reply = await SendAsync(DrawingRequestJson(root, "pipe-1", true).ToJsonString());

            Assert.True((bool)reply["ok"]!, (string?)reply["message"]);
            Assert.Equal("pipe-1", (string)reply["job_id"]!);
            Assert.True(File.Exists((string)reply["dwg_path"]!));
            Assert.Equal("review_required", (string)reply["checks"]!["delivery_status"]!);
        }
        finally
        {
            plugin.Terminate();
        }
        // .NET on Linux serves the pipe as a Unix socket in the temp folder; Stop removes it.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + PipeName())));
    }

    /// <summary>
    /// Text that is not JSON and JSON that is not an object get no job id and a drawing-style
    /// reply. An object naming read_source gets its job_id echoed and a read-style reply, even
    /// though its protocol_version is a string.
    /// </summary>
    [Theory]
    [InlineData("this is not json", null, false)]
    [InlineData("[1, 2]", null, false)]
    [InlineData("{\"operation\": \"read_source\", \"job_id\": \"r-1\", \"protocol_version\": \"two\"}", "r-1", true)]
    public async Task MalformedLinesAreAnsweredInvalidRequest(string line, string? jobId, bool isDwgRead)
    {
        var plugin = new PluginEntry();
        plugin.Initialize();
        try
        {
            var reply = await SendAsync(line);

            Assert.False((bool)reply["ok"]!);
            Assert.Equal("invalid_request", (string)reply["kind"]!);
            Assert.Equal(jobId, (string?)reply["job_id"]);
            // A DWG read failure carries a manifest member; a drawing failure carries pdf_references.
            Assert.Equal(isDwgRead, reply.ContainsKey("manifest"));
            Assert.Equal(!isDwgRead, reply.ContainsKey("pdf_references"));
        }
        finally
        {
            plugin.Terminate();
        }
    }

    [Fact]
    public async Task BackToBackRequestsFindTheNextListener()
    {
        var plugin = new PluginEntry();
        plugin.Initialize();
        try
        {
            // The first send waits for the endpoint to start; each later client tries only once.
            Assert.Equal("invalid_request", (string)(await SendAsync("not json"))["kind"]!);
            // Each of 100 clients connects with a zero timeout, so a listener must already be
            // waiting as soon as the previous reply has been read.
            for (var request = 0; request < 100; request++)
                Assert.Equal("invalid_request", (string)(await SendAsync("not json", 0))["kind"]!);
        }
        finally
        {
            plugin.Terminate();
        }
    }
}
