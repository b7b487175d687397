using System.Collections.Generic;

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
}
