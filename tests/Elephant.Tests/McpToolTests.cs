/*
 * Builds one workspace of real saves and checks each MCP tool's reply against it. McpWorkspace is
 * an xUnit class fixture, so its constructor runs once and every test in McpToolTests reads the
 * same folder: hull.3dm with two saves and hull_v2.3dm with one. The tests send tools/call
 * messages through McpServer.Handle, unwrap the JSON text in the reply, and compare it with the
 * ids and save names the fixture recorded. Cases the workspace lacks, an oversized snapshot and a
 * diamond-shaped lineage, get their own sidecar written by SidecarWriter into a new folder.
 */
using System.Text.Json;
using Elephant.Mcp;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Elephant.Tests;

// Models saved through the plug-in: a/hull.3dm saved twice (a command joined two objects into
// one in between), then opened and saved as b/hull_v2.3dm.
public sealed class McpWorkspace
{
    public readonly string Root = Host.NewFolder();
    public readonly string Model, ModelV2;
    /// <summary>
    /// Sidecar file names without extension: first the two saves of hull.3dm, which the tests treat
    /// as first and second save, then the single save of hull_v2.3dm; they are passed as ts
    /// arguments.
    /// </summary>
    public readonly string[] Ts;
    public readonly string Joined, KeelId, FrameId;

    public McpWorkspace()
    {
        Directory.CreateDirectory(Path.Combine(Root, "a"));
        Directory.CreateDirectory(Path.Combine(Root, "b"));
        Model = Path.Combine(Root, "a", "hull.3dm");
        ModelV2 = Path.Combine(Root, "b", "hull_v2.3dm");
        var doc = Host.NewDoc();
        int hull = doc.Layers.Add("Hull");
        int deck = doc.Layers.Add("Deck", doc.Layers[hull].Id);
        var keel = doc.AddObject(Host.Box(10, 2, 1), new ObjectAttributes { LayerIndex = hull });
        keel.Attributes.SetUserString("part_no", "RB-HUL-P07");
        keel.Attributes.SetUserString("material", "steel");
        // The profile closes back on its first point, making a triangle extruded by 3; the lineage
        // test expects its type to read extrusion.
        var frame = doc.AddObject(new Extrusion([new(0, 0, 0), new(4, 0, 0), new(4, 1, 0), new(0, 0, 0)], 3), new ObjectAttributes { LayerIndex = hull });
        var plate = doc.AddObject(new PlaneSurface(Plane.WorldXY, new Interval(0, 10), new Interval(0, 2)), new ObjectAttributes { LayerIndex = deck });
        plate.Attributes.SetUserString("part_no", "RB-DECK-01");
        doc.AddObject(Host.Square(1), new ObjectAttributes { LayerIndex = deck });
        Host.Save(doc, Model);
        KeelId = Host.Id(keel);
        FrameId = Host.Id(frame);

        RhinoObject joined = null!;
        // The lineage tests expect the new box to list keel and frame as its parents, so the two
        // deletes and the add stay together inside this one Command.Run.
        Command.Run(() =>
        {
            doc.DeleteObject(keel);
            doc.DeleteObject(frame);
            joined = doc.AddObject(Host.Box(10, 2, 3), new ObjectAttributes { LayerIndex = hull });
        });
        Joined = Host.Id(joined);
        // Renaming the plate outside the command gives the second save its one modified object,
        // whose only change is the name; the tag set next appears only on that second save.
        plate.Attributes.Name = "main deck";
        TagState.Set("release");
        Host.Save(doc, Model);
        doc.Close();

        // Reopening and saving under b gives hull_v2.3dm one save holding the same three objects
        // with the same ids, which the cross-file diff and the global lineage search rely on.
        Host.Save(RhinoDoc.Open(Model), ModelV2);
        Ts = Host.Sidecars(Model).Concat(Host.Sidecars(ModelV2)).Select(Path.GetFileNameWithoutExtension).ToArray()!;
    }
}

// M3 to M12: each tool through McpServer.Handle, as Program joins it, on what the plug-in wrote.
public class McpToolTests(McpWorkspace w) : IClassFixture<McpWorkspace>
{
    internal static string Handle(McpServer server, string tool, object args) =>
        server.Handle(JsonSerializer.Serialize(new { jsonrpc = "2.0", id = 1, method = "tools/call", @params = new { name = tool, arguments = args } }));

