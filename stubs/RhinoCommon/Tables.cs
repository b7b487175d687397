// Stand-in for Rhino's SDK (RhinoCommon): a document's tables of objects, layers, groups and strings.
namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable
    {
        internal readonly List<RhinoObject> Items = new();

        // Normal, locked and hidden objects are listed as the settings ask, by each object's mode.
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
            Items.Where(o => o.Attributes.Mode switch
            {
                ObjectMode.Hidden => settings.HiddenObjects,
                ObjectMode.Locked => settings.LockedObjects,
                _ => settings.NormalObjects,
            }).ToList();
    }

    public sealed class LayerTable
    {
        internal readonly List<Layer> Items = new();

        public int Count => Items.Count;
        public Layer this[int index] => Items[index];
        public Layer FindIndex(int index) => index >= 0 && index < Items.Count ? Items[index] : null;

        /// <summary>
        /// A duplicate name is added like any other here. Rhino's LayerTable refuses a name already
        /// in use under the same parent and returns -1.
        /// </summary>
        public int Add(string name, Guid parentLayerId = default)
        {
            Layer parent = Items.Find(l => l.Id == parentLayerId);
            Items.Add(new Layer
            {
                Name = name,
                ParentLayerId = parentLayerId,
                FullPath = parent == null ? name : parent.FullPath + "::" + name,
            });
            return Items.Count - 1;
        }
    }

    public sealed class GroupTable
    {
        internal readonly List<Group> Items = new();

        public int Count => Items.Count;
        public string GroupName(int index) => FindIndex(index)?.Name;
        public Group FindIndex(int index) => index >= 0 && index < Items.Count ? Items[index] : null;

        public int Add(string name)
        {
            Items.Add(new Group { Name = name });
            return Items.Count - 1;
        }
    }

    public sealed class StringTable
    {
        internal readonly List<KeyValuePair<string, string>> Items = new();

        public int Count => Items.Count;
        public string GetKey(int index) => Items[index].Key;
        public string GetValue(int index) => Items[index].Value;

        public void SetString(string key, string value)
        {
            Items.RemoveAll(kv => kv.Key == key);
            Items.Add(new KeyValuePair<string, string>(key, value));
        }
    }
}
