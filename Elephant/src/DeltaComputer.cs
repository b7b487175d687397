using System;
using System.Collections.Generic;
using System.Linq;

namespace Elephant
{
    // Net change since the prior snapshot: which ids were added or removed,
    // which fields changed on surviving ids, and which copies inherited a
    // parent id.
    public class DeltaRecord
    {
        /// <summary>
        /// Null when no previous snapshot is referenced.
        /// </summary>
        public string PreviousTimeUtc { get; set; }
        public List<string> Added { get; set; }
        public List<string> Removed { get; set; }
        public List<ModifiedEntry> Modified { get; set; }
        /// <summary>
        /// One entry per copied object; an entry may list several parent ids.
        /// </summary>
        public List<LineageEntry> Lineage { get; set; }
        // Layer changes since the prior snapshot.
        public List<string> LayersAdded { get; set; }
        public List<string> LayersRemoved { get; set; }
        /// <summary>
        /// The fields of each entry name the layer properties that changed.
        /// </summary>
        public List<ModifiedEntry> LayersModified { get; set; }
    }

    public class ModifiedEntry
    {
        public string Id { get; set; }
        public List<string> Fields { get; set; }
    }

    public class LineageEntry
    {
        public string Id { get; set; }
        public List<string> ParentIds { get; set; }
    }

    /// <summary>
    /// Computes a DeltaRecord from two SnapshotData instances.
    ///
    /// Uses UUID-based identity (id field), and adds layers_added/removed/modified.
    ///
    /// Schema-aware field diffing.
    /// Soft-bump rule: a field becomes diff-eligible on a transition pair
    /// only when both snapshots are at ≥ the schema version where the field
    /// was added. An older snapshot lacks the fields added after it, so
    /// diffing them would report spurious changes. Filter is a
    /// no-op for v5↔v5 transitions where the gated field set is empty.
    /// </summary>
    public static class DeltaComputer
    {
        /// <summary>
        /// Field → first-added-in-schema version. Fields
        /// not in this table are treated as v1 ("present since start"). The
        /// table predates this addition; v1 fields are NOT added to it
        /// retroactively (no semantic change from defaulting).
        /// </summary>
        static readonly Dictionary<string, int> FieldAddedInSchema =
            new Dictionary<string, int>(StringComparer.Ordinal)
            {
                { "type",                   1 },
                { "layer",                  1 },
                { "name",                   1 },
                { "geom_hash",              1 },
                { "bbox",                   1 },
                { "user_strings",           1 },
                { "color",                  4 },
                { "material",               4 },
                { "linetype",               4 },
                { "plot_weight",            4 },
                { "plot_color",             4 },
                { "locked",                 4 },
                { "visible",                4 },
                { "groups",                 4 },
                { "layers",                 5 },
                { "length",                 6 },
                { "area",                   6 },
                { "volume",                 6 },
                { "centroid",               6 },
                { "is_closed",              6 },
                { "is_planar",              6 },
                { "is_periodic",            6 },
                { "degree",                 6 },
                { "face_count",             6 },
                { "edge_count",             6 },
                { "vertex_count",           6 }
            };

        /// <summary>
        /// Test hook: a read-only view of the first-added-schema table, to
        /// verify (1) defaulting, (2) gating truth table, (3) one-directional rule.
        /// </summary>
        internal static IReadOnlyDictionary<string, int> SchemaTable => FieldAddedInSchema;

        /// <summary>
        /// Returns true if both endpoints are at ≥ the schema version at
        /// which the field was added — i.e. the diff is meaningful for the
        /// pair. This is the soft-bump rule.
        /// </summary>
        internal static bool BothTrack(string field, int oldSchema, int newSchema)
        {
            // Fields missing from the table count as present since schema 1, so they are always
            // compared. For example, "color" was added in 4: a 4→5 pair compares it, but a 3→5
            // pair does not.
            int addedIn = FieldAddedInSchema.TryGetValue(field, out int v) ? v : 1;
            return oldSchema >= addedIn && newSchema >= addedIn;
        }

