using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Elephant.Mcp.Tools;

/// <summary>
/// `find_lineage(elephant_path, model, stable_id, max_depth?)` — walks
/// the parent_ids chain backward through every sidecar of a model and
/// builds the surviving-ancestry tree for a stable_id.
///
/// Semantics: parent_ids is stamped by the rhino plugin's
/// LineageTracker when a command replaces objects with new ones:
/// boolean of A and B produces a new object id whose parents are [A, B].
/// So one save's parent_ids answer "what was this object made from in
/// the last save" with the 1-step answer; this tool walks back across
/// all saves to give the full transitive ancestry.
///
/// Picks the most recent record of the object id across all saves, walks
/// back parent_ids[], and for each parent recursively pulls its own
/// parents[] — building a tree. Stops at depth `max_depth` (default 10,
/// max 50) or when parent_ids is empty.
///
/// The walk doesn't filter by layer or other op metadata; it just walks
/// whatever parent_ids the plugin recorded. But it lets the agent ask:
/// "build this surface from two existing surfaces" and then later
/// "what made it?" and get the chain of ops in the order they were
/// recorded.
///
/// max_depth is a safety cap; if the lineage truly continues deeper,
/// the node at the cap carries `parents_truncated: true` plus its raw
/// parent_ids the agent can poke at directly.
/// </summary>
public static class FindLineage
{
    public const string Name = "find_lineage";
    private const int DefaultMaxDepth = 10;
    private const int MaxMaxDepth = 50;

    public static string Descriptor()
    {
        var sb = new StringBuilder();
        sb.Append("{\"name\":").Append(JsonRpc.EscapeString(Name)).Append(",");
        sb.Append("\"description\":").Append(JsonRpc.EscapeString(
            "walk an object's parent_ids backward through every save " +
            "of the model to build its full ancestry tree. parent_ids " +
            "are stamped by the rhino plugin when a destructive op " +
            "(boolean, explode, join) creates a new object from " +
            "existing ones, so this tool answers 'what was this object " +
            "made from, all the way back.' returns a recursive tree " +
            "where each node has id/type/layer/name plus a `parents` " +
            "array. nodes the walk couldn't resolve (parent_id not " +
            "present in any sidecar) get `unresolved: true`. cycle " +
            "protection caps revisits."));
        sb.Append(",\"inputSchema\":{\"type\":\"object\",\"properties\":{");
        sb.Append("\"elephant_path\":{\"type\":\"string\",\"description\":\"path to .elephant/ relative to --root\"},");
        sb.Append("\"model\":{\"type\":\"string\",\"description\":\".3dm filename\"},");
        sb.Append("\"stable_id\":{\"type\":\"string\",\"description\":\"the object id to start from. typically pulled from get_snapshot or diff output.\"},");
        sb.Append("\"max_depth\":{\"type\":\"integer\",\"description\":\"max levels to walk back. defaults to 10, capped at 50. each level shows the immediate parents of the prior level.\"}");
        sb.Append("},\"required\":[\"elephant_path\",\"model\",\"stable_id\"]}}");
        return sb.ToString();
    }

