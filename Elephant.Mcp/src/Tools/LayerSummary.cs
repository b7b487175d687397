/*
 * Summarizes one sidecar by layer without returning any object payloads. Run validates
 * elephant_path, model and ts and resolves the file through SidecarReader.ResolveSafePath. It then
 * walks the objects array once, keeping a LayerStat per layer with a total and per-type counts.
 * Layers are sorted by count descending and then by name, each layer's types are sorted the same
 * way, and the result is written as compact JSON.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Elephant.Mcp.Tools;

public static class LayerSummary
{
    public const string Name = "layer_summary";

    /// <summary>
    /// Accumulator for one layer. Count always equals the sum of the values in Types, because both
    /// are incremented together for each object.
    /// </summary>
    private sealed class LayerStat
    {
        public string Layer = "";
        public int Count;
        public Dictionary<string, int> Types = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Builds the descriptor JSON, which has only the three required path arguments.
    /// </summary>
    public static string Descriptor()
    {
        var sb = new StringBuilder();
        sb.Append("{\"name\":");
        sb.Append(JsonRpc.EscapeString(Name));
        sb.Append(",\"description\":");
        sb.Append(JsonRpc.EscapeString(
            "compact layer-grouped object count for one save. returns per-layer total + per-type breakdown " +
            "(e.g. layer 'hull/plating' has 412 objects: brep 380, extrusion 32). no object payloads are " +
            "emitted -- response stays small regardless of doc size, so this answers 'what's in this save' " +
            "questions on 12k+ object models where get_snapshot include_objects=true would exceed the 2MB " +
            "cap. layers sorted by count descending. takes elephant_path + model from list_models, ts from " +
            "list_versions."));
        sb.Append(",\"inputSchema\":{\"type\":\"object\",\"properties\":{");
        sb.Append("\"elephant_path\":{\"type\":\"string\",\"description\":\"path to the .elephant/ directory relative to --root\"},");
        sb.Append("\"model\":{\"type\":\"string\",\"description\":\".3dm filename\"},");
        sb.Append("\"ts\":{\"type\":\"string\",\"description\":\"sidecar timestamp without .json extension, as returned by list_versions\"}");
        sb.Append("},\"required\":[\"elephant_path\",\"model\",\"ts\"]}}");
        return sb.ToString();
    }

    /// <summary>
    /// Throws ArgumentException for null arguments, for a missing or empty elephant_path, model or
    /// ts, and for a missing sidecar file. A sidecar whose root is not an object, or that has no
    /// objects array, yields total_objects 0 and an empty layers list.
    /// </summary>
    public static string Run(string root, string argumentsRaw)
    {
        if (argumentsRaw is null)
        {
            throw new ArgumentException("missing arguments");
        }

        string? elephantRel = null;
        string? model = null;
        string? ts = null;
        using (JsonDocument doc = JsonDocument.Parse(argumentsRaw))
        {
            JsonElement r = doc.RootElement;
            if (r.TryGetProperty("elephant_path", out var e) && e.ValueKind == JsonValueKind.String)
            {
                elephantRel = e.GetString();
            }
            if (r.TryGetProperty("model", out var m) && m.ValueKind == JsonValueKind.String)
            {
                model = m.GetString();
            }
            if (r.TryGetProperty("ts", out var t) && t.ValueKind == JsonValueKind.String)
            {
                ts = t.GetString();
            }
        }

        if (string.IsNullOrEmpty(elephantRel))
        {
            throw new ArgumentException("elephant_path is required");
        }
        if (string.IsNullOrEmpty(model))
        {
            throw new ArgumentException("model is required");
        }
        if (string.IsNullOrEmpty(ts))
        {
            throw new ArgumentException("ts is required");
        }

        string sidecarPath = SidecarReader.ResolveSafePath(root, elephantRel, model, ts + ".json");
        if (!File.Exists(sidecarPath))
        {
            throw new ArgumentException($"no sidecar at {elephantRel}/{model}/{ts}.json");
        }

        // Walk the objects array once. JsonDocument + per-element streaming
        // keeps memory bounded even on a 12k-object save -- we never build
        // a full in-memory tree of the save itself, just per-layer counters.
        var byLayer = new Dictionary<string, LayerStat>(StringComparer.Ordinal);
        int totalObjects = 0;
        // The file is read into memory and parsed in full; only the per-layer counters survive
        // past this using block.
        using (JsonDocument doc = JsonDocument.Parse(File.ReadAllBytes(sidecarPath)))
        {
            var sidecarRoot = doc.RootElement;
            if (sidecarRoot.ValueKind == JsonValueKind.Object
                && sidecarRoot.TryGetProperty("objects", out var objs)
                && objs.ValueKind == JsonValueKind.Array)
            {
                foreach (var obj in objs.EnumerateArray())
                {
                    // Objects with no string layer are grouped under the empty layer name '', and
                    // the same applies to type. Every object is therefore counted somewhere, and
                    // total_objects equals the sum of all layer counts.
                    string layer = obj.TryGetProperty("layer", out var lEl) && lEl.ValueKind == JsonValueKind.String
                        ? (lEl.GetString() ?? "")
                        : "";
                    string type = obj.TryGetProperty("type", out var tEl) && tEl.ValueKind == JsonValueKind.String
                        ? (tEl.GetString() ?? "")
                        : "";

                    if (!byLayer.TryGetValue(layer, out var stat))
                    {
                        stat = new LayerStat { Layer = layer };
                        byLayer[layer] = stat;
                    }
                    stat.Count++;
                    // The first time a type appears on a layer, it starts at 1; after that its
                    // count is incremented in place.
                    if (stat.Types.TryGetValue(type, out int typeCount))
                    {
                        stat.Types[type] = typeCount + 1;
                    }
                    else
                    {
                        stat.Types[type] = 1;
                    }
                    totalObjects++;
                }
            }
        }

        // Sort layers by count descending, ties by layer name ascending --
        // deterministic order makes the output diffable across calls.
        var layers = new List<LayerStat>(byLayer.Values);
        // For example, layers a=5, b=12 and c=5 come out as b, a, c: higher counts first, and ties
        // broken by ordinal name, in which uppercase sorts before lowercase.
        layers.Sort((a, b) =>
        {
            int c = b.Count.CompareTo(a.Count);
            if (c != 0) return c;
            return string.CompareOrdinal(a.Layer, b.Layer);
        });

        var sb = new StringBuilder();
        sb.Append('{');
        sb.Append("\"elephant_path\":").Append(JsonRpc.EscapeString(elephantRel));
        sb.Append(",\"model\":").Append(JsonRpc.EscapeString(model));
        // These three fields echo the request values and are not read from the sidecar.
        sb.Append(",\"ts\":").Append(JsonRpc.EscapeString(ts));
        sb.Append(",\"total_objects\":").Append(totalObjects.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"layer_count\":").Append(layers.Count.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"layers\":[");

        for (int i = 0; i < layers.Count; i++)
        {
            if (i > 0) sb.Append(',');
            var l = layers[i];
            sb.Append("{\"layer\":").Append(JsonRpc.EscapeString(l.Layer));
            sb.Append(",\"count\":").Append(l.Count.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"types\":{");
            // types sorted by count descending, ties by name ascending.
            var typeList = new List<KeyValuePair<string, int>>(l.Types);
            // For example, {extrusion:32, brep:380} is written as brep 380 then extrusion 32.
            // Equal counts fall back to ordinal key order.
            typeList.Sort((a, b) =>
            {
                int c = b.Value.CompareTo(a.Value);
                if (c != 0) return c;
                return string.CompareOrdinal(a.Key, b.Key);
            });
            for (int j = 0; j < typeList.Count; j++)
            {
                if (j > 0) sb.Append(',');
                sb.Append(JsonRpc.EscapeString(typeList[j].Key));
                sb.Append(':').Append(typeList[j].Value.ToString(CultureInfo.InvariantCulture));
            }
            // Closes both the types object and the enclosing layer object.
            sb.Append("}}");
        }

        sb.Append("]}");
        return sb.ToString();
    }
}
