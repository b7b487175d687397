/*
 * Finds and reads per-model JSON snapshot files kept under ".elephant" directories, without
 * writing to disk. EnumerateElephantDirs walks down from a root to find ".elephant" directories.
 * EnumerateModels lists the subdirectories under them that hold at least one sidecar.
 * EnumerateSidecars lists one model's JSON files, leaving out the index file. The per-file readers
 * then parse at different depths: ReadIndex reads the precomputed summary, ReadHeaders and
 * TryReadHeader read top-level metadata, ReadObjects builds typed object records, and
 * EmitHeaderOnly and ReadFullSidecar return raw text. Most readers leave defaults for missing or
 * mistyped fields and turn failures into null, empty or partial results, while ResolveSafePath
 * maps tool-supplied path pieces to a full path under the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Elephant.Mcp;

/// <summary>
/// Reads Elephant sidecar JSON files from disk.
///
/// All file I/O is read-only. The reader never writes or deletes.
/// </summary>
public static class SidecarReader
{
    /// <summary>Stable name of the per-model precomputed index file. Lowercase + leading underscore mark it as system-managed (vs. user snapshots).</summary>
    public const string IndexFileName = "_index.json";

    /// <summary>Returns true when the file is the per-model index (skip from query unions).</summary>
    public static bool IsIndexFile(string path)
    {
        // Only the file-name part is compared, ignoring case, so "_INDEX.JSON" also counts as the
        // index and the directory names above it play no part.
        return string.Equals(Path.GetFileName(path), IndexFileName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Enumerate snapshot sidecars (skips the _index.json file). Returns absolute paths.
    /// </summary>
    public static IEnumerable<string> EnumerateSidecars(string modelDir)
    {
        // Because this is an iterator, the existence check runs when enumeration starts, not at
        // call time, and a missing directory gives an empty sequence instead of throwing.
        if (!Directory.Exists(modelDir)) yield break;
        IEnumerable<string> files;
        // The try covers only the call that sets up the enumeration; errors raised while stepping
        // through files in the loop below reach the caller, and EnumerateModels wraps its loop for
        // that reason.
        try { files = Directory.EnumerateFiles(modelDir, "*.json"); }
        catch { yield break; }
        foreach (var f in files)
        {
            if (!IsIndexFile(f)) yield return f;
        }
    }

    /// <summary>Per-model summary read from _index.json.</summary>
    public sealed class IndexEntry
    {
        /// <summary>
        /// Each field keeps its initializer value (0, empty string, null or an empty collection)
        /// when the index omits the key or gives it the wrong JSON kind, so 0 can mean either
        /// absent or really zero.
        /// </summary>
        public int IndexVersion;
        public string Model = "";
        public string? LatestSaveTs;
        public int SaveCount;
        public int LatestObjectCount;
        public List<IndexKeyStat> LatestUserStringKeys = new();
        /// <summary>
        /// Ordinal set, so repeated ids in the JSON collapse to one entry and ids that differ only
        /// in case stay distinct.
        /// </summary>
        public HashSet<string> StableIdsEverSeen = new(StringComparer.Ordinal);
        public string? LatestUnits;
        public double LatestTotalLength;
        public double LatestTotalArea;
        public double LatestTotalVolume;
        /// <summary>
        /// Filled by indexer assignment, so if a type name appears twice in the JSON object the
        /// later count wins.
        /// </summary>
        public Dictionary<string, int> LatestTypeCounts = new(StringComparer.Ordinal);
        public List<IndexLayerStat> LatestLayers = new();
    }

    /// <summary>One user-string key seen in the latest snapshot, with a few sample values.</summary>
    public sealed class IndexKeyStat
    {
        public string Key = "";
        public int OccurrenceCount;
        public List<string> SampleValues = new();
    }

    /// <summary>Aggregate stats for one layer in the latest snapshot.</summary>
    public sealed class IndexLayerStat
    {
        public string Name = "";
        /// <summary>
        /// Nullable because a layer is kept with only a name; ReadIndex drops layers that have an
        /// id but no name.
        /// </summary>
        public string? Id;
        public int ObjectCount;
        public double TotalLength;
        public double TotalArea;
        public double TotalVolume;
    }

    /// <summary>
    /// Read a per-model _index.json if present. Returns null on missing / parse error so callers can fall
    /// back to walking raw sidecars. Schema is whatever the exporter wrote (currently "elephant_index_version": 2).
    /// </summary>
    public static IndexEntry? ReadIndex(string modelDir)
    {
        var idxPath = Path.Combine(modelDir, IndexFileName);
        // A missing index returns null just like a corrupt one, so callers can't tell the two
        // apart and fall back to raw sidecars either way.
        if (!File.Exists(idxPath)) return null;
        try
        {
            // Every value is copied into new strings and numbers before return, so the entry stays
            // usable after the using block disposes the document.
            using var doc = JsonDocument.Parse(File.ReadAllBytes(idxPath));
            var root = doc.RootElement;
            // A root that is an array or scalar is treated the same as an unreadable file.
            if (root.ValueKind != JsonValueKind.Object) return null;
            var entry = new IndexEntry();
            // GetInt32 throws when the number has a fraction or exceeds int range, such as 2.5 or
            // 3000000000; that lands in the catch, and the whole index comes back null rather than
            // partly filled.
            if (root.TryGetProperty("elephant_index_version", out var ver) && ver.ValueKind == JsonValueKind.Number)
                entry.IndexVersion = ver.GetInt32();
            if (root.TryGetProperty("model", out var mdl) && mdl.ValueKind == JsonValueKind.String)
                entry.Model = mdl.GetString() ?? "";
            if (root.TryGetProperty("latest_save_ts", out var lTs) && lTs.ValueKind == JsonValueKind.String)
                entry.LatestSaveTs = lTs.GetString();
            if (root.TryGetProperty("save_count", out var sc) && sc.ValueKind == JsonValueKind.Number)
                entry.SaveCount = sc.GetInt32();
            if (root.TryGetProperty("latest_object_count", out var oc) && oc.ValueKind == JsonValueKind.Number)
                entry.LatestObjectCount = oc.GetInt32();
            if (root.TryGetProperty("latest_user_string_keys", out var keys) && keys.ValueKind == JsonValueKind.Array)
            {
                foreach (var k in keys.EnumerateArray())
                {
                    // Non-object array items are skipped silently rather than failing the read.
                    if (k.ValueKind != JsonValueKind.Object) continue;
                    var ks = new IndexKeyStat();
                    if (k.TryGetProperty("key", out var kn) && kn.ValueKind == JsonValueKind.String) ks.Key = kn.GetString() ?? "";
                    // The key name is checked before any other field is read, so an item like
                    // {"occurrence_count":5} without a key is dropped entirely.
                    if (string.IsNullOrEmpty(ks.Key)) continue;
                    if (k.TryGetProperty("occurrence_count", out var kc) && kc.ValueKind == JsonValueKind.Number) ks.OccurrenceCount = kc.GetInt32();
                    if (k.TryGetProperty("sample_values", out var kv) && kv.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var v in kv.EnumerateArray())
                        {
                            if (v.ValueKind == JsonValueKind.String)
                            {
                                var s = v.GetString();
                                if (s != null) ks.SampleValues.Add(s);
                            }
                        }
                    }
                    entry.LatestUserStringKeys.Add(ks);
                }
            }
            if (root.TryGetProperty("stable_ids_ever_seen", out var eid) && eid.ValueKind == JsonValueKind.Array)
            {
                foreach (var x in eid.EnumerateArray())
                {
                    if (x.ValueKind == JsonValueKind.String)
                    {
                        var s = x.GetString();
                        // Empty and non-string ids are skipped; the HashSet removes duplicates.
                        if (!string.IsNullOrEmpty(s)) entry.StableIdsEverSeen.Add(s!);
                    }
                }
            }
            // v2: per-model aggregate stats (omitted in v1 indexes - leave defaults).
            if (root.TryGetProperty("latest_units", out var units) && units.ValueKind == JsonValueKind.String)
                entry.LatestUnits = units.GetString();
            if (root.TryGetProperty("latest_total_length", out var len) && len.ValueKind == JsonValueKind.Number)
                entry.LatestTotalLength = len.GetDouble();
            if (root.TryGetProperty("latest_total_area", out var area) && area.ValueKind == JsonValueKind.Number)
                entry.LatestTotalArea = area.GetDouble();
            if (root.TryGetProperty("latest_total_volume", out var vol) && vol.ValueKind == JsonValueKind.Number)
                entry.LatestTotalVolume = vol.GetDouble();
            if (root.TryGetProperty("latest_type_counts", out var tc) && tc.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in tc.EnumerateObject())
                {
                    if (p.Value.ValueKind == JsonValueKind.Number)
                        entry.LatestTypeCounts[p.Name] = p.Value.GetInt32();
                }
            }
            if (root.TryGetProperty("latest_layers", out var ll) && ll.ValueKind == JsonValueKind.Array)
            {
                foreach (var layer in ll.EnumerateArray())
                {
                    if (layer.ValueKind != JsonValueKind.Object) continue;
                    var ls = new IndexLayerStat();
                    if (layer.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String) ls.Name = n.GetString() ?? "";
                    // A layer with a missing or empty name is skipped even when it carries an id
                    // and counts.
                    if (string.IsNullOrEmpty(ls.Name)) continue;
                    if (layer.TryGetProperty("id", out var lid) && lid.ValueKind == JsonValueKind.String) ls.Id = lid.GetString();
                    if (layer.TryGetProperty("object_count", out var lc) && lc.ValueKind == JsonValueKind.Number) ls.ObjectCount = lc.GetInt32();
                    if (layer.TryGetProperty("total_length", out var lln) && lln.ValueKind == JsonValueKind.Number) ls.TotalLength = lln.GetDouble();
                    if (layer.TryGetProperty("total_area", out var lar) && lar.ValueKind == JsonValueKind.Number) ls.TotalArea = lar.GetDouble();
                    if (layer.TryGetProperty("total_volume", out var lvo) && lvo.ValueKind == JsonValueKind.Number) ls.TotalVolume = lvo.GetDouble();
                    entry.LatestLayers.Add(ls);
                }
            }
            return entry;
        }
        catch { return null; }
    }

    /// <summary>One model = one directory under a .elephant dir that holds at least one sidecar.</summary>
    public sealed class ModelEntry
    {
        /// <summary>
        /// ModelName is the model directory's own name, ElephantDirRel is the ".elephant" directory
        /// relative to the scan root with forward slashes, and LatestTimestamp is the ordinally
        /// greatest sidecar file stem.
        /// </summary>
        public string ModelName = "";
        public string ElephantDirRel = "";
        public int SidecarCount;
        public string? LatestTimestamp;
    }

    /// <summary>
    /// Find every model directory directly under a .elephant dir that holds >=1 sidecar JSON.
    /// </summary>
    public static List<ModelEntry> EnumerateModels(string root)
    {
        var result = new List<ModelEntry>();
        foreach (var elephantDir in EnumerateElephantDirs(root))
        {
            IEnumerable<string> subdirs;
            // An unreadable ".elephant" directory is skipped and the remaining ones are still
            // scanned.
            try { subdirs = Directory.EnumerateDirectories(elephantDir); }
            catch { continue; }
            foreach (var modelDir in subdirs)
            {
                string? latest = null;
                int count = 0;
                // The try wraps the whole sidecar loop, so an error partway through drops this
                // model instead of reporting a partial count.
                try
                {
                    foreach (var f in EnumerateSidecars(modelDir))
                    {
                        count++;
                        // The ordinal maximum is used, so stems "2-b" and "10-a" pick "2-b"
                        // because '2' sorts after '1'; the timestamp is correct only while stems
                        // are fixed-width.
                        var ts = Path.GetFileNameWithoutExtension(f);
                        // Timestamped sidecar filenames sort lexicographically.
                        if (latest == null || string.CompareOrdinal(ts, latest) > 0) latest = ts;
                    }
                }
                catch { continue; }
                // Directories holding no sidecars, including ones with only _index.json, are left
                // out.
                if (count == 0) continue;
                result.Add(new ModelEntry
                {
                    ModelName = Path.GetFileName(modelDir),
                    ElephantDirRel = MakeRelative(root, elephantDir),
                    SidecarCount = count,
                    LatestTimestamp = latest,
                });
            }
        }
        return result;
    }

    /// <summary>Sidecar header fields (top-level metadata, no "objects").</summary>
    public sealed class SidecarHeader
    {
        /// <summary>
        /// Ts is taken from the file stem and is set even when the JSON has no timestamp; the
        /// nullable counts stay null when the last_changes block or the field is absent, which
        /// keeps absence apart from a count of 0.
        /// </summary>
        public string Ts = "";
        public string? SnapshotTimeUtc;
        public int ObjectCount;
        public int? AddedCount;
        public int? RemovedCount;
        public int? ModifiedCount;
        public string? PreviousTimeUtc;
        public string? Tag;
    }

    /// <summary>
    /// Returns the parsed headers of every readable sidecar in one model directory, oldest stem
    /// first, or an empty list when the directory doesn't exist.
    /// </summary>
    public static List<SidecarHeader> ReadHeaders(string modelDir)
    {
        var result = new List<SidecarHeader>();
        if (!Directory.Exists(modelDir)) return result;
        foreach (var file in EnumerateSidecars(modelDir))
        {
            // Files that fail to open or parse are dropped, so the list can be shorter than the
            // SidecarCount that EnumerateModels reported.
            try { result.Add(ParseHeader(file)); } catch { /* skip */ }
        }
        // Sorting by the same ordinal stem comparison as EnumerateModels means that, when every
        // file parses, the last element's Ts matches that model's LatestTimestamp.
        result.Sort((a, b) => string.CompareOrdinal(a.Ts, b.Ts));
        return result;
    }

    /// <summary>
    /// Throws on I/O or JSON errors; ReadHeaders and TryReadHeader catch these. The whole document
    /// is still parsed, objects array included.
    /// </summary>
    private static SidecarHeader ParseHeader(string path)
    {
        using var stream = File.OpenRead(path);
        using var doc = JsonDocument.Parse(stream);
        // The root kind isn't checked here; TryGetProperty on a non-object root throws
        // InvalidOperationException, which the callers' catch blocks absorb.
        var root = doc.RootElement;
        var hdr = new SidecarHeader { Ts = Path.GetFileNameWithoutExtension(path) };
        if (root.TryGetProperty("snapshot_time_utc", out var t) && t.ValueKind == JsonValueKind.String)
            hdr.SnapshotTimeUtc = t.GetString();
        if (root.TryGetProperty("object_count", out var oc) && oc.ValueKind == JsonValueKind.Number)
            hdr.ObjectCount = oc.GetInt32();
        if (root.TryGetProperty("tag", out var tg) && tg.ValueKind == JsonValueKind.String)
            hdr.Tag = tg.GetString();
        // The change counts are read only from inside the nested last_changes object, never from
        // the top level.
        if (root.TryGetProperty("last_changes", out var ch) && ch.ValueKind == JsonValueKind.Object)
        {
            if (ch.TryGetProperty("added_count",    out var a) && a.ValueKind == JsonValueKind.Number) hdr.AddedCount    = a.GetInt32();
            if (ch.TryGetProperty("removed_count",  out var r) && r.ValueKind == JsonValueKind.Number) hdr.RemovedCount  = r.GetInt32();
            if (ch.TryGetProperty("modified_count", out var m) && m.ValueKind == JsonValueKind.Number) hdr.ModifiedCount = m.GetInt32();
            if (ch.TryGetProperty("previous_time_utc", out var p) && p.ValueKind == JsonValueKind.String) hdr.PreviousTimeUtc = p.GetString();
        }
        return hdr;
    }

    /// <summary>Read the full sidecar as raw text.</summary>
    public static string ReadFullSidecar(string path)
    {
        // Exceptions from a missing or locked file reach the caller; nothing is parsed, so
        // malformed JSON is returned as it is.
        return File.ReadAllText(path, Encoding.UTF8);
    }

    /// <summary>One typed object pulled from a sidecar.</summary>
    public sealed class ObjectRecord
    {
        /// <summary>
        /// Id is required, and ReadObjects drops objects that lack one. The nullable fields stay
        /// null when their flag is off or the JSON lacks them, so callers can tell "not read" from
        /// zero.
        /// </summary>
        public string Id = "";
        public string Type = "";
        public string Layer = "";
        public string Name = "";
        public List<string> ParentIds = new();
        public Dictionary<string, string>? UserStrings;
        public double? Length, Area, Volume;
        /// <summary>
        /// Set only when the JSON holds exactly three numbers.
        /// </summary>
        public double[]? Centroid; // [x,y,z] when present
        public bool?  IsClosed, IsPlanar, IsPeriodic;
        public int?   Degree, FaceCount, EdgeCount, VertexCount;
        public List<string>? MetricsSkipped;
    }

    /// <summary>
    /// One sidecar's objects[] as typed records. User strings and metrics are only read when
    /// the matching flag is set.
    /// </summary>
    public static List<ObjectRecord> ReadObjects(string sidecarPath, bool includeUserStrings = false, bool includeMetrics = false)
    {
        var result = new List<ObjectRecord>();
        try
        {
            // A missing file or invalid JSON throws into the catch below, which returns an empty
            // list.
            using var doc = JsonDocument.Parse(File.ReadAllBytes(sidecarPath));
            // A missing or non-array "objects" property gives the same empty list as an empty
            // array.
            if (!doc.RootElement.TryGetProperty("objects", out var arr) || arr.ValueKind != JsonValueKind.Array) return result;
            foreach (var o in arr.EnumerateArray())
            {
                var rec = new ObjectRecord();
                if (o.TryGetProperty("id",    out var id)    && id.ValueKind    == JsonValueKind.String) rec.Id = id.GetString() ?? "";
                // Objects without a non-empty id are skipped before any other field is read.
                if (string.IsNullOrEmpty(rec.Id)) continue;
                if (o.TryGetProperty("type",  out var ty)    && ty.ValueKind    == JsonValueKind.String) rec.Type   = ty.GetString()  ?? "";
                if (o.TryGetProperty("layer", out var la)    && la.ValueKind    == JsonValueKind.String) rec.Layer  = la.GetString()  ?? "";
                if (o.TryGetProperty("name",  out var nm)    && nm.ValueKind    == JsonValueKind.String) rec.Name   = nm.GetString()  ?? "";
                if (o.TryGetProperty("parent_ids", out var p) && p.ValueKind == JsonValueKind.Array)
                {
                    foreach (var pe in p.EnumerateArray())
                        if (pe.ValueKind == JsonValueKind.String)
                        {
                            var s = pe.GetString();
                            if (!string.IsNullOrEmpty(s)) rec.ParentIds.Add(s!);
                        }
                }
                // UserStrings stays null when the flag is off or the field isn't an object, and
                // becomes an empty dictionary when the object has no string values; non-string
                // values are dropped.
                if (includeUserStrings && o.TryGetProperty("user_strings", out var us) && us.ValueKind == JsonValueKind.Object)
                {
                    rec.UserStrings = new Dictionary<string, string>();
                    foreach (var prop in us.EnumerateObject())
                        if (prop.Value.ValueKind == JsonValueKind.String) rec.UserStrings[prop.Name] = prop.Value.GetString() ?? "";
                }
                if (includeMetrics)
                {
                    if (o.TryGetProperty("length", out var ml) && ml.ValueKind == JsonValueKind.Number) rec.Length = ml.GetDouble();
                    if (o.TryGetProperty("area",   out var ma) && ma.ValueKind == JsonValueKind.Number) rec.Area   = ma.GetDouble();
                    if (o.TryGetProperty("volume", out var mv) && mv.ValueKind == JsonValueKind.Number) rec.Volume = mv.GetDouble();
                    // The two length checks guard against short and mixed arrays: for [1,2,"z"]
                    // the loop stops at i=2, so Centroid stays null.
                    if (o.TryGetProperty("centroid", out var ce) && ce.ValueKind == JsonValueKind.Array && ce.GetArrayLength() == 3)
                    {
                        var arrXYZ = new double[3];
                        int i = 0;
                        foreach (var c in ce.EnumerateArray())
                        {
                            if (c.ValueKind != JsonValueKind.Number || i >= 3) break;
                            arrXYZ[i++] = c.GetDouble();
                        }
                        if (i == 3) rec.Centroid = arrXYZ;
                    }
                    // Two lookups give is_closed three states: JSON true, JSON false, or null when
                    // absent or of another kind.
                    if (o.TryGetProperty("is_closed",   out var bc) && bc.ValueKind == JsonValueKind.True)  rec.IsClosed   = true;
                    if (o.TryGetProperty("is_closed",   out var bcf) && bcf.ValueKind == JsonValueKind.False) rec.IsClosed  = false;
                    // For is_planar and is_periodic only a JSON true sets the field; false or
                    // absent leaves it null.
                    if (o.TryGetProperty("is_planar",   out var bp) && bp.ValueKind == JsonValueKind.True)  rec.IsPlanar   = true;
                    if (o.TryGetProperty("is_periodic", out var bpr) && bpr.ValueKind == JsonValueKind.True) rec.IsPeriodic = true;
                    // A non-integer or out-of-range count makes GetInt32 throw, which ends the
                    // whole loop in the outer catch, and only the records before this object are
                    // returned.
                    if (o.TryGetProperty("degree",       out var dg)  && dg.ValueKind    == JsonValueKind.Number) rec.Degree      = dg.GetInt32();
                    if (o.TryGetProperty("face_count",   out var fc)  && fc.ValueKind    == JsonValueKind.Number) rec.FaceCount   = fc.GetInt32();
                    if (o.TryGetProperty("edge_count",   out var ec)  && ec.ValueKind    == JsonValueKind.Number) rec.EdgeCount   = ec.GetInt32();
                    if (o.TryGetProperty("vertex_count", out var vc)  && vc.ValueKind    == JsonValueKind.Number) rec.VertexCount = vc.GetInt32();
                    if (o.TryGetProperty("metrics_skipped", out var ms) && ms.ValueKind == JsonValueKind.Array)
                    {
                        rec.MetricsSkipped = new List<string>();
                        foreach (var m in ms.EnumerateArray())
                            if (m.ValueKind == JsonValueKind.String)
                            {
                                var s = m.GetString();
                                if (!string.IsNullOrEmpty(s)) rec.MetricsSkipped!.Add(s!);
                            }
                    }
                }
                result.Add(rec);
            }
        }
        catch { /* return what was read so far */ }
        // On failure, the records collected before the error are returned.
        return result;
    }

    /// <summary>
    /// Render a sidecar minus the heavy "objects" array.
    /// </summary>
    public static string EmitHeaderOnly(string path)
    {
        // Unlike the other readers, I/O and parse errors aren't caught here and reach the caller.
        using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
        var root = doc.RootElement;
        // A non-object root renders as an empty object "{}".
        if (root.ValueKind != JsonValueKind.Object) return "{}";
        var sb = new StringBuilder();
        sb.Append('{');
        var first = true;
        foreach (var p in root.EnumerateObject())
        {
            // Exact, case-sensitive match, so only the "objects" key is removed; every other
            // property is copied in file order.
            if (p.Name == "objects") continue;
            if (!first) sb.Append(',');
            first = false;
            // p.Name is the decoded property name, so it goes through JsonRpc.EscapeString before
            // being written back as a key.
            sb.Append(JsonRpc.EscapeString(p.Name));
            sb.Append(':');
            // GetRawText copies the value's text exactly as in the file, including any whitespace
            // inside nested values.
            sb.Append(p.Value.GetRawText());
        }
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Resolve a path supplied by an AI tool argument against the configured MCP root, refusing
    /// any value that escapes the root via .. or absolute paths.
    /// </summary>
    public static string ResolveSafePath(string root, params string[] parts)
    {
        // The root is normalized first so that the prefix check below compares two full paths.
        var fullRoot = Path.GetFullPath(root);
        var combined = fullRoot;
        foreach (var p in parts)
        {
            // Empty components are rejected outright rather than being ignored by Path.Combine.
            if (string.IsNullOrEmpty(p)) throw new ArgumentException("empty path component");
            // Rooted parts are refused because Path.Combine would discard everything before a
            // rooted component.
            if (Path.IsPathRooted(p)) throw new ArgumentException("absolute path components are not allowed: " + p);
            combined = Path.Combine(combined, p);
        }
        // GetFullPath collapses "." and ".." segments, so "a/../../x" is resolved to its real
        // target before the prefix check.
        var full = Path.GetFullPath(combined);
        // Adding the separator stops a sibling that shares the prefix from passing: with root
        // "C:\data", "C:\database" fails, while "C:\data\x" passes.
        var rootSep = fullRoot.EndsWith(Path.DirectorySeparatorChar) ? fullRoot : fullRoot + Path.DirectorySeparatorChar;
        // The root itself is accepted, for example from parts {"."}; both comparisons ignore case.
        if (!full.Equals(fullRoot, StringComparison.OrdinalIgnoreCase) &&
            !full.StartsWith(rootSep, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("path escapes --root: " + string.Join("/", parts));
        return full;
    }

    /// <summary>Parse a sidecar header, or null when it cannot be read.</summary>
    public static SidecarHeader? TryReadHeader(string path)
    {
        // Same parse as ReadHeaders uses, but for one file, with any failure turned into null.
        try { return ParseHeader(path); }
        catch { return null; }
    }

    public static IEnumerable<string> EnumerateElephantDirs(string root)
    {
        // Depth-first but bounded - we stop descending into a directory once we've emitted it.
        // Iterative so a deeply-nested project tree can't blow the stack.
        var stack = new Stack<string>();
        // The root is pushed as-is, so a root that is itself named ".elephant" is returned alone
        // and not descended into.
        stack.Push(root);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            var name = Path.GetFileName(dir);
            if (name.Equals(".elephant", StringComparison.OrdinalIgnoreCase))
            {
                yield return dir;
                continue;
            }
            IEnumerable<string> sub;
            // Directories that can't be listed are skipped silently, and their subtrees are never
            // visited.
            try { sub = Directory.EnumerateDirectories(dir); }
            catch { continue; }
            // Stack order pops children in reverse of enumeration order, so results come in no
            // guaranteed order.
            foreach (var d in sub) stack.Push(d);
        }
    }

    private static string MakeRelative(string root, string path)
    {
        // Backslashes become forward slashes so the value has one form on every platform; for
        // example, root "C:\p" and "C:\p\a\.elephant" give "a/.elephant".
        return Path.GetRelativePath(root, path).Replace('\\', '/');
    }
}
