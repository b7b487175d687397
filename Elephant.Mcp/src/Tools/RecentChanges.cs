/*
 * parses an optional time window and limit, then visits every model directory under each .elephant
 * directory that SidecarReader.EnumerateElephantDirs yields. it keeps the sidecars whose file-name
 * stamp falls inside the window and whose header SidecarReader.TryReadHeader can read. the window
 * test runs on file names alone: they are compared as strings with the bounds rendered in the same
 * stamp format, so headers are only read for files already in range. matches are gathered into
 * Entry objects, sorted by the header's ts descending, cut to the limit, and serialised by hand
 * into a json object with counts and a changes array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Elephant.Mcp.Tools;

// walks the entire root, collecting every sidecar whose timestamp lies in
// [since, until), emitting a flat list of save events ordered by timestamp
// descending. the morning-brief tool -- "what did i touch in the last 24
// hours across all my projects." the per-model api (list_versions) is the
// zoom-in counterpart.
//
// this is the read-side analog of the plugin's auto-snapshot hook: the
// plugin captures a snapshot per save; this tool surfaces those captures
// to a client that has no view of the local filesystem.
public static class RecentChanges
{
    public const string Name = "recent_changes";

    /// <summary>
    /// file-name form of a utc timestamp, with hyphens in place of the time colons. every field is
    /// fixed width, so an ordinal comparison of two such strings gives the same order as comparing
    /// the times themselves.
    /// </summary>
    private const string FileNameFormat = "yyyy-MM-ddTHH-mm-ssZ";
    private const int DefaultLimit = 200;
    private const int MaxLimit = 1000;

    public static string Descriptor()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append("{\"name\":");
        sb.Append(JsonRpc.EscapeString(Name));
        sb.Append(",\"description\":");
        sb.Append(JsonRpc.EscapeString(
            "list every save across every model under --root that landed in a time window. one entry per save (a model with three saves in window emits three entries), sorted by timestamp descending so the most recent is first. each entry has the model identity (elephant_path + model), timestamp, object_count, +/-/~ deltas from last_changes, and any tag. the morning-brief tool: 'what did i touch in the last 24h across all my projects.' provide either `since` (ISO timestamp) OR `since_hours` (relative to now); defaults to the last 24h."));
        sb.Append(",\"inputSchema\":{\"type\":\"object\",\"properties\":{");
        sb.Append("\"since\":{\"type\":\"string\",\"description\":\"absolute ISO-8601 lower bound (e.g. 2026-05-04T00:00:00Z). takes priority over since_hours.\"},");
        sb.Append("\"since_hours\":{\"type\":\"number\",\"description\":\"relative lower bound: now minus this many hours. used if `since` is absent. defaults to 24.\"},");
        sb.Append("\"until\":{\"type\":\"string\",\"description\":\"absolute ISO-8601 upper bound. defaults to now.\"},");
        sb.Append("\"limit\":{\"type\":\"integer\",\"description\":\"max entries to return. defaults to 200, capped at 1000. excess truncated newest-first.\"}");
        sb.Append("},\"required\":[]}}");
        return sb.ToString();
    }

    public static string Run(string root, string? argumentsRaw)
    {
        string? sinceArg = null;
        string? untilArg = null;
        double? sinceHours = null;
        int limit = DefaultLimit;

        if (!string.IsNullOrEmpty(argumentsRaw))
        {
            using JsonDocument doc = JsonDocument.Parse(argumentsRaw);
            JsonElement arguments = doc.RootElement;
            if (arguments.TryGetProperty("since", out JsonElement sinceEl) && sinceEl.ValueKind == JsonValueKind.String)
            {
                sinceArg = sinceEl.GetString();
            }
            if (arguments.TryGetProperty("until", out JsonElement untilEl) && untilEl.ValueKind == JsonValueKind.String)
            {
                untilArg = untilEl.GetString();
            }
            if (arguments.TryGetProperty("since_hours", out JsonElement sinceHoursEl) && sinceHoursEl.ValueKind == JsonValueKind.Number)
            {
                sinceHours = sinceHoursEl.GetDouble();
            }
            if (arguments.TryGetProperty("limit", out JsonElement limitEl) && limitEl.ValueKind == JsonValueKind.Number)
            {
                // out-of-range limits are pulled into 1..1000: 0 becomes 1 and 5000 becomes 1000.
                limit = Math.Clamp(limitEl.GetInt32(), 1, MaxLimit);
            }
        }

        DateTime now = DateTime.UtcNow;
        // an explicit since wins over since_hours; with neither, the window starts 24 hours back.
        // since_hours 1.5 gives now minus 90 minutes. a negative value puts since after now, which
        // the check below rejects when until is now.
        DateTime since = !string.IsNullOrEmpty(sinceArg)
            ? ParseTimestamp(sinceArg!)
            : now.AddHours(-(sinceHours ?? 24.0));
        DateTime until = !string.IsNullOrEmpty(untilArg) ? ParseTimestamp(untilArg!) : now;

        // the window is half-open, since inclusive and until exclusive. equal bounds could never
        // match anything, so they are rejected along with reversed ones.
        if (since >= until)
        {
            throw new ArgumentException($"since ({since:o}) must be earlier than until ({until:o})");
        }

        // the format carries no fractional seconds. a since of 10:00:00.7 becomes 10-00-00, so it
        // still admits a save stamped at exactly 10:00:00.
        string sinceFile = since.ToString(FileNameFormat, CultureInfo.InvariantCulture);
        string untilFile = until.ToString(FileNameFormat, CultureInfo.InvariantCulture);

        List<Entry> entries = new List<Entry>();
        string fullRoot = Path.GetFullPath(root);

        foreach (string elephantDir in SidecarReader.EnumerateElephantDirs(fullRoot))
        {
            IEnumerable<string> modelDirs;
            try { modelDirs = Directory.EnumerateDirectories(elephantDir); }
            catch { continue; }
            // computed once per .elephant directory and shared by all of its entries.
            string elephantRel = MakeRelative(fullRoot, elephantDir);

            foreach (string modelDir in modelDirs)
            {
                string modelName = Path.GetFileName(modelDir);
                IEnumerable<string> sidecars;
                // a model directory that can't be listed is skipped, not allowed to fail the whole
                // walk; the same holds for a .elephant directory one level up.
                try { sidecars = SidecarReader.EnumerateSidecars(modelDir); }
                catch { continue; }

                foreach (string sc in sidecars)
                {
                    string stem = Path.GetFileNameWithoutExtension(sc);
                    // the stem is compared, not the full name, so the extension plays no part.
                    // keeping stem >= sinceFile and stem < untilFile gives the half-open window.
                    if (string.CompareOrdinal(stem, sinceFile) < 0) continue;
                    if (string.CompareOrdinal(stem, untilFile) >= 0) continue;

                    // an in-range sidecar whose header can't be read is dropped and doesn't count
                    // toward total_in_window.
                    SidecarReader.SidecarHeader? header = SidecarReader.TryReadHeader(sc);
                    if (header == null) continue;
                    entries.Add(new Entry
                    {
                        ElephantPath = elephantRel,
                        Model = modelName,
                        Header = header,
                    });
                }
            }
        }

        // newest first, ordinal on ts.
        entries.Sort((a, b) => string.CompareOrdinal(b.Header.Ts, a.Header.Ts));

        // entries are already newest-first, so truncation keeps the most recent saves and drops
        // the oldest. total_in_window still reports the full count.
        bool truncated = entries.Count > limit;
        int emitted = Math.Min(entries.Count, limit);

        StringBuilder sb = new StringBuilder();
        // the echoed bounds use the colon form, to whole seconds, not the file-name form used for
        // matching.
        sb.Append("{\"since\":").Append(JsonRpc.EscapeString(since.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)));
        sb.Append(",\"until\":").Append(JsonRpc.EscapeString(until.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)));
        sb.Append(",\"count\":").Append(emitted.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"total_in_window\":").Append(entries.Count.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"truncated\":").Append(truncated ? "true" : "false");
        sb.Append(",\"changes\":[");
        for (int i = 0; i < emitted; i++)
        {
            if (i > 0) sb.Append(',');
            EmitEntry(sb, entries[i]);
        }
        sb.Append("]}");
        return sb.ToString();
    }

    private static void EmitEntry(StringBuilder sb, Entry e)
    {
        SidecarReader.SidecarHeader h = e.Header;
        sb.Append("{\"elephant_path\":").Append(JsonRpc.EscapeString(e.ElephantPath));
        sb.Append(",\"model\":").Append(JsonRpc.EscapeString(e.Model));
        sb.Append(",\"ts\":").Append(JsonRpc.EscapeString(h.Ts));
        sb.Append(",\"snapshot_time_utc\":").Append(JsonRpc.EscapeString(h.SnapshotTimeUtc));
        sb.Append(",\"object_count\":").Append(h.ObjectCount.ToString(CultureInfo.InvariantCulture));
        // a header with no AddedCount is reported as initial_save instead of with delta counts.
        // when it has one, a missing removed or modified count is written as 0.
        if (h.AddedCount.HasValue)
        {
            sb.Append(",\"added_count\":").Append(h.AddedCount.Value.ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"removed_count\":").Append(h.RemovedCount.GetValueOrDefault().ToString(CultureInfo.InvariantCulture));
            sb.Append(",\"modified_count\":").Append(h.ModifiedCount.GetValueOrDefault().ToString(CultureInfo.InvariantCulture));
        }
        else
        {
            sb.Append(",\"initial_save\":true");
        }
        if (!string.IsNullOrEmpty(h.Tag))
        {
            sb.Append(",\"tag\":").Append(JsonRpc.EscapeString(h.Tag!));
        }
        sb.Append('}');
    }

    // re-expand the plugin's filesystem-safe ts (HH-mm-ss) into a regular
    // DateTime, then let DateTime.Parse handle the rest of the ISO shape.
    private static DateTime ParseTimestamp(string raw)
    {
        string normalised = raw;
        // only a string with 'T' at index 10 and hyphens at 13 and 16 is read as the file-name
        // form. ...T14-05-09Z is rebuilt from the prefix through the hour, the two minute digits
        // and the rest from the seconds on, giving ...T14:05:09Z. a normal ISO string has colons
        // at those places and passes through unchanged.
        if (raw.Length >= 19 && raw[10] == 'T' && raw[13] == '-' && raw[16] == '-')
        {
            normalised = raw.Substring(0, 13) + ":" + raw.Substring(14, 2) + ":" + raw.Substring(17);
        }
        // a string with no offset is read as utc, and one with an offset is converted to utc. this
        // puts both bounds on the same clock as the file names they are compared against.
        if (!DateTime.TryParse(normalised, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime parsed))
        {
            throw new ArgumentException($"could not parse timestamp: {raw}");
        }
        return parsed.ToUniversalTime();
    }

    private static string MakeRelative(string root, string path)
    {
        // backslashes become forward slashes, so elephant_path has the same shape whatever
        // separator the host file system uses.
        return Path.GetRelativePath(root, path).Replace('\\', '/');
    }

    private sealed class Entry
    {
        public string ElephantPath = "";
        public string Model = "";
        /// <summary>
        /// set by the object initializer when each Entry is created, so it is not null when read.
        /// </summary>
        public SidecarReader.SidecarHeader Header = null!;
    }
}
