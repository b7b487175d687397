using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Elephant.Mcp.Tools;

/// <summary>
/// `diff(elephant_path, model, ts_a, ts_b, elephant_path_b?, model_b?)` —
/// compares two sidecar files and reports added / removed / modified
/// objects plus a summary.
///
/// Two modes:
///
/// 1. Same-model diff (default). `elephant_path_b` and `model_b`
///    omitted; both timestamps live under the same `.elephant/<safe
///    model>/` directory.
///
/// 2. Cross-file diff. Either or both of `elephant_path_b` and
///    `model_b` are set, so the timestamps live under different
///    directories. The motivating case is saveAs revision chains:
///    `hull_v3.3dm` and `hull_v4.3dm` under the same `.elephant/`
///    capture two distinct models in the user's mental model, but stable
///    IDs carry across a saveAs, so
///    diffing the latest snapshot of each gives "what changed from v3 to
///    v4" identity-stably. Also useful for cross-workspace diffs (a
///    student's canonical model vs an instructor's annotated copy).
///
///    Cross-file mode does NOT auto-sort timestamps. Both ts strings
///    must exist in their respective sidecar files; if not, the call
///    errors loudly. The user decides which timestamp belongs to which
///    side, because chronology isn't necessarily aligned with ts because
///    a saveAs rename isn't a save in the chronological sense.
///
/// Same-model diffs DO auto-sort the timestamps to chronological order
/// (A before B) since ISO 8601 strings are lexicographically sortable
/// and the natural user question is "what changed since I last looked".
/// The response carries `swapped: true` when this happens so the caller
/// can restore the original orientation without guessing.
///
/// The `cross_file: true` flag in the response distinguishes the two
/// modes for downstream consumers, and `elephant_path_b` / `model_b` are
/// always populated in the response when cross-file mode fires (so the
/// caller can see exactly what was compared even if they passed only one
/// override and we defaulted the other to the side-A value).
///
/// Identical timestamps in same-model mode error since self-diff is a
/// user error. In cross-file mode, identical timestamps across two
/// different files are a valid signal ("is the model at version X in
/// file A the same as the version X in file B?"), so no error fires.
///
/// Added / removed entries return a minimum useful summary (id, type,
/// layer, name, parent_ids when present) rather than the full record so
/// the response stays small for diffs against busy models.
/// </summary>
public static class Diff
{
    public const string Name = "diff";

    private static readonly string[] StringFields =
    {
        "type", "layer", "name", "geom_hash",
    };

    private static readonly string[] StructuralFields =
    {
        "bbox", "user_strings", "parent_ids",
    };

    private static readonly string[] V6Fields =
    {
        "length",
        "area",
        "volume",
        "centroid",
        "is_closed",
        "is_planar",
        "is_periodic",
        "degree",
        "face_count",
        "edge_count",
        "vertex_count",
        "metrics_skipped",
    };

