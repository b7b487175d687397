/*
 * reads the elephant_path and model arguments, resolves the pair to one model directory under the
 * root via SidecarReader.ResolveSafePath, and turns the list SidecarReader.ReadHeaders returns for
 * that directory into one json object holding a count and a versions array. the response is built
 * by hand in a StringBuilder: every string goes through JsonRpc.EscapeString and every number is
 * formatted with the invariant culture, so the output doesn't depend on the host locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Elephant.Mcp.Tools;

// <workspace>/<elephant_path>/<model>/ -- one entry per saved version,
// sorted oldest-first (lexicographic on the timestamp-named file is the
// same order chronologically because the format is fixed-width ISO). for
// each version returns the header fields the plugin emitted (object count,
// counts, previous_time_utc, tag) -- enough for an agent to summarise the
// model's save history without paying for the object bodies.
public static class ListVersions
{
    public const string Name = "list_versions";

    /// <summary>
    /// tool descriptor: the name, the description and an input schema that marks both elephant_path
    /// and model as required, spliced together as raw json text.
    /// </summary>
    public static string Descriptor()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("{\"name\":");
        sb.Append(JsonRpc.EscapeString(Name));
        sb.Append(",\"description\":");
        sb.Append(JsonRpc.EscapeString(
            "list every saved version (sidecar) for one .3dm under the configured root. takes elephant_path + model from list_models. returns each version's timestamp, object count, +/-/~ counts from last_changes, the previous timestamp it diffs against, and any user-applied tag. sorted by timestamp ascending."));
        sb.Append(",\"inputSchema\":{\"type\":\"object\",\"properties\":{");
        sb.Append("\"elephant_path\":{\"type\":\"string\",\"description\":\"path to the .elephant/ directory relative to --root, as returned by list_models\"},");
        sb.Append("\"model\":{\"type\":\"string\",\"description\":\".3dm filename (e.g. hull_v3.3dm), as returned by list_models\"}");
        sb.Append("},\"required\":[\"elephant_path\",\"model\"]}}");
        return sb.ToString();
    }

    public static string Run(string root, string? argumentsRaw)
    {
        // a null argument string is rejected here. anything else goes to JsonDocument.Parse, so
        // malformed json surfaces as the parser's own exception rather than as an
        // ArgumentException.
        if (argumentsRaw == null) throw new ArgumentException("missing arguments");
        string? elephantPath = null;
        string? model = null;
        using (JsonDocument doc = JsonDocument.Parse(argumentsRaw))
        {
            if (doc.RootElement.TryGetProperty("elephant_path", out JsonElement pathEl) && pathEl.ValueKind == JsonValueKind.String)
            {
                elephantPath = pathEl.GetString();
            }
            if (doc.RootElement.TryGetProperty("model", out JsonElement modelEl) && modelEl.ValueKind == JsonValueKind.String)
            {
                model = modelEl.GetString();
            }
        }
        // an absent property, a json null, an empty string or a value that isn't a json string all
        // leave the variable null or empty, so each of these cases is reported as required here.
        if (string.IsNullOrEmpty(elephantPath)) throw new ArgumentException("elephant_path is required");
        if (string.IsNullOrEmpty(model)) throw new ArgumentException("model is required");

        // both arguments are resolved as path segments under root. a resolved path with no
        // directory behind it is reported as an error, not as an empty versions list.
        string dir = SidecarReader.ResolveSafePath(root, new[] { elephantPath, model });
        if (!Directory.Exists(dir)) throw new ArgumentException($"no sidecar dir at {elephantPath}/{model}");

        List<SidecarReader.SidecarHeader> headers = SidecarReader.ReadHeaders(dir);

        StringBuilder sb = new StringBuilder();
        sb.Append("{\"elephant_path\":");
        sb.Append(JsonRpc.EscapeString(elephantPath!));
        sb.Append(",\"model\":");
        sb.Append(JsonRpc.EscapeString(model!));
        sb.Append(",\"count\":");
        sb.Append(headers.Count.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"versions\":[");
        // entries keep the order ReadHeaders returns them in; nothing is re-sorted here.
        for (int i = 0; i < headers.Count; i++)
        {
            if (i > 0) sb.Append(',');
            SidecarReader.SidecarHeader h = headers[i];
            sb.Append("{\"ts\":");
            sb.Append(JsonRpc.EscapeString(h.Ts));
            sb.Append(",\"snapshot_time_utc\":");
            sb.Append(JsonRpc.EscapeString(h.SnapshotTimeUtc));
            sb.Append(",\"object_count\":");
            sb.Append(h.ObjectCount.ToString(CultureInfo.InvariantCulture));
            // the delta counts are written as a group keyed on AddedCount. when it has a value,
            // removed_count and modified_count are written too, as 0 if they have none. when it
            // has none, all three are left out.
            if (h.AddedCount.HasValue)
            {
                sb.Append(",\"added_count\":").Append(h.AddedCount.Value.ToString(CultureInfo.InvariantCulture));
                sb.Append(",\"removed_count\":").Append(h.RemovedCount.GetValueOrDefault().ToString(CultureInfo.InvariantCulture));
                sb.Append(",\"modified_count\":").Append(h.ModifiedCount.GetValueOrDefault().ToString(CultureInfo.InvariantCulture));
            }
            // previous_time_utc and tag are left out when null or empty, not written as json null.
            if (!string.IsNullOrEmpty(h.PreviousTimeUtc))
            {
                sb.Append(",\"previous_time_utc\":");
                sb.Append(JsonRpc.EscapeString(h.PreviousTimeUtc!));
            }
            if (!string.IsNullOrEmpty(h.Tag))
            {
                sb.Append(",\"tag\":");
                sb.Append(JsonRpc.EscapeString(h.Tag!));
            }
            sb.Append('}');
        }
        sb.Append("]}");
        return sb.ToString();
    }
}
