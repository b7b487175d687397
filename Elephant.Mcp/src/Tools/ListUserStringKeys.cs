using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Elephant.Mcp.Tools;

// discovery tool. answers "what user_string keys does this workspace
// actually use?" without forcing the caller to fetch every object via
// search_user_strings and aggregate by hand. signal works for both
// workflows -- either a tool that consumes user_strings (key-only mode)
// or manual tagging (key + value painting).
//
//   - rhino pre-stamps its own user_strings on every text dot
//     (TextObject_Font, TextObject_FontIndex, TextObject_FontSize,
//     TextObject_Alignment, $key, $value). those are file-format
//     internals -- not part of any user-driven schema -- but they show
//     up in the raw user_strings dict. so the report splits them out:
//     user_keys field carries the keys you actually designed; and
//     internal_keys field carries the rhino auto-stamps. caller can
//     ignore internal_keys entirely if they're just looking for
//     schema; consumer tools that want to consume them by name still
//     can.
public static class ListUserStringKeys
{
    public const string Name = "list_user_string_keys";

    private const int DefaultMaxSamples = 5;
    private const int MaxMaxSamples = 25;
    private const int DefaultLimit = 200;
    private const int MaxLimit = 1000;

    // rhino's auto-stamped keys (TextObject_*, $key/$value). they'd
    // otherwise dominate the key list and bury the user-driven schema.
    private static readonly string[] InternalKeyPrefixes =
    {
        "TextObject_",
        "$",
    };

    /// <summary>
    /// Ordinal prefix match, so "textobject_font" in lower case counts as a user key. Any key
    /// starting with "$" is treated as internal, not only $key and $value.
    /// </summary>
    private static bool IsInternalKey(string key)
    {
        foreach (string prefix in InternalKeyPrefixes)
        {
            if (key.StartsWith(prefix, StringComparison.Ordinal)) return true;
        }
        return false;
    }

