using System;
using System.Collections.Generic;
using Rhino.DocObjects;

namespace Elephant
{
    /// <summary>
    /// Tracks geometric lineage for boolean and command operations.
    /// Wraps Rhino command events to detect cuts, unions, differences,
    /// and other operations, then stamps a parent attribute on child objects.
    /// </summary>
    public static class LineageTracker
    {
        // Key for the user string that stores parent IDs on new objects
        public const string ParentKey = "elephant_parent_ids";

        // Command depth tracker, handles nested commands
        private static int _commandDepth = 0;

        // Captured during the outermost command
        private static List<string>? _deletedIds;
        private static List<RhinoObject>? _addedObjects;

        /// <summary>
        /// Called when a Rhino command begins. If this is the outermost command,
        /// we start tracking deletes and adds.
        /// </summary>
        public static void OnCommandBegin(object? sender, Rhino.Commands.CommandEventArgs e)
        {
            // Only the outermost command's begin creates fresh lists. Deletes and adds from nested
            // commands go into the same lists and are stamped once, when the outer command ends.
            _commandDepth++;
            if (_commandDepth == 1)
            {
                _deletedIds = new List<string>();
                _addedObjects = new List<RhinoObject>();
            }
        }

        /// <summary>
        /// Called when a Rhino command ends. If this is the outermost command
        /// and lineage data was captured, apply the parent attribute to new objects.
        /// </summary>
        public static void OnCommandEnd(object? sender, Rhino.Commands.CommandEventArgs e)
        {
            // An end event with no matching begin would push the depth below zero, and from then
            // on nothing would be tracked until the count came back to 1.
            _commandDepth--;
            if (_commandDepth == 0)
            {
                if (_deletedIds != null && _addedObjects != null
                    && _deletedIds.Count > 0 && _addedObjects.Count > 0)
                {
                    StampLineage(_deletedIds, _addedObjects);
                }
                // The lists are cleared whether or not stamping happened, so nothing carries over
                // into the next command.
                _deletedIds = null;
                _addedObjects = null;
            }
        }

        /// <summary>
        /// Called for every RhinoDoc.DeleteRhinoObject. If we're inside a command,
        /// capture the deleted object's stable ID (from userstrings).
        /// </summary>
        public static void OnDeleteObject(object? sender, RhinoObjectEventArgs e)
        {
            if (_commandDepth <= 0 || _deletedIds == null) return;
            // Deleted objects with no stable id are ignored, so a command that deletes only such
            // objects stamps nothing.
            string? id = e.TheObject.Attributes.GetUserString(StableId.UserStringKey);
            if (!string.IsNullOrEmpty(id))
                _deletedIds.Add(id);
        }

        /// <summary>
        /// Called from ElephantPlugin.OnAddRhinoObject to record which objects
        /// were added during a command.
        /// </summary>
        public static void NotifyObjectAdded(RhinoObject obj)
        {
            if (_commandDepth <= 0 || _addedObjects == null) return;
            _addedObjects.Add(obj);
        }

        /// <summary>
        /// Stamp parent lineage on newly added objects.
        /// New objects that aren't the deleted ones get the full parent ID list.
        /// </summary>
        private static void StampLineage(
            List<string> parentIds,
            List<RhinoObject> children)
        {
            // Build a set of deleted IDs for fast lookup
            var deletedSet = new HashSet<string>(parentIds);

            // Build the parent string: comma-separated stable IDs from deleted objects
            string parentStr = string.Join(",", parentIds);

            // Every added child gets every deleted id. There is no pairing of particular parents
            // with particular children.
            foreach (var child in children)
            {
                // Skip if this child IS one of the deleted objects (e.g., re-added)
                string? childId = child.Attributes.GetUserString(StableId.UserStringKey);
                // Children whose stable id matches a deleted id are treated as the same object
                // re-added, and they do not get the parent list.
                if (!string.IsNullOrEmpty(childId) && deletedSet.Contains(childId))
                    continue;

                // An existing parent value on the child is overwritten, not extended.
                child.Attributes.SetUserString(ParentKey, parentStr);
                child.CommitChanges();
            }
        }
    }
}