        /// <summary>
        /// Compute added / removed / modified between two snapshots.
        /// Identity is the UUID `id` field.
        /// Ordering: added sorted, removed sorted, modified sorted by id —
        /// keeps committed delta JSON byte-stable across runs.
        /// </summary>
        public static DeltaRecord Compute(SnapshotData oldSnap, SnapshotData newSnap)
        {
            // Both schema versions are passed to every field check, so a field is diffed only when
            // both snapshots record it.
            int oldSchema = oldSnap.SchemaVersion;
            int newSchema = newSnap.SchemaVersion;

            double tolAbs = Math.Max(
                oldSnap.ToleranceAbs ?? 0.0,
                newSnap.ToleranceAbs ?? 0.0
            );
            // Uses the larger of the two snapshot tolerances, so 0.01 and 0.001 give 0.01. If
            // neither snapshot has a positive tolerance, 1e-3 is used so the measurement checks
            // still have a nonzero band.
            if (tolAbs <= 0) tolAbs = 1e-3;

            var oldIds = new Dictionary<string, ObjectRecord>();
            foreach (var o in oldSnap.Objects ?? new List<ObjectRecord>())
            {
                // If two records share an id, the later one wins, so each id appears once in the
                // delta.
                oldIds[o.Id] = o;
            }
            var newIds = new Dictionary<string, ObjectRecord>();
            foreach (var o in newSnap.Objects ?? new List<ObjectRecord>())
            {
                newIds[o.Id] = o;
            }

            var added   = new List<string>();
            var removed = new List<string>();
            var modified = new List<ModifiedEntry>();

            // Added: id in new but not old
            foreach (var id in newIds.Keys)
            {
                // Ids present in both snapshots go on to a field diff. Only ids that have at least
                // one changed field are listed.
                if (!oldIds.ContainsKey(id))
                {
                    added.Add(id);
                    continue;
                }

                var diffFields = DiffFields(
                    oldIds[id], newIds[id],
                    oldSchema, newSchema, tolAbs
                );
                if (diffFields.Count > 0)
                {
                    modified.Add(new ModifiedEntry
                    {
                        Id     = id,
                        Fields = diffFields
                    });
                }
            }
            // Removed: id in old but not new
            foreach (var id in oldIds.Keys)
            {
                // Ids that exist only in the old snapshot are reported as removed.
                if (!newIds.ContainsKey(id)) removed.Add(id);
            }

            added.Sort(StringComparer.Ordinal);
            removed.Sort(StringComparer.Ordinal);
            // Ordinal comparison keeps the order independent of the current culture.
            modified.Sort((a, b) => string.Compare(
                a.Id, b.Id, StringComparison.Ordinal));

            // Lineage — for each added object, find PARENT_IDS
            // values that match objects in the `removed` set (i.e. the
            // original parents that are about to disappear, having been
            // consumed by a boolean op or replaced). Emit one
            // lineage edge per (added_id, parent_id) pair.
            var removedSet = new HashSet<string>(removed);
            var lineage = new List<LineageEntry>();
            foreach (var addedId in added)
            {
                var newObj = newIds[addedId];
                if (newObj.ParentIds == null || newObj.ParentIds.Count == 0) continue;
                // Only parents that were removed in this same delta are kept. One removed parent
                // may appear under several added objects.
                var parents = newObj.ParentIds.Where(p => removedSet.Contains(p)).ToList();
                if (parents.Count == 0) continue;
                // Parents are sorted so that each lineage entry has a stable order.
                parents.Sort(StringComparer.Ordinal);
                lineage.Add(new LineageEntry
                {
                    Id        = addedId,
                    ParentIds = parents
                });
            }

            var result = new DeltaRecord
            {
                PreviousTimeUtc = oldSnap.SnapshotTimeUtc,
                Added           = added,
                Removed         = removed,
                Modified        = modified,
                Lineage         = lineage.Count > 0 ? lineage : null
            };

            // Layers diff, gated on schema bump (layers were added in
            // schema 5, so any v4→v5 PAIR would otherwise fire the ungated
            // diff and report every layer as added).
            if (BothTrack("layers", oldSchema, newSchema))
            {
                // When the gate fails, the layer lists on result are never assigned here.
                ComputeLayerDelta(oldSnap, newSnap, result);
            }

            return result;
        }

