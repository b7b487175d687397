// Stand-in for Rhino's SDK (RhinoCommon): model files. The format is the stand-in's own: a binary
// stream of the document's settings, notes, strings, layers, groups and objects, in that order.
// Read takes back exactly what a save writes.
using System.Drawing;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino.FileIO
{
    public sealed class File3dmSettings
    {
        public double ModelAbsoluteTolerance { get; set; }
        public double ModelAngleToleranceRadians { get; set; }
        public UnitSystem ModelUnitSystem { get; set; }
    }

    public sealed class File3dmNotes
    {
        public string Notes { get; set; } = "";
    }

    public sealed class File3dmObject(Guid id, ObjectAttributes attributes, GeometryBase geometry)
    {
        public Guid Id { get; } = id;
        public ObjectAttributes Attributes { get; } = attributes;
        public GeometryBase Geometry { get; } = geometry;
    }

    public sealed class File3dm : IDisposable
    {
        public File3dmSettings Settings { get; } = new();
        public File3dmNotes Notes { get; } = new();
        public StringTable Strings { get; } = new();
        public LayerTable AllLayers { get; } = new();
        public GroupTable AllGroups { get; } = new();
        public List<File3dmObject> Objects { get; } = new();
        /// <summary>
        /// Dispose does nothing here, whereas RhinoCommon's File3dm frees its native model.
        /// </summary>
        public void Dispose() { }

        internal static void Write(string path, RhinoDoc doc)
        {
            using var w = new BinaryWriter(File.Create(path));
            w.Write(doc.ModelAbsoluteTolerance);
            w.Write(doc.ModelAngleToleranceRadians);
            w.Write((int)doc.ModelUnitSystem);
            w.Write(doc.Notes ?? "");
            w.Write(doc.Strings.Count);
            foreach (var kv in doc.Strings.Items) { w.Write(kv.Key); w.Write(kv.Value ?? ""); }
            w.Write(doc.Layers.Count);
            foreach (Layer l in doc.Layers.Items)
            {
                w.Write(l.Id.ToString()); w.Write(l.Name); w.Write(l.FullPath); w.Write(l.ParentLayerId.ToString());
                w.Write(l.Color.ToArgb()); w.Write(l.IsVisible); w.Write(l.IsLocked); w.Write(l.IsDeleted);
                w.Write(l.PlotWeight); w.Write(l.PlotColor.ToArgb()); w.Write(l.LinetypeIndex); w.Write(l.RenderMaterialIndex);
            }
            w.Write(doc.Groups.Count);
            foreach (Group g in doc.Groups.Items) w.Write(g.Name);
            w.Write(doc.Objects.Items.Count);
            foreach (RhinoObject o in doc.Objects.Items)
            {
                ObjectAttributes a = o.Attributes;
                w.Write(o.Id.ToString()); w.Write(a.Name ?? ""); w.Write(a.LayerIndex);
                w.Write((int)a.ColorSource); w.Write(a.ObjectColor.ToArgb());
                w.Write((int)a.MaterialSource); w.Write(a.MaterialIndex);
                w.Write((int)a.LinetypeSource); w.Write(a.LinetypeIndex);
                w.Write((int)a.PlotWeightSource); w.Write(a.PlotWeight);
                w.Write((int)a.PlotColorSource); w.Write(a.PlotColor.ToArgb());
                w.Write((int)a.Mode);
                int[] groups = a.GetGroupList() ?? [];
                w.Write(groups.Length);
                foreach (int g in groups) w.Write(g);
                var strings = a.GetUserStrings();
                w.Write(strings.Count);
                foreach (string key in strings.AllKeys) { w.Write(key); w.Write(strings[key] ?? ""); }
                o.Geometry.Write(w);
            }
        }

        /// <summary>
        /// A missing file makes File.OpenRead throw, and a file in any layout other than Write's
        /// makes the reader throw or misread. RhinoCommon's File3dm.Read returns null on error
        /// instead.
        /// </summary>
        public static File3dm Read(string path)
        {
            using var r = new BinaryReader(File.OpenRead(path));
            var f = new File3dm();
            f.Settings.ModelAbsoluteTolerance = r.ReadDouble();
            f.Settings.ModelAngleToleranceRadians = r.ReadDouble();
            f.Settings.ModelUnitSystem = (UnitSystem)r.ReadInt32();
            f.Notes.Notes = r.ReadString();
            for (int i = r.ReadInt32(); i > 0; i--) f.Strings.SetString(r.ReadString(), r.ReadString());
            for (int i = r.ReadInt32(); i > 0; i--)
                f.AllLayers.Items.Add(new Layer
                {
                    Id = Guid.Parse(r.ReadString()), Name = r.ReadString(), FullPath = r.ReadString(),
                    ParentLayerId = Guid.Parse(r.ReadString()), Color = Color.FromArgb(r.ReadInt32()),
                    IsVisible = r.ReadBoolean(), IsLocked = r.ReadBoolean(), IsDeleted = r.ReadBoolean(),
                    PlotWeight = r.ReadDouble(), PlotColor = Color.FromArgb(r.ReadInt32()),
                    LinetypeIndex = r.ReadInt32(), RenderMaterialIndex = r.ReadInt32(),
                });
            for (int i = r.ReadInt32(); i > 0; i--) f.AllGroups.Add(r.ReadString());
            for (int i = r.ReadInt32(); i > 0; i--)
            {
                Guid id = Guid.Parse(r.ReadString());
                var a = new ObjectAttributes
                {
                    Name = r.ReadString(), LayerIndex = r.ReadInt32(),
                    ColorSource = (ObjectColorSource)r.ReadInt32(), ObjectColor = Color.FromArgb(r.ReadInt32()),
                    MaterialSource = (ObjectMaterialSource)r.ReadInt32(), MaterialIndex = r.ReadInt32(),
                    LinetypeSource = (ObjectLinetypeSource)r.ReadInt32(), LinetypeIndex = r.ReadInt32(),
                    PlotWeightSource = (ObjectPlotWeightSource)r.ReadInt32(), PlotWeight = r.ReadDouble(),
                    PlotColorSource = (ObjectPlotColorSource)r.ReadInt32(), PlotColor = Color.FromArgb(r.ReadInt32()),
                    Mode = (ObjectMode)r.ReadInt32(),
                };
                for (int g = r.ReadInt32(); g > 0; g--) a.AddToGroup(r.ReadInt32());
                for (int s = r.ReadInt32(); s > 0; s--) a.SetUserString(r.ReadString(), r.ReadString());
                f.Objects.Add(new File3dmObject(id, a, GeometryBase.Read(r)));
            }
            return f;
        }
    }
}