    public static string Descriptor()
    {
        var sb = new StringBuilder();
        sb.Append("{\"name\":").Append(JsonRpc.EscapeString(Name)).Append(",");
        sb.Append("\"description\":").Append(JsonRpc.EscapeString(
            "compute the delta between two saves. by default both saves " +
            "come from the same model (elephant_path + model + ts_a + " +
            "ts_b). pass elephant_path_b and/or model_b to diff ACROSS " +
            "files -- works on saveAs revision chains where stable_ids " +
            "carry over (e.g. hull_v3.3dm vs hull_v4.3dm under the same " +
            ".elephant/, or two models in different workspaces). " +
            "returns added / removed / modified arrays plus a summary " +
            "with per-category counts. modified entries include a " +
            "`changes` field listing which properties differed (type, " +
            "layer, name, geom_hash, bbox, user_strings, parent_ids). " +
            "added/removed entries include id, type, layer, name, and " +
            "parent_ids when present. ts_a/ts_b are auto-sorted ONLY " +
            "in same-model mode (ISO timestamps are lex- sortable, so " +
            "chronological order is recoverable); the response carries " +
            "`swapped: true` when this happens. cross-file mode does " +
            "NOT auto-sort -- caller decides which side is A vs B. " +
            "passing identical timestamps in same-model mode errors (self- " +
            "diff is user error). diffing unrelated models returns all- " +
            "added / all-removed with zero common ids -- this is the " +
            "correct answer, not an error."));
        sb.Append(",\"inputSchema\":{\"type\":\"object\",\"properties\":{");
        sb.Append("\"elephant_path\":{\"type\":\"string\",\"description\":\"path to .elephant/ relative to --root (side A)\"},");
        sb.Append("\"model\":{\"type\":\"string\",\"description\":\".3dm filename (side A)\"},");
        sb.Append("\"ts_a\":{\"type\":\"string\",\"description\":\"side-A snapshot timestamp (without .json)\"},");
        sb.Append("\"ts_b\":{\"type\":\"string\",\"description\":\"side-B snapshot timestamp (without .json)\"},");
        sb.Append("\"elephant_path_b\":{\"type\":\"string\",\"description\":\"optional override for side B's elephant_path. defaults to elephant_path. set to diff across .elephant/ dirs.\"},");
        sb.Append("\"model_b\":{\"type\":\"string\",\"description\":\"optional override for side B's model. defaults to model. set to diff across .3dm files (saveAs chains).\"}");
        sb.Append("},\"required\":[\"elephant_path\",\"model\",\"ts_a\",\"ts_b\"]}}");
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
        string? tsA = null;
        string? tsB = null;
        string? elephantPathB = null;
        string? modelB = null;
        using (var doc = JsonDocument.Parse(argumentsRaw))
        {
            var a = doc.RootElement;
            if (a.TryGetProperty("elephant_path", out var epEl) && epEl.ValueKind == JsonValueKind.String) elephantPath = epEl.GetString();
            if (a.TryGetProperty("model", out var mEl) && mEl.ValueKind == JsonValueKind.String) model = mEl.GetString();
            if (a.TryGetProperty("ts_a", out var tsAEl) && tsAEl.ValueKind == JsonValueKind.String) tsA = tsAEl.GetString();
            if (a.TryGetProperty("ts_b", out var tsBEl) && tsBEl.ValueKind == JsonValueKind.String) tsB = tsBEl.GetString();
            if (a.TryGetProperty("elephant_path_b", out var epBEl) && epBEl.ValueKind == JsonValueKind.String) elephantPathB = epBEl.GetString();
            if (a.TryGetProperty("model_b", out var mBEl) && mBEl.ValueKind == JsonValueKind.String) modelB = mBEl.GetString();
        }
        if (string.IsNullOrEmpty(elephantPath))
        {
            throw new ArgumentException("elephant_path is required");
        }
        if (string.IsNullOrEmpty(model))
        {
            throw new ArgumentException("model is required");
        }
        if (string.IsNullOrEmpty(tsA))
        {
            throw new ArgumentException("ts_a is required");
        }
        if (string.IsNullOrEmpty(tsB))
        {
            throw new ArgumentException("ts_b is required");
        }

        // side-B defaults: same elephant_path + model as side A. The
        // resolved pair drives both the cross-file detection and the
        // reporting fields.
        string elephantPathAResolved = elephantPath!;
        string modelAResolved = model!;
        string elephantPathBResolved = string.IsNullOrEmpty(elephantPathB) ? elephantPath! : elephantPathB;
        string modelBResolved = string.IsNullOrEmpty(modelB) ? model! : modelB;
        // Mode detection is case-insensitive, so "Hull.3dm" against "hull.3dm" counts as
        // same-model and gets auto-sorted and the identical-timestamp check, even though
        // ResolveSafePath receives the differing spellings.
        bool crossFile = !string.Equals(elephantPathBResolved, elephantPathAResolved, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(modelBResolved, modelAResolved, StringComparison.OrdinalIgnoreCase);

        bool swapped = false;
        if (!crossFile)
        {
            // Same-model mode: chronologically sort the timestamps so
            // the caller doesn't have to remember to put the older one
            // first. ISO 8601 timestamps are lex-sortable, so simple
            // ordinal comparison gives the right answer.
            int cmp = string.CompareOrdinal(tsA, tsB);
            if (cmp == 0)
            {
                throw new ArgumentException($"ts_a and ts_b are identical ({tsA}); pass two different timestamps");
            }
            // After this swap tsA is always the older stamp, and the response echoes the swapped
            // values, not the ones passed in.
            if (cmp > 0)
            {
                var tmp = tsB;
                tsB = tsA;
                tsA = tmp;
                swapped = true;
            }
        }
        // In cross-file mode we do NOT auto-sort: a chronological pair
        // lives within a single save history, and once we're crossing
        // files the chronology between any two (file, ts) pairs is
        // meaningful only when the user knows what they're doing. The
        // user passes ts_a and ts_b deliberately, so we honor that.

        var pathA = SidecarReader.ResolveSafePath(root, elephantPathAResolved, modelAResolved, tsA + ".json");
        // Side B resolves through the same root-confined helper as side A, so an override path
        // cannot reach outside the root any more than side A can.
        var pathB = SidecarReader.ResolveSafePath(root, elephantPathBResolved, modelBResolved, tsB + ".json");

        // Existence is checked before parsing so a missing snapshot surfaces as an argument error
        // naming the logical location rather than a raw file exception.
        if (!System.IO.File.Exists(pathA))
        {
            throw new ArgumentException($"no sidecar at {elephantPathAResolved}/{modelAResolved}/{tsA}.json");
        }
        if (!System.IO.File.Exists(pathB))
        {
            throw new ArgumentException($"no sidecar at {elephantPathBResolved}/{modelBResolved}/{tsB}.json");
        }

        // Both documents stay alive until Run returns because the id maps and DiffFields hold
        // JsonElements pointing into them.
        using var bytesDocA = JsonDocument.Parse(System.IO.File.ReadAllBytes(pathA));
        using var bytesDocB = JsonDocument.Parse(System.IO.File.ReadAllBytes(pathB));

        var mapA = BuildIdMap(bytesDocA.RootElement);
        var mapB = BuildIdMap(bytesDocB.RootElement);

        var added = new List<string>();
        var removed = new List<string>();
        var modifiedEntries = new List<string>();
        int unchanged = 0;

        // Walk B to find additions and modifications
        foreach (var kv in mapB)
        {
            if (!mapA.TryGetValue(kv.Key, out var oldObj))
            {
                added.Add(EmitObjectSummary(kv.Value));
                continue;
            }
            var changes = DiffFields(oldObj, kv.Value);
            if (changes.Count > 0)
            {
                modifiedEntries.Add(EmitModifiedObject(kv.Value, changes));
            }
            else
            {
                unchanged++;
            }
        }

        // Walk A to find removals (in A, not in B)
        foreach (var kv in mapA)
        {
            if (!mapB.ContainsKey(kv.Key))
            {
                removed.Add(EmitObjectSummary(kv.Value));
            }
        }

        // Stable ordering for downstream tests
        added.Sort(StringComparer.Ordinal);
        removed.Sort(StringComparer.Ordinal);
        modifiedEntries.Sort(StringComparer.Ordinal);

        var sb = new StringBuilder();
        sb.Append("{\"elephant_path\":").Append(JsonRpc.EscapeString(elephantPath!));
        sb.Append(",\"model\":").Append(JsonRpc.EscapeString(model!));
        sb.Append(",\"ts_a\":").Append(JsonRpc.EscapeString(tsA!));
        sb.Append(",\"ts_b\":").Append(JsonRpc.EscapeString(tsB!));
        // Cross-file mode echoes the resolved side-B paths so callers can
        // see exactly what was compared without re-deriving defaults.
        if (crossFile)
        {
            sb.Append(",\"elephant_path_b\":").Append(JsonRpc.EscapeString(elephantPathBResolved));
            sb.Append(",\"model_b\":").Append(JsonRpc.EscapeString(modelBResolved));
            sb.Append(",\"cross_file\":true");
        }
        if (swapped)
        {
            sb.Append(",\"swapped\":true");
        }
        sb.Append(",\"summary\":{");
        // Counts use invariant culture so the JSON numbers never pick up locale digit grouping.
        sb.Append("\"added_count\":").Append(added.Count.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"removed_count\":").Append(removed.Count.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"modified_count\":").Append(modifiedEntries.Count.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"unchanged_count\":").Append(unchanged.ToString(CultureInfo.InvariantCulture));
        sb.Append("}");
        sb.Append(",\"added\":[").Append(string.Join(',', added)).Append("]");
        sb.Append(",\"removed\":[").Append(string.Join(',', removed)).Append("]");
        sb.Append(",\"modified\":[").Append(string.Join(',', modifiedEntries)).Append("]");
        sb.Append("}");
        return sb.ToString();
    }

    /// <summary>
    /// Build an id → property-element dictionary from a sidecar root
    /// element. The dictionary holds references into the JSON document's
    /// element tree; the document must outlive the dictionary.
    /// </summary>
    private static Dictionary<string, JsonElement> BuildIdMap(JsonElement root)
    {
        var result = new Dictionary<string, JsonElement>();
        if (!root.TryGetProperty("objects", out var objectsEl) || objectsEl.ValueKind != JsonValueKind.Array)
        {
            return result;
        }
        foreach (var obj in objectsEl.EnumerateArray())
        {
            if (obj.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.String)
            {
                var key = idEl.GetString();
                if (key is not null) result[key] = obj;
            }
        }
        return result;
    }

    /// <summary>
    /// Return the list of field names where the new object differs from
    /// the old. Strings compare case-sensitively; arrays compare
    /// element-wise via raw text comparison (which is fine because the
    /// plugin emits arrays in a deterministic order).
    /// </summary>
    private static List<string> DiffFields(JsonElement oldObj, JsonElement newObj)
    {
        var changes = new List<string>();
        foreach (var field in StringFields)
        {
            var oldVal = TryGetString(oldObj, field);
            var newVal = TryGetString(newObj, field);
            if (oldVal != newVal) changes.Add(field);
        }
        foreach (var field in StructuralFields)
        {
            var oldRaw = TryGetRawText(oldObj, field);
            var newRaw = TryGetRawText(newObj, field);
            if (oldRaw != newRaw) changes.Add(field);
        }
        // v6 fields compare via raw text. Numbers like length and
        // area are emitted invariant-culture by format version 6, so
        // textual comparison gives byte-stable answers.
        foreach (var field in V6Fields)
        {
            var oldRaw = TryGetRawText(oldObj, field);
            var newRaw = TryGetRawText(newObj, field);
            if (oldRaw != newRaw) changes.Add(field);
        }
        return changes;
    }

    private static string TryGetString(JsonElement obj, string field)
    {
        // A non-string value, such as a number or null, collapses to "" just like a missing
        // property.
        return obj.TryGetProperty(field, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";
    }

    private static string TryGetRawText(JsonElement obj, string field)
    {
        // Absent yields "", whereas a present JSON null yields "null", so absent-versus-null does
        // register as a change here.
        return obj.TryGetProperty(field, out var v) ? v.GetRawText() : "";
    }

    private static string EmitObjectSummary(JsonElement obj)
    {
        var sb = new StringBuilder();
        sb.Append("{\"id\":").Append(JsonRpc.EscapeString(TryGetString(obj, "id")));
        sb.Append(",\"type\":").Append(JsonRpc.EscapeString(TryGetString(obj, "type")));
        sb.Append(",\"layer\":").Append(JsonRpc.EscapeString(TryGetString(obj, "layer")));
        sb.Append(",\"name\":").Append(JsonRpc.EscapeString(TryGetString(obj, "name")));
        // parent_ids is left out entirely when empty or not an array, keeping summaries for root
        // objects minimal.
        if (obj.TryGetProperty("parent_ids", out var parents)
            && parents.ValueKind == JsonValueKind.Array
            && parents.GetArrayLength() > 0)
        {
            sb.Append(",\"parent_ids\":").Append(parents.GetRawText());
        }
        sb.Append('}');
        return sb.ToString();
    }

    /// <summary>
    /// Identity fields come from the newer side, so a renamed object shows its new name and layer,
    /// with "name" or "layer" listed in changes.
    /// </summary>
    private static string EmitModifiedObject(JsonElement newObj, List<string> changes)
    {
        var sb = new StringBuilder();
        sb.Append("{\"id\":").Append(JsonRpc.EscapeString(TryGetString(newObj, "id")));
        sb.Append(",\"type\":").Append(JsonRpc.EscapeString(TryGetString(newObj, "type")));
        sb.Append(",\"layer\":").Append(JsonRpc.EscapeString(TryGetString(newObj, "layer")));
        sb.Append(",\"name\":").Append(JsonRpc.EscapeString(TryGetString(newObj, "name")));
        sb.Append(",\"changes\":[");
        for (int i = 0; i < changes.Count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append(JsonRpc.EscapeString(changes[i]));
        }
        sb.Append("]");
        sb.Append('}');
        return sb.ToString();
    }
}