        /// <summary>
        /// Compute layer-level added / removed / modified, keyed by
        /// stable layer UUID. Sorted by id for byte-stable delta JSON.
        /// </summary>
        static void ComputeLayerDelta(SnapshotData oldSnap, SnapshotData newSnap, DeltaRecord result)
        {
            var oldIds = new Dictionary<string, LayerRecord>();
            foreach (var l in oldSnap.Layers ?? new List<LayerRecord>())
            {
                // Layers with a null or empty Id are skipped and never appear in any layer list.
                if (!string.IsNullOrEmpty(l.Id)) oldIds[l.Id] = l;
            }
            var newIds = new Dictionary<string, LayerRecord>();
            foreach (var l in newSnap.Layers ?? new List<LayerRecord>())
            {
                if (!string.IsNullOrEmpty(l.Id)) newIds[l.Id] = l;
            }

            var added   = new List<string>();
            var removed = new List<string>();
            var modified = new List<ModifiedEntry>();

            foreach (var id in newIds.Keys)
            {
                if (!oldIds.ContainsKey(id))
                {
                    added.Add(id);
                }
                else
                {
                    var diffFields = DiffLayerFields(oldIds[id], newIds[id]);
                    if (diffFields.Count > 0)
                    {
                        modified.Add(new ModifiedEntry { Id = id, Fields = diffFields });
                    }
                }
            }
            // Layer removal uses the same id-only rule as objects.
            foreach (var id in oldIds.Keys)
            {
                if (!newIds.ContainsKey(id)) removed.Add(id);
            }

            added.Sort(StringComparer.Ordinal);
            removed.Sort(StringComparer.Ordinal);
            // Sorting matches the object lists, so the layer output is ordered the same way.
            modified.Sort((a, b) => string.Compare(a.Id, b.Id, StringComparison.Ordinal));

            result.LayersAdded   = added;
            result.LayersRemoved = removed;
            result.LayersModified = modified;
        }

        static List<string> DiffLayerFields(LayerRecord old, LayerRecord cur)
        {
            var changed = new List<string>();
            // Layer fields are not gated by schema version, because the whole layer diff is gated
            // by the caller.
            if (NeqStr(old.Name, cur.Name))                                           changed.Add("name");
            if (NeqStr(old.Color, cur.Color))                                         changed.Add("color");
            // A null Visible counts as visible, so only an explicit false means hidden. Null
            // versus true is not a change.
            bool oldV = old.Visible == false, newV = cur.Visible == false;
            if (oldV != newV)                                                         changed.Add("visible");
            // A null Locked counts as unlocked, so null versus false is not a change.
            if ((old.Locked ?? false) != (cur.Locked ?? false))                        changed.Add("locked");
            if (NeqStr(old.ParentId, cur.ParentId))                                   changed.Add("parent_id");
            // Plot weight is compared exactly, without the measurement tolerance.
            if (NeqDouble(old.PlotWeight, cur.PlotWeight))                            changed.Add("plot_weight");
            if (NeqStr(old.PlotColor, cur.PlotColor))                                 changed.Add("plot_color");
            if (NeqInt(old.LinetypeIndex, cur.LinetypeIndex))                          changed.Add("linetype_index");
            if (NeqInt(old.MaterialIndex, cur.MaterialIndex))                          changed.Add("material_index");
            return changed;
        }

