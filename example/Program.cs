// Plays Rhino's part, and no more: loads the plug-in from its file, opens or starts a model, edits
// and saves it twice, and closes it.
using System.Diagnostics;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: Example <path to Elephant.dll> <model.3dm>");
    return 1;
}
string model = Path.GetFullPath(args[1]);
PlugIn.Load(Path.GetFullPath(args[0]));

RhinoDoc doc = File.Exists(model) ? RhinoDoc.Open(model) : RhinoDoc.Create();
int hull = doc.Layers.Add("Hull");
int deck = doc.Layers.Add("Deck", doc.Layers[hull].Id);
Point3d[] profile = [new(0, 0, 0), new(4, 0, 0), new(4, 1, 0), new(0, 1, 0), new(0, 0, 0)];
RhinoObject keel = doc.AddObject(Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(10, 2, 1))), new ObjectAttributes { LayerIndex = hull });
RhinoObject frame = doc.AddObject(new Extrusion(profile, 3), new ObjectAttributes { LayerIndex = hull });
RhinoObject plate = doc.AddObject(new PlaneSurface(Plane.WorldXY, new Interval(0, 10), new Interval(0, 2)), new ObjectAttributes { LayerIndex = deck });
RhinoObject rail = doc.AddObject(new Curve(profile), new ObjectAttributes { LayerIndex = deck });
Save();

// A command that joins the keel and the frame into one solid: two deleted, one added.
Command.Run(() =>
{
    doc.DeleteObject(keel);
    doc.DeleteObject(frame);
    doc.AddObject(Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(10, 2, 3))), new ObjectAttributes { LayerIndex = hull });
});
doc.CopyObjects([rail], new Vector3d(0, 5, 0));
plate.Attributes.Name = "main deck";
plate.Attributes.SetUserString("part_no", "RB-DECK-01");
plate.CommitChanges();
Save();
doc.Close();
return 0;

// Saves, keeping each save in a second of its own, then waits, bounded, for the plug-in's work in
// the background: the snapshot, _index.json and, inside a git work tree, their commit.
void Save()
{
    string archive = Path.Combine(Path.GetDirectoryName(model)!, ".elephant", Path.GetFileName(model));
    string index = Path.Combine(archive, "_index.json");
    int saves = (Directory.Exists(archive) ? Directory.GetFiles(archive, "*.json").Length : 0) - (File.Exists(index) ? 1 : 0) + 1;
    string second = DateTime.UtcNow.ToString("s");
    while (DateTime.UtcNow.ToString("s") == second) Thread.Sleep(20);
    doc.Save(model);
    bool inGit = Git(Path.GetDirectoryName(model)!, "rev-parse --is-inside-work-tree") != null;
    var clock = Stopwatch.StartNew();
    while (clock.Elapsed < TimeSpan.FromSeconds(30) && !Done()) Thread.Sleep(50);
    Console.WriteLine("saved " + model + ": " + saves + " snapshot(s) in " + archive);

    bool Done()
    {
        try
        {
            return File.ReadAllText(index).Contains("\"save_count\": " + saves + ",")
                && (!inGit || Git(archive, "status --porcelain -- .") == "");
        }
        catch (IOException)
        {
            return false;
        }
    }
}

static string Git(string dir, string arguments)
{
    try
    {
        var psi = new ProcessStartInfo("git", arguments) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        using Process git = Process.Start(psi)!;
        string output = git.StandardOutput.ReadToEnd().Trim();
        git.WaitForExit();
        return git.ExitCode == 0 ? output : null;
    }
    catch (System.ComponentModel.Win32Exception)
    {
        return null;
    }
}
