using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Elephant
{
    /// <summary>
    /// Write per-archive `_index.json` alongside the sidecars.
    /// Turns "how many saves follow snapshot X / which layers changed over the group
    /// / what's the latest aggregate type distribution" from an O(n) walk into O(1)
    /// reads. The index is a derivative of the sidecars — rebuildable from scratch
    /// at any time — and is materialized by ElephantPlugin on every successful
    /// sidecar write.
    ///
    /// v2 additions: stable_ids_ever_seen and latest_user_string_keys
    /// answer id and key questions without reading any sidecars. Dedup is O(1) per
    /// object via HashSet; sample-value yield caps prevent unbounded memory growth
    /// on archives with high-cardinality keys (e.g. unique GUIDs per object).
    ///
    /// Format (_index.json — v2):
    ///   {
    ///     "elephant_index_version": 2,
    ///     "model": "<doc filename>",
    ///     "latest_save_ts": "<iso8601 utc>",
    ///     "save_count": N,
    ///     "latest_object_count": N,
    ///     "latest_units": "Meters",
    ///     "latest_total_length": x, "latest_total_area": x, "latest_total_volume": x,
    ///     "latest_type_counts": {"brep": 8, "curve": 3, "point": 2},
    ///     "latest_layers": [
    ///       {"name":"Default","id":"<uuid>","object_count":N,
    ///        "total_length":x,"total_area":x,"total_volume":x}
    ///     ],
    ///     "latest_user_string_keys": [
    ///       {"key":"k","occurrence_count":N,"sample_values":["a","b","c"]}
    ///     ],
    ///     "stable_ids_ever_seen": ["id1","id2","id3"]
    ///   }
    ///
    /// Invariants:
    ///   - Always corresponds to the most-recently-WRITTEN sidecar in this archive.
    ///   - Mutated synchronously after each successful sidecar write. The plug-in's capture gate
    ///     guarantees one writer per archive at a time, so no locking needed beyond that.
    ///   - Atomic via tmp + replace, matching SidecarWriter's discipline.
    ///   - stable_ids_ever_seen is cumulative: NOT reset on wipe (git semantics —
    ///     a wipe deletes sidecars but does not rewrite history).
    /// </summary>
    public static class IndexWriter
    {
        /// <summary>
        /// This file is excluded from sidecar counting by name, so a sidecar must never be given
        /// this name.
        /// </summary>
        public const string FileName = "_index.json";
        public const int CurrentIndexVersion = 2;

        // Maximum sample values retained per user_string key. Keeps memory bounded
        // regardless of how many unique values a key accumulates over a project's
        // lifetime (a 10k-object archive with a GUID-per-object key would otherwise
        // grow unbounded). After this many unique values the key's occurrence_count
        // still increments but no new sample is added.
        private const int MaxSampleValuesPerKey = 5;

        /// <summary>
        /// Parameter bag for Write — caller builds from the latest sidecar's
        /// SnapshotData + running tally of existing sidecars. Allows the emitter
        /// to supply fields it has already computed without re-reading the sidecar.
        /// </summary>
        public class IndexData
        {
            public int        IndexVersion { get; set; }
            public string?    Model { get; set; }
            public string?    LatestSaveTs { get; set; }
            public int        SaveCount { get; set; }
            public int        LatestObjectCount { get; set; }
            public string?    LatestUnits { get; set; }
            public double     LatestTotalLength { get; set; }
            public double     LatestTotalArea { get; set; }
            public double     LatestTotalVolume { get; set; }
            public Dictionary<string, int> LatestTypeCounts { get; set; }
                = new Dictionary<string, int>();
            public List<LayerStat> LatestLayers { get; set; }
                = new List<LayerStat>();
            // v2 fields
            public List<KeyStat> LatestUserStringKeys { get; set; }
                = new List<KeyStat>();
            public List<string>  StableIdsEverSeen  { get; set; }
                = new List<string>();
        }

        public class LayerStat
        {
            public string? Id           { get; set; }
            public string? Name         { get; set; }
            public int     ObjectCount  { get; set; }
            public double  TotalLength  { get; set; }
            public double  TotalArea    { get; set; }
            public double  TotalVolume  { get; set; }
        }

        // v2: per-key distinct sample values (max 5) + total occurrence count.
        public class KeyStat
        {
            public string?     Key             { get; set; }
            public int         OccurrenceCount { get; set; }
            public List<string> SampleValues   { get; set; } = new List<string>();
        }

        // Per-key accumulator used while building the user_string key statistics.
        private class KeyAccum
        {
            public int Count;
            public List<string> Samples = new List<string>();
            public HashSet<string> SeenValues = new HashSet<string>(StringComparer.Ordinal);
        }

        // ---- Public API ------------------------------------------------------

        /// <summary>
        /// Build an IndexData from a freshly emitted snapshot, the set of stable
        /// ids previously seen in this archive (from prior index), and the current
        /// sidecar count.
        ///
        /// v2 fields:
        ///   LatestUserStringKeys — distinct keys across all objects, with occurrence
        ///     counts and up to MaxSampleValuesPerKey distinct sample values per key.
        ///     O(unique_keys × MaxSampleValuesPerKey) memory regardless of archive size.
        ///   StableIdsEverSeen — cumulative union of priorStableIds and the current
        ///     snapshot's stable ids. Never reset on wipe (git semantics). Dedup is
        ///     O(1) per object via HashSet; output sorted for byte-deterministic JSON.
        ///
        /// stable_ids_ever_seen is the one non-derivable field in _index.json. All other
        /// fields are rebuildable from the sidecars.
        /// </summary>
        public static IndexData Build(
            SnapshotData snapshot,
            IReadOnlyCollection<string>? priorStableIds,
            int saveCount)
        {
            // A missing document path gives an empty model name, not null.
            var index = new IndexData
            {
                IndexVersion      = CurrentIndexVersion,
                Model             = Path.GetFileName(snapshot.RhinoDocPath ?? ""),
                LatestSaveTs      = snapshot.SnapshotTimeUtc,
                SaveCount         = saveCount,
                LatestObjectCount = snapshot.ObjectCount,
                LatestUnits       = snapshot.Units,
            };

            // Index layer metadata by name for fast lookups.
            var layerMeta = new Dictionary<string, string>(StringComparer.Ordinal);
            if (snapshot.Layers != null)
            {
                foreach (var lr in snapshot.Layers)
                {
                    // Layers with a duplicate name keep the first layer's id. An object's layer is
                    // matched by name only, so objects on two layers that share a name are counted
                    // together.
                    if (!string.IsNullOrEmpty(lr.Name) && !layerMeta.ContainsKey(lr.Name!))
                        layerMeta[lr.Name!] = lr.Id!;
                }
            }

            // Per-type counts + per-layer aggregates + doc-wide sums.
            var typeCounts = new Dictionary<string, int>(StringComparer.Ordinal);
            var layerStats = new Dictionary<string, LayerStat>(StringComparer.Ordinal);
            if (snapshot.Objects != null)
            {
                foreach (var o in snapshot.Objects)
                {
                    string t = o.Type ?? "unknown";
                    typeCounts.TryGetValue(t, out int tc);
                    typeCounts[t] = tc + 1;

                    // Objects with no layer are grouped under an empty layer name.
                    string layerName = o.Layer ?? "";
                    if (!layerStats.TryGetValue(layerName, out var ls))
                    {
                        ls = new LayerStat
                        {
                            Name = layerName,
                            Id   = layerMeta.TryGetValue(layerName, out var lid) ? lid : null,
                        };
                        layerStats[layerName] = ls;
                    }
                    ls.ObjectCount++;
                    // A missing metric adds nothing, so the totals leave out skipped or deferred
                    // objects rather than marking them. Because of this, a layer total of 0 can
                    // mean "nothing measured".
                    if (o.Length.HasValue) ls.TotalLength += o.Length.Value;
                    if (o.Area.HasValue)   ls.TotalArea   += o.Area.Value;
                    if (o.Volume.HasValue) ls.TotalVolume += o.Volume.Value;

                    if (o.Length.HasValue) index.LatestTotalLength += o.Length.Value;
                    if (o.Area.HasValue)   index.LatestTotalArea   += o.Area.Value;
                    if (o.Volume.HasValue) index.LatestTotalVolume += o.Volume.Value;
                }
            }

            index.LatestTypeCounts = typeCounts;

            // Layers sorted by name for byte-deterministic output.
            var layerList = new List<LayerStat>(layerStats.Values);
            layerList.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.Ordinal));
            index.LatestLayers = layerList;

            // ---- v2: user_string key statistics ------------------
            //
            // Tracks occurrence count + up to MaxSampleValuesPerKey unique values
            // per key across all objects in this snapshot. Memory is
            // O(unique_keys × MaxSampleValuesPerKey), NOT O(objects), so high-
            // cardinality archives (e.g. 10k objects with a GUID-per-object key)
            // stay bounded. Per-key value-yield cap is what achieves this.
            var keyAccums = new Dictionary<string, KeyAccum>(StringComparer.Ordinal);
            if (snapshot.Objects != null)
            {
                foreach (var o in snapshot.Objects)
                {
                    if (o.UserStrings == null) continue;
                    foreach (var kv in o.UserStrings)
                    {
                        if (!keyAccums.TryGetValue(kv.Key, out var accum))
                        {
                            accum = new KeyAccum();
                            keyAccums[kv.Key] = accum;
                        }
                        accum.Count++;
                        // The count rises for every occurrence, but a sample is taken only while
                        // fewer than 5 have been kept. For example, values a,b,a,c,d,e,f give a
                        // count of 7 and samples [a,b,c,d,e]. Repeated values do not use up sample
                        // slots.
                        if (accum.Samples.Count < MaxSampleValuesPerKey && accum.SeenValues.Add(kv.Value))
                            accum.Samples.Add(kv.Value);
                    }
                }
            }

            var keyNames = new List<string>(keyAccums.Keys);
            keyNames.Sort(StringComparer.Ordinal);
            foreach (var keyName in keyNames)
            {
                var accum = keyAccums[keyName];
                // Sorting happens after the cap, so the samples are the first distinct values
                // seen, only reordered. They are not the lowest values overall.
                accum.Samples.Sort(StringComparer.Ordinal); // ordinal sort for byte-deterministic output
                index.LatestUserStringKeys.Add(new KeyStat
                {
                    Key            = keyName,
                    OccurrenceCount = accum.Count,
                    SampleValues   = accum.Samples,
                });
            }

            // ---- v2: stable_ids_ever_seen -------------------------
            //
            // HashSet-accumulate prior ids, then union with current snapshot ids.
            // O(1) per object regardless of history length — NOT O(n²).
            // Cumulative across wipes (git semantics). Sorted for byte-deterministic output.
            var allIds = new HashSet<string>(StringComparer.Ordinal);
            if (priorStableIds != null)
            {
                // Prior ids are added without any filtering, so ids of objects deleted from the
                // model stay in the list for good.
                foreach (var id in priorStableIds) allIds.Add(id);
            }
            if (snapshot.Objects != null)
            {
                foreach (var o in snapshot.Objects)
                {
                    if (!string.IsNullOrEmpty(o.Id)) allIds.Add(o.Id!);
                }
            }
            var sortedIds = new List<string>(allIds);
            sortedIds.Sort(StringComparer.Ordinal);
            index.StableIdsEverSeen = sortedIds;

            return index;
        }

        /// <summary>
        /// Write _index.json atomically into archiveDir. Caller owns existence of
        /// the dir. onError null → swallow silently.
        /// </summary>
        public static bool Write(string archiveDir, IndexData index, Action<string>? onError = null)
        {
            string finalPath = Path.Combine(archiveDir, FileName);
            // The temp file sits in the same directory, so File.Replace and File.Move stay on one
            // volume. A stale .tmp left from an earlier failure is overwritten by FileMode.Create.
            string tmpPath   = finalPath + ".tmp";

            try
            {
                Directory.CreateDirectory(archiveDir);
                string json = ToJson(index);
                byte[] bytes = Utf8NoBom.GetBytes(json);

                using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.None))
                    fs.Write(bytes, 0, bytes.Length);

                // File.Replace needs an existing destination, so the first write into an archive
                // uses a move instead.
                if (File.Exists(finalPath))
                    File.Replace(tmpPath, finalPath, null);
                else
                    File.Move(tmpPath, finalPath);

                return true;
            }
            catch (Exception ex)
            {
                // On any failure the previous index is left as it was and the temp file is
                // removed. A false return means the index may lag behind the newest sidecar.
                onError?.Invoke($"Elephant: index write failed: {ex.Message}");
                TryCleanup(tmpPath);
                return false;
            }
        }

        /// <summary>
        /// Read the prior index's stable_ids_ever_seen list for cumulative merge on Build.
        /// Returns null if no prior index exists (fresh archive start); returns empty
        /// list if the index exists but the field is absent or malformed (v1 index).
        /// An index that exists but can't be read throws, so the caller skips this update.
        /// Used by ElephantPlugin to supply priorStableIds to Build.
        /// </summary>
        public static List<string>? ReadPriorStableIds(string archiveDir)
        {
            string path = Path.Combine(archiveDir, FileName);
            // Null means "no index yet" and an empty list means "index present but no ids".
            // Callers must not treat the two the same way.
            if (!File.Exists(path)) return null;
            // A read failure is left to the caller: writing without the ids would lose them.
            string json = File.ReadAllText(path, Utf8NoBom);
            return ExtractStableIdsArray(json);
        }

        /// <summary>
        /// Count existing sidecar files in an archive dir. Used by the plug-in to bump
        /// save_count after a successful sidecar write. Excludes _index.json itself.
        /// </summary>
        public static int CountSidecarsInDir(string archiveDir)
        {
            if (!Directory.Exists(archiveDir)) return 0;
            int n = 0;
            // Every .json file except the index counts as a sidecar, including any unrelated .json
            // files in the directory. A leftover "_index.json.tmp" does not match "*.json" by
            // extension, so it is not counted.
            foreach (var f in Directory.EnumerateFiles(archiveDir, "*.json"))
            {
                if (string.Equals(Path.GetFileName(f), FileName,
                                  StringComparison.OrdinalIgnoreCase)) continue;
                n++;
            }
            return n;
        }

        // ---- JSON synthesis --------------------------------------------------

        internal static string ToJson(IndexData index)
        {
            // The capacity is presized at roughly 42 characters per stable id line, which keeps
            // the buffer from reallocating on large archives.
            var sb = new StringBuilder(1024 + (index.StableIdsEverSeen?.Count ?? 0) * 42);
            sb.Append("{\n");
            sb.Append($"  \"elephant_index_version\": {index.IndexVersion},\n");
            sb.Append("  \"model\": " + SidecarWriter.JsonString(index.Model) + ",\n");
            sb.Append("  \"latest_save_ts\": " + SidecarWriter.JsonString(index.LatestSaveTs) + ",\n");
            sb.Append($"  \"save_count\": {index.SaveCount},\n");
            sb.Append($"  \"latest_object_count\": {index.LatestObjectCount},\n");
            // latest_units is left out entirely when empty, so readers must treat the key as
            // optional. Layer "id" is handled the same way below.
            if (!string.IsNullOrEmpty(index.LatestUnits))
                sb.Append("  \"latest_units\": " + SidecarWriter.JsonString(index.LatestUnits) + ",\n");
            // The invariant culture keeps the decimal separator a '.' in every locale. "G"
            // formatting can produce exponent forms such as 1E-05, which JSON accepts.
            sb.Append("  \"latest_total_length\": " + NumIdx(index.LatestTotalLength) + ",\n");
            sb.Append("  \"latest_total_area\": " + NumIdx(index.LatestTotalArea) + ",\n");
            sb.Append("  \"latest_total_volume\": " + NumIdx(index.LatestTotalVolume) + ",\n");

            // latest_type_counts
            sb.Append("  \"latest_type_counts\": {");
            if (index.LatestTypeCounts != null && index.LatestTypeCounts.Count > 0)
            {
                // Sort keys for byte-determinism.
                var keys = new List<string>(index.LatestTypeCounts.Keys);
                keys.Sort(StringComparer.Ordinal);
                for (int i = 0; i < keys.Count; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append($"{SidecarWriter.JsonString(keys[i])}: {index.LatestTypeCounts[keys[i]]}");
                }
            }
            sb.Append("},\n");

            // latest_layers
            sb.Append("  \"latest_layers\": [");
            if (index.LatestLayers != null && index.LatestLayers.Count > 0)
            {
                sb.Append('\n');
                for (int i = 0; i < index.LatestLayers.Count; i++)
                {
                    var ls = index.LatestLayers[i];
                    sb.Append("    {");
                    sb.Append("\"name\": " + SidecarWriter.JsonString(ls.Name));
                    if (!string.IsNullOrEmpty(ls.Id))
                        sb.Append(", \"id\": " + SidecarWriter.JsonString(ls.Id));
                    sb.Append($", \"object_count\": {ls.ObjectCount}");
                    sb.Append(", \"total_length\": " + NumIdx(ls.TotalLength));
                    sb.Append(", \"total_area\": " + NumIdx(ls.TotalArea));
                    sb.Append(", \"total_volume\": " + NumIdx(ls.TotalVolume));
                    sb.Append("}");
                    if (i < index.LatestLayers.Count - 1) sb.Append(',');
                    sb.Append('\n');
                }
                sb.Append("  ");
            }
            sb.Append("],\n");

            // v2: latest_user_string_keys
            sb.Append("  \"latest_user_string_keys\": [");
            if (index.LatestUserStringKeys != null && index.LatestUserStringKeys.Count > 0)
            {
                sb.Append('\n');
                for (int i = 0; i < index.LatestUserStringKeys.Count; i++)
                {
                    var ks = index.LatestUserStringKeys[i];
                    sb.Append("    {");
                    sb.Append("\"key\": " + SidecarWriter.JsonString(ks.Key) + ", ");
                    sb.Append($"\"occurrence_count\": {ks.OccurrenceCount}, ");
                    sb.Append("\"sample_values\": [");
                    for (int j = 0; j < ks.SampleValues.Count; j++)
                    {
                        if (j > 0) sb.Append(", ");
                        sb.Append(SidecarWriter.JsonString(ks.SampleValues[j]));
                    }
                    sb.Append("]}");
                    if (i < index.LatestUserStringKeys.Count - 1) sb.Append(',');
                    sb.Append('\n');
                }
                sb.Append("  ");
            }
            sb.Append("],\n");

            // v2: stable_ids_ever_seen
            sb.Append("  \"stable_ids_ever_seen\": [");
            if (index.StableIdsEverSeen != null && index.StableIdsEverSeen.Count > 0)
            {
                sb.Append('\n');
                for (int i = 0; i < index.StableIdsEverSeen.Count; i++)
                {
                    sb.Append("    ");
                    sb.Append(SidecarWriter.JsonString(index.StableIdsEverSeen[i]));
                    if (i < index.StableIdsEverSeen.Count - 1) sb.Append(',');
                    sb.Append('\n');
                }
                sb.Append("  ");
            }
            // stable_ids_ever_seen is written last. The reader below finds the array by its key
            // marker, so its output has to keep the layout this writer produces.
            sb.Append("]\n");

            sb.Append("}\n");
            return sb.ToString();
        }

        // Extract the stable_ids_ever_seen string array from rendered _index.json JSON.
        // Parses the format produced by ToJson — not a general JSON parser.
        internal static List<string> ExtractStableIdsArray(string json)
        {
            var result = new List<string>();
            const string marker = "\"stable_ids_ever_seen\":";
            int keyIdx = json.IndexOf(marker, StringComparison.Ordinal);
            if (keyIdx < 0) return result;
            // The array ends at the first ']' after '[', so an id containing ']' or an escaped
            // quote would cut the list short. This works only because the ids are written as plain
            // quoted strings.
            int arrOpen = json.IndexOf('[', keyIdx);
            if (arrOpen < 0) return result;
            int arrClose = json.IndexOf(']', arrOpen);
            if (arrClose < 0) return result;

            int scan = arrOpen + 1;
            while (scan < arrClose)
            {
                int strStart = json.IndexOf('"', scan);
                if (strStart < 0 || strStart > arrClose) break;
                int strEnd = json.IndexOf('"', strStart + 1);
                if (strEnd < 0 || strEnd > arrClose) break;
                // The text between the quotes is taken as written, with no unescaping. An id that
                // JsonString escaped would therefore read back in its escaped form.
                result.Add(json.Substring(strStart + 1, strEnd - strStart - 1));
                scan = strEnd + 1;
            }
            return result;
        }

        // ---- Private helpers -------------------------------------------------

        // Invariant-culture general number formatting.
        private static string NumIdx(double v) =>
            v.ToString("G", CultureInfo.InvariantCulture);

        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        private static void TryCleanup(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }
    }
}
