/*
 * Lists the models that SidecarReader.EnumerateModels finds under the root. For each one it writes
 * the name, the .elephant path, the sidecar count and the latest timestamp as JSON, together with
 * the root and the total count.
 */
using System.Globalization;
using System.Text;

namespace Elephant.Mcp.Tools;

public static class ListModels
{
    public const string Name = "list_models";

    public static string Descriptor()
    {
        var sb = new StringBuilder();
        sb.Append("{\"name\":");
        sb.Append(JsonRpc.EscapeString(Name));
        sb.Append(",\"description\":");
        sb.Append(JsonRpc.EscapeString(
            "list every .3dm model under the configured root that has elephant sidecar history. " +
            "returns model name, the .elephant folder it lives in (relative to root), the count of " +
            "saved sidecars, and the latest save timestamp."));
        // The empty schema with no required properties advertises that the tool takes no
        // arguments.
        sb.Append(",\"inputSchema\":{\"type\":\"object\",\"properties\":{},\"required\":[]}");
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// argumentsRaw is never read, so any input, including null, yields the same listing.
    /// </summary>
    public static string Run(string root, string argumentsRaw)
    {
        var entries = SidecarReader.EnumerateModels(root);
        var sb = new StringBuilder();
        sb.Append("{\"root\":");
        // The root is echoed as given, with backslashes turned into slashes; it is not made
        // absolute.
        sb.Append(JsonRpc.EscapeString(root.Replace('\\', '/')));
        sb.Append(",\"count\":");
        // count is taken from the same list that is written below, so it always matches the number
        // of entries in models.
        sb.Append(entries.Count.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"models\":[");
        for (int i = 0; i < entries.Count; i++)
        {
            if (i > 0) sb.Append(',');
            var e = entries[i];
            sb.Append("{\"model\":");
            sb.Append(JsonRpc.EscapeString(e.ModelName));
            sb.Append(",\"elephant_path\":");
            sb.Append(JsonRpc.EscapeString(e.ElephantDirRel));
            sb.Append(",\"sidecar_count\":");
            sb.Append(e.SidecarCount.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"latest_save_utc\":");
            sb.Append(JsonRpc.EscapeString(e.LatestTimestamp));
            sb.Append('}');
        }
        sb.Append("]}");
        return sb.ToString();
    }
}