    /// <summary>
    /// A new server per call, rooted at the workspace unless a test passes its own folder; a tool
    /// error fails the assertion with the tool's text as message.
    /// </summary>
    JsonElement Call(string tool, object args, string? root = null)
    {
        var result = JsonDocument.Parse(Handle(new McpServer(root ?? w.Root), tool, args)).RootElement.GetProperty("result");
        string text = result.GetProperty("content")[0].GetProperty("text").GetString()!;
        Assert.False(result.GetProperty("isError").GetBoolean(), text);
        return JsonDocument.Parse(text).RootElement;
    }

    static string[] Strings(JsonElement array, string property) =>
        array.EnumerateArray().Select(e => e.GetProperty(property).ToString()).ToArray();

    [Fact]
    public void ListModels_FindsEachModelWithItsSaves()
    {
        // Sorted ordinally so the assertions do not depend on the order in which the tool lists
        // models.
        var models = Call("list_models", new { }).GetProperty("models").EnumerateArray().OrderBy(m => m.GetProperty("model").GetString(), StringComparer.Ordinal).ToArray();
        Assert.Equal(["hull.3dm", "hull_v2.3dm"], models.Select(m => m.GetProperty("model").GetString()));
        Assert.Equal(["a/.elephant", "b/.elephant"], models.Select(m => m.GetProperty("elephant_path").GetString()));
        Assert.Equal([2, 1], models.Select(m => m.GetProperty("sidecar_count").GetInt32()));
        Assert.Equal(w.Ts[1], models[0].GetProperty("latest_save_utc").GetString());
    }

    [Fact]
    public void ListVersions_GivesCountsAndTagOfEachSave()
    {
        var versions = Call("list_versions", new { elephant_path = "a/.elephant", model = "hull.3dm" }).GetProperty("versions");
        Assert.Equal(w.Ts[..2], Strings(versions, "ts"));
        // The first save has nothing to compare with, so it carries no counts; the second adds the
        // joined box, removes keel and frame, and modifies the renamed plate.
        Assert.False(versions[0].TryGetProperty("added_count", out _));
        Assert.Equal("{\"added_count\":1,\"removed_count\":2,\"modified_count\":1,\"tag\":\"release\"}",
            JsonSerializer.Serialize(new[] { "added_count", "removed_count", "modified_count", "tag" }.ToDictionary(k => k, k => versions[1].GetProperty(k))));
    }

    [Fact]
    public void GetSnapshot_HeaderObjectsSlicesAndFilters()
    {
        var args = new Dictionary<string, object> { ["elephant_path"] = "a/.elephant", ["model"] = "hull.3dm", ["ts"] = w.Ts[1] };
        // Extras are merged through the Dictionary constructor, which throws on a duplicate key,
        // so an extra must not repeat elephant_path, model or ts.
        JsonElement With(params (string Key, object Value)[] extra) => Call("get_snapshot", new Dictionary<string, object>(args.Concat(extra.Select(e => KeyValuePair.Create(e.Key, e.Value)))));

        var header = With();
        Assert.False(header.TryGetProperty("objects", out _));
        Assert.Equal(1, header.GetProperty("last_changes").GetProperty("added_count").GetInt32());
        Assert.Equal(3, With(("include_objects", true)).GetProperty("objects").GetArrayLength());
        // Offset 1 and limit 1 over three objects return one object, report all three as the
        // filtered total and flag the page as truncated.
        var page = With(("objects_offset", 1), ("objects_limit", 1));
        Assert.Equal((1, 3, true), (page.GetProperty("objects_returned").GetInt32(), page.GetProperty("objects_filtered_total").GetInt32(), page.GetProperty("objects_truncated").GetBoolean()));
        Assert.Equal(["curve", "surface"], Strings(With(("objects_filter_layer", "Hull/*")).GetProperty("objects"), "type").Order());
        Assert.Equal([w.Joined], Strings(With(("objects_filter_type", "brep")).GetProperty("objects"), "id"));

        // 6000 objects with 300-character names hold 1,800,000 characters in names alone, and the
        // full list is expected past the 2097152-byte cap; a limit of two objects brings the reply
        // under it.
        string big = Path.Combine(Host.NewFolder(), "big.3dm");
        SidecarWriter.Write(big, new SnapshotData
        {
            SnapshotTimeUtc = "2026-01-01T00:00:00Z",
            Objects = Enumerable.Range(0, 6000).Select(i => new ObjectRecord { Id = "o" + i, Type = "brep", Name = new string('n', 300) }).ToList(),
        });
        var server = new McpServer(Path.GetDirectoryName(big)!);
        var bigArgs = new Dictionary<string, object> { ["elephant_path"] = ".elephant", ["model"] = "big.3dm", ["ts"] = "2026-01-01T00-00-00Z", ["include_objects"] = true };
        Assert.Contains("exceeds 2097152-byte cap", Handle(server, "get_snapshot", bigArgs));
        bigArgs["objects_limit"] = 2;
        Assert.Contains("\"isError\":false", Handle(server, "get_snapshot", bigArgs));
    }