    public static string Descriptor()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("{\"name\":");
        sb.Append(JsonRpc.EscapeString(Name));
        sb.Append(",\"description\":");
        sb.Append(JsonRpc.EscapeString(
            "discover what user_string keys exist in the workspace. without this, an agent has to guess key names before calling search_user_strings. response is split into user_keys (the schema you tagged) and internal_keys (rhino's auto-stamps like TextObject_Font that show up in raw user_strings but aren't part of any user-driven schema). each entry has occurrence_count, model_count, and a small set of sample values, sorted by occurrence_count desc. scope=latest (default) reads only the most recent save of each model; scope=all walks every save. limit applies per category. on scope=latest, models with a _index.json get served from kb-scale index files instead of mb-scale sidecars -- response includes indexed_models so the caller can tell whether the fast path is engaged. models without _index.json fall back to the full sidecar scan; run _ElephantRebuildIndex in rhino to backfill."));
        sb.Append(",\"inputSchema\":{\"type\":\"object\",\"properties\":{");
        // no `key` filter here; search_user_strings carries the `key`
        // filter -- that's the right home for it.
        sb.Append("\"scope\":{\"type\":\"string\",\"enum\":[\"latest\",\"all\"],\"description\":\"latest (default) = most recent save per model; all = every save.\"},");
        sb.Append("\"elephant_path\":{\"type\":\"string\",\"description\":\"optional: narrow to one .elephant/ directory.\"},");
        sb.Append("\"model\":{\"type\":\"string\",\"description\":\"optional: narrow to one .3dm filename. requires elephant_path.\"},");
        sb.Append("\"max_samples\":{\"type\":\"integer\",\"description\":\"sample values to retain per key. defaults to 5, capped at 25.\"},");
        sb.Append("\"limit\":{\"type\":\"integer\",\"description\":\"max distinct keys to return. defaults to 200, capped at 1000.\"}");
        sb.Append("},\"required\":[]}}");
        return sb.ToString();
    }

    /// <summary>
    /// Aggregates user_string keys over the chosen models and saves and returns one JSON object.
    /// Malformed argumentsRaw throws from JsonDocument.Parse, and an unknown scope or a model
    /// without elephant_path throws ArgumentException. Empty or null arguments run with every
    /// default.
    /// </summary>
    public static string Run(string root, string argumentsRaw)
    {
        string scope = "latest";
        string? modelFilter = null;
        string? elephantFilter = null;
        int maxSamples = DefaultMaxSamples;
        int limit = DefaultLimit;

        if (!string.IsNullOrEmpty(argumentsRaw))
        {
            using JsonDocument doc = JsonDocument.Parse(argumentsRaw);
            JsonElement arguments = doc.RootElement;
            if (arguments.TryGetProperty("scope", out JsonElement scopeEl) && scopeEl.ValueKind == JsonValueKind.String)
            {
                // A JSON null fails the String ValueKind check and leaves the default, so the
                // fallback only guards the nullable signature.
                scope = scopeEl.GetString() ?? "latest";
            }
            if (arguments.TryGetProperty("elephant_path", out JsonElement epEl) && epEl.ValueKind == JsonValueKind.String)
            {
                elephantFilter = epEl.GetString();
            }
            if (arguments.TryGetProperty("model", out JsonElement modelEl) && modelEl.ValueKind == JsonValueKind.String)
            {
                modelFilter = modelEl.GetString();
            }
            if (arguments.TryGetProperty("max_samples", out JsonElement maxSamplesEl) && maxSamplesEl.ValueKind == JsonValueKind.Number)
            {
                // Clamped to 1..25, so 0 or a negative asks for one sample and 100 gives 25.
                // GetInt32 throws on a fractional number or one outside the int range rather than
                // clamping it.
                maxSamples = Math.Clamp(maxSamplesEl.GetInt32(), 1, MaxMaxSamples);
            }
            if (arguments.TryGetProperty("limit", out JsonElement limitEl) && limitEl.ValueKind == JsonValueKind.Number)
            {
                // Same clamp for limit, 1..1000. It is applied separately to user_keys and
                // internal_keys, so up to twice this many keys can come back.
                limit = Math.Clamp(limitEl.GetInt32(), 1, MaxLimit);
            }
        }

        // Checked after parsing so an explicit scope string that is neither value is rejected
        // instead of silently falling back to latest.
        if (scope != "latest" && scope != "all")
        {
            throw new ArgumentException($"scope must be 'latest' or 'all', got '{scope}'");
        }
        // A bare model name is ambiguous across .elephant directories, so the pair is required.
        if (!string.IsNullOrEmpty(modelFilter) && string.IsNullOrEmpty(elephantFilter))
        {
            throw new ArgumentException("model requires elephant_path");
        }

        string fullRoot = Path.GetFullPath(root);

        // enumerate elephant dirs to scan. narrow if both filters given.
        IEnumerable<string> elephantDirs;
        if (!string.IsNullOrEmpty(elephantFilter))
        {
            // The filter goes through ResolveSafePath against the full root rather than being
            // joined directly.
            string single = SidecarReader.ResolveSafePath(fullRoot, new[] { elephantFilter });
            elephantDirs = new[] { single };
        }
        else
        {
            List<string> all = new List<string>();
            // Materialised into a list before the scan starts.
            foreach (string dir in SidecarReader.EnumerateElephantDirs(fullRoot)) all.Add(dir);
            elephantDirs = all;
        }

        // single-model scope still funnels through the per-elephant-dir loop
        // below; the model-subdir enumeration honours it via the modelFilter
        // check there. keeps the indexed / sidecar branches in one place
        // instead of duplicating both for the single-model case.
        Dictionary<string, KeyStats> stats = new Dictionary<string, KeyStats>();
        int scannedModels = 0;
        int scannedSaves = 0;
        int indexedModels = 0;

        foreach (string elephantDir in elephantDirs)
        {
            IEnumerable<string> modelDirs;
            if (!string.IsNullOrEmpty(modelFilter))
            {
                // The model is resolved against each candidate elephant dir, and a dir without
                // that model is skipped rather than failing the call.
                string single = SidecarReader.ResolveSafePath(elephantDir, new[] { modelFilter! });
                if (!Directory.Exists(single)) continue;
                modelDirs = new[] { single };
            }
            else
            {
                // An unreadable elephant dir is skipped whole, so one bad directory does not abort
                // the report.
                try { modelDirs = Directory.EnumerateDirectories(elephantDir); }
                catch { continue; }
            }

            foreach (string modelDir in modelDirs)
            {
                string modelName = Path.GetFileName(modelDir);
                // Counted before either path runs, so a model with no sidecars, or one whose
                // enumeration fails, still adds to scanned_models.
                scannedModels++;

                // scope=latest fast path. when the model dir has a sibling
                // _index.json, aggregate over the precomputed key bag
                // instead of parsing every .json sidecar. .elephant dirs that
                // haven't been backfilled (legacy or partially-indexed)
                // fall back to the sidecar scan below — no behavioural
                // change for them.
                //
                // note: scope=latest only. for scope=all, every save's
                // user_strings will still need to be visited (the index
                // only carries the latest), so the cost is unchanged
                // there and we don't bother consulting the index.
                if (scope == "latest")
                {
                    SidecarReader.IndexEntry? indexEntry = SidecarReader.ReadIndex(modelDir);
                    if (indexEntry != null)
                    {
                        indexedModels++;
                        // Counts from the index are added as they stand. Models and saves are
                        // never deduplicated here, so occurrence_count stays comparable with the
                        // sidecar path.
                        foreach (SidecarReader.IndexKeyStat key in indexEntry.LatestUserStringKeys)
                        {
                            if (!stats.TryGetValue(key.Key, out KeyStats? ks))
                            {
                                ks = new KeyStats();
                                stats[key.Key] = ks;
                            }
                            ks.OccurrenceCount += key.OccurrenceCount;
                            ks.ModelsSeen.Add(modelName);
                            // Samples fill first-come across models up to maxSamples. The
                            // SeenValues set keeps one value from showing up twice even when
                            // several models report it.
                            foreach (string sample in key.SampleValues)
                            {
                                if (ks.SampleValues.Count >= maxSamples) break;
                                if (ks.SeenValues.Add(sample)) ks.SampleValues.Add(sample);
                            }
                        }
                        // An indexed model skips the sidecar scan and does not add to
                        // scanned_saves, so scanned_saves counts only the sidecars actually
                        // parsed.
                        continue;
                    }
                }

                List<string> files = new List<string>();
                try
                {
                    if (scope == "latest")
                    {
                        // sidecar filenames are zero-padded timestamps so
                        // lexicographic max == most recent.
                        string? latest = null;
                        foreach (string sc in SidecarReader.EnumerateSidecars(modelDir))
                        {
                            // Uses ordinal comparison on the full path. This gives the latest save
                            // only because every sidecar shares the same directory prefix and has
                            // a fixed-width name.
                            if (latest == null || string.CompareOrdinal(sc, latest) > 0) latest = sc;
                        }
                        if (latest != null) files.Add(latest);
                    }
                    else
                    {
                        files.AddRange(SidecarReader.EnumerateSidecars(modelDir));
                    }
                }
                catch { continue; }

                foreach (string file in files)
                {
                    scannedSaves++;
                    foreach (SidecarReader.ObjectRecord obj in SidecarReader.ReadObjects(file, includeUserStrings: true))
                    {
                        if (obj.UserStrings == null) continue;
                        foreach (KeyValuePair<string, string> kvp in obj.UserStrings)
                        {
                            if (!stats.TryGetValue(kvp.Key, out KeyStats? ks))
                            {
                                ks = new KeyStats();
                                stats[kvp.Key] = ks;
                            }
                            // Counts every occurrence across objects and saves. Under scope=all,
                            // the same key on one object across ten saves counts ten times.
                            ks.OccurrenceCount++;
                            ks.ModelsSeen.Add(modelName);
                            // SeenValues is only updated while there is still room for samples, so
                            // it stays bounded by maxSamples.
                            if (ks.SampleValues.Count < maxSamples && ks.SeenValues.Add(kvp.Value))
                            {
                                ks.SampleValues.Add(kvp.Value);
                            }
                        }
                    }
                }
            }
        }

        // partition by user-driven vs rhino-internal. caller can ignore
        // internal_keys entirely if they only want the schema; consumer
        // tools that DO consume TextObject_*/$key/$value still see
        // everything in user_keys + internal_keys combined.
        List<KeyValuePair<string, KeyStats>> userRanked = new List<KeyValuePair<string, KeyStats>>();
        List<KeyValuePair<string, KeyStats>> internalRanked = new List<KeyValuePair<string, KeyStats>>();
        foreach (KeyValuePair<string, KeyStats> kvp in stats)
        {
            if (IsInternalKey(kvp.Key)) internalRanked.Add(kvp);
            else userRanked.Add(kvp);
        }

        // Sorts by count descending, then by key in ordinal order. The tie-break keeps the output
        // deterministic, because Dictionary enumeration order is not specified.
        Comparison<KeyValuePair<string, KeyStats>> compareByCount = (a, b) =>
        {
            int byCount = b.Value.OccurrenceCount.CompareTo(a.Value.OccurrenceCount);
            if (byCount != 0) return byCount;
            return string.CompareOrdinal(a.Key, b.Key);
        };
        userRanked.Sort(compareByCount);
        internalRanked.Sort(compareByCount);

        // The *_count fields report how many keys were emitted, and *_total reports how many were
        // found before the limit. For example, 1500 user keys with limit 200 gives 200 and 1500,
        // with truncated set to true.
        bool userTruncated = userRanked.Count > limit;
        bool internalTruncated = internalRanked.Count > limit;
        int userEmitted = Math.Min(userRanked.Count, limit);
        int internalEmitted = Math.Min(internalRanked.Count, limit);

        StringBuilder sb = new StringBuilder();
        sb.Append("{\"scope\":").Append(JsonRpc.EscapeString(scope));
        sb.Append(",\"scanned_models\":").Append(scannedModels.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"indexed_models\":").Append(indexedModels.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"scanned_saves\":").Append(scannedSaves.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"user_key_count\":").Append(userEmitted.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"user_keys_total\":").Append(userRanked.Count.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"user_keys_truncated\":").Append(userTruncated ? "true" : "false");
        sb.Append(",\"internal_key_count\":").Append(internalEmitted.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"internal_keys_total\":").Append(internalRanked.Count.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"internal_keys_truncated\":").Append(internalTruncated ? "true" : "false");
        sb.Append(",\"user_keys\":");
        EmitKeyArray(sb, userRanked, userEmitted);
        sb.Append(",\"internal_keys\":");
        EmitKeyArray(sb, internalRanked, internalEmitted);
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Writes the first "emitted" entries of "ranked", which must already be sorted. model_count is
    /// the number of distinct model folder names, so models with the same name in different
    /// elephant dirs are counted once.
    /// </summary>
    private static void EmitKeyArray(StringBuilder sb, List<KeyValuePair<string, KeyStats>> ranked, int emitted)
    {
        sb.Append('[');
        for (int i = 0; i < emitted; i++)
        {
            if (i > 0) sb.Append(',');
            string key = ranked[i].Key;
            KeyStats ks = ranked[i].Value;
            sb.Append("{\"key\":").Append(JsonRpc.EscapeString(key));
            sb.Append(",\"occurrence_count\":").Append(ks.OccurrenceCount.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"model_count\":").Append(ks.ModelsSeen.Count.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"sample_values\":[");
            for (int j = 0; j < ks.SampleValues.Count; j++)
            {
                if (j > 0) sb.Append(',');
                sb.Append(JsonRpc.EscapeString(ks.SampleValues[j]));
            }
            sb.Append("]}");
        }
        sb.Append(']');
    }

    /// <summary>
    /// Holds the running totals for one key. SeenValues exists only to dedupe SampleValues, and
    /// ModelsSeen drives model_count.
    /// </summary>
    private sealed class KeyStats
    {
        public int OccurrenceCount;
        public HashSet<string> ModelsSeen = new HashSet<string>();
        public List<string> SampleValues = new List<string>();
        public HashSet<string> SeenValues = new HashSet<string>();
    }
}
