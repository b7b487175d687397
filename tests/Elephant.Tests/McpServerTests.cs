/*
 * Drives the MCP server two ways. RunMcp starts the server assembly as a separate program with
 * arguments and standard input, and returns its exit code and both output streams. The other tests
 * call McpServer.Handle directly with one JSON-RPC message string and check the reply string,
 * which is null when no reply is due. The end-to-end test first runs the example program to
 * produce saves, then points a server process at that folder.
 */
using System.Text.Json;
using Elephant.Mcp;
using Xunit;

namespace Elephant.Tests;

// M1 and M2: the MCP server's command line and protocol.
public class McpServerTests
{
    /// <summary>
    /// Host.Run is given the file of the assembly that defines McpServer, so the test starts the
    /// same server build the tests compile against.
    /// </summary>
    internal static (int Code, string Out, string Err) RunMcp(string args, string stdin = "") =>
        Host.Run(typeof(McpServer).Assembly.Location, args, stdin);

    [Fact]
    public void CommandLine_HelpVersionAndRootChecks()
    {
        var help = RunMcp("--help");
        Assert.Equal(0, help.Code);
        Assert.Contains("usage: Elephant.Mcp --root <dir>", help.Out);

        var version = RunMcp("--version");
        Assert.Equal(0, version.Code);
        Assert.StartsWith("Elephant.Mcp ", version.Out);

        var noRoot = RunMcp("");
        Assert.Equal(1, noRoot.Code);
        Assert.Contains("--root <dir> is required", noRoot.Err);

        // A fresh GUID under the temp folder names a directory that was never created, so the
        // server must exit with code 1 instead of serving.
        var missing = RunMcp("--root \"" + Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")) + "\"");
        Assert.Equal(1, missing.Code);
        Assert.Contains("root does not exist", missing.Err);
    }

    [Fact]
    public void Protocol_AnswersEachKindOfMessage()
    {
        // The temp folder only satisfies the constructor; none of the messages below touches files
        // under the root.
        var server = new McpServer(Path.GetTempPath());

        using (var init = JsonDocument.Parse(server.Handle("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{}}")))
        {
            Assert.Equal(1, init.RootElement.GetProperty("id").GetInt32());
            Assert.Equal("elephant", init.RootElement.GetProperty("result").GetProperty("serverInfo").GetProperty("name").GetString());
        }
        // A string id is echoed back as a string, and ping's result is an empty object.
        Assert.Equal("{\"jsonrpc\":\"2.0\",\"id\":\"p\",\"result\":{}}", server.Handle("{\"jsonrpc\":\"2.0\",\"id\":\"p\",\"method\":\"ping\"}"));

        using (var list = JsonDocument.Parse(server.Handle("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}")))
        {
            var names = list.RootElement.GetProperty("result").GetProperty("tools").EnumerateArray()
                .Select(t => t.GetProperty("name").GetString()).ToArray();
            Assert.Equal(new[] { "list_models", "list_versions", "get_snapshot", "diff", "recent_changes", "find_lineage",
                "find_lineage_global", "search_user_strings", "list_user_string_keys", "layer_summary" }, names);
        }

        // Messages without an id are notifications, so Handle returns null for them whether or not
        // the method is known; an unknown method that carries an id gets JSON-RPC code -32601.
        Assert.Null(server.Handle("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}"));
        Assert.Null(server.Handle("{\"jsonrpc\":\"2.0\",\"method\":\"some/notification\"}"));
        Assert.Contains("\"code\":-32601", server.Handle("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"nope\"}"));
        // Unparseable input has no id to echo, so the error reply carries an explicit null id with
        // code -32700.
        Assert.Equal("{\"jsonrpc\":\"2.0\",\"id\":null,\"error\":{\"code\":-32700,\"message\":\"parse error\"}}", server.Handle("not json"));

        // An unknown tool is reported inside a normal result flagged isError, not as a protocol
        // error.
        string unknownTool = server.Handle("{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"tools/call\",\"params\":{\"name\":\"nope\"}}");
        Assert.Contains("\"isError\":true", unknownTool);
        Assert.Contains("unknown tool: nope", unknownTool);
    }

    // The example's session on a folder, then the server started on that folder as a program.
    [Fact]
    public void EndToEnd_ServerListsTheExampleSessionsTwoSaves()
    {
        string dir = Host.NewFolder();
        string plugIn = Path.Combine(AppContext.BaseDirectory, "Elephant.dll");
        var session = Host.Run(Path.Combine(AppContext.BaseDirectory, "Example.dll"), $"\"{plugIn}\" \"{Path.Combine(dir, "model.3dm")}\"");
        Assert.Contains("Elephant: +2 -2 ~1", session.Out);

        // Each request is one line of standard input and each reply one line of output, which is
        // why the output is split on newlines below.
        var server = RunMcp($"--root \"{dir}\"",
            "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"list_models\"}}\n" +
            "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/call\",\"params\":{\"name\":\"list_versions\",\"arguments\":{\"elephant_path\":\".elephant\",\"model\":\"model.3dm\"}}}\n");

        // A tool's result is JSON text inside content[0].text, so each line is parsed twice: once
        // for the envelope, once for the tool's own JSON.
        var replies = server.Out.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => JsonDocument.Parse(JsonDocument.Parse(line).RootElement.GetProperty("result").GetProperty("content")[0].GetProperty("text").GetString()!).RootElement)
            .ToArray();
        var model = Assert.Single(replies[0].GetProperty("models").EnumerateArray());
        Assert.Equal(("model.3dm", 2), (model.GetProperty("model").GetString(), model.GetProperty("sidecar_count").GetInt32()));
        var versions = replies[1].GetProperty("versions");
        Assert.Equal(2, versions.GetArrayLength());
        // The second version's previous_time_utc equals the first version's time, so each save
        // points back to the one before it.
        Assert.Equal(versions[0].GetProperty("snapshot_time_utc").GetString(), versions[1].GetProperty("previous_time_utc").GetString());
    }
}