    [Fact]
    public void Diff_SortsSameModelAndComparesAcrossFiles()
    {
        // ts_a is the later save, so the pair is swapped and changes run from first save to
        // second: box added, keel and frame removed in ordinal id order, plate changed only in
        // name.
        var diff = Call("diff", new { elephant_path = "a/.elephant", model = "hull.3dm", ts_a = w.Ts[1], ts_b = w.Ts[0] });
        Assert.True(diff.GetProperty("swapped").GetBoolean());
        Assert.Equal([w.Joined], Strings(diff.GetProperty("added"), "id"));
        Assert.Equal(new[] { w.KeelId, w.FrameId }.Order(StringComparer.Ordinal), Strings(diff.GetProperty("removed"), "id"));
        Assert.Equal("[\"name\"]", Assert.Single(diff.GetProperty("modified").EnumerateArray()).GetProperty("changes").GetRawText());

        // The second hull.3dm save against hull_v2.3dm's only save crosses files; the copy holds
        // the same three objects, so all three are unchanged.
        var cross = Call("diff", new { elephant_path = "a/.elephant", model = "hull.3dm", ts_a = w.Ts[1], ts_b = w.Ts[2], elephant_path_b = "b/.elephant", model_b = "hull_v2.3dm" });
        Assert.True(cross.GetProperty("cross_file").GetBoolean());
        Assert.Equal("{\"added_count\":0,\"removed_count\":0,\"modified_count\":0,\"unchanged_count\":3}", cross.GetProperty("summary").GetRawText());
    }

    [Fact]
    public void RecentChanges_ListsSavesInWindowNewestFirst()
    {
        // since is the first save and until the hull_v2.3dm save; only the two hull.3dm saves come
        // back, newest first, the older flagged as initial and the newer carrying the tag.
        var changes = Call("recent_changes", new { since = w.Ts[0], until = w.Ts[2] }).GetProperty("changes");
        Assert.Equal([w.Ts[1], w.Ts[0]], Strings(changes, "ts"));
        Assert.True(changes[1].GetProperty("initial_save").GetBoolean());
        Assert.Equal("release", changes[0].GetProperty("tag").GetString());
    }

    [Fact]
    public void FindLineage_WalksRecordedParents()
    {
        // The joined box lists keel and frame as parents, each with its own type, and the walk
        // stops at depth 1.
        var result = Call("find_lineage", new { elephant_path = "a/.elephant", model = "hull.3dm", stable_id = w.Joined });
        Assert.True(result.GetProperty("lineage_present").GetBoolean());
        var parents = result.GetProperty("tree").GetProperty("parents");
        Assert.Equal([w.KeelId, w.FrameId], Strings(parents, "id"));
        Assert.Equal(["brep", "extrusion"], Strings(parents, "type"));
        Assert.Equal(1, result.GetProperty("depth_reached").GetInt32());

        // c comes from a and b, which both come from p (from q): p is walked once, then marked.
        string diamond = Path.Combine(Host.NewFolder(), "d.3dm");
        SidecarWriter.Write(diamond, new SnapshotData
        {
            SnapshotTimeUtc = "2026-01-01T00:00:00Z",
            Objects = [new() { Id = "c", Type = "brep", ParentIds = ["a", "b"] }, new() { Id = "a", Type = "brep", ParentIds = ["p"] },
                new() { Id = "b", Type = "brep", ParentIds = ["p"] }, new() { Id = "p", Type = "brep", ParentIds = ["q"] }],
        });
        // From c, a leads to p and then q; b reaches p again, already marked, so that branch ends
        // in a stub with cycle set and q is not repeated.
        var tree = Call("find_lineage", new { elephant_path = ".elephant", model = "d.3dm", stable_id = "c" }, Path.GetDirectoryName(diamond)).GetProperty("tree");
        Assert.Equal("q", tree.GetProperty("parents")[0].GetProperty("parents")[0].GetProperty("parents")[0].GetProperty("id").GetString());
        Assert.Equal("{\"id\":\"p\",\"cycle\":true}", tree.GetProperty("parents")[1].GetProperty("parents")[0].GetRawText());
    }

