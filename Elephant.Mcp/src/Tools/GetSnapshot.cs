/*
 * Serves one sidecar file, picked by model and timestamp, in one of three shapes. Run parses and
 * validates the arguments and resolves the file through SidecarReader.ResolveSafePath. It returns
 * the header only when neither include_objects nor any slicing argument is given. It returns the
 * full file when include_objects is set without slicing and the file fits under the 2MB cap.
 * Otherwise it returns a sliced copy built by EmitSliced. EmitSliced filters objects by layer
 * (exact or prefix, via ParseLayerFilter and MatchesLayer) and by type, applies offset and limit,
 * and rewrites the objects array while passing the other top-level properties through.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Elephant.Mcp.Tools;

public static class GetSnapshot
{
    public const string Name = "get_snapshot";

    // Hard 2MB cap on the un-sliced path. A 5MB sidecar is too big to load
    // casually into an agent's context window; if the file's legitimately
    // bigger, surface the path and tell the caller to slice. Slicing
    // (objects_offset / objects_limit / objects_filter_layer /
    // objects_filter_type) implies include_objects=true and bypasses the cap.
    private const long IncludeObjectsByteCap = 2L * 1024 * 1024;

    /// <summary>
    /// Builds the descriptor JSON. elephant_path, model and ts are required; every slicing argument
    /// is optional.
    /// </summary>
    public static string Descriptor()
    {
        var sb = new StringBuilder();
        sb.Append("{\"name\":");
        sb.Append(JsonRpc.EscapeString(Name));
        sb.Append(",\"description\":");
        sb.Append(JsonRpc.EscapeString(
            "fetch one sidecar (one save) for a given model + timestamp. by default returns the header only -- " +
            "elephant/schema versions, snapshot_time_utc, object_count, last_changes. pass include_objects=true " +
            "for the full objects array (rejected over 2MB without slicing). slicing args (objects_offset, " +
            "objects_limit, objects_filter_layer, objects_filter_type) let agents paginate or filter large docs " +
            "without hitting the cap; passing any slicing arg implies include_objects=true. filter_layer accepts " +
            "exact match or trailing '*' for prefix (e.g. 'hull/plating/*'). filter_type is exact match. " +
            "takes elephant_path + model from list_models, ts from list_versions."));
        sb.Append(",\"inputSchema\":{\"type\":\"object\",\"properties\":{");
        sb.Append("\"elephant_path\":{\"type\":\"string\",\"description\":\"path to the .elephant/ directory relative to --root\"},");
        sb.Append("\"model\":{\"type\":\"string\",\"description\":\".3dm filename\"},");
        sb.Append("\"ts\":{\"type\":\"string\",\"description\":\"sidecar timestamp without .json extension, as returned by list_versions\"},");
        sb.Append("\"include_objects\":{\"type\":\"boolean\",\"description\":\"include the full objects array (default false). rejected if file exceeds 2MB without slicing args.\"},");
        sb.Append("\"objects_offset\":{\"type\":\"integer\",\"description\":\"skip this many objects (after filtering). default 0.\"},");
        sb.Append("\"objects_limit\":{\"type\":\"integer\",\"description\":\"max objects to return. default 0 = unlimited (subject to 2MB cap on the un-sliced path).\"},");
        sb.Append("\"objects_filter_layer\":{\"type\":\"string\",\"description\":\"only emit objects whose layer matches. exact match by default; trailing '*' switches to prefix match (e.g. 'hull/plating/*').\"},");
        sb.Append("\"objects_filter_type\":{\"type\":\"string\",\"description\":\"only emit objects with this exact type (e.g. 'extrusion', 'brep').\"}");
        sb.Append("},\"required\":[\"elephant_path\",\"model\",\"ts\"]}}");
        return sb.ToString();
    }

    /// <summary>
    /// Throws ArgumentException when the arguments are null, when any of elephant_path, model or ts
    /// is missing or empty, or when no file exists at the resolved sidecar path.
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
        bool includeObjects = false;
        int objectsOffset = 0;
        int objectsLimit = 0;
        string? objectsFilterLayer = null;
        string? objectsFilterType = null;

        using (JsonDocument doc = JsonDocument.Parse(argumentsRaw))
        {
            JsonElement arguments = doc.RootElement;
            if (arguments.TryGetProperty("elephant_path", out var e) && e.ValueKind == JsonValueKind.String)
            {
                elephantRel = e.GetString();
            }
            if (arguments.TryGetProperty("model", out var m) && m.ValueKind == JsonValueKind.String)
            {
                model = m.GetString();
            }
            if (arguments.TryGetProperty("ts", out var t) && t.ValueKind == JsonValueKind.String)
            {
                ts = t.GetString();
            }
            if (arguments.TryGetProperty("include_objects", out var io))
            {
                // An include_objects value that is not a JSON boolean is ignored and leaves the
                // default of false.
                if (io.ValueKind == JsonValueKind.True || io.ValueKind == JsonValueKind.False)
                {
                    includeObjects = io.GetBoolean();
                }
            }
            if (arguments.TryGetProperty("objects_offset", out var oo) && oo.ValueKind == JsonValueKind.Number)
            {
                // Negative values are floored to 0, so an offset or limit of -5 behaves exactly
                // like leaving the argument out.
                objectsOffset = Math.Max(0, oo.GetInt32());
            }
            if (arguments.TryGetProperty("objects_limit", out var ol) && ol.ValueKind == JsonValueKind.Number)
            {
                objectsLimit = Math.Max(0, ol.GetInt32());
            }
            if (arguments.TryGetProperty("objects_filter_layer", out var ofl) && ofl.ValueKind == JsonValueKind.String)
            {
                objectsFilterLayer = ofl.GetString();
            }
            if (arguments.TryGetProperty("objects_filter_type", out var oft) && oft.ValueKind == JsonValueKind.String)
            {
                objectsFilterType = oft.GetString();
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

        // '.json' is appended here, so callers pass the bare timestamp that list_versions returns.
        string sidecarPath = SidecarReader.ResolveSafePath(root, elephantRel, model, ts + ".json");
        if (!File.Exists(sidecarPath))
        {
            throw new ArgumentException($"no sidecar at {elephantRel}/{model}/{ts}.json");
        }

        // Slicing counts as requested only when a value differs from its default. Passing
        // objects_offset=0, objects_limit=0 or an empty filter string therefore does not bypass
        // the size cap.
        bool slicingRequested = objectsOffset != 0
            || objectsLimit != 0
            || !string.IsNullOrEmpty(objectsFilterLayer)
            || !string.IsNullOrEmpty(objectsFilterType);

        // A requested slice overrides include_objects=false, so asking for a filter alone still
        // returns objects.
        if (!includeObjects && !slicingRequested)
        {
            return SidecarReader.EmitHeaderOnly(sidecarPath);
        }

        // Un-sliced include-objects path keeps the 2MB cap so naive callers
        // can't pull a runaway payload into context. Slicing implies the
        // caller has narrowed the scope and is responsible for the volume.
        if (!slicingRequested)
        {
            var info = new FileInfo(sidecarPath);
            // The cap compares the size on disk. A file of 2,097,153 bytes, one byte over
            // 2*1024*1024, is rejected, and one of exactly 2,097,152 bytes is returned.
            if (info.Length > IncludeObjectsByteCap)
            {
                throw new ArgumentException(
                    $"sidecar is {info.Length} bytes, exceeds {IncludeObjectsByteCap}-byte cap. " +
                    "pass slicing args (objects_limit / objects_filter_layer / objects_filter_type) to paginate or narrow, or use include_objects=false for the header only.");
            }
            return SidecarReader.ReadFullSidecar(sidecarPath);
        }

        (string? layerExact, string? layerPrefix) = ParseLayerFilter(objectsFilterLayer);
        return EmitSliced(sidecarPath, objectsOffset, objectsLimit, layerExact, layerPrefix, objectsFilterType);
    }

    // "hull*" -> prefix "hull"; "hull" -> exact "hull"; "" or null -> no clamp.
    private static (string? Exact, string? Prefix) ParseLayerFilter(string? raw)
    {
        // Only one trailing '*' is removed. 'a**' becomes the prefix 'a*', matched literally, and
        // a lone '*' becomes the empty prefix, which matches every layer.
        if (string.IsNullOrEmpty(raw))
        {
            return (null, null);
        }
        if (raw.EndsWith("*"))
        {
            return (null, raw.Substring(0, raw.Length - 1));
        }
        return (raw, null);
    }

    /// <summary>
    /// An exact filter takes precedence over a prefix, although ParseLayerFilter never sets both.
    /// With neither set, every layer passes, including the '' used for objects that have no layer.
    /// Both comparisons are ordinal and case-sensitive, so 'Hull' fails the prefix 'hull'.
    /// </summary>
    private static bool MatchesLayer(string objLayer, string? layerExact, string? layerPrefix)
    {
        if (layerExact is not null)
        {
            return objLayer == layerExact;
        }
        if (layerPrefix is not null)
        {
            return objLayer.StartsWith(layerPrefix, StringComparison.Ordinal);
        }
        return true;
    }

    // Walks the sidecar's objects array once, applies filter+offset+limit,
    // and emits a non-indented JSON object with the sliced objects array
    // plus an objects_filter block describing what was applied. Header
    // metadata (last_changes, counts) passes through unchanged.
    private static string EmitSliced(string sidecarPath, int offset, int limit,
                                     string? layerExact, string? layerPrefix, string? filterType)
    {
        // Slicing bounds the size of the response; the file itself is still read and parsed whole
        // here.
        var bytes = File.ReadAllBytes(sidecarPath);
        using var doc = JsonDocument.Parse(bytes);
        var rootEl = doc.RootElement;
        // A sidecar whose root is not a JSON object yields '{}', with no filter metadata and no
        // counts.
        if (rootEl.ValueKind != JsonValueKind.Object)
        {
            return "{}";
        }

        // Materialize the filtered objects as raw JSON strings. Keeps the
        // pass simple (no JsonObject required) and lets us slice via
        // index -- offset/limit on a List<string> is O(1) per element.
        var filtered = new List<string>();
        if (rootEl.TryGetProperty("objects", out var objsEl) && objsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var obj in objsEl.EnumerateArray())
            {
                // A missing or non-string layer or type falls back to '', so such objects take
                // part in filtering instead of being dropped outright.
                string objLayer = obj.TryGetProperty("layer", out var lEl) && lEl.ValueKind == JsonValueKind.String
                    ? (lEl.GetString() ?? "")
                    : "";
                string objType = obj.TryGetProperty("type", out var tEl) && tEl.ValueKind == JsonValueKind.String
                    ? (tEl.GetString() ?? "")
                    : "";
                if (!MatchesLayer(objLayer, layerExact, layerPrefix)) continue;
                // An objects_filter_type of '' sent alongside another slicing argument is not null
                // here, so it keeps only objects whose type is missing or empty.
                if (filterType is not null && objType != filterType) continue;
                filtered.Add(obj.GetRawText());
            }
        }

        // For example, with 25 filtered objects, offset 20 and limit 10 give safeOffset 20,
        // sliceEnd 25, returned 5 and truncated false. Offset 5 with limit 10 gives sliceEnd 15
        // and truncated true. Offset 40 clamps to 25 and returns 0. The truncated flag only
        // reports objects past the slice end, not objects skipped by the offset.
        int totalFiltered = filtered.Count;
        int safeOffset = Math.Min(offset, totalFiltered);
        int sliceEnd = limit > 0 ? Math.Min(safeOffset + limit, totalFiltered) : totalFiltered;
        int returned = sliceEnd - safeOffset;
        bool truncated = sliceEnd < totalFiltered;

        var sb = new StringBuilder();
        sb.Append('{');

        // Pass through every property except objects, then append the
        // replacement objects array + objects_filter metadata block.
        bool firstEmitted = true;
        // Other properties keep their source order and their raw JSON text. Only 'objects' is
        // dropped here, and it is re-added at the end.
        foreach (var prop in rootEl.EnumerateObject())
        {
            if (prop.Name == "objects") continue;
            if (!firstEmitted) sb.Append(',');
            firstEmitted = false;
            sb.Append(JsonRpc.EscapeString(prop.Name));
            sb.Append(':');
            sb.Append(prop.Value.GetRawText());
        }

        // The comma is written only if at least one header property was emitted, which keeps the
        // JSON valid when the root held nothing but objects.
        if (!firstEmitted) sb.Append(',');
        sb.Append("\"objects_filter\":{");
        bool firstFilterField = true;
        // The layer filter is reported as 'layer' or 'layer_prefix', matching whichever form
        // ParseLayerFilter produced. With no filters at all, the block is an empty object.
        if (layerExact is not null)
        {
            sb.Append("\"layer\":").Append(JsonRpc.EscapeString(layerExact));
            firstFilterField = false;
        }
        else if (layerPrefix is not null)
        {
            sb.Append("\"layer_prefix\":").Append(JsonRpc.EscapeString(layerPrefix));
            firstFilterField = false;
        }
        if (filterType is not null)
        {
            if (!firstFilterField) sb.Append(',');
            sb.Append("\"type\":").Append(JsonRpc.EscapeString(filterType));
        }
        sb.Append('}');

        // Offset and limit are echoed as received after flooring at 0, not as clamped, so
        // objects_offset can exceed objects_filtered_total.
        sb.Append(",\"objects_offset\":").Append(offset.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"objects_limit\":").Append(limit.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"objects_filtered_total\":").Append(totalFiltered.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"objects_returned\":").Append(returned.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"objects_truncated\":").Append(truncated ? "true" : "false");

        sb.Append(",\"objects\":[");
        // Copies the stored raw text of each kept object unchanged, so objects are not
        // re-serialized.
        for (int i = safeOffset; i < sliceEnd; i++)
        {
            if (i > safeOffset) sb.Append(',');
            sb.Append(filtered[i]);
        }
        sb.Append("]}");
        return sb.ToString();
    }
}