    public static string Run(string root, string argumentsRaw)
    {
        if (argumentsRaw is null)
        {
            throw new ArgumentException("missing arguments");
        }

        string? elephantPath = null;
        string? model = null;
        string? stableId = null;
        int maxDepth = DefaultMaxDepth;
        using (var doc = JsonDocument.Parse(argumentsRaw))
        {
            var a = doc.RootElement;
            if (a.TryGetProperty("elephant_path", out var ep) && ep.ValueKind == JsonValueKind.String) elephantPath = ep.GetString();
            if (a.TryGetProperty("model", out var m) && m.ValueKind == JsonValueKind.String) model = m.GetString();
            if (a.TryGetProperty("stable_id", out var si) && si.ValueKind == JsonValueKind.String) stableId = si.GetString();
            if (a.TryGetProperty("max_depth", out var md) && md.ValueKind == JsonValueKind.Number)
                maxDepth = Math.Clamp(md.GetInt32(), 1, MaxMaxDepth);
        }
        if (string.IsNullOrEmpty(elephantPath)) throw new ArgumentException("elephant_path is required");
        if (string.IsNullOrEmpty(model)) throw new ArgumentException("model is required");
        if (string.IsNullOrEmpty(stableId)) throw new ArgumentException("stable_id is required");

        var resolvedDir = SidecarReader.ResolveSafePath(root, elephantPath!, model!);
        if (!System.IO.Directory.Exists(resolvedDir))
        {
            throw new ArgumentException($"no sidecar dir at {elephantPath}/{model}");
        }

        // Build a complete object-id → ObjectRecord map by reading every
        // sidecar in the model. parent_ids references ids from earlier
        // saves (e.g. the original boolean operand objects), so we need
        // the whole history – not just one timestamp.
        var paths = new List<string>();
        try
        {
            // Any enumeration failure is rethrown as an argument error carrying only its message,
            // so callers see one error type for bad input.
            paths.AddRange(SidecarReader.EnumerateSidecars(resolvedDir));
        }
        catch (Exception e)
        {
            throw new ArgumentException($"failed to read sidecar dir: {e.Message}");
        }
        // Sidecar names are timestamps, so ordinal order is chronological and the last write per
        // id in the map comes from the newest save.
        paths.Sort(StringComparer.Ordinal); // chronological for last-wins map semantics

        var allObjects = BuildObjectMapFromSidecars(paths);

        // The start id must exist in some save; unknown parents further down become unresolved
        // nodes instead of errors.
        if (!allObjects.TryGetValue(stableId!, out var startObj))
        {
            throw new ArgumentException(
                $"stable_id '{stableId}' not found in any save of {model}. " +
                "verify it via get_snapshot or diff first.");
        }

        // Reflects only the start record's newest parent_ids. An object whose latest save has no
        // parents reports false even if an older save recorded some.
        var lineagePresent = startObj.ParentIds.Count > 0;
        var visited = new HashSet<string>();   // cycle guard
        int deepest = 0;

        var sb = new StringBuilder();
        sb.Append("{\"elephant_path\":").Append(JsonRpc.EscapeString(elephantPath!));
        sb.Append(",\"model\":").Append(JsonRpc.EscapeString(model!));
        sb.Append(",\"stable_id\":").Append(JsonRpc.EscapeString(stableId!));
        sb.Append(",\"lineage_present\":").Append(lineagePresent ? "true" : "false");
        sb.Append(",\"max_depth\":").Append(maxDepth.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"saves_scanned\":").Append(paths.Count.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"unique_objects\":").Append(allObjects.Count.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"tree\":");
        // deepest is updated as nodes are emitted, so depth_reached must be appended after the
        // tree. The tree root is depth 0.
        EmitNode(sb, stableId!, allObjects, visited, depth: 0, maxDepth, ref deepest);
        sb.Append(",\"depth_reached\":").Append(deepest.ToString(CultureInfo.InvariantCulture));
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Read every sidecar in <paramref name="sidecarPathsChronological"/>
    /// and build an object-id → record map. Later saves overwrite earlier
    /// ones for the same id (so the map's parent_ids reflects the most
    /// recent observation of that object). The sort order matters: pass
    /// the paths chronological.
    ///
    /// Records come from the structured ObjectRecord surface of
    /// SidecarReader.ReadObjects(), which exposes parent_ids natively,
    /// so the lineage path keeps no parser of its own and stays
    /// consistent with the rest of the MCP tools.
    /// </summary>
    internal static Dictionary<string, SidecarReader.ObjectRecord> BuildObjectMapFromSidecars(
        List<string> sidecarPathsChronological)
    {
        var allObjects = new Dictionary<string, SidecarReader.ObjectRecord>();
        foreach (var p in sidecarPathsChronological)
        {
            // includeUserStrings=false: find_lineage doesn't consume user
            // strings, and the skip avoids the per-property JsonElement
            // allocation cost on the sidecars it walks.
            foreach (var rec in SidecarReader.ReadObjects(p, includeUserStrings: false,
                                                          includeMetrics: false))
            {
                // Last-wins overwrite: an object's type, layer, name and parent_ids all come from
                // its most recent save.
                allObjects[rec.Id] = rec;
            }
        }
        return allObjects;
    }

    /// <summary>
    /// Recursively emit a tree node. Each node is
    /// `{"id":"...","type":"...","layer":"...","name":"...","parents":[...]}`,
    /// or with `cycle: true` if we've already visited the id, or with
    /// `unresolved: true` if the id isn't in the all-objects map (common
    /// case: parent was deleted or never had a stable_id minted before,
    /// or the sidecar capture pre-dates parent_ids).
    /// </summary>
    internal static void EmitNode(StringBuilder sb, string id,
                                  Dictionary<string, SidecarReader.ObjectRecord> allObjects,
                                  HashSet<string> visited, int depth, int maxDepth, ref int deepest)
    {
        EmitNode(sb, id, allObjects, visited, depth, maxDepth, ref deepest, crossModelRegistry: null);
    }

    /// <summary>
    /// Cross-model overload. Same shape as the
    /// EmitNode above but accepts an optional cross-model registry that maps
    /// each id observed across the walk to the list of model paths it
    /// appeared in. When the registry is non-null and an id appears in 2+
    /// models, the per-node JSON gets an extra field
    /// `"found_in_models":["model_a.3dm","model_b.3dm"]` so the agent can
    /// audit which file(s) carried an object's stable_id through saveAs.
    /// Single-model walks pass null and emit no extra field (their JSON
    /// stays as it was).
    /// </summary>
    internal static void EmitNode(StringBuilder sb, string id,
                                  Dictionary<string, SidecarReader.ObjectRecord> allObjects,
                                  HashSet<string> visited, int depth, int maxDepth, ref int deepest,
                                  Dictionary<string, List<string>>? crossModelRegistry)
    {
        // Depth is recorded even for cycle, unresolved and truncated nodes, so depth_reached
        // counts levels emitted, not levels with full records.
        if (depth > deepest) deepest = depth;

        sb.Append('{');
        sb.Append("\"id\":").Append(JsonRpc.EscapeString(id));

        // visited holds every id already expanded in this walk, so a loop back to an ancestor and
        // a shared ancestor reached by a second branch are both marked cycle, not walked again.
        if (visited.Contains(id))
        {
            sb.Append(",\"cycle\":true}");
            return;
        }

        // Cross-model annotation. Emit BEFORE the unresolved/typed
        // fields so the agent reading top-to-bottom sees "this id has
        // models stamped on it" before the per-record details. Only
        // emit when the registry actually has the id and CountOf > 1
        // (counts a registry hit but a single model as redundant
        // noise -- the caller already knows what model they walked).
        EmitCrossModelAnnotation(sb, id, crossModelRegistry);

        if (!allObjects.TryGetValue(id, out var obj))
        {
            sb.Append(",\"unresolved\":true}");
            return;
        }

        sb.Append(",\"type\":").Append(JsonRpc.EscapeString(obj.Type));
        sb.Append(",\"layer\":").Append(JsonRpc.EscapeString(obj.Layer));
        sb.Append(",\"name\":").Append(JsonRpc.EscapeString(obj.Name));

        // Leaf nodes always emit an empty parents array so consumers can tell "no ancestry" from
        // truncated or unresolved.
        if (obj.ParentIds.Count == 0)
        {
            sb.Append(",\"parents\":[]}");
            return;
        }

        // With maxDepth 10 the nodes at depth 10 list their parent ids raw instead of recursing,
        // so the tree has at most 11 levels including the root.
        if (depth >= maxDepth)
        {
            sb.Append(",\"parents_truncated\":true,\"parent_ids\":[");
            for (int i = 0; i < obj.ParentIds.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(JsonRpc.EscapeString(obj.ParentIds[i]));
            }
            sb.Append("]}");
            return;
        }

        // Added just before recursing and kept, which makes this a seen-set for the whole walk.
        visited.Add(id);
        sb.Append(",\"parents\":[");
        for (int i = 0; i < obj.ParentIds.Count; i++)
        {
            if (i > 0) sb.Append(',');
            // The registry is passed down unchanged so every node in the walk is annotated against
            // the same id-to-models lookup.
            EmitNode(sb, obj.ParentIds[i], allObjects, visited, depth + 1, maxDepth, ref deepest, crossModelRegistry);
        }
        sb.Append(']');
        sb.Append('}');
    }

    /// <summary>
    /// Emit the cross-model annotation field on a node when the registry
    /// says this id appeared in 2+ models. Self-contained helper so the
    /// EmitNode path keeps the lookup logic in one place.
    /// </summary>
    private static void EmitCrossModelAnnotation(
        StringBuilder sb,
        string id,
        Dictionary<string, List<string>>? registry)
    {
        if (registry is null) return;
        if (!registry.TryGetValue(id, out var models)) return;
        // The models list is emitted in the registry's own order, without sorting or
        // de-duplication here.
        if (models.Count <= 1) return;    // single-model is redundant noise

        sb.Append(",\"found_in_models\":[");
        for (int i = 0; i < models.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(JsonRpc.EscapeString(models[i]));
        }
        sb.Append(']');
    }
}
