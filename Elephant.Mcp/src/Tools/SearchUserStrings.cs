/*
 * answers a cross-model user_strings search: Run parses and validates the json arguments, picks
 * the .elephant/ directories (one named or all found under root), then the model directories
 * inside each, then one or every sidecar save per model, and streams each save's objects through
 * the key/value filters into a match list. a shared limitReached flag stops collecting once the
 * limit would be passed, but the loop keeps visiting models so the index-based key total stays
 * workspace-wide. the response json is built by hand with JsonRpc.EscapeString, and each match is
 * written by EmitMatch. Descriptor returns the tool's name, description and input schema for
 * listing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Elephant.Mcp.Tools;

/// <summary>
/// search_user_strings(key, [value], [value_contains], [scope], [elephant_path], [model], [limit])
/// -- the cross-model query the local html viewer can't do. walks the
/// sidecar saves of every model directory in every .elephant/ directory
/// under --root, optionally narrowed by elephant_path and/or model.
/// returns every object whose user_strings include the key (and
/// optionally match the value).
///
/// scope:
///   - "latest" (default): only the most recent save per model. fast,
///     returns current state of everything.
///   - "all": every save of every model. thorough but noisy -- an
///     object that survived 50 saves will appear 50 times.
///
/// value_contains is mutually exclusive with value (we won't combine).
/// case-insensitive substring match.
///
/// limit defaults to 100, capped at 1000. excess is silently truncated
/// and the response carries truncated:true.
/// </summary>
public static class SearchUserStrings
{
    public const string Name = "search_user_strings";

    private const int DefaultLimit = 100;
    private const int MaxLimit = 1000;

    /// <summary>
    /// hand-built json descriptor; every free-text piece goes through JsonRpc.EscapeString, and the
    /// schema marks only key as required, so the other checks live in Run.
    /// </summary>
    public static string Descriptor()
    {
        var sb = new StringBuilder();
        sb.Append("{\"name\":");
        sb.Append(JsonRpc.EscapeString(Name));
        sb.Append(",\"description\":");
        sb.Append(JsonRpc.EscapeString(
            "find every object across every model under --root whose " +
            "user_strings contain a given key (and optionally a " +
            "matching value). THE cross-model query: 'find every panel " +
            "with part_no=RB-HUL-P07 across every .3dm i've ever " +
            "saved.' structurally impossible in the local html viewer " +
            "because it sees one folder; this walks them all. " +
            "scope=latest (default) reads only the most recent save " +
            "of each model -- fast, returns current state. scope=all " +
            "walks every save -- thorough, can return the same object " +
            "multiple times if it persists across saves. results " +
            "include the full user_strings of each match so the agent " +
            "immediately sees siblings (rev, material, etc.) without " +
            "a follow-up call. dimensional values (thk, length, width, " +
            "angle, ...) carry their unit inline by cross-project " +
            "convention: '0.125in', '172deg', '300mm'. bare-number " +
            "values are legacy. on workspaces partway through " +
            "migration, prefer value_contains (e.g. '0.125') over " +
            "value to match across both forms; exact value matching " +
            "will miss the form you didn't pick. response includes " +
            "models_with_matches (distinct models in returned " +
            "matches) and models_with_key_total (workspace-wide count " +
            "of models whose latest snapshot tracks the key, from " +
            "the _index.json registry; -1 for scope=all because the " +
            "index doesn't carry historical keys). compare the two " +
            "to detect 'limit hit inside one model and never reached " +
            "the rest' truncation patterns: if matches came from 1 " +
            "model but key total says 57, the result is heavily " +
            "incomplete."));
        sb.Append(",\"inputSchema\":{\"type\":\"object\",\"properties\":{");
        sb.Append("\"key\":{\"type\":\"string\",\"description\":\"user_string key to match (e.g. 'part_no', 'rev', 'material'). required.\"},");
        sb.Append("\"value\":{\"type\":\"string\",\"description\":\"exact value to match. mutually exclusive with value_contains. omit both to match any value for the key.\"},");
        sb.Append("\"value_contains\":{\"type\":\"string\",\"description\":\"case-insensitive substring match against the value. mutually exclusive with value.\"},");
        sb.Append("\"scope\":{\"type\":\"string\",\"enum\":[\"latest\",\"all\"],\"description\":\"latest = most recent save per model (default); all = every save.\"},");
        sb.Append("\"elephant_path\":{\"type\":\"string\",\"description\":\"optional: narrow search to one .elephant/ directory (relative to --root).\"},");
        sb.Append("\"model\":{\"type\":\"string\",\"description\":\"optional: narrow search to one .3dm filename. requires elephant_path.\"},");
        sb.Append("\"limit\":{\"type\":\"integer\",\"description\":\"max matches to return. defaults to 100, capped at 1000. excess is truncated; truncated flag in response.\"}");
        sb.Append("},\"required\":[\"key\"]}}");
        return sb.ToString();
    }

    /// <summary>
    /// throws ArgumentException on null arguments, missing or empty key, both value filters, an
    /// unknown scope, or model without elephant_path; otherwise returns the result json as a
    /// string.
    /// </summary>
    public static string Run(string root, string? argumentsRaw)
    {
        if (argumentsRaw is null) throw new ArgumentException("missing arguments");
        string? key = null;
        string? value = null;
        string? valueContains = null;
        string scope = "latest";
        string? filterEp = null;
        string? filterModel = null;
        int limit = DefaultLimit;

        using (var doc = JsonDocument.Parse(argumentsRaw))
        {
            var arguments = doc.RootElement;
            if (arguments.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.String)
                key = k.GetString();
            if (arguments.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.String)
                value = v.GetString();
            if (arguments.TryGetProperty("value_contains", out var vc) && vc.ValueKind == JsonValueKind.String)
                valueContains = vc.GetString();
            if (arguments.TryGetProperty("scope", out var s) && s.ValueKind == JsonValueKind.String)
                scope = s.GetString() ?? "latest";
            if (arguments.TryGetProperty("elephant_path", out var ep) && ep.ValueKind == JsonValueKind.String)
                filterEp = ep.GetString();
            if (arguments.TryGetProperty("model", out var m) && m.ValueKind == JsonValueKind.String)
                filterModel = m.GetString();
            // a non-number limit is ignored and the default of 100 stays; a number is clamped, so
            // 0 becomes 1 and 5000 becomes 1000.
            if (arguments.TryGetProperty("limit", out var l) && l.ValueKind == JsonValueKind.Number)
                limit = Math.Clamp(l.GetInt32(), 1, MaxLimit);
        }

        if (string.IsNullOrEmpty(key))
            throw new ArgumentException("key is required");
        // the check is on null, not empty, so value:"" still counts as given and matches only
        // empty values exactly.
        if (value is not null && valueContains is not null)
            throw new ArgumentException("value and value_contains are mutually exclusive");
        if (scope != "latest" && scope != "all")
            throw new ArgumentException("scope must be 'latest' or 'all', got '" + scope + "'");
        // model is resolved relative to one .elephant/ directory, so without elephant_path there
        // is nothing to resolve it against.
        if (!string.IsNullOrEmpty(filterModel) && string.IsNullOrEmpty(filterEp))
            throw new ArgumentException("model requires elephant_path");

        string fullRoot = Path.GetFullPath(root);
        var matches = new List<MatchEntry>();
        int scannedModels = 0;
        int scannedSaves = 0;
        var modelsWithMatches = new HashSet<string>(StringComparer.Ordinal);
        // -1 is the scope=all answer; the scope=latest branch below resets it to 0 before the
        // walk, and the index check inside the loop runs only while it is non-negative.
        int keyCount = -1;
        bool truncated = false;

        // Resolve scope.
        IEnumerable<(string elephantPath, string relPath)> elephantDirs;
        if (!string.IsNullOrEmpty(filterEp))
        {
            // the caller's elephant_path string, not the resolved one, is kept as the relative
            // path reported in every match.
            string narrowed = SidecarReader.ResolveSafePath(fullRoot, filterEp);
            elephantDirs = new[] { (narrowed, filterEp) };
        }
        else
        {
            var list = new List<(string, string)>();
            foreach (var ed in SidecarReader.EnumerateElephantDirs(fullRoot))
                list.Add((ed, MakeRelative(fullRoot, ed)));
            elephantDirs = list;
        }

        // For scope=latest, models_with_key_total is counted from each
        // model's index (workspace-wide count of models that track the key).
        // For scope=all it stays -1.
        if (scope == "latest") keyCount = 0;

        bool limitReached = false;
        foreach (var (elephantPath, epRel) in elephantDirs)
        {
            IEnumerable<string> modelDirs;
            if (!string.IsNullOrEmpty(filterModel))
            {
                // can throw if model escapes elephant_path; a model directory that simply doesn't
                // exist is skipped, giving zero matches rather than an error.
                string narrowed = ResolveModelDir(elephantPath, filterModel);
                if (!Directory.Exists(narrowed)) continue;
                modelDirs = new[] { narrowed };
            }
            else
            {
                // an unreadable or missing .elephant/ directory is skipped instead of failing the
                // whole query.
                try { modelDirs = Directory.EnumerateDirectories(elephantPath); }
                catch { continue; }
            }

            foreach (string modelDir in modelDirs)
            {
                string modelName = Path.GetFileName(modelDir);
                // counted before the limitReached skip, so scanned_models includes models whose
                // saves were never read once the limit was hit.
                scannedModels++;

                // Check index for key presence (scope=latest only).
                if (scope == "latest" && keyCount >= 0)
                {
                    var entry = SidecarReader.ReadIndex(modelDir);
                    if (entry is not null)
                    {
                        foreach (var ks in entry.LatestUserStringKeys)
                        {
                            // the key is compared with ==, i.e. ordinal and case-sensitive,
                            // matching how the object filter compares keys; the break makes each
                            // model count at most once.
                            if (ks.Key == key) { keyCount++; break; }
                        }
                    }
                }

                // placed after the index check on purpose: once the limit is reached the remaining
                // models still feed models_with_key_total but no more sidecars are opened.
                if (limitReached) continue;

                var saves = new List<string>();
                try
                {
                    if (scope == "latest")
                    {
                        // Lexical sort gives latest at end (YYYY-MM-DD format).
                        string? latest = null;
                        foreach (string s in SidecarReader.EnumerateSidecars(modelDir))
                        {
                            // a single ordinal max pass picks the newest save without sorting the
                            // whole list; e.g. of 2024-01-02 and 2024-03-01, the later name wins.
                            if (latest is null || string.CompareOrdinal(s, latest) > 0)
                                latest = s;
                        }
                        if (latest is not null) saves.Add(latest);
                    }
                    else
                    {
                        saves.AddRange(SidecarReader.EnumerateSidecars(modelDir));
                        // ordinal sort returns scope=all saves oldest first, so repeated matches
                        // of one object appear in save order.
                        saves.Sort(StringComparer.Ordinal);
                    }
                }
                catch { continue; }

                foreach (var sidecarPath in saves)
                {
                    if (limitReached) break;
                    // only saves actually opened are counted, so scanned_saves shrinks once the
                    // limit stops the walk.
                    scannedSaves++;

                    // the sidecar filename without extension is the save's timestamp reported as
                    // ts.
                    string ts = Path.GetFileNameWithoutExtension(sidecarPath);
                    foreach (var obj in SidecarReader.ReadObjects(
                        sidecarPath, includeUserStrings: true))
                    {
                        if (obj.UserStrings is null) continue;
                        // objects without user_strings or without the key are dropped first; val
                        // is then compared exactly when value is given, or by case-insensitive
                        // substring when value_contains is given, and both absent means any value
                        // matches.
                        if (!obj.UserStrings.TryGetValue(key!, out var val)) continue;
                        if (value is not null && !string.Equals(val, value, StringComparison.Ordinal)) continue;
                        if (valueContains is not null
                            && val.IndexOf(valueContains, StringComparison.OrdinalIgnoreCase) < 0)
                            continue;

                        // the limit is checked only when one more match turns up, so truncated
                        // means at least one match really was left out: with limit 100 and exactly
                        // 100 matches, truncated stays false.
                        if (matches.Count >= limit)
                        {
                            truncated = true;
                            limitReached = true;
                            break;
                        }
                        matches.Add(new MatchEntry
                        {
                            ElephantPath = epRel,
                            Model = modelName,
                            Ts = ts,
                            Object = obj,
                        });
                        // the set entry joins elephant path and model name, so two models with the
                        // same filename in different .elephant/ directories count as two.
                        modelsWithMatches.Add(epRel + "/" + modelName);
                    }
                }
            }
        }

        var sb = new StringBuilder();
        sb.Append("{\"key\":").Append(JsonRpc.EscapeString(key!));
        if (value is not null)
            sb.Append(",\"value\":").Append(JsonRpc.EscapeString(value));
        if (valueContains is not null)
            sb.Append(",\"value_contains\":").Append(JsonRpc.EscapeString(valueContains));
        sb.Append(",\"scope\":").Append(JsonRpc.EscapeString(scope));
        sb.Append(",\"scanned_models\":").Append(scannedModels.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"scanned_saves\":").Append(scannedSaves.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"match_count\":").Append(matches.Count.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"models_with_matches\":").Append(modelsWithMatches.Count.ToString(CultureInfo.InvariantCulture));
        // -1 for scope=all, otherwise the number of visited models whose index lists the key among
        // its latest user_string keys.
        sb.Append(",\"models_with_key_total\":").Append(keyCount.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"truncated\":").Append(truncated ? "true" : "false");
        sb.Append(",\"matches\":[");
        for (int i = 0; i < matches.Count; i++)
        {
            if (i > 0) sb.Append(',');
            EmitMatch(sb, matches[i]);
        }
        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// writes one match as a json object: location fields from the MatchEntry, identity fields from
    /// the sidecar record, then the object's full user_strings so siblings of the matched key come
    /// along.
    /// </summary>
    private static void EmitMatch(StringBuilder sb, MatchEntry m)
    {
        var obj = m.Object;
        sb.Append("{\"elephant_path\":").Append(JsonRpc.EscapeString(m.ElephantPath));
        sb.Append(",\"model\":").Append(JsonRpc.EscapeString(m.Model));
        sb.Append(",\"ts\":").Append(JsonRpc.EscapeString(m.Ts));
        sb.Append(",\"stable_id\":").Append(JsonRpc.EscapeString(obj.Id));
        sb.Append(",\"type\":").Append(JsonRpc.EscapeString(obj.Type));
        sb.Append(",\"layer\":").Append(JsonRpc.EscapeString(obj.Layer));
        sb.Append(",\"name\":").Append(JsonRpc.EscapeString(obj.Name));
        sb.Append(",\"user_strings\":{");
        if (obj.UserStrings is not null)
        {
            bool firstKv = true;
            var keys = new List<string>(obj.UserStrings.Keys);
            // keys are sorted ordinally so the same object always serializes its user_strings in
            // the same order.
            keys.Sort(StringComparer.Ordinal);
            foreach (var k in keys)
            {
                if (!firstKv) sb.Append(',');
                firstKv = false;
                sb.Append(JsonRpc.EscapeString(k));
                sb.Append(':');
                sb.Append(JsonRpc.EscapeString(obj.UserStrings[k]));
            }
        }
        sb.Append('}');
        sb.Append('}');
    }

    /// <summary>
    /// e.g. root C:\w and path C:\w\a\.elephant give a/.elephant.
    /// </summary>
    private static string MakeRelative(string root, string path)
        => Path.GetRelativePath(root, path).Replace('\\', '/');

    private static string ResolveModelDir(string elephantPath, string model)
    {
        // the trailing separator makes the prefix test exact, so a sibling like elephant-old can't
        // pass as being inside elephant.
        string baseDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(elephantPath)) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(Path.Combine(baseDir, model));
        // rejects anything that resolves outside elephant_path, such as ../other, and anything
        // that resolves to elephant_path itself, such as "." or an empty name.
        if (!full.StartsWith(baseDir, StringComparison.Ordinal) || full.Length == baseDir.Length)
            throw new ArgumentException("model must name a directory inside elephant_path");
        return full;
    }

    /// <summary>
    /// holds one match's location (relative elephant path, model directory name, save timestamp)
    /// alongside the sidecar object record until the response is written.
    /// </summary>
    private sealed class MatchEntry
    {
        public string ElephantPath = "";
        public string Model = "";
        public string Ts = "";
        /// <summary>
        /// always assigned in Run when a MatchEntry is created; default! only satisfies the
        /// nullable checker.
        /// </summary>
        public SidecarReader.ObjectRecord Object = default!;
    }
}
