using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace Elephant
{
  // Atomic sidecar JSON write for Elephant snapshots + schema-version-aware reader.
  //
  // Path layout:
  //   <parent_of_doc>/.elephant/<doc_filename>/<ISO-8601-ms>.json
  // Example:
  //   D:/projects/foo/.elephant/bar.3dm/2026-05-16T03-00-00.123Z.json
  //
  // Atomicity: write to <name>.tmp first, then File.Move, or File.Replace
  // when the archive already exists. Caller is expected to provide a snapshot
  // built by Snapshot.Capture().
  //
  // JSON serialization is hand-rolled — the snapshot structure is small and fixed,
  // and we want zero external dependencies (Elephant's posture). UTF-8 without BOM.
  public static class SidecarWriter
  {
    // UTF-8 encoding without BOM, file-scope static so both write AND read
    // paths use the same encoding. Critical for cross-machine diff vectors.
    private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

    /// <summary>
    /// Archive folder sits beside the document and is named after the document's file name, so
    /// "D:/p/bar.3dm" maps to "D:/p/.elephant/bar.3dm". A bare file name gives a null directory,
    /// which becomes "" and yields a relative ".elephant/&lt;name&gt;" path.
    /// </summary>
    public static string GetArchiveDir(string rhinoDocPath)
    {
      var dir = Path.GetDirectoryName(rhinoDocPath) ?? "";
      var name = Path.GetFileName(rhinoDocPath);
      return Path.Combine(dir, ".elephant", name);
    }

    // Write a snapshot sidecar atomically. Returns the final archive path on
    // success; null on failure (caller logs / treats failure as best-effort).
    public static string Write(string rhinoDocPath, SnapshotData snapshot,
                                Action<string> onError = null)
    {
      // The archive file name comes only from SnapshotTimeUtc, so two snapshots with the same
      // timestamp target the same file and the later one replaces the earlier.
      var archiveDir = GetArchiveDir(rhinoDocPath);

      // Archive filename: stable-key timestamp. Colons → dashes for FAT32.
      var ts = (snapshot.SnapshotTimeUtc ?? "unknown").Replace(":", "-");
      // A time of "12:34:56.789Z" becomes "12-34-56.789Z.json", and a null time becomes
      // "unknown.json".
      var archivePath = Path.Combine(archiveDir, ts + ".json");
      // The temp file sits in the same folder as the target, so the Move or Replace below stays on
      // one volume.
      var archiveTmpPath = archivePath + ".tmp";

      try
      {
        // CreateDirectory does nothing when the folder already exists, so this is fine on every
        // save.
        Directory.CreateDirectory(archiveDir);
        // Serialization happens inside the try, so a throw from ToJson is reported through onError
        // and returns null like an I/O failure.
        var json = ToJson(snapshot);
        var bytes = Utf8NoBom.GetBytes(json);

        // FileMode.Create truncates any temp file left over from an earlier failed write.
        // FileShare.None keeps other readers away until the bytes are complete.
        using (var fs = new FileStream(archiveTmpPath, FileMode.Create, FileAccess.Write,
                                        FileShare.None, 4096, FileOptions.None))
        { fs.Write(bytes, 0, bytes.Length); }
        // File.Move throws when the destination exists, so an existing archive goes through
        // File.Replace. A null backup name means no backup copy is kept.
        if (File.Exists(archivePath)) File.Replace(archiveTmpPath, archivePath, null);
        else                          File.Move(archiveTmpPath, archivePath);

        // Only the final path is returned. The temp file no longer exists once Move or Replace has
        // succeeded.
        return archivePath;
      }
      catch (Exception ex)
      {
        // onError is optional. Without it the failure only shows as the null return.
        if (onError != null) onError(
          "Elephant: sidecar write failed: " + ex.Message);
        // This removes a partial temp file so the next attempt starts clean. Cleanup errors are
        // swallowed so the original failure stays the reported one.
        TryCleanup(archiveTmpPath);
        return null;
      }
    }

    // Read the most recent archived snapshot in a folder. Returns null when
    // the folder has no archives. Diagnostic / CLI use; not on the snapshot hot path.
    public static SnapshotData ReadMostRecent(string rhinoDocPath)
    {
      // Unlike ReadFromPath, this has no try, so enumeration or read errors reach the caller.
      var dir = GetArchiveDir(rhinoDocPath);
      if (!Directory.Exists(dir)) return null;
      string latest = null;
      foreach (var f in Directory.EnumerateFiles(dir, "*.json"))
      {
        // Skip _index.json — Git archives maintain a rolling commit index
        // alongside timestamp snapshots. _index.json would lex-sort AFTER
        // any timestamp-named file, corrupting "most recent" lookups.
        //
        // Filter name is intentionally exact: leading-underscore prefix was
        // chosen for this reason. Any future helper-JSON file in this
        // directory must follow the same convention (or be added here).
        if (string.Equals(Path.GetFileName(f), IndexWriter.FileName, StringComparison.OrdinalIgnoreCase))
          continue;

        // Keeps the name that sorts highest by ordinal comparison. Given "a.json" and "b.json",
        // "b.json" wins. Only the file name is compared, not the full path.
        if (latest == null ||
            string.CompareOrdinal(Path.GetFileName(f), Path.GetFileName(latest)) > 0)
          latest = f;
      }
      // Reached when the folder holds no .json files, or only _index.json.
      if (latest == null) return null;
      // The file is read with the same BOM-less UTF-8 encoding the writer uses.
      return ParseSnapshot(File.ReadAllText(latest, Utf8NoBom));
    }

    // Read any specific sidecar file (full parse). Materializes the complete
    // SnapshotData including every object record — for MCP reads of the
    // current or archived sidecar. Returns null when the file doesn't exist
    // or can't be parsed.
    public static SnapshotData ReadFromPath(string sidecarPath)
    {
      // A missing file returns null before any read is attempted. Parse or read errors below also
      // return null.
      if (!File.Exists(sidecarPath)) return null;
      try
      {
        var content = File.ReadAllText(sidecarPath, Utf8NoBom);
        return ParseSnapshot(content);
      }
      catch { return null; }
    }

    // ─── Backward-reference expander ────────────────────────────────
    // Streaming-safe: read parent's last_changes.removed[] without parsing
    // the entire parent file. Bounded by `maxHeaderBytes` of read; the
    // last_changes block lives near the head of the JSON, before the
    // multi-MB objects[] array.
    //
    // Returns: list of removed ids on success; an empty list when the field
    // is absent (parent predates the backward-reference schema); null when
    // the file can't be read or the array is not closed within the header.
    //
    // Performance note: this is a substring-search implementation, NOT a
    // real JSON parser. It works because we own the writer's exact ordering
    // (last_changes always emitted between doc_user_text and objects[]).
    // If the writer reorders fields, this scanner breaks — that's the
    // intended coupling, since both sides ship together.
    public static System.Collections.Generic.List<string> ExtractRemovedIdsFromHeader(
        string sidecarPath, int maxHeaderBytes = 512 * 1024)
    {
      // The reader takes only the head of the file. With the default limit, a 3 MB sidecar is read
      // only up to its first 524288 bytes.
      string content;
      try
      {
        using (var fs = new FileStream(sidecarPath, FileMode.Open,
                                        FileAccess.Read, FileShare.Read, 4096))
        {
          // Math.Min with an int bound keeps the cast in range even for files larger than 2 GB.
          int toRead = (int)Math.Min(fs.Length, maxHeaderBytes);
          var buf = new byte[toRead];
          int read = 0;
          // FileStream.Read may return fewer bytes than asked for, so this loops until the buffer
          // is full or the stream reports end of file (n == 0).
          while (read < toRead)
          {
            int n = fs.Read(buf, read, toRead - read);
            if (n == 0) break;
            read += n;
          }
          // Decoding stops at the bytes actually read, which may be fewer than toRead.
          content = Utf8NoBom.GetString(buf, 0, read);
        }
      }
      catch { return null; }

      // The marker includes the closing quote and the colon, so the "removed_count": key written
      // earlier in last_changes does not match. The first "removed": in the head is used.
      int start = content.IndexOf("\"removed\":", StringComparison.Ordinal);
      // A missing key yields an empty list rather than null, so callers can tell "no removals
      // recorded" apart from "unreadable".
      if (start < 0)
        return new System.Collections.Generic.List<string>();   // field absent

      // Walk forward from `"removed":` to find the bracketed array.
      int arrayOpen = content.IndexOf('[', start);
      // A key with no '[' after it within the header is treated as unreadable.
      if (arrayOpen < 0) return null;
      // The first ']' after the open bracket closes the array. Ids are plain quoted strings, so no
      // nested brackets are expected.
      int arrayClose = content.IndexOf(']', arrayOpen);
      // An array cut off by the header limit returns null instead of a partial list.
      if (arrayClose < 0) return null;

      // Extract quoted strings inside [...]. Naive but correct for our format.
      var ids = new System.Collections.Generic.List<string>();
      // Pairs of quotes between the brackets become ids. For ["a", "b"] the result is a, b.
      // Escapes are not decoded.
      int pos = arrayOpen + 1;
      while (pos < arrayClose)
      {
        // A quote past the closing bracket belongs to a later field, so the scan stops there.
        int q1 = content.IndexOf('"', pos);
        if (q1 < 0 || q1 > arrayClose) break;
        int q2 = content.IndexOf('"', q1 + 1);
        if (q2 < 0 || q2 > arrayClose) break;
        ids.Add(content.Substring(q1 + 1, q2 - q1 - 1));
        pos = q2 + 1;
      }
      // An empty array "[]" yields an empty list.
      return ids;
    }

    // Enumerate every object's stable `id` from a sidecar file without
    // materializing full ObjectRecords (cheap streaming scan; bounded by
    // file size but no allocation per object). Outstar's cascade reach
    // signal uses this to ask "does the parent still contain an object
    // with id X?" without paying full-parse cost.
    //
    // Returns: ordered list of ids on success; empty list when the file is
    // unreadable or has no objects.
    public static System.Collections.Generic.List<string> ExtractStableIds(string sidecarPath)
    {
      // The whole file is read here, unlike the header-bounded scan above.
      string content;
      // Read failures fall into the same empty list as "no objects", so callers cannot tell the
      // two apart.
      try { content = File.ReadAllText(sidecarPath, Utf8NoBom); }
      catch { return new System.Collections.Generic.List<string>(); }

      // The writer pins a known format: each object block's first two lines
      // are "      \"id\": \"<id>\"," and "      \"type\": ...". Walk those
      // anchored patterns rather than parsing the JSON; much cheaper.
      int objectsArrayOpen = content.IndexOf("\"objects\":", StringComparison.Ordinal);
      // No objects key at all, for example in a truncated file, yields an empty list.
      if (objectsArrayOpen < 0)
        return new System.Collections.Generic.List<string>();

      int arrayBracketStart = content.IndexOf('[', objectsArrayOpen);
      if (arrayBracketStart < 0)
        return new System.Collections.Generic.List<string>();

      // Ids come back in file order, and a repeated id is kept each time it appears.
      var ids = new System.Collections.Generic.List<string>();
      int pos = arrayBracketStart + 1;
      // Six spaces match WriteObject's layout: the array indent "    " plus two spaces for fields.
      // Lineage and modified entries put "{" before "id", and layer entries are single-line, so
      // neither matches this anchor.
      const string idAnchor = "      \"id\": \"";
      while (true)
      {
        // The search starts after the objects '[', so anchors earlier in the file are not counted.
        int idAt = content.IndexOf(idAnchor, pos, StringComparison.Ordinal);
        if (idAt < 0) break;
        int valueStart = idAt + idAnchor.Length;
        // The first following quote ends the value, so an id containing an escaped quote would be
        // cut short. Escapes are not decoded.
        int valueEnd = content.IndexOf('"', valueStart);
        // An unterminated final id stops the scan, keeping the ids found so far.
        if (valueEnd < 0) break;
        ids.Add(content.Substring(valueStart, valueEnd - valueStart));
        pos = valueEnd + 1;
      }
      return ids;
    }

    // ─── Hand-rolled JSON serialization ──────────────────

    // Hand-rolled JSON serializer for SnapshotData. Internal so the unit
    // tests in tests/ can construct a SnapshotData (with primitives only,
    // no Rhino runtime objects), serialize, and assert byte-stability of
    // the output across calls.
    internal static string ToJson(SnapshotData s)
    {
      // The initial capacity is a sizing guess. With 10 objects it reserves 1024 + 10 * 400 = 5024
      // chars, and the builder grows past that as needed.
      var sb = new StringBuilder(1024 + (s.Objects?.Count ?? 0) * 400);
      sb.Append("{\n");
      sb.Append("  \"elephant_version\": " + JsonString(s.ElephantVersion) + ",\n");
      // Integers are interpolated directly. Int formatting has no culture-dependent separators
      // here, so the output is stable.
      sb.Append($"  \"schema_version\": {s.SchemaVersion},\n");
      sb.Append("  \"rhino_doc_path\": " + JsonString(s.RhinoDocPath) + ",\n");
      sb.Append("  \"snapshot_time_utc\": " + JsonString(s.SnapshotTimeUtc) + ",\n");
      // object_count is written from the stored field, not from Objects.Count, so the two can
      // differ.
      sb.Append($"  \"object_count\": {s.ObjectCount},\n");
      // tag is written only when non-empty. The reader leaves Tag null when the key is absent.
      if (!string.IsNullOrEmpty(s.Tag))
        sb.Append("  \"tag\": " + JsonString(s.Tag) + ",\n");

      // Doc metadata fields. Always-emit scalars when populated;
      // omit when empty so MCP clients can distinguish "no tolerance recorded" (omitted)
      // from "tolerance explicitly 0" (emitted as 0.0).
      if (!string.IsNullOrEmpty(s.RhinoDocFullPath))
        sb.Append("  \"rhino_doc_full_path\": " + JsonString(s.RhinoDocFullPath) + ",\n");
      // Every optional header line ends in ",\n". This is valid only because objects[] always
      // follows and closes the object.
      if (!string.IsNullOrEmpty(s.Units))
        sb.Append("  \"units\": " + JsonString(s.Units) + ",\n");
      // Num formats with the invariant culture, so 0.001 is written as "0.001" on every machine
      // regardless of locale.
      if (s.ToleranceAbs.HasValue)
        sb.Append("  \"tolerance_abs\": " + Num(s.ToleranceAbs.Value) + ",\n");
      if (s.ToleranceAngleRad.HasValue)
        sb.Append("  \"tolerance_angle_rad\": " + Num(s.ToleranceAngleRad.Value) + ",\n");
      if (!string.IsNullOrEmpty(s.RhinoVersion))
        sb.Append("  \"rhino_version\": " + JsonString(s.RhinoVersion) + ",\n");
      if (!string.IsNullOrEmpty(s.DocSha256))
        sb.Append("  \"doc_sha256\": " + JsonString(s.DocSha256) + ",\n");
      // doc_size_bytes is a long and is parsed back with long.TryParse, so sizes above int range
      // survive.
      if (s.DocSizeBytes.HasValue)
        sb.Append($"  \"doc_size_bytes\": {s.DocSizeBytes.Value},\n");
      if (!string.IsNullOrEmpty(s.IdScheme))
        sb.Append("  \"id_scheme\": " + JsonString(s.IdScheme) + ",\n");

      // Human-intent + author-stamp fields, emitted right after the doc
      // metadata scalars. All three omitted entirely when null/empty —
      // older sidecars stay byte-identical.
      if (!string.IsNullOrEmpty(s.Notes))
        sb.Append("  \"doc_notes\": " + JsonString(s.Notes) + ",\n");
      // The author stamps use the same emit-when-non-empty rule, so a save without them writes no
      // keys.
      if (!string.IsNullOrEmpty(s.SavedByUser))
        sb.Append("  \"saved_by_user\": " + JsonString(s.SavedByUser) + ",\n");
      if (!string.IsNullOrEmpty(s.SavedByMachine))
        sb.Append("  \"saved_by_machine\": " + JsonString(s.SavedByMachine) + ",\n");

      // ─── Layers[] array ────────────
      // Per-layer attribute snapshot. Omitted entirely when Layers is null
      // (never-computed) or empty (doc with zero user-visible layers — none
      // in practice since Rhino always has Default).
      if (s.Layers != null && s.Layers.Count > 0)
      {
        // Layers are written one per line with single-line bodies, using a four-space indent.
        sb.Append("  \"layers\": [\n");
        for (int i = 0; i < s.Layers.Count; i++)
        {
          WriteLayer(sb, s.Layers[i], "    ");
          // The comma comes after every element except the last, so the array never has a trailing
          // comma.
          if (i < s.Layers.Count - 1) sb.Append(",");
          sb.Append("\n");
        }
        sb.Append("  ],\n");
      }

      // Document UserText — populated only when non-empty so older sidecars
      // and fresh saves of unannotated docs stay byte-identical.
      if (s.DocUserText != null && s.DocUserText.Count > 0)
      {
        // doc_user_text is written on one line, which ExtractBracedValue reads back with brace
        // matching.
        sb.Append("  \"doc_user_text\": {");
        // Ordinal-sorted for deterministic order — same contract as
        // per-object user_strings: byte-identical serialization for diff.
        var keys = new System.Collections.Generic.List<string>(s.DocUserText.Keys);
        // Ordinal sorting gives the same key order on every machine and culture, so identical data
        // produces identical bytes.
        keys.Sort(System.StringComparer.Ordinal);
        for (int i = 0; i < keys.Count; i++)
        {
          if (i > 0) sb.Append(", ");
          // A null value is written as the literal null. The reader skips non-string values, so
          // that key is lost on reload.
          sb.Append(JsonString(keys[i]) + ": " + JsonString(s.DocUserText[keys[i]]));
        }
        sb.Append("},\n");
      }

      // last_changes is a nested structure (added/removed/modified split),
      // always emitted when populated. Position: before objects[] so streaming
      // parsers can read it near file head (matches C# record-field order).
      // When LastChanges is null (sentinel "never computed"), omit entirely.
      if (s.LastChanges != null)
      {
        // WriteLastChanges leaves no trailing comma, so the separator is appended here.
        WriteLastChanges(sb, s.LastChanges);
        sb.Append(",\n");
      }

      // Objects array (pretty-printed per-git-friendly diffs)
      sb.Append("  \"objects\": [");
      // An empty or null list is written as "[]" on the same line, with no blank line inside.
      if (s.Objects != null && s.Objects.Count > 0)
      {
        sb.Append("\n");
        for (int i = 0; i < s.Objects.Count; i++)
        {
          // The four-space object indent is what the six-space id anchors in ParseObjects and
          // ExtractStableIds depend on.
          WriteObject(sb, s.Objects[i], "    ");
          if (i < s.Objects.Count - 1) sb.Append(",");
          sb.Append("\n");
        }
        // Aligns the closing bracket under "objects" when the array is non-empty.
        sb.Append("  ");
      }
      // The file ends with a newline after the closing brace.
      sb.Append("]\n");
      sb.Append("}\n");
      // The same SnapshotData always yields the same string, because every dictionary is
      // key-sorted and lists keep their order.
      return sb.ToString();
    }

    // Nested last_changes writer.
    //
    // modified[] uses a multiline fields layout (matching existing sidecar
    // rhythm for byte-stable diffs). added[], removed[], lineage[] stay
    // single-line.
    // Always emits — sentinel null is the only way to skip, which the caller
    // handles by not invoking WriteLastChanges.
    private static void WriteLastChanges(StringBuilder sb, DeltaRecord d)
    {
      // last_changes is written before objects[]. ExtractRemovedIdsFromHeader relies on this to
      // find removed[] within the header bytes.
      sb.Append("  \"last_changes\": {\n");
      // A null PreviousTimeUtc is written as null. The counts below assume Added, Removed and
      // Modified are non-null.
      sb.Append("    \"previous_time_utc\": " + JsonString(d.PreviousTimeUtc) + ",\n");
      // The counts are written before the arrays, and the keys differ from "added"/"removed" by
      // their suffix, so substring scans for "removed": skip them.
      sb.Append($"    \"added_count\": {d.Added.Count},\n");
      sb.Append($"    \"removed_count\": {d.Removed.Count},\n");
      sb.Append($"    \"modified_count\": {d.Modified.Count},\n");

      // added[] — single-line array, one quoted ID per element.
      sb.Append("    \"added\": [");
      // The array is on one line, so a change in its elements shows as a single changed line.
      for (int i = 0; i < d.Added.Count; i++)
      {
        if (i > 0) sb.Append(", ");
        sb.Append(JsonString(d.Added[i]));
      }
      sb.Append("],\n");

      // removed[] — same shape.
      sb.Append("    \"removed\": [");
      for (int i = 0; i < d.Removed.Count; i++)
      {
        if (i > 0) sb.Append(", ");
        sb.Append(JsonString(d.Removed[i]));
      }
      sb.Append("],\n");

      // modified[] — MULTILINE layout. Each entry on its own line so
      // adding/removing one entry diffs as a single +/- hunk in git.
      sb.Append("    \"modified\": [");
      // An empty modified list is written as "[]" on one line. A non-empty one puts each entry on
      // its own line.
      if (d.Modified.Count > 0)
      {
        sb.Append("\n");
        for (int i = 0; i < d.Modified.Count; i++)
        {
          var m = d.Modified[i];
          // Entries are indented six spaces with "{" before "id". This keeps them from matching
          // the object-id anchor used by the scanners.
          sb.Append("      {\"id\": " + JsonString(m.Id) + ", \"fields\": [");
          for (int k = 0; k < m.Fields.Count; k++)
          {
            if (k > 0) sb.Append(", ");
            sb.Append(JsonString(m.Fields[k]));
          }
          sb.Append("]}");
          // The last entry has no comma, so the array stays valid JSON.
          if (i < d.Modified.Count - 1) sb.Append(",");
          sb.Append("\n");
        }
        sb.Append("    ");
      }
      // No newline follows here. Each optional block below opens with ",\n" so the separator is
      // placed only when another key follows.
      sb.Append("]");

      // lineage[] — only when at least one entry exists. Omitted entirely
      // otherwise so docs without bake/block/copy events stay byte-identical
      // to pre-lineage sidecars.
      if (d.Lineage != null && d.Lineage.Count > 0)
      {
        // The comma that ends modified[] is written only here, once lineage is known to follow.
        sb.Append(",\n");
        sb.Append("    \"lineage\": [");
        sb.Append("\n");
        for (int i = 0; i < d.Lineage.Count; i++)
        {
          var l = d.Lineage[i];
          sb.Append("      {\"id\": " + JsonString(l.Id) + ", \"parent_ids\": [");
          for (int k = 0; k < l.ParentIds.Count; k++)
          {
            if (k > 0) sb.Append(", ");
            sb.Append(JsonString(l.ParentIds[k]));
          }
          sb.Append("]}");
          if (i < d.Lineage.Count - 1) sb.Append(",");
          sb.Append("\n");
        }
        sb.Append("    ]");
      }

      // Layer diff — only emit the companion arrays when at least one
      // change occurred, mirroring the `lineage[]` convention. Avoids
      // bloating small doc sidecars with empty arrays.
      if ((d.LayersAdded?.Count    ?? 0) > 0
       || (d.LayersRemoved?.Count  ?? 0) > 0
       || (d.LayersModified?.Count ?? 0) > 0)
      {
        // When any one layer list is non-empty, all three keys are written, and the empty ones
        // appear as "[]".
        sb.Append(",\n");
        sb.Append("    \"layers_added\": [");
        // Null lists count as length 0, so a null list is written as an empty array instead of
        // throwing.
        for (int i = 0; i < (d.LayersAdded?.Count ?? 0); i++)
        {
          if (i > 0) sb.Append(", ");
          sb.Append(JsonString(d.LayersAdded[i]));
        }
        sb.Append("],\n");
        sb.Append("    \"layers_removed\": [");
        for (int i = 0; i < (d.LayersRemoved?.Count ?? 0); i++)
        {
          if (i > 0) sb.Append(", ");
          sb.Append(JsonString(d.LayersRemoved[i]));
        }
        sb.Append("],\n");
        sb.Append("    \"layers_modified\": [");
        // layers_modified uses the same one-entry-per-line layout as modified[].
        if ((d.LayersModified?.Count ?? 0) > 0)
        {
          sb.Append("\n");
          for (int i = 0; i < d.LayersModified.Count; i++)
          {
            var m = d.LayersModified[i];
            sb.Append("      {\"id\": " + JsonString(m.Id) + ", \"fields\": [");
            for (int k = 0; k < m.Fields.Count; k++)
            {
              if (k > 0) sb.Append(", ");
              sb.Append(JsonString(m.Fields[k]));
            }
            sb.Append("]}");
            if (i < d.LayersModified.Count - 1) sb.Append(",");
            sb.Append("\n");
          }
          sb.Append("    ");
        }
        sb.Append("]");
      }

      // Closes last_changes without a trailing comma. ToJson appends the comma.
      sb.Append("\n");
      sb.Append("  }");
    }

    /// <summary>
    /// Writes one layer as a single-line object. id, name and color are always present, and a null
    /// value is written as null.
    /// </summary>
    private static void WriteLayer(StringBuilder sb, LayerRecord r, string indent)
    {
      // The layer body has no nested braces, which is what ParseLayers' one-brace-pair-per-layer
      // rule assumes.
      sb.Append(indent + "{");
      sb.Append("\"id\": " + JsonString(r.Id) + ", ");
      sb.Append("\"name\": " + JsonString(r.Name) + ", ");
      sb.Append("\"color\": " + JsonString(r.Color));
      // Only non-default flags are written: visible is written only when false, and locked only
      // when true. The parser restores only those values.
      if (r.Visible == false) sb.Append(", \"visible\": false");
      if (r.Locked   == true) sb.Append(", \"locked\": true");
      if (!string.IsNullOrEmpty(r.ParentId))
        sb.Append(", \"parent_id\": " + JsonString(r.ParentId));

      // The layer is the definition site for these fields,
      // so each is emitted unconditionally when explicitly set rather than
      // following a per-object "emit only when ByLayer" rule.
      if (r.PlotWeight.HasValue)
        sb.Append(", \"plot_weight\": " + Num(r.PlotWeight.Value));
      // An empty PlotColor is omitted, the same as a null one.
      if (!string.IsNullOrEmpty(r.PlotColor))
        sb.Append(", \"plot_color\": " + JsonString(r.PlotColor));
      // Index values are written as plain integers with no quotes, matching ExtractRawValue on
      // read.
      if (r.LinetypeIndex.HasValue)
        sb.Append($", \"linetype_index\": {r.LinetypeIndex.Value}");
      if (r.MaterialIndex.HasValue)
        sb.Append($", \"material_index\": {r.MaterialIndex.Value}");

      // No trailing comma. ToJson places the separators between layers.
      sb.Append("}");
    }

    /// <summary>
    /// Writes one object as a multi-line block. Every field line ends in ",\n" because user_strings
    /// is always written last without a comma.
    /// </summary>
    private static void WriteObject(StringBuilder sb, ObjectRecord r, string indent)
    {
      // The caller's indent plus two spaces puts "id" at exactly six spaces. ParseObjects and
      // ExtractStableIds depend on that.
      sb.Append(indent + "{\n");
      // id must stay the first field. The parsers walk back from the id line to the nearest '{',
      // which only works while nothing with braces comes before it.
      sb.Append(indent + "  \"id\": " + JsonString(r.Id) + ",\n");
      sb.Append(indent + "  \"type\": " + JsonString(r.Type) + ",\n");
      sb.Append(indent + "  \"layer\": " + JsonString(r.Layer) + ",\n");
      sb.Append(indent + "  \"name\": " + JsonString(r.Name) + ",\n");
      // A null Bbox is written as literal null. The reader's ParseBbox then gets the string
      // "null", finds no numbers and returns null.
      if (r.Bbox != null)
      {
        sb.Append(indent + "  \"bbox\": [");
        // Assumes Bbox holds two points of three coordinates each. Shorter arrays throw here.
        sb.Append("["  + Num(r.Bbox[0][0]) + ", " + Num(r.Bbox[0][1]) + ", " + Num(r.Bbox[0][2]) + "], ");
        sb.Append("["  + Num(r.Bbox[1][0]) + ", " + Num(r.Bbox[1][1]) + ", " + Num(r.Bbox[1][2]) + "]");
        sb.Append("],\n");
      }
      else
      {
        sb.Append(indent + "  \"bbox\": null,\n");
      }
      sb.Append(indent + "  \"geom_hash\": " + JsonString(r.GeomHash) + ",\n");

      // ColorSource: when present, the rgb in `color` is
      // the resolved value from the named source; when absent, `color` is
      // not emitted. Same emission rule across the other attribute-source
      // pairs below.
      if (!string.IsNullOrEmpty(r.ColorSource))
      {
        // color is written only alongside color_source, so a record with a color but no source is
        // saved without it.
        sb.Append(indent + "  \"color\": " + JsonString(r.Color) + ",\n");
        sb.Append(indent + "  \"color_source\": " + JsonString(r.ColorSource) + ",\n");
      }
      if (!string.IsNullOrEmpty(r.MaterialSource))
      {
        // A missing index is written as -1 when a source is present. On read this comes back as
        // -1, not null.
        sb.Append(FormattableString.Invariant($"{indent}  \"material_index\": {r.MaterialIndex ?? -1},\n"));
        sb.Append(indent + "  \"material_source\": " + JsonString(r.MaterialSource) + ",\n");
      }
      if (!string.IsNullOrEmpty(r.LinetypeSource))
      {
        sb.Append(FormattableString.Invariant($"{indent}  \"linetype_index\": {r.LinetypeIndex ?? -1},\n"));
        sb.Append(indent + "  \"linetype_source\": " + JsonString(r.LinetypeSource) + ",\n");
      }
      if (!string.IsNullOrEmpty(r.PlotWeightSource))
      {
        // A missing weight is written as 0 in the same way, and reads back as 0.
        sb.Append(indent + "  \"plot_weight\": " + Num(r.PlotWeight ?? 0.0) + ",\n");
        sb.Append(indent + "  \"plot_weight_source\": " + JsonString(r.PlotWeightSource) + ",\n");
      }
      if (!string.IsNullOrEmpty(r.PlotColorSource))
      {
        sb.Append(indent + "  \"plot_color\": " + JsonString(r.PlotColor) + ",\n");
        sb.Append(indent + "  \"plot_color_source\": " + JsonString(r.PlotColorSource) + ",\n");
      }

      // As with layers, only non-default flag values are written.
      if (r.Locked == true) sb.Append(indent + "  \"locked\": true,\n");
      if (r.Visible == false) sb.Append(indent + "  \"visible\": false,\n");

      // An empty groups list is omitted entirely, and the reader returns null in that case.
      if (r.Groups != null && r.Groups.Count > 0)
      {
        sb.Append(indent + "  \"groups\": [");
        for (int i = 0; i < r.Groups.Count; i++)
        {
          if (i > 0) sb.Append(", ");
          sb.Append(JsonString(r.Groups[i]));
        }
        sb.Append("],\n");
      }

      // Only-include-when-computed semantics — distinguishes "not
      // applicable | unsupported type" from "value 0". Avoids 0 for null
      // ambiguity that MCP clients would otherwise need to special-case.
      if (r.Length.HasValue)
        sb.Append(indent + "  \"length\": " + Num(r.Length.Value) + ",\n");
      // Metrics are written only when they have a value, so 0.0 stays distinct from "not
      // computed".
      if (r.Area.HasValue)
        sb.Append(indent + "  \"area\": " + Num(r.Area.Value) + ",\n");
      if (r.Volume.HasValue)
        sb.Append(indent + "  \"volume\": " + Num(r.Volume.Value) + ",\n");
      // A centroid is written only when it has exactly three elements. Any other length is dropped
      // silently.
      if (r.Centroid != null && r.Centroid.Length == 3)
        sb.Append(indent + "  \"centroid\": ["
          + Num(r.Centroid[0]) + ", " + Num(r.Centroid[1]) + ", " + Num(r.Centroid[2]) + "],\n");
      // is_closed is written as both true and false, unlike is_planar and is_periodic, which are
      // written only when true.
      if (r.IsClosed.HasValue)
        sb.Append(indent + "  \"is_closed\": " + (r.IsClosed.Value ? "true" : "false") + ",\n");
      if (r.IsPlanar == true)
        sb.Append(indent + "  \"is_planar\": true,\n");
      if (r.IsPeriodic == true)
        sb.Append(indent + "  \"is_periodic\": true,\n");
      if (r.Degree.HasValue)
        sb.Append($"{indent}  \"degree\": {r.Degree.Value},\n");
      if (r.FaceCount.HasValue)
        sb.Append($"{indent}  \"face_count\": {r.FaceCount.Value},\n");
      if (r.EdgeCount.HasValue)
        sb.Append($"{indent}  \"edge_count\": {r.EdgeCount.Value},\n");
      if (r.VertexCount.HasValue)
        sb.Append($"{indent}  \"vertex_count\": {r.VertexCount.Value},\n");

      // metrics_skipped is written only when non-empty, and reads back as null when empty.
      if (r.MetricsSkipped != null && r.MetricsSkipped.Count > 0)
      {
        sb.Append(indent + "  \"metrics_skipped\": [");
        for (int i = 0; i < r.MetricsSkipped.Count; i++)
        {
          if (i > 0) sb.Append(", ");
          sb.Append(JsonString(r.MetricsSkipped[i]));
        }
        sb.Append("],\n");
      }

      // Lineage: only-when-populated. Most objects have empty
      // ParentIds — emit only on explicit lineage event (bake, block-def,
      // duplicate-with-graft).
      if (r.ParentIds != null && r.ParentIds.Count > 0)
      {
        sb.Append(indent + "  \"parent_ids\": [");
        for (int i = 0; i < r.ParentIds.Count; i++)
        {
          if (i > 0) sb.Append(", ");
          sb.Append(JsonString(r.ParentIds[i]));
        }
        sb.Append("],\n");
      }

      // UserStrings: ordinal-sorted ID enumeration for deterministic output
      // across machines (the underlying `Dictionary` iteration order is
      // implementation-defined; sorting pins it). Values use JSON string
      // escape — same escaper as the rest of the file (UTF-8 BOM elided,
      // BOM-less write to keep diff noise minimal).
      if (r.UserStrings != null && r.UserStrings.Count > 0)
      {
        // user_strings is the last field and is written on one line, followed by a newline with no
        // comma.
        sb.Append(indent + "  \"user_strings\": {");
        int i = 0;
        var keys = new System.Collections.Generic.List<string>(r.UserStrings.Keys);
        // Ordinal key sorting makes the output byte-stable across machines and cultures.
        keys.Sort(System.StringComparer.Ordinal);
        foreach (var k in keys)
        {
          if (i > 0) sb.Append(", ");
          sb.Append(JsonString(k) + ": " + JsonString(r.UserStrings[k]));
          i++;
        }
        // The newline comes before the object's closing brace, which is placed at the caller's
        // indent.
        sb.Append("}\n");
      }
      else
      {
        // Absent or empty user strings are written as the literal null. This keeps the last field
        // in place so the preceding lines can all end with commas.
        sb.Append(indent + "  \"user_strings\": null\n");
      }

      sb.Append(indent + "}");
    }

    internal static string JsonString(string value)
    {
      // The unquoted null literal lets the reader's string extractors, which look for an opening
      // quote, treat the key as absent.
      if (value == null) return "null";
      var sb = new StringBuilder(value.Length + 2);
      sb.Append('"');
      foreach (char c in value)
      {
        switch (c)
        {
          case '"':  sb.Append("\\\""); break;
          case '\\': sb.Append("\\\\"); break;
          case '\n': sb.Append("\\n"); break;
          case '\r': sb.Append("\\r"); break;
          case '\t': sb.Append("\\t"); break;
          default:
            // Characters at or above 0x20, including non-ASCII ones, are copied as-is and left to
            // the UTF-8 encoder.
            if (c < 0x20) sb.Append($"\\u{(int)c:x4}");
            else sb.Append(c);
            break;
        }
      }
      sb.Append('"');
      return sb.ToString();
    }

    /// <summary>
    /// Formats doubles with the invariant culture, so the decimal point is always "." whatever the
    /// machine locale.
    /// </summary>
    private static string Num(double v)
    {
      // G format gives compact representation that round-trips through double.
      return v.ToString("G", CultureInfo.InvariantCulture);
    }

    // Parser policy: tolerate missing optional fields by leaving them null /
    // empty. Objects without an id are skipped rather than throwing mid-parse.

    private static SnapshotData ParseSnapshot(string json)
    {
      // Pull scalar header fields.
      var s = new SnapshotData();
      // Each header value comes from the first matching key of the outermost object, so a user
      // string or doc user-text entry of the same name is never read as a header field.
      s.ElephantVersion = ExtractStringValue(json, "elephant_version");
      s.SnapshotTimeUtc = ExtractStringValue(json, "snapshot_time_utc");
      s.RhinoDocPath = ExtractStringValue(json, "rhino_doc_path");
      s.Tag = ExtractStringValue(json, "tag");
      // A missing or non-numeric count leaves ObjectCount at its default.
      if (int.TryParse(ExtractRawValue(json, "object_count"), out int oc)) s.ObjectCount = oc;
      // SchemaVersion — absent in the oldest sidecars. Readers downgrade-tolerate,
      // meaning a v1 sidecar parses cleanly and its objects just have null
      // metric fields + Outstar treats them as "no metrics yet."
      if (int.TryParse(ExtractRawValue(json, "schema_version"), out int sv)) s.SchemaVersion = sv;

      // Doc-metadata fields. All optional — older sidecars don't have them.
      s.RhinoDocFullPath = ExtractStringValue(json, "rhino_doc_full_path");
      // A missing key leaves the property null.
      s.Units = ExtractStringValue(json, "units");
      s.RhinoVersion = ExtractStringValue(json, "rhino_version");
      s.DocSha256 = ExtractStringValue(json, "doc_sha256");
      s.IdScheme = ExtractStringValue(json, "id_scheme");

      // ExtractRawValue reads up to the next comma, newline or '}', so "0.01,\n" yields "0.01".
      string toleranceAbsRaw = ExtractRawValue(json, "tolerance_abs");
      if (!string.IsNullOrEmpty(toleranceAbsRaw) &&
          double.TryParse(toleranceAbsRaw, System.Globalization.NumberStyles.Float,
                           CultureInfo.InvariantCulture, out double toleranceAbs))
        s.ToleranceAbs = toleranceAbs;

      string toleranceAngleRaw = ExtractRawValue(json, "tolerance_angle_rad");
      if (!string.IsNullOrEmpty(toleranceAngleRaw) &&
          double.TryParse(toleranceAngleRaw, System.Globalization.NumberStyles.Float,
                           CultureInfo.InvariantCulture, out double toleranceAngle))
        s.ToleranceAngleRad = toleranceAngle;

      // A long is used so document sizes above 2 GB parse.
      string docSizeRaw = ExtractRawValue(json, "doc_size_bytes");
      if (!string.IsNullOrEmpty(docSizeRaw) &&
          long.TryParse(docSizeRaw, System.Globalization.NumberStyles.Integer,
                         CultureInfo.InvariantCulture, out long docSize))
        s.DocSizeBytes = docSize;

      // doc_user_text — string-valued dict, same shape as user_strings.
      string docUserTextRaw = ExtractBracedValue(json, "doc_user_text");
      // The literal null is filtered out so ParseUserStrings is only handed a real object body.
      if (!string.IsNullOrEmpty(docUserTextRaw) && docUserTextRaw != "null")
        s.DocUserText = ParseUserStrings(docUserTextRaw);

      // Notes + author stamps — plain string header fields.
      s.Notes = ExtractStringValue(json, "doc_notes");
      s.SavedByUser = ExtractStringValue(json, "saved_by_user");
      s.SavedByMachine = ExtractStringValue(json, "saved_by_machine");

      // ─── layers[] array ───────────────────────────
      string layersArr = ExtractBracedValue(json, "layers");
      // "layers" is matched with its closing quote and a colon, so the "layers_added" keys inside
      // last_changes do not match this marker.
      if (!string.IsNullOrEmpty(layersArr) && layersArr != "null")
        s.Layers = ParseLayers(layersArr);

      // Objects are parsed from the full text. ParseObjects finds its own start point.
      s.Objects = ParseObjects(json);
      return s;
    }

    // layers[] parser.
    //
    // Walks the raw `[...]` array content; for each top-level object body
    // (string-aware brace pairing, reused from the objects[] parser),
    // delegates to ParseLayerBlock. Layer order is preserved from the file.
    //
    // Returns null when no {...} blocks parse — caller treats null as
    // "this sidecar predates layers[] or has zero layers".
    internal static System.Collections.Generic.List<LayerRecord> ParseLayers(string raw)
    {
      // The raw input includes the surrounding '[' and ']'. Only brace pairs at depth zero become
      // layers.
      var layers = new System.Collections.Generic.List<LayerRecord>();

      // Walk top-level brace pairs inside the array. Reuse the same approach
      // as ParseObjects: track brace depth + string-state to avoid mistaking
      // a `}` inside a string value for the layer's closing brace.
      //
      // Layers are FLAT (no nested objects within a layer block — color is
      // a string, plot_weight is double, etc. — all primitives). Top-level
      // brace pair = one layer object.
      int depth = 0;
      bool inString = false;
      bool escapeNext = false;
      int blockStart = -1;
      for (int i = 0; i < raw.Length; i++)
      {
        char c = raw[i];
        // The character after a backslash inside a string is skipped, so an escaped quote does not
        // toggle string state.
        if (escapeNext) { escapeNext = false; continue; }
        if (c == '\\' && inString) { escapeNext = true; continue; }
        if (c == '"') { inString = !inString; continue; }
        if (inString) continue;

        if (c == '{')
        {
          // The start is recorded only at depth zero, so each top-level brace pair becomes exactly
          // one layer.
          if (depth == 0) blockStart = i;
          depth++;
        }
        else if (c == '}')
        {
          depth--;
          // blockStart >= 0 guards against a stray '}' with no matching open brace.
          if (depth == 0 && blockStart >= 0)
          {
            string block = raw.Substring(blockStart, i - blockStart + 1);
            var l = ParseLayerBlock(block);
            // A block with no id is dropped, and its neighbours still parse.
            if (l != null) layers.Add(l);
            blockStart = -1;
          }
        }
      }

      // An array with no parseable blocks becomes null, the same as an absent key.
      return layers.Count > 0 ? layers : null;
    }

    // Parse a single layer object's JSON text into a LayerRecord. Returns
    // null when the block lacks the required `id` field — caller treats
    // null as "skip this layer" so a malformed entry doesn't drop its
    // siblings.
    private static LayerRecord ParseLayerBlock(string block)
    {
      // The first "id" in the block is the layer's own id, because the writer places it first.
      // parent_id does not match this marker, since the key text differs.
      string id = ExtractStringValue(block, "id");
      if (id == null) return null;

      var l = new LayerRecord
      {
        Id = id,
        Name = ExtractStringValue(block, "name"),
        Color = ExtractStringValue(block, "color"),
        ParentId = ExtractStringValue(block, "parent_id"),
        PlotColor = ExtractStringValue(block, "plot_color"),
      };

      string visRaw = ExtractRawValue(block, "visible");
      // Only the literal false sets Visible. Any other value leaves the default.
      if (visRaw == "false") l.Visible = false;

      string lockRaw = ExtractRawValue(block, "locked");
      if (lockRaw == "true") l.Locked = true;

      string pwRaw = ExtractRawValue(block, "plot_weight");
      // A value that fails to parse leaves the field null rather than 0.
      if (!string.IsNullOrEmpty(pwRaw) &&
          double.TryParse(pwRaw, System.Globalization.NumberStyles.Float,
                           CultureInfo.InvariantCulture, out double pw))
        l.PlotWeight = pw;

      string ltRaw = ExtractRawValue(block, "linetype_index");
      if (!string.IsNullOrEmpty(ltRaw) &&
          int.TryParse(ltRaw, System.Globalization.NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int lt))
        l.LinetypeIndex = lt;

      string miRaw = ExtractRawValue(block, "material_index");
      if (!string.IsNullOrEmpty(miRaw) &&
          int.TryParse(miRaw, System.Globalization.NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int mi))
        l.MaterialIndex = mi;

      return l;
    }

    // Top-level brace-pair extraction over the objects array. Returns one
    // ObjectRecord per `{...}` directly within the `objects` array.
    //
    // Brace-balanced extraction is string-state-aware: `{` `}` and
    // `"` characters that appear INSIDE a string value (e.g., user_strings
    // map values, or the "layer" or "name" attribute strings) are NOT
    // counted as structural. Without this, a user opening a part named
    // literally "magnet}" would terminate the object header early and rip
    // every subsequent field out of the right boundary — silent data loss
    // on real-world RhinoObjects that use brace-containing names
    // (assembly tags, curly-brace linguistic categories).
    //
    // The naive surrounding-block approach also fails under Rhino 8's
    // deep-property serialization: user_strings values can't
    // be detected safely with substring search. Combining string-state-
    // aware brace tracking with substring sub-extraction inside each block
    // handles both cases.
    internal static System.Collections.Generic.List<ObjectRecord> ParseObjects(string json)
    {
      var records = new System.Collections.Generic.List<ObjectRecord>();

      // The marker needs the exact single space that ToJson writes after the colon. A file
      // formatted differently yields no objects.
      int arrayStart = json.IndexOf("\"objects\": [");
      if (arrayStart < 0) return records;
      // arrayStart is moved onto the bracket so the id search starts inside the array.
      arrayStart = json.IndexOf('[', arrayStart);

      // Walk top-level brace pairs inside the array.
      // For each, extract the full object substring and parse it.
      int searchFrom = arrayStart;
      while (true)
      {
        // Only object ids sit at exactly six spaces followed by "id":. Lineage and modified
        // entries have "{" before "id" and so do not match. With this indent, a match can only
        // follow a line break.
        int idMarker = json.IndexOf("      \"id\":", searchFrom);   // 6-space indent for object IDs
        if (idMarker < 0) break;

        // Walk back to the opening brace of this object (the nearest '{' before idMarker at same nesting).
        int blockStart = json.LastIndexOf('{', idMarker);
        if (blockStart < 0) break;

        // Walk FORWARD from blockStart, tracking brace depth + string state
        // to find the matching close. Do NOT use LastIndexOf — on the last
        // object of the array, that catches the array-close `]` and any
        // string-value braces inside user_strings, producing the
        // LastIndexOf-walks-off-the-end bug.
        int blockEnd = FindObjectEnd(json, idMarker);
        // An object that never closes, such as in a truncated file, ends the scan and keeps the
        // records already found.
        if (blockEnd < 0) break;

        string block = json.Substring(blockStart, blockEnd - blockStart + 1);
        var rec = ParseObjectBlock(block);
        // Blocks that fail ParseObjectBlock are skipped, not reported.
        if (rec != null) records.Add(rec);

        // The next search starts after this object, so ids nested in its user_strings cannot be
        // picked up twice.
        searchFrom = blockEnd + 1;
      }

      return records;
    }

    // String-state-aware forward walk from `fromPos` to find the matching
    // close brace. Returns -1 on no match.
    private static int FindObjectEnd(string json, int fromPos)
    {
      // Returns the index of the '}' that balances the '{' nearest before fromPos. String-state
      // tracking keeps braces inside quoted values from counting.
      int depth = 0;
      bool inString = false;
      bool escapeNext = false;
      // ParseObjects passes the id position, so this finds the same open brace that ParseObjects
      // found.
      int objStart = json.LastIndexOf('{', fromPos);
      if (objStart < 0) return -1;
      for (int i = objStart; i < json.Length; i++)
      {
        char c = json[i];
        // Escape handling matches ExtractBracedValue, so both walkers agree on where strings end.
        if (escapeNext) { escapeNext = false; continue; }
        if (c == '\\' && inString) { escapeNext = true; continue; }
        if (c == '"') { inString = !inString; continue; }
        if (inString) continue;
        if (c == '{') depth++;
        if (c == '}')
        {
          depth--;
          if (depth == 0) return i;
        }
      }
      return -1;
    }

    /// <summary>
    /// Builds an ObjectRecord from one block. A missing id returns null so the caller can skip that
    /// block.
    /// </summary>
    private static ObjectRecord ParseObjectBlock(string block)
    {
      // The first "id" in the block is the object's own id. parent_ids has a different key text,
      // so it does not match.
      string id = ExtractStringValue(block, "id");
      if (id == null) return null;

      // Any missing string fields stay null.
      var r = new ObjectRecord
      {
        Id = id,
        Type = ExtractStringValue(block, "type"),
        Layer = ExtractStringValue(block, "layer"),
        Name = ExtractStringValue(block, "name"),
        GeomHash = ExtractStringValue(block, "geom_hash"),
      };

      // A missing key passes null to each helper, and each helper returns null for null input.
      r.Bbox = ParseBbox(ExtractBracedValue(block, "bbox"));
      r.ParentIds = ParseStringArray(ExtractBracedValue(block, "parent_ids"));
      // ExtractBracedValue returns "null" for a null literal. ParseUserStrings then finds no
      // quotes and returns null.
      r.UserStrings = ParseUserStrings(ExtractBracedValue(block, "user_strings"));

      // ─── Effective attribute snapshots ──────────────
      // Each `*_source` enum tells the consumer where the resolved value
      // came from. Empty source = value sourced from the object itself
      // (either its own setting, or an older record).
      r.Color           = ExtractStringValue(block, "color");
      // These keys contain the earlier ones as suffixes, but the marker includes the opening
      // quote, so "color" does not match "plot_color".
      r.ColorSource     = ExtractStringValue(block, "color_source");
      r.MaterialSource  = ExtractStringValue(block, "material_source");
      r.LinetypeSource  = ExtractStringValue(block, "linetype_source");
      r.PlotWeightSource = ExtractStringValue(block, "plot_weight_source");
      r.PlotColor        = ExtractStringValue(block, "plot_color");
      r.PlotColorSource  = ExtractStringValue(block, "plot_color_source");

      // material_index is read even without material_source. A written -1 comes back as -1.
      string mi = ExtractRawValue(block, "material_index");
      if (!string.IsNullOrEmpty(mi) &&
          int.TryParse(mi, System.Globalization.NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int materialIdx))
        r.MaterialIndex = materialIdx;

      string lt = ExtractRawValue(block, "linetype_index");
      if (!string.IsNullOrEmpty(lt) &&
          int.TryParse(lt, System.Globalization.NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int linetypeIdx))
        r.LinetypeIndex = linetypeIdx;

      string pw = ExtractRawValue(block, "plot_weight");
      if (!string.IsNullOrEmpty(pw) &&
          double.TryParse(pw, System.Globalization.NumberStyles.Float,
                           CultureInfo.InvariantCulture, out double plotWeight))
        r.PlotWeight = plotWeight;

      // Only the literal true sets Locked. An absent key leaves the default.
      string lockRaw = ExtractRawValue(block, "locked");
      if (lockRaw == "true") r.Locked = true;

      string visRaw = ExtractRawValue(block, "visible");
      if (visRaw == "false") r.Visible = false;

      // An empty or absent groups value becomes null.
      r.Groups = ParseStringArray(ExtractBracedValue(block, "groups"));

      string lenRaw = ExtractRawValue(block, "length");
      if (!string.IsNullOrEmpty(lenRaw) &&
          double.TryParse(lenRaw, System.Globalization.NumberStyles.Float,
                           CultureInfo.InvariantCulture, out double length))
        r.Length = length;

      string areaRaw = ExtractRawValue(block, "area");
      if (!string.IsNullOrEmpty(areaRaw) &&
          double.TryParse(areaRaw, System.Globalization.NumberStyles.Float,
                           CultureInfo.InvariantCulture, out double area))
        r.Area = area;

      string volRaw = ExtractRawValue(block, "volume");
      if (!string.IsNullOrEmpty(volRaw) &&
          double.TryParse(volRaw, System.Globalization.NumberStyles.Float,
                           CultureInfo.InvariantCulture, out double volume))
        r.Volume = volume;

      // A null centroid or one that does not have exactly three numbers leaves Centroid null.
      string centroidRaw = ExtractBracedValue(block, "centroid");
      if (!string.IsNullOrEmpty(centroidRaw) && centroidRaw != "null")
        r.Centroid = ParseDoubleTriple(centroidRaw);

      // is_closed keeps three states: true, false, and null when absent.
      string closedRaw = ExtractRawValue(block, "is_closed");
      if (closedRaw == "true") r.IsClosed = true;
      else if (closedRaw == "false") r.IsClosed = false;
      // closedRaw == "null" leaves IsClosed null — sentinel preserved.

      if (ExtractRawValue(block, "is_planar") == "true") r.IsPlanar = true;
      // is_planar and is_periodic are written only when true, so their absence means false or
      // unknown.
      if (ExtractRawValue(block, "is_periodic") == "true") r.IsPeriodic = true;

      string degRaw = ExtractRawValue(block, "degree");
      if (!string.IsNullOrEmpty(degRaw) &&
          int.TryParse(degRaw, System.Globalization.NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int degree))
        r.Degree = degree;

      string fcRaw = ExtractRawValue(block, "face_count");
      if (!string.IsNullOrEmpty(fcRaw) &&
          int.TryParse(fcRaw, System.Globalization.NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int faceCount))
        r.FaceCount = faceCount;

      string ecRaw = ExtractRawValue(block, "edge_count");
      if (!string.IsNullOrEmpty(ecRaw) &&
          int.TryParse(ecRaw, System.Globalization.NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int edgeCount))
        r.EdgeCount = edgeCount;

      string vcRaw = ExtractRawValue(block, "vertex_count");
      if (!string.IsNullOrEmpty(vcRaw) &&
          int.TryParse(vcRaw, System.Globalization.NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int vertexCount))
        r.VertexCount = vertexCount;

      // An empty metrics_skipped list reads back as null.
      r.MetricsSkipped = ParseStringArray(ExtractBracedValue(block, "metrics_skipped"));

      return r;
    }

    /// <summary>
    /// Collects runs of number characters. For "[1.5, -2, 3e2]" this gives 1.5, -2 and 300.
    /// Anything other than exactly three numbers returns null.
    /// </summary>
    private static double[] ParseDoubleTriple(string raw)
    {
      try
      {
        var nums = new System.Collections.Generic.List<double>();
        var sb = new StringBuilder();
        foreach (char c in raw)
        {
          // Brackets, commas and spaces end the current number. Each run is parsed on its own.
          if (c == '-' || c == '.' || char.IsDigit(c) || c == 'E' || c == 'e' || c == '+')
            sb.Append(c);
          else if (sb.Length > 0)
          {
            // A run that does not parse, such as a lone "-", is skipped instead of aborting.
            if (double.TryParse(sb.ToString(), System.Globalization.NumberStyles.Float,
                                 CultureInfo.InvariantCulture, out double d)) nums.Add(d);
            sb.Clear();
          }
        }
        // The final run is flushed, in case the input ends without a separator.
        if (sb.Length > 0 && double.TryParse(sb.ToString(),
              System.Globalization.NumberStyles.Float,
              CultureInfo.InvariantCulture, out double last)) nums.Add(last);

        if (nums.Count == 3)
          return new[] { nums[0], nums[1], nums[2] };
      }
      catch { }
      return null;
    }

    /// <summary>
    /// The literal "null" contains no number characters, so it yields null.
    /// </summary>
    private static double[][] ParseBbox(string raw)
    {
      if (raw == null) return null;
      // Format: [[x1, y1, z1], [x2, y2, z2]]
      // Strip non-numeric chars, then split into 6 doubles.
      try
      {
        var nums = new System.Collections.Generic.List<double>();
        var sb = new StringBuilder();
        foreach (char c in raw)
        {
          if (c == '-' || c == '.' || char.IsDigit(c) || c == 'E' || c == 'e' || c == '+')
            sb.Append(c);
          else if (sb.Length > 0)
          {
            if (double.TryParse(sb.ToString(), System.Globalization.NumberStyles.Float,
                                 CultureInfo.InvariantCulture, out double d)) nums.Add(d);
            sb.Clear();
          }
        }
        if (sb.Length > 0 && double.TryParse(sb.ToString(),
              System.Globalization.NumberStyles.Float,
              CultureInfo.InvariantCulture, out double last)) nums.Add(last);

        // Takes the first six numbers as min and max corners. Fewer than six returns null.
        if (nums.Count >= 6)
          return new[] {
            new[] { nums[0], nums[1], nums[2] },
            new[] { nums[3], nums[4], nums[5] }
          };
      }
      catch { }
      return null;
    }

    /// <summary>
    /// Returns the unescaped quoted strings in order. An empty array returns null, not an empty
    /// list.
    /// </summary>
    private static System.Collections.Generic.List<string> ParseStringArray(string raw)
    {
      if (raw == null) return null;
      var list = new System.Collections.Generic.List<string>();
      // Walk through, extract string literals.
      int p = 0;
      while (p < raw.Length)
      {
        int qOpen = raw.IndexOf('"', p);
        if (qOpen < 0) break;
        // Escaped quotes inside an element do not end it.
        int qClose = FindClosingQuote(raw, qOpen + 1);
        if (qClose < 0) break;
        // Elements are unescaped, so "a\"b" reads back as a"b.
        list.Add(UnescapeJsonString(raw.Substring(qOpen + 1, qClose - qOpen - 1)));
        p = qClose + 1;
      }
      return list.Count > 0 ? list : null;
    }

    /// <summary>
    /// Reads a flat string-to-string object. Keys and values are unescaped. A
    /// repeated key keeps its last value, and an empty map returns null.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, string> ParseUserStrings(string raw)
    {
      if (raw == null) return null;
      var dict = new System.Collections.Generic.Dictionary<string, string>();
      // Format: {"key1": "val1", "key2": "val2"}
      // Walk: find next "key", next ": ", extract value.
      try
      {
        int p = 0;
        while (p < raw.Length)
        {
          int kOpen = raw.IndexOf('"', p);
          if (kOpen < 0) break;
          int kClose = FindClosingQuote(raw, kOpen + 1);
          if (kClose < 0) break;
          string key = UnescapeJsonString(raw.Substring(kOpen + 1, kClose - kOpen - 1));

          // The value must be a quoted string. A non-string value makes this pick up the next
          // key's quote and pair things wrongly.
          int vOpen = raw.IndexOf('"', kClose + 1);
          if (vOpen < 0) break;
          int vClose = FindClosingQuote(raw, vOpen + 1);
          if (vClose < 0) break;
          string val = raw.Substring(vOpen + 1, vClose - vOpen - 1);

          dict[key] = UnescapeJsonString(val);
          p = vClose + 1;
        }
      }
      catch { }
      return dict.Count > 0 ? dict : null;
    }

    /// <summary>
    /// Returns the index of the next quote that is not escaped, or -1. A backslash skips the
    /// following character.
    /// </summary>
    internal static int FindClosingQuote(string s, int from)
    {
      // Walk forward, skipping escaped quotes.
      for (int i = from; i < s.Length; i++)
      {
        if (s[i] == '\\') { i++; continue; }
        if (s[i] == '"') return i;
      }
      return -1;
    }

    internal static string UnescapeJsonString(string s)
    {
      if (s == null) return null;
      // Strings with no backslash are returned unchanged, with no allocation.
      if (s.IndexOf('\\') < 0) return s;

      var sb = new StringBuilder(s.Length);
      for (int i = 0; i < s.Length; i++)
      {
        // A lone backslash at the very end is copied as-is.
        if (s[i] == '\\' && i + 1 < s.Length)
        {
          i++;
          char c = s[i];
          switch (c)
          {
            case '"':  sb.Append('"'); break;
            case '\\': sb.Append('\\'); break;
            case 'n':  sb.Append('\n'); break;
            case 'r':  sb.Append('\r'); break;
            case 't':  sb.Append('\t'); break;
            case 'u':
              if (i + 4 < s.Length)
              {
                if (int.TryParse(s.Substring(i + 1, 4),
                  System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture,
                  out int code))
                {
                  sb.Append((char)code);
                  i += 4;
                }
              }
              break;
            // Other escaped characters, such as "\/", are copied without the backslash.
            default:   sb.Append(c); break;
          }
        }
        else
        {
          sb.Append(s[i]);
        }
      }
      return sb.ToString();
    }

    // Extract a scalar string value: "key": "value" → "value"
    private static string ExtractStringValue(string json, string key)
    {
      // Uses the first occurrence of the key in the outermost object (the text starts with its
      // '{'); keys in nested objects, such as user strings, and text inside strings are skipped.
      // The single space after the colon must match the writer's format. A null literal does not
      // match, since it has no opening quote, so the result is null.
      string marker = "\"" + key + "\": \"";
      int start = -1;
      int depth = 0;
      for (int i = 0; i < json.Length; i++)
      {
        char c = json[i];
        if (c == '{' || c == '[') depth++;
        else if (c == '}' || c == ']') depth--;
        else if (c == '"')
        {
          if (depth == 1 && string.CompareOrdinal(json, i, marker, 0, marker.Length) == 0) { start = i; break; }
          // Any other string is skipped whole, so braces inside it are not counted.
          i = FindClosingQuote(json, i + 1);
          if (i < 0) break;
        }
      }
      if (start < 0) return null;
      start += marker.Length;
      int end = FindClosingQuote(json, start);
      if (end < 0) return null;
      return UnescapeJsonString(json.Substring(start, end - start));
    }

    // Extract a nested brace/bracket value: "key": {... } or "key": [...] or "key": null
    private static string ExtractBracedValue(string json, string key)
    {
      // Matches the first occurrence of the key anywhere in the text, with one space after the
      // colon.
      string marker = "\"" + key + "\": ";
      int start = json.IndexOf(marker);
      if (start < 0) return null;
      start += marker.Length;

      // Skip whitespace.
      while (start < json.Length && json[start] == ' ') start++;
      if (start >= json.Length) return null;

      char opener = json[start];
      // Any value starting with 'n' is reported as the literal "null".
      if (opener == 'n') return "null";   // null literal
      // Scalars and strings return null, because this only handles objects and arrays.
      if (opener != '{' && opener != '[') return null;

      char closer = opener == '{' ? '}' : ']';
      int depth = 0;
      bool inString = false;
      bool escapeNext = false;
      for (int i = start; i < json.Length; i++)
      {
        char c = json[i];
        if (escapeNext) { escapeNext = false; continue; }
        if (c == '\\' && inString) { escapeNext = true; continue; }
        if (c == '"') { inString = !inString; continue; }
        if (inString) continue;

        // Only the opener's own bracket type is counted, which is enough because strings are
        // skipped.
        if (c == opener) depth++;
        if (c == closer)
        {
          depth--;
          // The result includes both the outer opening and closing characters.
          if (depth == 0) return json.Substring(start, i - start + 1);
        }
      }
      return null;
    }

    // Extract a raw scalar value: "key": <raw> until comma or closing brace
    private static string ExtractRawValue(string json, string key)
    {
      // Returns the trimmed text up to the first comma, newline or '}'. A quoted value keeps its
      // quotes, so callers compare it to unquoted literals like true.
      string marker = "\"" + key + "\": ";
      int start = json.IndexOf(marker);
      if (start < 0) return null;
      start += marker.Length;
      int end = start;
      // A value ending at '}' with no comma, as the last field of a single-line layer, is still
      // cut off correctly.
      while (end < json.Length && json[end] != ',' && json[end] != '\n' && json[end] != '}')
        end++;
      return json.Substring(start, end - start).Trim();
    }

    private static void TryCleanup(string tmpPath)
    {
      // Runs inside the failure path, so any error here is ignored.
      try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
    }
  }
}
