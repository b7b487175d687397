/*
 * Tests the plug-in's tracking of objects across saves, driven through the stub host. The tests
 * cover stable ids stamped on add and repaired on save, parent links from a command and from a
 * copy-transform, and the added, removed and modified record of each save. They also cover the
 * schema upgrade of an old prior, the _index.json summary, and the prior loaded when a model is
 * opened. Each test builds a document, saves through Host.Save so the sidecar and index are
 * complete, then reads the newest sidecar's last_changes or the index.
 */
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Elephant.Tests;

// The plug-in's tracking of objects between saves, driven as Rhino drives it.
public class ChangeTrackingTests
{
    /// <summary>
    /// HiddenObjects is set so GetObjectList also keeps objects whose mode is Hidden.
    /// </summary>
    static readonly ObjectEnumeratorSettings All = new() { HiddenObjects = true };

    // P2: objects added by the user are stamped at once; objects read from a file are stamped at
    // the next save, where all but the oldest of objects sharing an id get a new one.
    [Fact]
    public void StableIds_StampedOnAdd_BackfilledAndDeduplicatedOnSave()
    {
        var doc = Host.NewDoc();
        var first = doc.AddObject(Host.Box(1, 1, 1));
        var unstamped = doc.AddObject(Host.Box(2, 2, 2));
        var twin = doc.AddObject(Host.Box(3, 3, 3));
        string shared = Host.Id(first);
        // An object added to a running document has a GUID stable id at once, before any save.
        Assert.True(Guid.TryParse(shared, out _));
        // Two defects for the save to repair: one object with an empty id, and one that shares
        // first's id.
        unstamped.Attributes.SetUserString(StableId.UserStringKey, "");
        twin.Attributes.SetUserString(StableId.UserStringKey, shared);
        string dir = Host.NewFolder();
        // The "~" name makes the plug-in skip this save, so the file keeps both defects.
        doc.Save(Path.Combine(dir, "~draft.3dm"));

        var opened = RhinoDoc.Open(Path.Combine(dir, "~draft.3dm"));
        var objects = opened.Objects.GetObjectList(All).ToArray();
        // Opened objects keep their stored ids in file order, first, unstamped, twin; none is
        // restamped on being added.
        Assert.Equal(new[] { shared, "", shared }, objects.Select(Host.Id));

        // The first real save backfills and deduplicates. objects[0], the oldest holder of shared,
        // keeps it; objects[1] gets a GUID; objects[2] gets a new id and records shared as its
        // parent.
        Host.Save(opened, Path.Combine(dir, "model.3dm"));
        Assert.Equal(shared, Host.Id(objects[0]));
        Assert.True(Guid.TryParse(Host.Id(objects[1]), out _));
        Assert.NotEqual(shared, Host.Id(objects[2]));
        Assert.Equal(shared, objects[2].Attributes.GetUserString(LineageTracker.ParentKey));
        // The sidecar lists ids in ordinal order, so the expected ids are sorted the same way.
        var ids = Host.Json(Host.Sidecars(Path.Combine(dir, "model.3dm"))[0]).GetProperty("objects").EnumerateArray().Select(o => o.GetProperty("id").GetString());
        Assert.Equal(objects.Select(Host.Id).Order(StringComparer.Ordinal), ids);
    }

    // P3: a command that deletes two objects and adds one makes them its parents.
    [Fact]
    public void Command_DeletingTwoAndAddingOne_RecordsLineage()
    {
        var doc = Host.NewDoc();
        var a = doc.AddObject(Host.Box(1, 1, 1));
        var b = doc.AddObject(Host.Box(2, 1, 1));
        string model = Path.Combine(Host.NewFolder(), "model.3dm");
        Host.Save(doc, model);
        // null! is a placeholder that the command lambda overwrites.
        RhinoObject joined = null!;

        // Running the deletes and the add inside one command lets the plug-in treat the deleted
        // objects as the new one's parents.
        Command.Run(() =>
        {
            doc.DeleteObject(a);
            doc.DeleteObject(b);
            joined = doc.AddObject(Host.Box(3, 1, 1));
        });
        Host.Save(doc, model);

        // The parent user string joins ids in deletion order, a then b, while the sidecar's
        // parent_ids below are sorted ordinally.
        Assert.Equal(Host.Id(a) + "," + Host.Id(b), joined.Attributes.GetUserString(LineageTracker.ParentKey));
        var lineage = Assert.Single(Host.LastChanges(model).GetProperty("lineage").EnumerateArray());
        Assert.Equal(Host.Id(joined), lineage.GetProperty("id").GetString());
        Assert.Equal(new[] { Host.Id(a), Host.Id(b) }.Order(StringComparer.Ordinal), lineage.GetProperty("parent_ids").EnumerateArray().Select(p => p.GetString()));
    }

