/*
 * Checks three helpers directly, without a document: DeltaComputer's schema and tolerance gates,
 * SidecarWriter's write-then-read round trip, and IndexWriter's sampling of user string values.
 */
using System.Text.Json;
using Xunit;

namespace Elephant.Tests;

// The rules the plug-in's jobs rest on.
public class RuleTests
{
    /// <summary>
    /// Each snapshot gets tolerance 0.01 and one layer whose id carries the schema number, so
    /// snapshots of different schemas always differ in layers.
    /// </summary>
    static SnapshotData Snap(int schema, params ObjectRecord[] objects) =>
        new() { SchemaVersion = schema, ToleranceAbs = 0.01, Objects = objects.ToList(), Layers = [new LayerRecord { Id = "L" + schema }] };

    // A field is compared only when both snapshots' schemas track it; measurements only when the
    // geometry changed, and only past the tolerance scaled to their dimension.
    [Fact]
    public void DeltaComputer_GatesFieldsBySchemaAndTolerance()
    {
        var old = new ObjectRecord { Id = "a", GeomHash = "h1", Color = "ff000000", ColorSource = "ColorFromObject", Length = 1, Area = 1, Volume = 1 };
        // Against tolerance 0.01 raised to each measure's dimension, length moves 0.005 (under
        // 0.01), area 0.0002 (over 0.0001) and volume 0.0000005 (under 0.000001), so only area is
        // reported.
        var cur = new ObjectRecord { Id = "a", GeomHash = "h2", Color = "ffff0000", ColorSource = "ColorFromObject", Length = 1.005, Area = 1.0002, Volume = 1.0000005 };
        var sameGeometry = new ObjectRecord { Id = "b", GeomHash = "h", Length = 1 };
        var sameGeometryLonger = new ObjectRecord { Id = "b", GeomHash = "h", Length = 2 };

        // Schema 3 against 6 compares only geom_hash; from schema 5 color counts too; measurements
        // only when both are 6, and b's longer length is ignored because its geom_hash is
        // unchanged.
        Assert.Equal(["geom_hash"], DeltaComputer.Compute(Snap(3, old), Snap(6, cur)).Modified.Single().Fields);
        Assert.Equal(["geom_hash", "color"], DeltaComputer.Compute(Snap(5, old), Snap(6, cur)).Modified.Single().Fields);
        var both6 = DeltaComputer.Compute(Snap(6, old, sameGeometry), Snap(6, cur, sameGeometryLonger));
        Assert.Equal(["geom_hash", "color", "area"], both6.Modified.Single().Fields);

        // Layer changes stay null when the older snapshot is schema 4, while schema 5 reports L6
        // as added, since the old layer was named L5.
        Assert.Null(DeltaComputer.Compute(Snap(4, old), Snap(6, cur)).LayersAdded);
        Assert.Equal(["L6"], DeltaComputer.Compute(Snap(5, old), Snap(6, cur)).LayersAdded);
    }

    // What ToJson writes, ReadFromPath reads back, field for field, braces and quotes in values included.
    [Fact]
    public void SidecarWriter_RoundTripsEveryField()
    {
        // Values hold braces, quotes and a newline, and DocSizeBytes exceeds int.MaxValue, so both
        // escaping and the size's range are exercised.
        var snap = new SnapshotData
        {
            ElephantVersion = "0.7.0-pre10", SchemaVersion = 6, RhinoDocPath = "m.3dm", RhinoDocFullPath = "/x/m.3dm",
            Units = "Meters", ToleranceAbs = 0.01, ToleranceAngleRad = 0.5, RhinoVersion = "8.0", DocSha256 = "abc",
            DocSizeBytes = 3_000_000_000, SnapshotTimeUtc = "2026-01-02T03:04:05Z", ObjectCount = 1, Tag = "v1",
            IdScheme = "native_guid_fallback", Notes = "line 1\nline \"2\"", SavedByUser = "u", SavedByMachine = "m",
            DocUserText = new() { ["k"] = "v}" },
            Layers = [new LayerRecord { Id = "L1", Name = "Hull/Deck {a}", Color = "ff0000ff", Visible = false, Locked = true,
                ParentId = "L0", PlotWeight = 0.5, PlotColor = "ff00ff00", LinetypeIndex = 2, MaterialIndex = 3 }],
            Objects = [new ObjectRecord
            {
                Id = "o1", Type = "brep", Layer = "Hull/Deck {a}", Name = "magnet}", Bbox = [[0, 0, 0], [1, 2.5, 3]], GeomHash = "h",
                ParentIds = ["p1", "p2"], UserStrings = new() { ["part"] = "RB \"7\"", ["x"] = "{y}" },
                Color = "ffff0000", ColorSource = "ColorFromObject", MaterialIndex = 4, MaterialSource = "MaterialFromObject",
                LinetypeIndex = 5, LinetypeSource = "LinetypeFromObject", PlotWeight = 0.25, PlotWeightSource = "PlotWeightFromObject",
                PlotColor = "ff123456", PlotColorSource = "PlotColorFromObject", Locked = true, Visible = false, Groups = ["g1", "g2"],
                Length = 1.5, Area = 2.5, Volume = 1e-7, Centroid = [0.1, -0.2, 0.3], IsClosed = false, IsPlanar = true, IsPeriodic = true,
                Degree = 3, FaceCount = 6, EdgeCount = 12, VertexCount = 8, MetricsSkipped = ["volume"],
            }],
        };
        string path = Path.Combine(Host.NewFolder(), "snap.json");
        File.WriteAllText(path, SidecarWriter.ToJson(snap));

        // Serializing both objects with the default serializer compares every public property at
        // once.
        Assert.Equal(JsonSerializer.Serialize(snap), JsonSerializer.Serialize(SidecarWriter.ReadFromPath(path)));
    }

    // The index keeps the first five distinct values of a key, sorted, and counts every use.
    [Fact]
    public void IndexWriter_CapsSampleValuesAtFiveFirstSeen()
    {
        var snap = new SnapshotData
        {
            Objects = "f,e,a,e,d,c,b".Split(',').Select((v, i) => new ObjectRecord { Id = "o" + i, UserStrings = new() { ["k"] = v } }).ToList(),
        };

        // Of f,e,a,e,d,c,b the first five distinct values are f, e, a, d and c; b comes sixth and
        // is dropped, the five are sorted, and all seven uses are counted.
        var key = Assert.Single(IndexWriter.Build(snap, null, 1).LatestUserStringKeys);

        Assert.Equal(7, key.OccurrenceCount);
        Assert.Equal(["a", "c", "d", "e", "f"], key.SampleValues);
    }
}