        /// <summary>
        /// Compares two object records with the same id field by field.
        /// Each diff records only fields that actually changed.
        ///
        /// Each comparison is wrapped in a BothTrack gate. When old or new snapshot is at a schema
        /// version < the field's `field_added_in_schema`, the diff is
        /// no-op for that field — the data simply isn't there to diff.
        /// </summary>
        static List<string> DiffFields(ObjectRecord old, ObjectRecord cur,
                                        int oldSchema, int newSchema,
                                        double tol)
        {
            // Field names are added in a fixed order, so each entry's list is stable from run to
            // run.
            var changed = new List<string>();

            // v1 fields
            if (BothTrack("type", oldSchema, newSchema)
                && NeqStr(old.Type, cur.Type))                                        changed.Add("type");
            if (BothTrack("layer", oldSchema, newSchema)
                && NeqStr(old.Layer, cur.Layer))                                      changed.Add("layer");
            if (BothTrack("name", oldSchema, newSchema)
                && NeqStr(old.Name, cur.Name))                                        changed.Add("name");

            // The geomChanged gate is computed once, ahead of the measurements.
            bool geomChanged = NeqStr(old.GeomHash, cur.GeomHash);

            // geomChanged is computed even when geom_hash itself is not compared for this pair,
            // because the measurement checks below depend on it.
            if (BothTrack("geom_hash", oldSchema, newSchema) && geomChanged)          changed.Add("geom_hash");
            if (BothTrack("bbox", oldSchema, newSchema)
                && BboxString(old.Bbox) != BboxString(cur.Bbox))                      changed.Add("bbox");
            if (BothTrack("user_strings", oldSchema, newSchema)
                && UserStrString(old.UserStrings) != UserStrString(cur.UserStrings))  changed.Add("user_strings");

            // v4 fields. Deterministic-source fields are gated on the field's
            // own table row; source companions ride along (conditional).
            // When a deterministic field doesn't BothTrack but its
            // source companion changed, the field is NOT added to `changed`.
            if (BothTrack("color", oldSchema, newSchema))
            {
                // A change in the source field alone still reports "color", under the same field
                // name. The other v4 source pairs below follow the same rule.
                if (NeqStr(old.Color, cur.Color)
                    || NeqStr(old.ColorSource, cur.ColorSource))                       changed.Add("color");
            }
            if (BothTrack("material", oldSchema, newSchema))
            {
                if (NeqInt(old.MaterialIndex, cur.MaterialIndex)
                    || NeqStr(old.MaterialSource, cur.MaterialSource))                 changed.Add("material");
            }
            if (BothTrack("linetype", oldSchema, newSchema))
            {
                if (NeqInt(old.LinetypeIndex, cur.LinetypeIndex)
                    || NeqStr(old.LinetypeSource, cur.LinetypeSource))                 changed.Add("linetype");
            }
            if (BothTrack("plot_weight", oldSchema, newSchema))
            {
                if (NeqDouble(old.PlotWeight, cur.PlotWeight)
                    || NeqStr(old.PlotWeightSource, cur.PlotWeightSource))             changed.Add("plot_weight");
            }
            if (BothTrack("plot_color", oldSchema, newSchema))
            {
                if (NeqStr(old.PlotColor, cur.PlotColor)
                    || NeqStr(old.PlotColorSource, cur.PlotColorSource))               changed.Add("plot_color");
            }
            if (BothTrack("locked", oldSchema, newSchema)
                && (old.Locked ?? false) != (cur.Locked ?? false))                     changed.Add("locked");
            if (BothTrack("visible", oldSchema, newSchema)
                && (old.Visible == false) != (cur.Visible == false))                   changed.Add("visible");
            if (BothTrack("groups", oldSchema, newSchema)
                && GroupsString(old.Groups) != GroupsString(cur.Groups))               changed.Add("groups");

            // Geometric measurements (schema 6):
            // gated on the field's own table row AND geom_hash changed
            // (gate computed above).
            if (BothTrack("length", oldSchema, newSchema)
                && geomChanged && NeqDoubleEps(old.Length, cur.Length, tol))           changed.Add("length");
            // Tolerance is scaled to the unit's dimension. With tol = 0.01, area uses 0.0001 and
            // volume uses 0.000001, so each band matches its units.
            if (BothTrack("area", oldSchema, newSchema)
                && geomChanged && NeqDoubleEps(old.Area, cur.Area, tol * tol))         changed.Add("area");
            if (BothTrack("volume", oldSchema, newSchema)
                && geomChanged && NeqDoubleEps(old.Volume, cur.Volume, tol * tol * tol)) changed.Add("volume");
            if (BothTrack("centroid", oldSchema, newSchema)
                && geomChanged && NeqCentroidEps(old.Centroid, cur.Centroid, tol))      changed.Add("centroid");
            // Unlike length, area, volume and centroid, these flags and counts are compared
            // whether or not geom_hash changed.
            if (BothTrack("is_closed", oldSchema, newSchema)
                && (old.IsClosed ?? false) != (cur.IsClosed ?? false))                 changed.Add("is_closed");
            if (BothTrack("is_planar", oldSchema, newSchema)
                && (old.IsPlanar ?? false) != (cur.IsPlanar ?? false))                 changed.Add("is_planar");
            if (BothTrack("is_periodic", oldSchema, newSchema)
                && (old.IsPeriodic ?? false) != (cur.IsPeriodic ?? false))             changed.Add("is_periodic");
            if (BothTrack("degree", oldSchema, newSchema) && NeqInt(old.Degree, cur.Degree))
                                                                                       changed.Add("degree");
            if (BothTrack("face_count", oldSchema, newSchema) && NeqInt(old.FaceCount, cur.FaceCount))
                                                                                       changed.Add("face_count");
            if (BothTrack("edge_count", oldSchema, newSchema) && NeqInt(old.EdgeCount, cur.EdgeCount))
                                                                                       changed.Add("edge_count");
            if (BothTrack("vertex_count", oldSchema, newSchema) && NeqInt(old.VertexCount, cur.VertexCount))
                                                                                       changed.Add("vertex_count");

            return changed;
        }

