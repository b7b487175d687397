// Stand-in for Rhino's SDK (RhinoCommon): document objects, their attributes, layers and groups.
using System.Collections.Specialized;
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    /// <summary>
    /// RhinoCommon's ObjectType is a flags enum with bit values (Point 1, Curve 4, Surface 8, Brep
    /// 16, Mesh 32). Here the members count up from zero, so they cannot be combined as flags and
    /// their numbers differ.
    /// </summary>
    public enum ObjectType { None, Point, Curve, Surface, Brep, Mesh, Light, ClipPlane, Extrusion }
    /// <summary>
    /// RhinoCommon's ObjectMode also has InstanceDefinitionObject; this stub has only the first
    /// three members.
    /// </summary>
    public enum ObjectMode { Normal, Hidden, Locked }
    public enum ObjectColorSource { ColorFromLayer, ColorFromObject, ColorFromMaterial, ColorFromParent }
    public enum ObjectMaterialSource { MaterialFromLayer, MaterialFromObject, MaterialFromParent }
    public enum ObjectLinetypeSource { LinetypeFromLayer, LinetypeFromObject, LinetypeFromParent }
    public enum ObjectPlotWeightSource { PlotWeightFromLayer, PlotWeightFromObject, PlotWeightFromParent }
    public enum ObjectPlotColorSource { PlotColorFromLayer, PlotColorFromObject, PlotColorFromDisplay, PlotColorFromParent }

    /// <summary>
    /// RhinoCommon has a separate class for each kind of geometry, such as BrepObject and
    /// CurveObject. This stub uses one sealed class for every object.
    /// </summary>
    public sealed class RhinoObject
    {
        internal RhinoObject(RhinoDoc document, Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = document;
            Id = id;
            Geometry = geometry;
            Attributes = attributes;
            RuntimeSerialNumber = RhinoDoc.NextSerial();
        }

        public RhinoDoc Document { get; }
        public Guid Id { get; }
        public ObjectAttributes Attributes { get; }
        public GeometryBase Geometry { get; }
        public ObjectType ObjectType => Geometry.ObjectType;
        public uint RuntimeSerialNumber { get; }

        // The attributes are live, so changes to them already stand; nothing more to commit.
        public bool CommitChanges() => true;
    }

    public sealed class ObjectAttributes
    {
        NameValueCollection _userStrings = new();
        List<int> _groups = new();

        public string Name { get; set; } = "";
        public int LayerIndex { get; set; }
        public ObjectColorSource ColorSource { get; set; }
        public Color ObjectColor { get; set; } = Color.Black;
        public ObjectMaterialSource MaterialSource { get; set; }
        public int MaterialIndex { get; set; } = -1;
        public ObjectLinetypeSource LinetypeSource { get; set; }
        public int LinetypeIndex { get; set; } = -1;
        public ObjectPlotWeightSource PlotWeightSource { get; set; }
        public double PlotWeight { get; set; }
        public ObjectPlotColorSource PlotColorSource { get; set; }
        public Color PlotColor { get; set; } = Color.Black;
        public ObjectMode Mode { get; set; }

        public string GetUserString(string key) => _userStrings[key];
        public bool SetUserString(string key, string value)
        {
            _userStrings[key] = value;
            return true;
        }
        public NameValueCollection GetUserStrings() => new(_userStrings);

        public int[] GetGroupList() => _groups.Count == 0 ? null : _groups.ToArray();
        public void AddToGroup(int groupIndex) => _groups.Add(groupIndex);

        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy._userStrings = new NameValueCollection(_userStrings);
            copy._groups = new List<int>(_groups);
            return copy;
        }
    }

    public sealed class ObjectEnumeratorSettings
    {
        public bool NormalObjects { get; set; } = true;
        public bool LockedObjects { get; set; } = true;
        public bool HiddenObjects { get; set; }
        public bool IncludeLights { get; set; }
        public bool IncludeGrips { get; set; }
        public bool IncludePhantoms { get; set; }
    }

    public sealed class Layer
    {
        public Guid Id { get; internal set; } = Guid.NewGuid();
        public string Name { get; set; } = "";
        // Parent names and this one joined with "::", as Rhino shows nested layers.
        public string FullPath { get; internal set; } = "";
        public Color Color { get; set; } = Color.Black;
        public bool IsVisible { get; set; } = true;
        public bool IsLocked { get; set; }
        public bool IsDeleted { get; internal set; }
        public Guid ParentLayerId { get; set; }
        public double PlotWeight { get; set; }
        public Color PlotColor { get; set; } = Color.Black;
        public int LinetypeIndex { get; set; } = -1;
        public int RenderMaterialIndex { get; set; } = -1;
    }

    public sealed class Group
    {
        public string Name { get; set; } = "";
    }

    public class RhinoObjectEventArgs(RhinoObject theObject) : EventArgs
    {
        public RhinoObject TheObject { get; } = theObject;
    }

    public class RhinoTransformObjectsEventArgs(bool objectsWillBeCopied, RhinoObject[] objects, uint transformEventId) : EventArgs
    {
        public bool ObjectsWillBeCopied { get; } = objectsWillBeCopied;
        public RhinoObject[] Objects { get; } = objects;
        public uint TransformEventId { get; } = transformEventId;
    }

    public class RhinoAfterTransformObjectsEventArgs(uint transformEventId) : EventArgs
    {
        public uint TransformEventId { get; } = transformEventId;
    }
}
