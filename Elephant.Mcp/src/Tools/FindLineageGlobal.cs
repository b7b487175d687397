/*
 * Answers a cross-model ancestry query for one stable_id. Run parses the arguments, then visits
 * every model subdirectory of each .elephant directory found under the root, counting scanned,
 * indexed and unindexed models as it goes. While scanning, it builds a registry that maps each
 * stable_id to the labels of every indexed model whose index has seen it. For models whose index
 * lists the target id, it merges that model's sidecars into one object map, and it records a Match
 * only if that map really holds the id. After the scan, each registry list is sorted, and
 * EmitMatch writes one lineage tree per match through FindLineage.EmitNode, sharing the registry
 * across all trees.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Elephant.Mcp.Tools;

public static class FindLineageGlobal
{
    public const string Name = "find_lineage_global";

    /// <summary>
    /// Used when max_depth is absent or is not a JSON number. A numeric value is clamped into
    /// 1..MaxMaxDepth, so 0 becomes 1 and 80 becomes 50.
    /// </summary>
    private const int DefaultMaxDepth = 10;
    private const int MaxMaxDepth = 50;

    /// <summary>
    /// Builds the MCP tool descriptor by hand: the name, the description text, and an input schema
    /// in which only stable_id is required.
    /// </summary>
    public static string Descriptor()
    {
        var sb = new StringBuilder();
        sb.Append("{\"name\":");
        sb.Append(JsonRpc.EscapeString(Name));
        sb.Append(",\"description\":");
        sb.Append(JsonRpc.EscapeString(
            "walk an object's parent_ids ancestry across EVERY model in the workspace, not just one .3dm. " +
            "the killer query: 'this hull plate appears in version 7 of the 270 canyon main file -- show me " +
            "its full history including the carve-off into bwtank-drystorage and the original boolean that " +
            "produced it back in version 3.' " +
            "uses per-model _index.json to find candidate models in ms, then runs the standard lineage walk " +
            "on each match. models without _index.json are skipped (response surfaces unindexed_models_skipped" +
            " so you know if a rebuild is needed -- run _ElephantRebuildIndex in rhino to backfill). returns " +
            "one tree per matched model. " +
            "each tree node (including ancestors found via parent_ids) carries a `found_in_models` field WHEN " +
            "that node's stable_id lives in more than one model -- so you see the full braid: not just one " +
            "model's recursive parent chain, but which other models each ancestor has also lived in. " +
            "absence of `found_in_models` on a node means single-model presence (the common case)."));
        sb.Append(",\"inputSchema\":{\"type\":\"object\",\"properties\":{");
        sb.Append("\"stable_id\":{\"type\":\"string\",\"description\":\"the object id to start from. typically pulled from get_snapshot or search_user_strings output.\"},");
        sb.Append("\"max_depth\":{\"type\":\"integer\",\"description\":\"max levels to walk back per match. defaults to 10, capped at 50.\"}");
        sb.Append("},\"required\":[\"stable_id\"]}}");
        return sb.ToString();
    }

    /// <summary>
    /// Throws ArgumentException when the arguments are null or stable_id is missing, not a string,
    /// or empty. Malformed argument JSON surfaces as the exception that JsonDocument.Parse throws.
    /// </summary>
    public static string Run(string root, string argumentsRaw)
    {
        if (argumentsRaw is null)
        {
            throw new ArgumentException("missing arguments");
        }

        string? stableId = null;
        int maxDepth = DefaultMaxDepth;
        using (JsonDocument doc = JsonDocument.Parse(argumentsRaw))
        {
            var r = doc.RootElement;
            if (r.TryGetProperty("stable_id", out var sidEl) && sidEl.ValueKind == JsonValueKind.String)
            {
                stableId = sidEl.GetString();
            }
            if (r.TryGetProperty("max_depth", out var md) && md.ValueKind == JsonValueKind.Number)
            {
                // The clamp also keeps a negative or zero depth from producing an empty walk,
                // because the minimum is 1.
                maxDepth = Math.Clamp(md.GetInt32(), 1, MaxMaxDepth);
            }
        }

        if (string.IsNullOrEmpty(stableId))
        {
            throw new ArgumentException("stable_id is required");
        }

        // Normalized to an absolute path so that MakeRelative computes labels against the root
        // itself and not against the process working directory.
        string rootAbs = Path.GetFullPath(root);
        int scannedModels = 0;
        int indexedModels = 0;
        int unindexedSkipped = 0;
        var matches = new List<Match>();

        // Cross-model registry: stable_id -> list of `<model>` strings (the
        // model that has this id inside its index). Filled while we enumerate
        // .elephant dirs so the per-node lookup during the tree walk is O(1).
        // Cheap to keep in memory: indexes are kilobytes, even across hundreds
        // of models we're talking low megabytes.
        var crossModelRegistry = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        // Each subdirectory of an .elephant directory is treated as one model. A directory that
        // cannot be listed is skipped silently, so one unreadable folder does not fail the whole
        // query.
        foreach (string dir in SidecarReader.EnumerateElephantDirs(rootAbs))
        {
            string relElephant = MakeRelative(rootAbs, dir);
            IEnumerable<string> modelDirs;
            try { modelDirs = Directory.EnumerateDirectories(dir); }
            catch { continue; }

            foreach (string modelDir in modelDirs)
            {
                // Every model subdirectory lands in exactly one of the two branches below, so
                // scanned_models always equals indexed_models plus unindexed_models_skipped.
                scannedModels++;
                var index = SidecarReader.ReadIndex(modelDir);
                if (index is null)
                {
                    unindexedSkipped++;
                    continue;
                }
                indexedModels++;
                string modelName = Path.GetFileName(modelDir);
                // For an .elephant directory at 'proj/.elephant' and a model folder 'hull.3dm',
                // the label is 'proj/.elephant/hull.3dm'. The registry stores these labels.
                string modelLabel = relElephant + "/" + modelName;

                // Build cross-model registry entry for every stable_id this
                // index knows about. The cross-model "found_in_models" lookup
                // resolves through here.
                foreach (string sid in index.StableIdsEverSeen)
                {
                    // Creates the list on the first model that mentions an id; later models append
                    // their label to the same list.
                    if (!crossModelRegistry.TryGetValue(sid, out var lst))
                    {
                        lst = new List<string>();
                        crossModelRegistry[sid] = lst;
                    }
                    lst.Add(modelLabel);
                }

                // The registry fill above has to come before this filter. Ancestors of the target
                // can live in models that never held the target itself, and those models still
                // need their ids registered.
                if (!index.StableIdsEverSeen.Contains(stableId))
                {
                    continue;
                }

                // Pull this model's sidecars in chronological order; build
                // the merged object map that the recursive walk reads.
                var allSidecars = new List<string>(SidecarReader.EnumerateSidecars(modelDir));
                // An ordinal sort of the sidecar paths fixes the order in which
                // BuildObjectMapFromSidecars merges them, so repeated calls read the saves in the
                // same sequence.
                allSidecars.Sort(StringComparer.Ordinal);
                var mergedObjects = FindLineage.BuildObjectMapFromSidecars(allSidecars);
                // The index can list an id that the merged sidecars do not hold. Such a model is
                // skipped and is not counted in matched_models.
                if (!mergedObjects.TryGetValue(stableId, out var hit))
                {
                    continue;
                }

                // LineagePresent is true when the hit has at least one parent id. AllObjects keeps
                // the whole merged map until emit time, because the tree walk looks ancestors up
                // in it.
                matches.Add(new Match
                {
                    ElephantPath = relElephant,
                    Model = modelName,
                    LineagePresent = hit.ParentIds.Count > 0,
                    SavesScanned = allSidecars.Count,
                    UniqueObjects = mergedObjects.Count,
                    AllObjects = mergedObjects,
                });
            }
        }

        // Sort each registry list now that it's complete (over all indexed
        // models), so emit-time output is deterministic.
        foreach (var lst in crossModelRegistry.Values)
        {
            lst.Sort(StringComparer.Ordinal);
        }

        var sb = new StringBuilder();
        // stableId was checked non-empty above, so the ! only silences the nullable warning.
        sb.Append("{\"stable_id\":").Append(JsonRpc.EscapeString(stableId!));
        sb.Append(",\"max_depth\":").Append(maxDepth.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"scanned_models\":").Append(scannedModels.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"indexed_models\":").Append(indexedModels.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"unindexed_models_skipped\":").Append(unindexedSkipped.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"matched_models\":").Append(matches.Count.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"matches\":[");

        for (int i = 0; i < matches.Count; i++)
        {
            if (i > 0) sb.Append(',');
            // Matches are written in scan order: .elephant directories first, then model
            // directories, each in the order the enumeration returned them.
            EmitMatch(sb, stableId!, matches[i], maxDepth, crossModelRegistry);
        }

        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// The visited set and the depth counter are created fresh for each match, so per-model walk
    /// state does not carry over between trees, while the same registry is shared by all of them.
    /// </summary>
    private static void EmitMatch(StringBuilder sb, string stableId, Match m, int maxDepth,
        Dictionary<string, List<string>> crossModelRegistry)
    {
        int depthReached = 0;
        var visited = new HashSet<string>();

        sb.Append('{');
        sb.Append("\"elephant_path\":").Append(JsonRpc.EscapeString(m.ElephantPath));
        sb.Append(",\"model\":").Append(JsonRpc.EscapeString(m.Model));
        sb.Append(",\"lineage_present\":").Append(m.LineagePresent ? "true" : "false");
        sb.Append(",\"saves_scanned\":").Append(m.SavesScanned.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"unique_objects\":").Append(m.UniqueObjects.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"tree\":");
        FindLineage.EmitNode(sb, stableId, m.AllObjects, visited, depth: 0,
            maxDepth: maxDepth, deepest: ref depthReached,
            crossModelRegistry: crossModelRegistry);
        // Written after the tree because EmitNode fills depthReached through the ref parameter
        // during the walk.
        sb.Append(",\"depth_reached\":").Append(depthReached.ToString(CultureInfo.InvariantCulture));
        sb.Append('}');
    }

    private static string MakeRelative(string root, string path)
    {
        // Converts to forward slashes so labels read the same on every host; for example
        // 'a\b\.elephant' becomes 'a/b/.elephant'.
        return Path.GetRelativePath(root, path).Replace('\\', '/');
    }

    /// <summary>
    /// Per-model result, carried from the scan in Run to EmitMatch.
    /// </summary>
    private sealed class Match
    {
        public string ElephantPath = "";
        public string Model = "";
        public bool LineagePresent;
        public int SavesScanned;
        public int UniqueObjects;
        public Dictionary<string, SidecarReader.ObjectRecord> AllObjects = new();
    }
}
