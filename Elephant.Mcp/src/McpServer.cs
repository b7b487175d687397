/*
 * Implements the server side of the Model Context Protocol: each call to Handle takes one parsed
 * request and returns the response line, or null when nothing should be sent. Protocol methods are
 * answered inline. A tools/call is routed by tool name to a static Run method, which is given the
 * sandbox root and the raw arguments JSON. The text each tool returns is wrapped in MCP text
 * content. Protocol-level faults become JSON-RPC errors, while failures inside a tool are sent
 * back as successful responses marked isError. The only state is the root path, which is fixed in
 * the constructor.
 */
using System;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Elephant.Mcp.Tools;

namespace Elephant.Mcp
{
    public sealed class McpServer
    {
        private const string ProtocolVersion = "2024-11-05";
        private const string ServerName = "elephant";

        private readonly string _root;

        public McpServer(string root)
        {
            _root = root;
        }

        /// <summary>
        /// Unparseable input gets a -32700 error with a null id, because no id could be read.
        /// </summary>
        public string Handle(string line)
        {
            var msg = JsonRpc.Parse(line);
            if (msg == null) return JsonRpc.ErrorResponse(null, -32700, "parse error");

            // With no id, an unknown method gets no reply. The listed methods are still answered
            // even without an id.
            bool isNotification = msg.IdRaw == null;
            switch (msg.Method)
            {
                case "initialize":
                    return JsonRpc.SuccessResponse(msg.IdRaw, BuildInitializeResult());

                case "notifications/initialized":
                case "notifications/cancelled":
                    return null; // notifications require no response per MCP

                case "tools/list":
                    return JsonRpc.SuccessResponse(msg.IdRaw, BuildToolsList());

                case "tools/call":
                    return HandleToolsCall(msg);

                case "ping":
                    return JsonRpc.SuccessResponse(msg.IdRaw, "{}");

                // A missing or non-string method also lands here. With an id present it gets
                // -32601 and an empty method name.
                default:
                    if (isNotification) return null;
                    return JsonRpc.ErrorResponse(msg.IdRaw, -32601, "method not found: " + msg.Method);
            }
        }

        private static string BuildInitializeResult()
        {
            var sb = new StringBuilder();
            sb.Append("{\"protocolVersion\":");
            sb.Append(JsonRpc.EscapeString(ProtocolVersion));
            sb.Append(",\"capabilities\":{\"tools\":{}}");
            sb.Append(",\"serverInfo\":{\"name\":");
            sb.Append(JsonRpc.EscapeString(ServerName));
            sb.Append(",\"version\":");
            sb.Append(JsonRpc.EscapeString(ElephantMcpVersion.Value));
            sb.Append("}}");
            return sb.ToString();
        }

        /// <summary>
        /// This descriptor list is kept apart from the dispatch switch in HandleToolsCall. Adding a
        /// tool means adding an entry in both places, or clients will see a tool they cannot call,
        /// or be unable to find one that exists.
        /// </summary>
        private static string BuildToolsList()
        {
            var sb = new StringBuilder();
            sb.Append("{\"tools\":[");
            sb.Append(Tools.ListModels.Descriptor());
            sb.Append(',');
            sb.Append(Tools.ListVersions.Descriptor());
            sb.Append(',');
            sb.Append(Tools.GetSnapshot.Descriptor());
            sb.Append(',');
            sb.Append(Tools.Diff.Descriptor());
            sb.Append(',');
            sb.Append(Tools.RecentChanges.Descriptor());
            sb.Append(',');
            sb.Append(Tools.FindLineage.Descriptor());
            sb.Append(',');
            sb.Append(Tools.FindLineageGlobal.Descriptor());
            sb.Append(',');
            sb.Append(Tools.SearchUserStrings.Descriptor());
            sb.Append(',');
            sb.Append(Tools.ListUserStringKeys.Descriptor());
            sb.Append(',');
            sb.Append(Tools.LayerSummary.Descriptor());
            sb.Append("]}");
            return sb.ToString();
        }

