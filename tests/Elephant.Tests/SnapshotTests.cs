/*
 * Saves a document with a box, a square curve and a closed mesh, then reads back the single
 * sidecar to check its ids, layer paths and geometric measurements.
 */
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Elephant.Tests;

public class SnapshotTests
{
    // P5: a save writes a sidecar with every object, its metrics and the layer table.
    [Fact]
    public void Save_WritesSidecarWithObjectsMetricsAndLayers()
    {
        var doc = Host.NewDoc();
        int hull = doc.Layers.Add("Hull");
        int plating = doc.Layers.Add("Plating", doc.Layers[hull].Id);
        var onPlating = new ObjectAttributes { LayerIndex = plating };
        var box = doc.AddObject(Host.Box(1, 2, 3), onPlating);
        doc.AddObject(Host.Square(2), onPlating.Duplicate());
        var mesh = new Mesh();
        // Four vertices at the origin and on the unit axes with four triangles form a closed
        // tetrahedron of volume 1 × 1 × 1 / 6.
        mesh.Vertices.Add(0, 0, 0); mesh.Vertices.Add(1, 0, 0); mesh.Vertices.Add(0, 1, 0); mesh.Vertices.Add(0, 0, 1);
        mesh.Faces.AddFace(0, 2, 1); mesh.Faces.AddFace(0, 1, 3); mesh.Faces.AddFace(0, 3, 2); mesh.Faces.AddFace(1, 2, 3);
        // Added without attributes, so it lands on the Default layer.
        doc.AddObject(mesh);
        string model = Path.Combine(Host.NewFolder(), "model.3dm");

        Host.Save(doc, model);

        string sidecar = Assert.Single(Host.Sidecars(model));
        Assert.StartsWith(Path.Combine(Path.GetDirectoryName(model)!, ".elephant", "model.3dm"), sidecar);
        var root = Host.Json(sidecar);
        Assert.Equal(6, root.GetProperty("schema_version").GetInt32());
        Assert.Equal(3, root.GetProperty("object_count").GetInt32());
        var objects = root.GetProperty("objects").EnumerateArray().ToDictionary(o => o.GetProperty("type").GetString()!);
        // The brep's sidecar id is the stable id stored on the object as a user string, while the
        // mesh's id parses as a plain GUID.
        Assert.Equal(box.Attributes.GetUserString("elephant_stable_id"), objects["brep"].GetProperty("id").GetString());
        Assert.True(Guid.TryParse(objects["mesh"].GetProperty("id").GetString(), out _));
        Assert.Equal("Hull/Plating", objects["brep"].GetProperty("layer").GetString());
        // For the 1 × 2 × 3 box: volume 6, area 2 × (2 + 6 + 3) = 22, centroid at half of each
        // side.
        Assert.Equal("[[0,0,0],[1,2,3]]", objects["brep"].GetProperty("bbox").ToString().Replace(" ", ""));
        Assert.Equal(6, objects["brep"].GetProperty("volume").GetDouble(), 9);
        Assert.Equal(22, objects["brep"].GetProperty("area").GetDouble(), 9);
        Assert.Equal(6, objects["brep"].GetProperty("face_count").GetInt32());
        Assert.Equal(12, objects["brep"].GetProperty("edge_count").GetInt32());
        Assert.Equal(8, objects["brep"].GetProperty("vertex_count").GetInt32());
        Assert.Equal("[0.5,1,1.5]", objects["brep"].GetProperty("centroid").ToString().Replace(" ", ""));
        // A closed square of side 2 gives perimeter 8 and area 4, the figures expected here.
        Assert.Equal(8, objects["curve"].GetProperty("length").GetDouble(), 9);
        Assert.Equal(4, objects["curve"].GetProperty("area").GetDouble(), 9);
        Assert.Equal(1.0 / 6, objects["mesh"].GetProperty("volume").GetDouble(), 9);
        Assert.True(objects["mesh"].GetProperty("is_closed").GetBoolean());
        Assert.Equal("Default", objects["mesh"].GetProperty("layer").GetString());
        // Layer names are full paths, and Default is listed even though the test never adds it.
        var layers = root.GetProperty("layers").EnumerateArray().Select(l => l.GetProperty("name").GetString()).Order().ToArray();
        Assert.Equal(new[] { "Default", "Hull", "Hull/Plating" }, layers);
    }
}