    [Fact]
    public void FindLineageGlobal_FindsTheIdInBothModels()
    {
        // The joined box's id appears in both models because hull_v2.3dm is a saved copy;
        // found_in_models names each as elephant path plus model file.
        var result = Call("find_lineage_global", new { stable_id = w.Joined });
        Assert.Equal(2, result.GetProperty("matched_models").GetInt32());
        var tree = result.GetProperty("matches")[0].GetProperty("tree");
        Assert.Equal("[\"a/.elephant/hull.3dm\",\"b/.elephant/hull_v2.3dm\"]", tree.GetProperty("found_in_models").GetRawText());
        Assert.Equal(2, tree.GetProperty("parents").GetArrayLength());
    }

    [Fact]
    public void SearchUserStrings_ExactValueAndSubstring()
    {
        // With scope all the earlier save is searched too: the keel was deleted before the second
        // save, so its part number matches only there, along with its other user strings.
        var exact = Call("search_user_strings", new { key = "part_no", value = "RB-HUL-P07", scope = "all" });
        var match = Assert.Single(exact.GetProperty("matches").EnumerateArray());
        Assert.Equal((w.KeelId, w.Ts[0], "steel"), (match.GetProperty("stable_id").GetString(), match.GetProperty("ts").GetString(),
            match.GetProperty("user_strings").GetProperty("material").GetString()));

        // Lowercase deck matches RB-DECK-01, so value_contains ignores case; the plate holds that
        // value in both models.
        var contains = Call("search_user_strings", new { key = "part_no", value_contains = "deck" });
        Assert.Equal(["hull.3dm", "hull_v2.3dm"], Strings(contains.GetProperty("matches"), "model").Order(StringComparer.Ordinal));
        Assert.Equal(2, contains.GetProperty("models_with_key_total").GetInt32());
    }

    [Fact]
    public void ListUserStringKeys_FromIndexAndFromSidecars()
    {
        // By default the keys come from each model's index: the plate's part_no in each model
        // gives count 2, and material is gone because the keel was deleted.
        var latest = Call("list_user_string_keys", new { });
        Assert.Equal(2, latest.GetProperty("indexed_models").GetInt32());
        Assert.Equal("part_no:2:RB-DECK-01", string.Join(";", latest.GetProperty("user_keys").EnumerateArray().Select(k =>
            $"{k.GetProperty("key")}:{k.GetProperty("occurrence_count")}:{string.Join(",", k.GetProperty("sample_values").EnumerateArray())}")));

        // scope all reads the three sidecars instead: part_no on keel and plate in the first save
        // and on the plate in each other save makes 4, and material appears once.
        var all = Call("list_user_string_keys", new { scope = "all" });
        Assert.Equal((0, 3), (all.GetProperty("indexed_models").GetInt32(), all.GetProperty("scanned_saves").GetInt32()));
        Assert.Equal("part_no:4,material:1", string.Join(",", all.GetProperty("user_keys").EnumerateArray().Select(k => $"{k.GetProperty("key")}:{k.GetProperty("occurrence_count")}")));
    }

    [Fact]
    public void LayerSummary_CountsPerLayerAndType()
    {
        // Layers are named by full path, with Hull/Deck's curve and surface listed before Hull's
        // single box.
        var summary = Call("layer_summary", new { elephant_path = "a/.elephant", model = "hull.3dm", ts = w.Ts[1] });
        Assert.Equal(3, summary.GetProperty("total_objects").GetInt32());
        Assert.Equal("[{\"layer\":\"Hull/Deck\",\"count\":2,\"types\":{\"curve\":1,\"surface\":1}},{\"layer\":\"Hull\",\"count\":1,\"types\":{\"brep\":1}}]",
            summary.GetProperty("layers").GetRawText());
    }

    // The error paths the tools share: a missing required argument, a path that leaves --root.
    [Fact]
    public void Tools_RefuseMissingArgumentsAndPathsOutsideRoot()
    {
        var server = new McpServer(w.Root);
        Assert.Contains("error: model is required", Handle(server, "list_versions", new { elephant_path = "a/.elephant" }));
        Assert.Contains("error: ts is required", Handle(server, "layer_summary", new { elephant_path = "a/.elephant", model = "hull.3dm" }));
        Assert.Contains("error: stable_id is required", Handle(server, "find_lineage_global", new { }));
        // elephant_path ../.. resolves above the workspace root and is refused even with a valid
        // model and ts.
        string escape = Handle(server, "get_snapshot", new { elephant_path = "../..", model = "hull.3dm", ts = w.Ts[0] });
        Assert.Contains("\"isError\":true", escape);
        Assert.Contains("path escapes --root", escape);
    }
}
