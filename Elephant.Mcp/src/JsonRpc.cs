/*
 * Handles the JSON-RPC 2.0 message layer for the server: turning one incoming line into a Message
 * and building response text. Parse keeps the id and params as raw JSON text, so the id can be
 * echoed back exactly as received. The response builders join that raw text with fixed framing.
 * EscapeString is the only step that escapes anything, so everything else passed to the builders
 * must already be valid JSON.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Elephant.Mcp
{
    // Minimal JSON-RPC 2.0 envelope. Covers requests, notifications, and
    // responses. Payloads are returned as raw JSON strings so the server
    // is not coupled to any schema shape.
    public static class JsonRpc
    {
        public sealed class Message
        {
            public string Method;
            public string IdRaw;           // raw JSON of the id value, or null
            public string ParamsRaw;       // raw JSON of params, or null
        }

        /// <summary>
        /// Returns null when the line is not valid JSON, or when its top level is not an object.
        /// Otherwise it returns a Message whose fields are null for any member that is missing or
        /// has the wrong kind.
        /// </summary>
        public static Message Parse(string line)
        {
            try
            {
                using (var doc = JsonDocument.Parse(line))
                {
                    var root = doc.RootElement;
                    if (root.ValueKind != JsonValueKind.Object) return null;

                    var msg = new Message();
                    if (root.TryGetProperty("method", out var methodEl) && methodEl.ValueKind == JsonValueKind.String)
                        msg.Method = methodEl.GetString();
                    // An explicit "id": null is stored the same as a missing id, so McpServer
                    // handles it as a notification.
                    if (root.TryGetProperty("id", out var idEl) && idEl.ValueKind != JsonValueKind.Null)
                        msg.IdRaw = idEl.GetRawText();
                    // A scalar params value such as a number or string is dropped and left as
                    // null, because only objects and arrays are kept.
                    if (root.TryGetProperty("params", out var paramsEl) && (paramsEl.ValueKind == JsonValueKind.Object || paramsEl.ValueKind == JsonValueKind.Array))
                        msg.ParamsRaw = paramsEl.GetRawText();
                    return msg;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// idRaw and resultJson are inserted as they are. An id of 7 stays 7 and an id of "a" keeps
        /// its quotes, giving {"jsonrpc":"2.0","id":"a","result":...}.
        /// </summary>
        public static string SuccessResponse(string idRaw, string resultJson)
        {
            var sb = new StringBuilder();
            sb.Append("{\"jsonrpc\":\"2.0\",\"id\":");
            sb.Append(idRaw ?? "null");
            sb.Append(",\"result\":");
            sb.Append(resultJson);
            sb.Append('}');
            return sb.ToString();
        }

        public static string ErrorResponse(string idRaw, int code, string message)
        {
            var sb = new StringBuilder();
            sb.Append("{\"jsonrpc\":\"2.0\",\"id\":");
            sb.Append(idRaw ?? "null");
            sb.Append(",\"error\":{\"code\":");
            sb.Append(code.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"message\":");
            sb.Append(EscapeString(message));
            sb.Append("}}");
            return sb.ToString();
        }

        /// <summary>
        /// Returns a complete quoted JSON string literal, for example a"b becomes "a\"b". A null
        /// value becomes the unquoted literal null. Characters from 0x20 up, non-ASCII included,
        /// pass through unchanged.
        /// </summary>
        public static string EscapeString(string value)
        {
            if (value == null) return "null";
            var sb = new StringBuilder(value.Length + 2);
            sb.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }
    }
}