        /// <summary>
        /// Problems with the params envelope, such as missing params, a name that is not a string,
        /// or a missing name, return -32602 errors. Once a name is found, any failure is returned
        /// as tool error content instead.
        /// </summary>
        private string HandleToolsCall(JsonRpc.Message msg)
        {
            if (msg.ParamsRaw == null)
                return JsonRpc.ErrorResponse(msg.IdRaw, -32602, "missing params");

            string name = null;
            string argsJson = null;
            try
            {
                using (var doc = JsonDocument.Parse(msg.ParamsRaw))
                {
                    if (doc.RootElement.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                        name = n.GetString();
                    // Arguments that are missing or not an object reach the tool as null, and the
                    // tool must handle that.
                    if (doc.RootElement.TryGetProperty("arguments", out var a) && a.ValueKind == JsonValueKind.Object)
                        argsJson = a.GetRawText();
                }
            }
            catch (Exception ex)
            {
                return JsonRpc.ErrorResponse(msg.IdRaw, -32602, "invalid params: " + ex.Message);
            }

            if (string.IsNullOrEmpty(name))
                return JsonRpc.ErrorResponse(msg.IdRaw, -32602, "missing tool name");

            // MCP tool results are { content: [ { type, text } ], isError }.
            string resultText;
            try
            {
                switch (name)
                {
                    case "list_models":
                        resultText = Tools.ListModels.Run(_root, argsJson);
                        break;
                    case "list_versions":
                        resultText = Tools.ListVersions.Run(_root, argsJson);
                        break;
                    case "get_snapshot":
                        resultText = Tools.GetSnapshot.Run(_root, argsJson);
                        break;
                    case "diff":
                        resultText = Tools.Diff.Run(_root, argsJson);
                        break;
                    case "recent_changes":
                        resultText = Tools.RecentChanges.Run(_root, argsJson);
                        break;
                    case "find_lineage":
                        resultText = Tools.FindLineage.Run(_root, argsJson);
                        break;
                    case "find_lineage_global":
                        resultText = Tools.FindLineageGlobal.Run(_root, argsJson);
                        break;
                    case "search_user_strings":
                        resultText = Tools.SearchUserStrings.Run(_root, argsJson);
                        break;
                    case "list_user_string_keys":
                        resultText = Tools.ListUserStringKeys.Run(_root, argsJson);
                        break;
                    case "layer_summary":
                        resultText = Tools.LayerSummary.Run(_root, argsJson);
                        break;
                    // An unknown tool name is thrown inside the try on purpose. The client then
                    // gets isError content instead of a -32601 JSON-RPC error.
                    default:
                        throw new InvalidOperationException("unknown tool: " + name);
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is sent to the client. The stack trace is not
                // included.
                return BuildToolErrorContent(msg.IdRaw, ex.Message);
            }

            return BuildToolSuccessContent(msg.IdRaw, resultText);
        }

        private static string BuildToolSuccessContent(string idRaw, string text)
        {
            var sb = new StringBuilder();
            sb.Append("{\"content\":[{\"type\":\"text\",\"text\":");
            sb.Append(JsonRpc.EscapeString(text));
            sb.Append("}],\"isError\":false}");
            return JsonRpc.SuccessResponse(idRaw, sb.ToString());
        }

        /// <summary>
        /// Identical to the success wrapper except for the "error: " prefix and isError set to
        /// true. Both are still JSON-RPC results, not error objects.
        /// </summary>
        private static string BuildToolErrorContent(string idRaw, string message)
        {
            var sb = new StringBuilder();
            sb.Append("{\"content\":[{\"type\":\"text\",\"text\":");
            sb.Append(JsonRpc.EscapeString("error: " + message));
            sb.Append("}],\"isError\":true}");
            return JsonRpc.SuccessResponse(idRaw, sb.ToString());
        }
    }

    /// <summary>
    /// Value is resolved once, the first time the class is used. It uses the assembly's
    /// informational version if present, then the assembly version, then "0.0.0".
    /// </summary>
    internal static class ElephantMcpVersion
    {
        public static readonly string Value = ResolveVersion();

        private static string ResolveVersion()
        {
            var attr = typeof(ElephantMcpVersion).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>();
            var informational = attr?.InformationalVersion;
            if (informational != null) return informational;
            return typeof(ElephantMcpVersion).Assembly.GetName().Version?.ToString() ?? "0.0.0";
        }
    }
}