    // P4: a copy-transform's copy points at its source and gets an id of its own.
    [Fact]
    public void CopyTransform_StampsParentAndFreshId()
    {
        var doc = Host.NewDoc();
        var source = doc.AddObject(Host.Box(1, 1, 1));
        string sourceId = Host.Id(source);

        // No save is needed: the copy is stamped during CopyObjects itself. Its attributes start
        // as a duplicate of the source's, stable id included, so the plug-in must replace that id.
        var copy = Assert.Single(doc.CopyObjects([source], new Vector3d(5, 0, 0)));

        // The source keeps its id; only the copy is given a new one.
        Assert.Equal(sourceId, Host.Id(source));
        Assert.True(Guid.TryParse(Host.Id(copy), out _));
        Assert.NotEqual(sourceId, Host.Id(copy));
        Assert.Equal(sourceId, copy.Attributes.GetUserString(LineageTracker.ParentKey));
    }

    // P6: the second save records what was added, removed and changed since the first; a prior
    // written at schema 3 gets the upgrade notices.
    [Fact]
    public void SecondSave_RecordsChangesSincePrior()
    {
        var doc = Host.NewDoc();
        int layer = doc.Layers.Add("Hull");
        var kept = doc.AddObject(Host.Box(1, 1, 1), new ObjectAttributes { LayerIndex = layer });
        var removed = doc.AddObject(Host.Box(2, 2, 2));
        string model = Path.Combine(Host.NewFolder(), "model.3dm");
        Host.Save(doc, model);
        string firstTime = Host.Json(Host.Sidecars(model)[0]).GetProperty("snapshot_time_utc").GetString()!;
        int mark = Host.Log.Length;

        var added = doc.AddObject(Host.Square(1));
        doc.DeleteObject(removed);
        // A name change and an object-colour change, committed together, must show as the fields
        // ["name", "color"].
        kept.Attributes.Name = "keel";
        kept.Attributes.ColorSource = ObjectColorSource.ColorFromObject;
        kept.Attributes.ObjectColor = Color.Red;
        kept.CommitChanges();
        // A colour change on the layer must appear under layers_modified, not under modified
        // objects.
        doc.Layers[layer].Color = Color.Blue;
        Host.Save(doc, model);

        var changes = Host.LastChanges(model);
        Assert.Equal(firstTime, changes.GetProperty("previous_time_utc").GetString());
        Assert.Equal(Host.Id(added), Assert.Single(changes.GetProperty("added").EnumerateArray()).GetString());
        Assert.Equal(Host.Id(removed), Assert.Single(changes.GetProperty("removed").EnumerateArray()).GetString());
        var modified = Assert.Single(changes.GetProperty("modified").EnumerateArray());
        Assert.Equal(Host.Id(kept), modified.GetProperty("id").GetString());
        // GetRawText compares the exact JSON text, so both the field order and the ", " spacing
        // are fixed by this test.
        Assert.Equal("[\"name\", \"color\"]", modified.GetProperty("fields").GetRawText());
        var layerChange = Assert.Single(changes.GetProperty("layers_modified").EnumerateArray());
        Assert.Equal(doc.Layers[layer].Id.ToString(), layerChange.GetProperty("id").GetString());
        Assert.Equal("[\"color\"]", layerChange.GetProperty("fields").GetRawText());
        // The log summary reads as one added, one removed, one modified.
        Assert.Contains("Elephant: +1 -1 ~1", Host.Log[mark..]);

        string upgraded = Path.Combine(Host.NewFolder(), "old.3dm");
        // A prior is written directly at schema 3 for a fresh model path. The next save there
        // diffs against it and must report each upgrade step, 3 to 4, then to 5, then to 6.
        SidecarWriter.Write(upgraded, new SnapshotData
        {
            SchemaVersion = 3, SnapshotTimeUtc = "2020-01-01T00:00:00Z",
            Objects = [new ObjectRecord { Id = "gone", Type = "brep" }],
        });
        Host.Save(doc, upgraded);
        // Slicing from the earlier mark covers both saves, which is harmless because only this
        // save prints upgrade lines.
        Assert.Contains("schema upgraded v3 -> v4", Host.Log[mark..]);
        Assert.Contains("schema upgraded -> v5", Host.Log[mark..]);
        Assert.Contains("schema upgraded -> v6", Host.Log[mark..]);
    }

