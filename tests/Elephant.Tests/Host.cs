using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Xunit;

// The plug-in's handlers are static and shared: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elephant.Tests;

// Plays Rhino's part for the tests: loads the plug-in once, keeps its console lines, gives each
// test a folder outside the temp folder, saves and waits for the plug-in's background work.
internal static class Host
{
    static readonly StringBuilder Printed = new();
    // Its writes lock the writer itself, so reads lock it too.
    static readonly TextWriter PrintedWriter = TextWriter.Synchronized(new StringWriter(Printed));
    static string _lastSaveSecond = "";

    static readonly Lazy<bool> Loaded = new(() =>
    {
        Console.SetOut(PrintedWriter);
        PlugIn.Load(typeof(ElephantPlugin).Assembly.Location);
        return true;
    });

    // What the plug-in has printed so far.
    public static string Log
    {
        get { lock (PrintedWriter) return Printed.ToString(); }
    }

    public static RhinoDoc NewDoc()
    {
        _ = Loaded.Value;
        return RhinoDoc.Create();
    }

    // Every folder of this run, removed when the run ends.
    static readonly Lazy<string> RunFolder = new(() =>
    {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "elephant-tests", Guid.NewGuid().ToString("N"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(dir, true);
        return dir;
    });

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(RunFolder.Value, Guid.NewGuid().ToString("N"))).FullName;

    public static string[] Sidecars(string model) =>
        Directory.Exists(SidecarWriter.GetArchiveDir(model))
            ? Directory.GetFiles(SidecarWriter.GetArchiveDir(model), "*.json").Where(f => !f.EndsWith("_index.json")).Order(StringComparer.Ordinal).ToArray()
            : [];

    // Saves, each save in a second of its own (sidecar names have one-second resolution), and
    // waits until the sidecar and the index for it are written.
    public static void Save(RhinoDoc doc, string model)
    {
        while (DateTime.UtcNow.ToString("s") == _lastSaveSecond) Thread.Sleep(20);
        int count = Sidecars(model).Length + 1;
        string index = Path.Combine(SidecarWriter.GetArchiveDir(model), "_index.json");
        doc.Save(model);
        _lastSaveSecond = DateTime.UtcNow.ToString("s");
        WaitFor(() => Sidecars(model).Length == count && File.Exists(index) && File.ReadAllText(index).Contains($"\"save_count\": {count},"));
    }

    public static void WaitFor(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!Try(done))
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(30)) throw new TimeoutException("the plug-in's work did not finish");
            Thread.Sleep(25);
        }
    }

    static bool Try(Func<bool> done)
    {
        try { return done(); }
        catch (IOException) { return false; }
    }

    // Starts a built program of the solution the way a user does and returns its exit code and output.
    public static (int Code, string Out, string Err) Run(string dll, string args, string stdin = "")
    {
        var psi = new ProcessStartInfo("dotnet", "exec \"" + dll + "\" " + args)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var p = Process.Start(psi)!;
        p.StandardInput.Write(stdin);
        p.StandardInput.Close();
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        Assert.True(p.WaitForExit(60000));
        return (p.ExitCode, output, err.Result);
    }

    public static JsonElement Json(string path) => JsonDocument.Parse(File.ReadAllText(path)).RootElement;

    public static string Id(RhinoObject o) => o.Attributes.GetUserString(StableId.UserStringKey);

    public static JsonElement LastChanges(string model) => Json(Sidecars(model)[^1]).GetProperty("last_changes");

    public static Brep Box(double x, double y, double z) =>
        Brep.CreateFromBox(new BoundingBox(new Point3d(0, 0, 0), new Point3d(x, y, z)));

    public static Curve Square(double side) =>
        new([new(0, 0, 0), new(side, 0, 0), new(side, side, 0), new(0, side, 0), new(0, 0, 0)]);
}
