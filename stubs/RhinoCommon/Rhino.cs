// Stand-in for Rhino's SDK (RhinoCommon): the application and its documents, with what the host
// does to drive a plug-in (create, open, save and close a document; add, delete and copy objects).
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino
{
    /// <summary>
    /// Gives the version of the stub's own assembly, while Rhino's RhinoApp.Version gives the
    /// version of the running Rhino.
    /// </summary>
    public static class RhinoApp
    {
        public static Version Version => typeof(RhinoApp).Assembly.GetName().Version;

        // Rhino's command-line console is standard output here.
        public static void WriteLine(string message) => Console.Out.WriteLine(message);
    }

    /// <summary>
    /// Only six units, numbered 0 to 5. Rhino's UnitSystem has many more members and numbers them
    /// differently: Millimeters is 1 here and 2 in Rhino.
    /// </summary>
    public enum UnitSystem { None, Millimeters, Centimeters, Meters, Inches, Feet }

    public class DocumentEventArgs(RhinoDoc document) : EventArgs
    {
        public RhinoDoc Document { get; } = document;
    }

    public class DocumentOpenEventArgs(RhinoDoc document) : DocumentEventArgs(document);

    public class DocumentSaveEventArgs(RhinoDoc document, string fileName) : DocumentEventArgs(document)
    {
        public string FileName { get; } = fileName;
    }

    public sealed class RhinoDoc
    {
        static readonly List<RhinoDoc> OpenDocs = new();
        static int _nextSerial;

        public static event EventHandler<DocumentOpenEventArgs> BeginOpenDocument;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<DocumentEventArgs> CloseDocument;
        public static event EventHandler<DocumentSaveEventArgs> EndSaveDocument;
        public static event EventHandler<RhinoTransformObjectsEventArgs> BeforeTransformObjects;
        public static event EventHandler<RhinoAfterTransformObjectsEventArgs> AfterTransformObjects;

        RhinoDoc()
        {
            RuntimeSerialNumber = NextSerial();
            lock (OpenDocs) OpenDocs.Add(this);
        }

        internal static uint NextSerial() => (uint)Interlocked.Increment(ref _nextSerial);

        public string Path { get; private set; } = "";
        public uint RuntimeSerialNumber { get; }
        public string Notes { get; set; } = "";
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180;
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        public ObjectTable Objects { get; } = new();
        public LayerTable Layers { get; private set; } = new();
        public GroupTable Groups { get; private set; } = new();
        public StringTable Strings { get; private set; } = new();

        public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber)
        {
            lock (OpenDocs) return OpenDocs.Find(d => d.RuntimeSerialNumber == serialNumber);
        }

        public static RhinoDoc Create()
        {
            var doc = new RhinoDoc();
            doc.Layers.Add("Default");
            return doc;
        }

        // Opening reads the file, then adds each of its objects between the two open events.
        public static RhinoDoc Open(string path)
        {
            File3dm file = File3dm.Read(path);
            var doc = new RhinoDoc
            {
                Path = path,
                Notes = file.Notes.Notes,
                ModelAbsoluteTolerance = file.Settings.ModelAbsoluteTolerance,
                ModelAngleToleranceRadians = file.Settings.ModelAngleToleranceRadians,
                ModelUnitSystem = file.Settings.ModelUnitSystem,
                Layers = file.AllLayers,
                Groups = file.AllGroups,
                Strings = file.Strings,
            };
            BeginOpenDocument?.Invoke(doc, new DocumentOpenEventArgs(doc));
            foreach (File3dmObject o in file.Objects) doc.Add(new RhinoObject(doc, o.Id, o.Geometry, o.Attributes));
            EndOpenDocument?.Invoke(doc, new DocumentOpenEventArgs(doc));
            return doc;
        }

        public void Save(string path)
        {
            File3dm.Write(path, this);
            Path = path;
            EndSaveDocument?.Invoke(this, new DocumentSaveEventArgs(this, path));
        }

        public void Close()
        {
            CloseDocument?.Invoke(this, new DocumentEventArgs(this));
            lock (OpenDocs) OpenDocs.Remove(this);
        }

        public RhinoObject AddObject(GeometryBase geometry, ObjectAttributes attributes = null) =>
            Add(new RhinoObject(this, Guid.NewGuid(), geometry, attributes ?? new ObjectAttributes()));

        RhinoObject Add(RhinoObject obj)
        {
            Objects.Items.Add(obj);
            AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));
            return obj;
        }

        public void DeleteObject(RhinoObject obj)
        {
            if (Objects.Items.Remove(obj)) DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(obj));
        }

        // A copy-transform: each copy gets a duplicate of its source's geometry, moved, and of its
        // attributes, user strings included.
        public RhinoObject[] CopyObjects(RhinoObject[] sources, Vector3d move)
        {
            uint transformId = NextSerial();
            BeforeTransformObjects?.Invoke(this, new RhinoTransformObjectsEventArgs(true, sources, transformId));
            var copies = new RhinoObject[sources.Length];
            for (int i = 0; i < sources.Length; i++)
            {
                GeometryBase geometry = sources[i].Geometry.Duplicate();
                geometry.Translate(move);
                copies[i] = Add(new RhinoObject(this, Guid.NewGuid(), geometry, sources[i].Attributes.Duplicate()));
            }
            AfterTransformObjects?.Invoke(this, new RhinoAfterTransformObjectsEventArgs(transformId));
            return copies;
        }
    }
}