    // P7: _index.json sums up the latest save and keeps every id ever seen.
    [Fact]
    public void Index_SumsLatestSaveAndKeepsIdsEverSeen()
    {
        var doc = Host.NewDoc();
        int hull = doc.Layers.Add("Hull");
        // The 1×2×3 box and the square of side 2 are on Hull; the 1×1×1 box, on the default layer,
        // is deleted before the second save.
        var box = doc.AddObject(Host.Box(1, 2, 3), new ObjectAttributes { LayerIndex = hull });
        box.Attributes.SetUserString("part_no", "P-1");
        var square = doc.AddObject(Host.Square(2), new ObjectAttributes { LayerIndex = hull });
        square.Attributes.SetUserString("part_no", "P-2");
        var gone = doc.AddObject(Host.Box(1, 1, 1));
        string model = Path.Combine(Host.NewFolder(), "model.3dm");
        Host.Save(doc, model);
        doc.DeleteObject(gone);
        Host.Save(doc, model);

        var index = Host.Json(Path.Combine(SidecarWriter.GetArchiveDir(model), "_index.json"));
        Assert.Equal(2, index.GetProperty("save_count").GetInt32());
        // Type counts cover the latest save only, so the deleted box is not counted.
        Assert.Equal("{\"brep\": 1, \"curve\": 1}", index.GetProperty("latest_type_counts").GetRawText());
        var layer = Assert.Single(index.GetProperty("latest_layers").EnumerateArray());
        Assert.Equal("Hull", layer.GetProperty("name").GetString());
        Assert.Equal(2, layer.GetProperty("object_count").GetInt32());
        // The length 8 is the square's perimeter 4·2. The area 26 is the box's 22 plus the
        // square's 4. The volume 6 is the box alone.
        Assert.Equal(8, layer.GetProperty("total_length").GetDouble(), 9);
        Assert.Equal(26, layer.GetProperty("total_area").GetDouble(), 9);
        Assert.Equal(6, layer.GetProperty("total_volume").GetDouble(), 9);
        var key = Assert.Single(index.GetProperty("latest_user_string_keys").EnumerateArray());
        Assert.Equal("part_no", key.GetProperty("key").GetString());
        Assert.Equal("[\"P-1\", \"P-2\"]", key.GetProperty("sample_values").GetRawText());
        // The deleted box's id is still present, and ids are kept in ordinal order.
        Assert.Equal(new[] { Host.Id(box), Host.Id(square), Host.Id(gone) }.Order(StringComparer.Ordinal),
            index.GetProperty("stable_ids_ever_seen").EnumerateArray().Select(i => i.GetString()));

        // A save while the index can't be read leaves it as it was, ids ever seen included.
        string indexPath = Path.Combine(SidecarWriter.GetArchiveDir(model), "_index.json");
        string before = File.ReadAllText(indexPath);
        int mark = Host.Log.Length;
        // Opening with FileShare.None blocks every other open of the index, so the plug-in cannot
        // read it. doc.Save is used because Host.Save would wait for a save_count that never
        // rises.
        using (File.Open(indexPath, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            doc.Save(model);
            // The wait stays inside the using block so the file remains locked until the skip has
            // been printed.
            Host.WaitFor(() => Host.Log[mark..].Contains("Elephant: index update skipped"));
        }
        Assert.Equal(before, File.ReadAllText(indexPath));
    }

    // P10: a model opened with snapshots beside it diffs its first save against the latest one.
    [Fact]
    public void Open_PrefetchesLatestSnapshotAsPrior()
    {
        var doc = Host.NewDoc();
        doc.AddObject(Host.Box(1, 1, 1));
        string model = Path.Combine(Host.NewFolder(), "model.3dm");
        Host.Save(doc, model);
        string firstTime = Host.Json(Host.Sidecars(model)[0]).GetProperty("snapshot_time_utc").GetString()!;
        // Closing drops the document, so the next save's prior can come only from the snapshots on
        // disk.
        doc.Close();

        var opened = RhinoDoc.Open(model);
        opened.AddObject(Host.Box(2, 2, 2));
        Host.Save(opened, model);

        // The first save after opening diffs against the snapshot on disk: its previous time is
        // the first save's, and it counts the one box added.
        Assert.Equal(firstTime, Host.LastChanges(model).GetProperty("previous_time_utc").GetString());
        Assert.Equal(1, Host.LastChanges(model).GetProperty("added_count").GetInt32());
    }
}
