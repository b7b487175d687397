using System;
using System.Collections.Generic;
using Rhino;
using Rhino.DocObjects;

namespace Elephant
{
    /// <summary>
    /// The elephant_stable_id user string that follows an object across saves, with a
    /// per-document cache of the ids already read.
    /// </summary>
    public static class StableId
    {
        public const string UserStringKey = "elephant_stable_id";

        // Keyed by document serial number, then by object id.
        static readonly Dictionary<uint, Dictionary<Guid, string>> _cache =
            new Dictionary<uint, Dictionary<Guid, string>>();

        /// <summary>
        /// Returns the object's stable id, stamping a new GUID only when it has none, so a copy
        /// keeps its source's id until CopyTracker re-stamps it.
        /// </summary>
        public static string GetOrCreate(RhinoObject obj)
        {
            string id = obj.Attributes.GetUserString(UserStringKey);
            if (!string.IsNullOrEmpty(id)) return id;
            id = Guid.NewGuid().ToString();
            obj.Attributes.SetUserString(UserStringKey, id);
            obj.CommitChanges();
            return id;
        }

        /// <summary>
        /// The cached id, else the user string, else the object's Guid as text; never null.
        /// </summary>
        public static string GetWithFallback(RhinoObject obj)
        {
            lock (_cache)
            {
                if (!_cache.TryGetValue(obj.Document.RuntimeSerialNumber, out var ids))
                    _cache[obj.Document.RuntimeSerialNumber] = ids = new Dictionary<Guid, string>();
                if (ids.TryGetValue(obj.Id, out string cached)) return cached;
                string id = obj.Attributes.GetUserString(UserStringKey);
                if (string.IsNullOrEmpty(id)) id = obj.Id.ToString();
                ids[obj.Id] = id;
                return id;
            }
        }

        /// <summary>
        /// Writes the parent id to the child's lineage user string; the caller commits.
        /// </summary>
        public static void StampParentLineage(RhinoObject child, string parentId)
        {
            child.Attributes.SetUserString(LineageTracker.ParentKey, parentId);
        }

        public static void InvalidateDoc(RhinoDoc doc)
        {
            lock (_cache) _cache.Remove(doc.RuntimeSerialNumber);
        }

        public static void OnDeleteRhinoObject(object sender, RhinoObjectEventArgs e)
        {
            lock (_cache)
            {
                if (_cache.TryGetValue(e.TheObject.Document.RuntimeSerialNumber, out var ids))
                    ids.Remove(e.TheObject.Id);
            }
        }

        public static void OnCloseDocument(object sender, DocumentEventArgs e)
        {
            if (e.Document != null) InvalidateDoc(e.Document);
        }
    }
}
