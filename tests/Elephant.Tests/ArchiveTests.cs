/*
 * Drives the plug-in through the stub host and checks the archive it keeps beside each model. The
 * tests cover which save paths leave no snapshot, git commits inside a work tree, the licence gate
 * on cloud upload, profiling output, capture from a saved file, and the sidecar readers. Each test
 * works in a fresh folder from Host.NewFolder and saves through Host.Save, which returns only once
 * the sidecar and index are written. The assertions therefore read finished files, and Host.Log
 * sliced from a mark shows only what a test's own saves printed.
 */
using System.Diagnostics;
using Rhino;
using Xunit;

namespace Elephant.Tests;

// Where and how the plug-in keeps its snapshots, driven as Rhino drives it.
public class ArchiveTests
{
    /// <summary>
    /// Runs git with args in dir and returns its standard output, trimmed, so a one-line answer
    /// such as a commit count compares equal to "1". The exit code is not checked.
    /// </summary>
    static string Git(string dir, string args)
    {
        var psi = new ProcessStartInfo("git", args) { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
        using var git = Process.Start(psi)!;
        string output = git.StandardOutput.ReadToEnd().Trim();
        git.WaitForExit();
        return output;
    }

    // P5: autosaves, backups and saves in the temp folder leave no snapshot.
    [Fact]
    public void AutosaveBackupAndTempPaths_RecordNothing()
    {
        var doc = Host.NewDoc();
        doc.AddObject(Host.Box(1, 1, 1));
        string dir = Host.NewFolder();
        // The AutoSave subfolder is made first so the save into it has a folder to land in.
        Directory.CreateDirectory(Path.Combine(dir, "AutoSave"));
        // This folder lies under the system temp path, unlike Host.NewFolder's folders under local
        // application data, so only the last skipped path exercises the temp-folder rule.
        string temp = Path.Combine(Path.GetTempPath(), "elephant-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        // One path for each rule: an AutoSave folder, a leading "~", an "_autosave" suffix, a
        // .3dmbak extension, and the temp folder.
        string[] skipped =
        [
            Path.Combine(dir, "AutoSave", "model.3dm"), Path.Combine(dir, "~model.3dm"),
            Path.Combine(dir, "model_autosave.3dm"), Path.Combine(dir, "model.3dmbak"), Path.Combine(temp, "model.3dm"),
        ];
        // These saves go through doc.Save, not Host.Save, because Host.Save would wait for a
        // sidecar that must never appear.
        foreach (string path in skipped) doc.Save(path);
        // An ordinary save in the same folder, awaited, shows the plug-in is loaded and writing
        // here, so the missing archive folders below mean skipping, not an idle plug-in.
        Host.Save(doc, Path.Combine(dir, "model.3dm"));

        // GetArchiveDir names the folder a snapshot of that path would go into; for every skipped
        // path it must not exist.
        Assert.All(skipped, path => Assert.False(Directory.Exists(SidecarWriter.GetArchiveDir(path))));
        // Host removes only its run folder at exit, so this folder outside it is deleted here.
        Directory.Delete(temp, true);
    }

    // P8: inside a git work tree each save commits its snapshot and the index, and nothing else.
    // The folder's name holds a space, which must reach git as one argument; a hook that writes
    // much to git's error stream does not stall the commits.
    [Fact]
    public void GitWorkTree_CommitsSnapshotAndIndexOnly()
    {
        string repo = Path.Combine(Host.NewFolder(), "my models");
        Directory.CreateDirectory(repo);
        // A fresh repository with a local identity, so commits succeed without any global git
        // configuration.
        Git(repo, "init -q");
        Git(repo, "config user.name Tester");
        Git(repo, "config user.email tester@example.com");
        // A file the user has staged beforehand; the last assertion proves the plug-in's commits
        // leave it staged and uncommitted.
        File.WriteAllText(Path.Combine(repo, "staged.txt"), "not the plug-in's");
        Git(repo, "add staged.txt");
        string hook = Path.Combine(repo, ".git", "hooks", "pre-commit");
        // The hook writes 200000 "x" characters to standard error on every commit, far more than a
        // pipe buffers.
        File.WriteAllText(hook, "#!/bin/sh\nhead -c 200000 /dev/zero | tr '\\0' x >&2\n");
        // Git runs a hook only if it is executable. File.SetUnixFileMode is not supported on
        // Windows, so this test needs a Unix host.
        File.SetUnixFileMode(hook, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var doc = Host.NewDoc();
        doc.AddObject(Host.Box(1, 1, 1));
        string model = Path.Combine(repo, "model.3dm");

        Host.Save(doc, model);
        // Host.Save waits for the sidecar and the index, not for the commit, so the test polls the
        // commit count across all refs.
        Host.WaitFor(() => Git(repo, "rev-list --count --all") == "1");
        doc.AddObject(Host.Box(2, 2, 2));
        Host.Save(doc, model);
        Host.WaitFor(() => Git(repo, "rev-list --count --all") == "2");

        // Sidecars sorts names ordinally, so [1] is the second save's sidecar. Its snapshot time
        // appears in the commit subject, and "+1 -0 ~0" is the one box added since the first save.
        string time = Host.Json(Host.Sidecars(model)[1]).GetProperty("snapshot_time_utc").GetString()!;
        Assert.Equal($"elephant: model.3dm {time} +1 -0 ~0", Git(repo, "log -1 --format=%s"));
        // "--format=" suppresses the header, leaving only the paths changed in HEAD, relative to
        // the repository root and one per line: this save's sidecar and the index.
        Assert.Equal($".elephant/model.3dm/{Path.GetFileName(Host.Sidecars(model)[1])}\n.elephant/model.3dm/_index.json",
            Git(repo, "show --name-only --format= HEAD"));
        Assert.Equal("staged.txt", Git(repo, "diff --cached --name-only"));
    }

    // P9: without the licence file nothing is uploaded or queued. The file is never created here.
    [Fact]
    public void CloudUpload_WithoutLicence_SendsAndQueuesNothing()
    {
        // This is a precondition. If a licence file were present, the test would be checking
        // something else.
        Assert.False(CloudUploader.LicensePresent());
        var doc = Host.NewDoc();
        doc.AddObject(Host.Box(1, 1, 1));
        string model = Path.Combine(Host.NewFolder(), "model.3dm");
        // The mark limits the log check to lines printed after this point.
        int mark = Host.Log.Length;

        Host.Save(doc, model);
        // The flush is awaited synchronously, so any queue write or upload attempt would have
        // happened before the assertions.
        CloudUploader.EnqueueAndFlush(Host.Sidecars(model)[0]).GetAwaiter().GetResult();

        string archive = SidecarWriter.GetArchiveDir(model);
        // The queue file is looked for both beside the archive folder and inside it.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(archive)!, ".cloud-queue.jsonl")));
        Assert.False(File.Exists(Path.Combine(archive, ".cloud-queue.jsonl")));
        Assert.DoesNotContain("cloud", Host.Log[mark..]);
    }

    // P11: with ELEPHANT_PROFILE_METRICS set, a save prints the profile and writes its CSV into
    // the archive folder an earlier save made.
    [Fact]
    public void ProfileMetrics_PrintsRollupAndWritesCsv()
    {
        var doc = Host.NewDoc();
        string model = Path.Combine(Host.NewFolder(), "model.3dm");
        // The first save, made without the variable, creates the archive folder the CSV must land
        // in.
        Host.Save(doc, model);
        doc.AddObject(Host.Box(1, 1, 1));
        int mark = Host.Log.Length;
        // The variable is set only around the second save. The finally block clears it even if the
        // save throws, so later tests run unprofiled.
        Environment.SetEnvironmentVariable("ELEPHANT_PROFILE_METRICS", "1");
        try { Host.Save(doc, model); }
        finally { Environment.SetEnvironmentVariable("ELEPHANT_PROFILE_METRICS", null); }

        string log = Host.Log[mark..];
        Assert.Contains("Elephant PROFILE Phase 1: total=", log);
        Assert.Contains("--- Elephant PROFILE: metric rollup ---", log);
        Assert.Contains("volume ", log);
        Assert.Contains("--- threading spike:", log);
        // Exactly one CSV matching _profile-*.csv must exist in the archive folder.
        string csv = Assert.Single(Directory.GetFiles(SidecarWriter.GetArchiveDir(model), "_profile-*.csv"));
        Assert.StartsWith("object_id,type,face_count,vertex_count,metric_name,elapsed_ms,deferred", File.ReadAllText(csv));
    }

    // P12: a snapshot of a saved file, without a running document.
    [Fact]
    public void CaptureFromFile3dm_KeysByStableIdElseNativeGuid()
    {
        var doc = Host.NewDoc();
        var stamped = doc.AddObject(Host.Box(1, 2, 3));
        var unstamped = doc.AddObject(Host.Square(2));
        // An empty stable-id user string stands for an object that was never stamped.
        unstamped.Attributes.SetUserString(StableId.UserStringKey, "");
        // A name starting with "~" makes the plug-in skip this save, as the first test shows, so
        // the object with the empty id reaches the file unstamped.
        string file = Path.Combine(Host.NewFolder(), "~copy.3dm");
        doc.Save(file);

        var snap = Snapshot.CaptureFromFile3dm(file);

        // Because one object has no stable id, the scheme falls back to native GUIDs. The box is
        // still keyed by its stable id, and the square by its object Id.
        Assert.Equal("native_guid_fallback", snap.IdScheme);
        Assert.Equal(2, snap.ObjectCount);
        var box = snap.Objects.Single(o => o.Id == Host.Id(stamped));
        // The 1×2×3 box has volume 1·2·3 = 6 and area 2(2+3+6) = 22. The square of side 2 has area
        // 4. Values are compared to 9 decimal places.
        Assert.Equal(6, box.Volume!.Value, 9);
        Assert.Equal(22, box.Area!.Value, 9);
        Assert.Equal(4, snap.Objects.Single(o => o.Id == unstamped.Id.ToString()).Area!.Value, 9);
    }

    // P13: the sidecar readers, on sidecars the plug-in wrote; user strings named like absent
    // fields are not read as those fields.
    [Fact]
    public void SidecarReaders_ReadWhatThePluginWrote()
    {
        var doc = Host.NewDoc();
        var kept = doc.AddObject(Host.Box(1, 1, 1));
        // The user strings "tag" and "color" share names with the snapshot's Tag and the record's
        // Color; the nulls asserted below show they are not read into those fields.
        kept.Attributes.SetUserString("tag", "v9");
        kept.Attributes.SetUserString("color", "red");
        var gone = doc.AddObject(Host.Box(2, 2, 2));
        string model = Path.Combine(Host.NewFolder(), "model.3dm");
        Host.Save(doc, model);
        // Deleting between saves leaves both objects in the first sidecar and puts "gone" in the
        // second sidecar's removed ids.
        doc.DeleteObject(gone);
        Host.Save(doc, model);
        string[] sidecars = Host.Sidecars(model);

        // ReadMostRecent must pick the second save's sidecar, which is identified by its snapshot
        // time.
        var latest = SidecarWriter.ReadMostRecent(model);
        Assert.Equal(Host.Json(sidecars[1]).GetProperty("snapshot_time_utc").GetString(), latest.SnapshotTimeUtc);
        Assert.Equal(new[] { Host.Id(kept) }, latest.Objects.Select(o => o.Id));
        var first = SidecarWriter.ReadFromPath(sidecars[0]);
        // The reader returns objects in ordinal order of id, not in the order they were added.
        Assert.Equal(new[] { Host.Id(kept), Host.Id(gone) }.Order(StringComparer.Ordinal), first.Objects.Select(o => o.Id));
        // The deleted 2×2×2 box has volume 8 in the first sidecar.
        Assert.Equal(8, first.Objects.Single(o => o.Id == Host.Id(gone)).Volume!.Value, 9);
        Assert.Null(first.Tag);
        Assert.Null(first.Objects.Single(o => o.Id == Host.Id(kept)).Color);
        Assert.Equal(new[] { Host.Id(gone) }, SidecarWriter.ExtractRemovedIdsFromHeader(sidecars[1]));
        // The first sidecar has no prior save, so its header lists no removed ids.
        Assert.Empty(SidecarWriter.ExtractRemovedIdsFromHeader(sidecars[0]));
        // ExtractStableIds gives the same ids, in the same order, as a full read of that sidecar.
        Assert.Equal(first.Objects.Select(o => o.Id), SidecarWriter.ExtractStableIds(sidecars[0]));
    }
}