        // ---------------------------------------------------------------
        // Comparison helpers (each accounts for null semantics)
        // ---------------------------------------------------------------

        static bool NeqStr(string a, string b)
        {
            // Null and empty string are treated as the same value.
            return (a ?? "") != (b ?? "");
        }

        static bool NeqInt(int? a, int? b)
        {
            // Null becomes int.MinValue, so two nulls compare equal and null versus any other
            // value compares unequal.
            return (a ?? int.MinValue) != (b ?? int.MinValue);
        }

        static bool NeqDouble(double? a, double? b)
        {
            if (a == null && b == null) return false;
            if (a == null || b == null) return true;
            // This is an exact comparison with no tolerance, unlike NeqDoubleEps.
            return a.Value != b.Value;
        }

        // Epsilon-tolerant double comparison for geometric
        // measurements. CAD computes Length/Area/Volume non-deterministically;
        // use the absolute tolerance to keep spurious "changed" entries out.
        static bool NeqDoubleEps(double? a, double? b, double eps)
        {
            if (a == null && b == null) return false;
            if (a == null || b == null) return true;
            // The difference must exceed eps to count, so a difference exactly equal to eps is not
            // a change.
            return Math.Abs(a.Value - b.Value) > eps;
        }

        static bool NeqCentroidEps(double[] a, double[] b, double eps)
        {
            if (a == null && b == null) return false;
            if (a == null || b == null) return true;
            // A centroid that does not have exactly three components is always reported as
            // changed.
            if (a.Length != 3 || b.Length != 3) return true;
            for (int i = 0; i < 3; i++)
                if (Math.Abs(a[i] - b[i]) > eps) return true;
            return false;
        }

        static string GroupsString(List<string> g)
        {
            // Null and empty group lists are equal. Group order is kept, so the same groups in a
            // different order count as a change.
            if (g == null || g.Count == 0) return "";
            return string.Join("|", g);
        }

        static string BboxString(double[][] b)
        {
            if (b == null) return "";
            // The box is compared as its first two corner arrays joined into text, so values must
            // match exactly.
            return string.Join(",", b[0]) + "|" + string.Join(",", b[1]);
        }

        static string UserStrString(Dictionary<string, string> u)
        {
            if (u == null || u.Count == 0) return "";
            // Keys are sorted ordinally so that dictionary enumeration order never affects
            // equality. Null and empty maps are equal.
            var keys = new List<string>(u.Keys);
            keys.Sort(StringComparer.Ordinal);
            return string.Join("|", keys.Select(k => k + "=" + u[k]));
        }
    }
}
