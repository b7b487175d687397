using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;

namespace Elephant
{
    /// <summary>
    /// Links copies made by a copy-transform to the objects they came from. It matches Before and
    /// After events by their transform event id.
    /// </summary>
    internal static class CopyTracker
    {
        // Pending copies keyed by transform id. Populated in BeforeTransformObjects
        // when ObjectsWillBeCopied. Cleared after the AfterTransform event has
        // fixed up the lineage for the new copies.
        private class PendingCopy
        {
            public uint DocSerial;
            public List<(string ParentId, uint ParentSerial)> Sources;
        }

        private static readonly Dictionary<uint, PendingCopy> _pending =
            new Dictionary<uint, PendingCopy>();

        // BeforeTransformObjects: cache source IDs by transform id. The new
        // copies don't exist yet at this point (we're firing BEFORE the
        // transform applies), so this just remembers which originals to
        // attribute.
        public static void OnBeforeTransformObjects(object sender, RhinoTransformObjectsEventArgs e)
        {
            if (!e.ObjectsWillBeCopied) return;
            RhinoDoc doc = sender as RhinoDoc;
            if (doc == null) return;

            var sources = new List<(string, uint)>();
            foreach (RhinoObject obj in e.Objects)
            {
                if (obj == null) continue;
                string pid = obj.Attributes.GetUserString(StableId.UserStringKey);
                if (string.IsNullOrEmpty(pid)) continue;
                sources.Add((pid, obj.RuntimeSerialNumber));
            }
            // Nothing is recorded when no source carries a stable id, so the After handler returns
            // early.
            if (sources.Count == 0) return;

            _pending[e.TransformEventId] = new PendingCopy
            {
                DocSerial = doc.RuntimeSerialNumber,
                Sources = sources
            };
        }

        // AfterTransformObjects: find objects whose stable_id matches a recorded
        // source id but whose serial differs from the source's. Stamp the
        // parent lineage, assign a fresh stable_id, commit.
        public static void OnAfterTransformObjects(object sender, RhinoAfterTransformObjectsEventArgs e)
        {
            // The entry is removed before any other check, so it is consumed even when the
            // document is gone.
            if (!_pending.TryGetValue(e.TransformEventId, out PendingCopy pending)) return;
            _pending.Remove(e.TransformEventId);

            // Looked up again by serial rather than holding a reference to the document.
            RhinoDoc doc = RhinoDoc.FromRuntimeSerialNumber(pending.DocSerial);
            if (doc == null) return;

            var sourceIdSet = new HashSet<string>(StringComparer.Ordinal);
            foreach (var s in pending.Sources) sourceIdSet.Add(s.ParentId);

            // Find all live objects whose stable_id matches a source id. A copy
            // carries the same stable_id as its original.
            var newByParent = new Dictionary<string, List<RhinoObject>>(StringComparer.Ordinal);
            // Hidden and locked objects are included too, so copies of those are also relinked.
            var settings = new ObjectEnumeratorSettings
            {
                HiddenObjects = true,
                NormalObjects = true,
                LockedObjects = true,
                IncludeLights = true
            };
            foreach (RhinoObject obj in doc.Objects.GetObjectList(settings))
            {
                string pid = obj.Attributes.GetUserString(StableId.UserStringKey);
                if (string.IsNullOrEmpty(pid)) continue;
                if (!sourceIdSet.Contains(pid)) continue;
                if (!newByParent.TryGetValue(pid, out List<RhinoObject> bucket))
                    newByParent[pid] = bucket = new List<RhinoObject>();
                bucket.Add(obj);
            }

            int stamped = 0;
            foreach (var src in pending.Sources)
            {
                string parentId = src.ParentId;
                uint srcSerial = src.ParentSerial;
                if (!newByParent.TryGetValue(parentId, out List<RhinoObject> candidates)) continue;
                foreach (RhinoObject child in candidates)
                {
                    // Skip the original (same serial as the source).
                    if (child.RuntimeSerialNumber == srcSerial) continue;

                    StableId.StampParentLineage(child, parentId);
                    // Fresh stable_id so the child's lineage is independent of its
                    // parent's. The parent's stable_id stays unchanged.
                    string fresh = Guid.NewGuid().ToString();
                    // After this the copy no longer matches the parent id, so a later copy event
                    // will not stamp it again.
                    child.Attributes.SetUserString(StableId.UserStringKey, fresh);
                    child.CommitChanges();
                    stamped++;
                }
            }

            // Runs only when at least one child changed, which avoids invalidating the document
            // for nothing.
            if (stamped > 0) StableId.InvalidateDoc(doc);
        }

        // Avoid leaking _pending entries for a document that closes between
        // Before and After.
        public static void OnCloseDocument(object sender, DocumentEventArgs e)
        {
            if (e.Document == null) return;
            uint docSn = e.Document.RuntimeSerialNumber;
            var stale = new List<uint>();
            // Keys are collected first because the dictionary cannot be changed while it is being
            // enumerated.
            foreach (var kv in _pending)
                if (kv.Value.DocSerial == docSn) stale.Add(kv.Key);
            foreach (uint k in stale) _pending.Remove(k);
        }
    }
}
