/*
 * Hooks Rhino document, object, transform and command events at startup. On a save that is not an
 * autosave, it snapshots the document, diffs the snapshot against the previous one for that path,
 * writes a sidecar and an index beside it, and commits them with git in the background. The last
 * snapshot per path is kept in a shared cache: it is seeded on open from the newest sidecar,
 * replaced after each successful sidecar write, and dropped on close, which also cancels pending
 * captures for that path. MetricBudget accumulates elapsed time across threads, GeometricMetrics
 * holds nullable per-object measurements, and GeomHash turns a geometry's type, bounding box and
 * CRC or clipping-plane data into a SHA-256 hex digest.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace Elephant
{
    /// <summary>
    /// Loads at Rhino startup; Instance is set to the object whenever the constructor runs.
    /// </summary>
    public class ElephantPlugin : PlugIn
    {
        /// <summary>
        /// Counts document opens that have begun but not ended. While it is above zero,
        /// OnAddRhinoObject does nothing, so objects read from a file are left for
        /// BackfillStableIds at the next save.
        /// </summary>
        static int _openDepth;

        public static ElephantPlugin Instance { get; private set; }

        public ElephantPlugin()
        {
            Instance = this;
        }

        public override PlugInLoadTime LoadTime => PlugInLoadTime.AtStartup;

        /// <summary>
        /// Several handlers are attached to DeleteRhinoObject and CloseDocument; as a multicast
        /// event they run in the order subscribed here. HoistMcpLauncher logs its own failures, so
        /// loading always reports Success.
        /// </summary>
        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            RhinoDoc.BeginOpenDocument += OnBeginOpenDocument;
            RhinoDoc.EndOpenDocument += OnEndOpenDocument;
            RhinoDoc.AddRhinoObject += OnAddRhinoObject;
            RhinoDoc.DeleteRhinoObject += LineageTracker.OnDeleteObject;
            RhinoDoc.DeleteRhinoObject += StableId.OnDeleteRhinoObject;
            RhinoDoc.CloseDocument += StableId.OnCloseDocument;
            RhinoDoc.CloseDocument += CopyTracker.OnCloseDocument;
            RhinoDoc.CloseDocument += OnCloseDocumentForCache;
            RhinoDoc.EndSaveDocument += OnEndSaveDocument;
            RhinoDoc.BeforeTransformObjects += CopyTracker.OnBeforeTransformObjects;
            RhinoDoc.AfterTransformObjects += CopyTracker.OnAfterTransformObjects;
            Command.BeginCommand += LineageTracker.OnCommandBegin;
            Command.EndCommand += LineageTracker.OnCommandEnd;
            HoistMcpLauncher();
            RhinoApp.WriteLine("Elephant loaded.");
            return LoadReturnCode.Success;
        }

        /// <summary>
        /// When installed under a versioned folder inside an "elephant"
        /// directory, records the active version in manifest.txt and copies
        /// the MCP launcher script up one level if it is newer.
        /// </summary>
        static void HoistMcpLauncher()
        {
            try
            {
                // Example: an assembly in ...\elephant\1.2.0\ gives versionDir ...\elephant\1.2.0,
                // rootDir ...\elephant and versionName "1.2.0".
                string versionDir = Path.GetDirectoryName(typeof(ElephantPlugin).Assembly.Location);
                if (string.IsNullOrEmpty(versionDir)) return;
                string rootDir = Path.GetDirectoryName(versionDir);
                if (string.IsNullOrEmpty(rootDir)) return;
                // The parent folder name is compared case-insensitively; any other layout returns
                // without touching the disk.
                if (!Path.GetFileName(rootDir).Equals("elephant", StringComparison.OrdinalIgnoreCase)) return;
                string versionName = Path.GetFileName(versionDir);
                if (string.IsNullOrEmpty(versionName)) return;

                // The manifest is rewritten on every qualifying load, whether or not the launcher
                // is copied afterwards.
                File.WriteAllText(Path.Combine(rootDir, "manifest.txt"), versionName);

                string source = Path.Combine(versionDir, "Elephant.Mcp.cmd");
                if (!File.Exists(source)) return;
                string target = Path.Combine(rootDir, "Elephant.Mcp.cmd");
                // Copies only when the target is missing or the source has a strictly later UTC
                // write time; a target that is as new or newer is kept.
                if (!File.Exists(target) || File.GetLastWriteTimeUtc(source) > File.GetLastWriteTimeUtc(target))
                {
                    File.Copy(source, target, true);
                }
            }
            catch (Exception ex)
            {
                // Any I/O error, such as a locked file or missing permissions, is only logged.
                RhinoApp.WriteLine("Elephant: mcp launcher hoist skipped: " + ex.Message);
            }
        }

        void OnBeginOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            // Paired with the guarded decrement in OnEndOpenDocument.
            _openDepth++;
        }

        void OnEndOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            // The guard keeps the counter from going negative if an end event arrives without a
            // matching begin.
            if (_openDepth > 0) _openDepth--;

            string filePath = e.Document?.Path;
            if (string.IsNullOrEmpty(filePath)) return;

            // The cache key is the full path, and the dictionary also ignores case, so relative or
            // differently cased spellings share one entry.
            string norm = NormalizePath(filePath);
            lock (_prevSnapshotByPath)
            {
                // A snapshot already cached for this path, for example from a save earlier in the
                // session, makes the disk read unnecessary.
                if (_prevSnapshotByPath.ContainsKey(norm)) return;
            }

            // Prefetch the most recent sidecar so the first save has a prior.
            Task.Run(() =>
            {
                try
                {
                    // This read runs off the opening thread. A save that happens before it
                    // finishes reads the sidecar itself in OnEndSaveDocument.
                    SnapshotData prior = SidecarWriter.ReadMostRecent(filePath);
                    if (prior == null) return;
                    lock (_prevSnapshotByPath)
                    {
                        // Checked again under the lock, because a save may have stored a newer
                        // snapshot while the read ran, and the older sidecar must not replace it.
                        if (!_prevSnapshotByPath.ContainsKey(norm))
                            _prevSnapshotByPath[norm] = prior;
                    }
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Elephant: prior prefetch failed: " + ex.Message);
                }
            });
        }

        void OnCloseDocumentForCache(object sender, DocumentEventArgs e)
        {
            string path = e.Document?.Path;
            if (string.IsNullOrEmpty(path)) return;

            // Uses the same normalized key as the open and save handlers, so the entry they stored
            // is the one removed.
            string norm = NormalizePath(path);
            lock (_prevSnapshotByPath)
            {
                _prevSnapshotByPath.Remove(norm);
            }

            CancellationTokenSource cts = null;
            lock (_ctsLock)
            {
                // The token source is taken out of the map under the lock before cancelling, so a
                // later save of the same path creates a fresh source.
                if (_ctsByPath.TryGetValue(norm, out cts))
                    _ctsByPath.Remove(norm);
            }
            if (cts != null)
            {
                // Exceptions from Cancel or Dispose are swallowed so that closing the document
                // continues.
                try { cts.Cancel(); } catch { }
                try { cts.Dispose(); } catch { }
            }
        }

        static string NormalizePath(string p)
        {
            // If GetFullPath throws, for example on invalid characters, the raw input is returned;
            // the result serves only as a dictionary key.
            try { return Path.GetFullPath(p); }
            catch { return p; }
        }

        void OnAddRhinoObject(object sender, RhinoObjectEventArgs e)
        {
            // Objects added while a file is being read are skipped.
            if (_openDepth > 0) return;
            // Failures in stamping or lineage notification are only logged, so adding an object
            // never fails because of these calls.
            try
            {
                StableId.GetOrCreate(e.TheObject);
                LineageTracker.NotifyObjectAdded(e.TheObject);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Elephant: stable_id stamp failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Phase 1 runs on the save thread; phases 2 and 3, the delta, the
        /// sidecar, the index and the git commit run in the background,
        /// one capture at a time, cancelled when the document closes.
        /// </summary>
        void OnEndSaveDocument(object sender, DocumentSaveEventArgs e)
        {
            // A save without a file name produces no snapshot.
            if (string.IsNullOrEmpty(e.FileName)) return;
            // Autosaves, backups and temp-folder saves also produce no snapshot.
            if (IsAutosavePath(e.FileName)) return;

            string filePath = e.FileName;
            string normPath = NormalizePath(filePath);
            try
            {
                // Profiling is on whenever the variable holds any non-empty value.
                bool profile = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ELEPHANT_PROFILE_METRICS"));

                Stopwatch backfillWatch = profile ? Stopwatch.StartNew() : null;
                // Runs on the save thread before capture, so objects missing a stable id, or
                // sharing one, are stamped before CapturePhase1 reads them.
                BackfillStableIds(e.Document);
                if (profile) backfillWatch.Stop();

                Stopwatch priorWatch = profile ? Stopwatch.StartNew() : null;
                SnapshotData prior;
                bool cached;
                lock (_prevSnapshotByPath)
                {
                    cached = _prevSnapshotByPath.TryGetValue(normPath, out prior);
                }
                // On a cache miss, either because the prefetch has not finished or no sidecar was
                // cached, the newest sidecar is read synchronously; this can be null on a first
                // save.
                if (!cached) prior = SidecarWriter.ReadMostRecent(filePath);
                if (profile) priorWatch.Stop();

                Stopwatch phase1Watch = profile ? Stopwatch.StartNew() : null;
                Snapshot.Phase1Result state = Snapshot.CapturePhase1(e.Document, filePath, prior);
                if (profile)
                {
                    phase1Watch.Stop();
                    // Converts Stopwatch ticks to milliseconds. With a Frequency of 10,000,000,
                    // 25,000,000 ticks gives 2500 ms.
                    Func<double, double> toMs = ticks => ticks * 1000d / Stopwatch.Frequency;
                    double hashMs = toMs(Snapshot.Phase1HashTicks);
                    double idLookupMs = toMs(Snapshot.Phase1IdLookupTicks);
                    double layerLookupMs = toMs(Snapshot.Phase1LayerLookupTicks);
                    double bboxMs = toMs(Snapshot.Phase1BboxTicks);
                    double userStringsMs = toMs(Snapshot.Phase1UserStringsTicks);
                    double attrMs = toMs(Snapshot.Phase1AttrTicks);
                    double priorIndexMs = toMs(Snapshot.Phase1BuildPriorIndexTicks);
                    double loopMs = toMs(Snapshot.Phase1LoopTicks);
                    double docFieldsMs = toMs(Snapshot.Phase1DocFieldsTicks);
                    double fileHashMs = toMs(Snapshot.Phase1FileHashTicks);

                    // The total is phase1Watch alone, so the backfill and prior-read times printed
                    // inside the parentheses are not part of it.
                    RhinoApp.WriteLine(
                        string.Format("Elephant PROFILE Phase 1: total={0}ms ", phase1Watch.ElapsedMilliseconds)
                        + string.Format("(BackfillStableIds={0}ms ", backfillWatch.ElapsedMilliseconds)
                        + string.Format("PriorRead={0}ms ", priorWatch.ElapsedMilliseconds)
                        + string.Format("CapturePhase1={0}ms ", phase1Watch.ElapsedMilliseconds)
                        + string.Format("of which GeomHash={0:F0}ms across ", hashMs)
                        + string.Format("{0} computed + ", Snapshot.Phase1HashComputed)
                        + string.Format("{0} skipped via bbox-shortcut)", Snapshot.Phase1HashSkipped));
                    RhinoApp.WriteLine("Elephant PROFILE Phase 1 outer: "
                        + string.Format("BuildPriorIndex={0:F0}ms Loop={1:F0}ms ", priorIndexMs, loopMs)
                        + string.Format("DocFields={0:F0}ms (of which FileHash={1:F0}ms)", docFieldsMs, fileHashMs));
                    RhinoApp.WriteLine("Elephant PROFILE Phase 1 per-obj: "
                        + string.Format("IdLookup={0:F0}ms LayerLookup={1:F0}ms ", idLookupMs, layerLookupMs)
                        + string.Format("Bbox={0:F0}ms UserStrings={1:F0}ms Attrs={2:F0}ms", bboxMs, userStringsMs, attrMs));
                }

                CancellationToken ct;
                lock (_ctsLock)
                {
                    CancellationTokenSource cts;
                    // An existing source is reused unless it has been cancelled, so all pending
                    // captures for one path share a token and a single close cancels every one of
                    // them.
                    if (!_ctsByPath.TryGetValue(normPath, out cts) || cts.IsCancellationRequested)
                    {
                        cts = new CancellationTokenSource();
                        _ctsByPath[normPath] = cts;
                    }
                    ct = cts.Token;
                }

                Task.Run(async () =>
                {
                    try
                    {
                        // The gate admits one capture at a time across all documents. Waiting
                        // observes the token, so a close during the wait ends this capture.
                        await _captureGate.WaitAsync(ct);
                    }
                    catch (OperationCanceledException)
                    {
                        // Phase-1 state is released on this cancelled exit, before phase 2 has
                        // started.
                        Snapshot.DisposeJobs(state);
                        return;
                    }

                    try
                    {
                        // Checked again, because cancellation can arrive just as the gate is
                        // granted.
                        if (ct.IsCancellationRequested)
                        {
                            Snapshot.DisposeJobs(state);
                            return;
                        }

                        Snapshot.CapturePhase2(state, ct);
                        // Cancellation after phase 2 stops before assembling or writing anything.
                        if (ct.IsCancellationRequested) return;

                        SnapshotData snapshot = Snapshot.CapturePhase3Assemble(state);

                        SnapshotData previous;
                        bool hasCached;
                        // The cache is preferred over state.Prior. An earlier capture queued for
                        // the same path may have written a newer sidecar after this capture's
                        // phase 1 read its prior.
                        lock (_prevSnapshotByPath)
                        {
                            hasCached = _prevSnapshotByPath.TryGetValue(normPath, out previous);
                        }
                        if (!hasCached) previous = state.Prior;

                        // A delta is computed only when the previous snapshot has objects;
                        // otherwise LastChanges is not assigned here.
                        if (previous?.Objects != null && previous.Objects.Count > 0)
                        {
                            snapshot.LastChanges = DeltaComputer.Compute(previous, snapshot);
                            int added = snapshot.LastChanges.Added.Count;
                            int removed = snapshot.LastChanges.Removed.Count;
                            int modified = snapshot.LastChanges.Modified.Count;
                            // Logs only when something changed, for example "Elephant: +2 -0 ~1".
                            if (added > 0 || removed > 0 || modified > 0)
                            {
                                RhinoApp.WriteLine(string.Format("Elephant: +{0} -{1} ~{2}", added, removed, modified));
                            }
                            // Each notice fires when the old version is below its threshold and
                            // the new one is at or above it, so a jump from v3 to v6 prints all
                            // three notices.
                            if (previous.SchemaVersion < 4 && snapshot.SchemaVersion >= 4)
                            {
                                RhinoApp.WriteLine("Elephant: schema upgraded v3 -> v4. attribute changes (color, material, locked, etc) are not tracked for this save -- save again to establish a v4 baseline.");
                            }
                            if (previous.SchemaVersion < 5 && snapshot.SchemaVersion >= 5)
                            {
                                RhinoApp.WriteLine("Elephant: schema upgraded -> v5. layer-table and doc-notes changes are not tracked for this save -- save again to establish a v5 baseline.");
                            }
                            if (previous.SchemaVersion < 6 && snapshot.SchemaVersion >= 6)
                            {
                                RhinoApp.WriteLine("Elephant: schema upgraded -> v6. geometric scalars (length, area, volume, etc) are not tracked for this save -- save again to establish a v6 baseline.");
                            }
                        }

                        // This is the last cancellation check. Once the sidecar is written, the
                        // cache update, index, commit and upload all follow.
                        if (ct.IsCancellationRequested) return;

                        string sidecarPath = SidecarWriter.Write(filePath, snapshot, msg => RhinoApp.WriteLine(msg));
                        // A null path means no sidecar was written; the cache keeps the older
                        // snapshot, and no index, commit or upload happens.
                        if (sidecarPath != null)
                        {
                            lock (_prevSnapshotByPath)
                            {
                                // The snapshot is cached only after a successful write, so the
                                // next delta is computed against what was written.
                                _prevSnapshotByPath[normPath] = snapshot;
                            }
                            string indexPath = WriteIndex(Path.GetDirectoryName(sidecarPath), snapshot);
                            // The commit runs in its own task behind GitGate, so this capture
                            // releases _captureGate without waiting for git.
                            AutoCommitSidecarBackground(sidecarPath, indexPath, snapshot);
                            CloudUploader.FireAndForget(sidecarPath);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        // Other failures release the phase-1 state and log the error; the log call
                        // is itself guarded so nothing escapes the task.
                        Snapshot.DisposeJobs(state);
                        try { RhinoApp.WriteLine("Elephant: async snapshot failed: " + ex.Message); }
                        catch { }
                    }
                    finally
                    {
                        // Releasing in finally frees the gate on every exit path after it was
                        // acquired. The cancelled wait returns before this try and never reaches
                        // here.
                        try { _captureGate.Release(); } catch { }
                    }
                });
            }
            catch (Exception ex)
            {
                // Errors in backfill, the prior read or phase 1 are only logged; the save itself
                // has already finished.
                RhinoApp.WriteLine("Elephant: snapshot phase 1 failed: " + ex.Message);
            }
        }

        static bool IsAutosavePath(string path)
        {
            // An empty path counts as an autosave, so no snapshot is taken.
            if (string.IsNullOrEmpty(path)) return true;

            string fileName = Path.GetFileName(path) ?? "";
            string dir = Path.GetDirectoryName(path) ?? "";
            // This is a substring test on the whole directory, so
            // D:\Projects\AutoSaveTests\model.3dm is skipped too.
            if (dir.IndexOf("AutoSave", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            // Names starting with "~", names containing "autosave" and .3dmbak backups are all
            // skipped.
            if (fileName.StartsWith("~")) return true;
            if (fileName.IndexOf("autosave", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            if (fileName.EndsWith(".3dmbak", StringComparison.OrdinalIgnoreCase)) return true;

            string temp = Path.GetTempPath();
            // Trailing separators are trimmed from the temp path, so a temp path of "C:\Temp\"
            // matches a directory of "C:\Temp" as well as its subfolders.
            if (!string.IsNullOrEmpty(temp)
                && dir.StartsWith(temp.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                return true;
            return false;
        }

        static string WriteIndex(string archiveDir, SnapshotData snapshot)
        {
            try
            {
                List<string> priorIds = IndexWriter.ReadPriorStableIds(archiveDir);
                int sidecarCount = IndexWriter.CountSidecarsInDir(archiveDir);
                IndexWriter.IndexData index = IndexWriter.Build(snapshot, priorIds, sidecarCount);
                // Returns the index path only when IndexWriter.Write reports success. On failure
                // or an exception it returns null, which AutoCommitSidecar treats as no index to
                // stage.
                return IndexWriter.Write(archiveDir, index, msg => RhinoApp.WriteLine(msg))
                    ? Path.Combine(archiveDir, IndexWriter.FileName)
                    : null;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Elephant: index update skipped: " + ex.Message);
                return null;
            }
        }

        static void AutoCommitSidecarBackground(string sidecarPath, string indexPath, SnapshotData snapshot)
        {
            Task.Run(() =>
            {
                // GitGate allows one git sequence at a time across all captures, so concurrent
                // commits cannot contend for git's index lock.
                GitGate.Wait();
                try
                {
                    AutoCommitSidecar(sidecarPath, indexPath, snapshot);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine("Elephant: background git crashed: " + ex.Message);
                }
                finally
                {
                    // Released in finally, so a crash inside the commit still lets the next commit
                    // run.
                    GitGate.Release();
                }
            });
        }

        // Stages and commits the sidecar (and index) when the archive folder
        // is inside a git working tree. Nothing is pushed; failures are only
        // logged so git never breaks the save.
        static void AutoCommitSidecar(string sidecarPath, string indexPath, SnapshotData snapshot)
        {
            try
            {
                string workDir = Path.GetDirectoryName(sidecarPath);
                // A null result means git failed or the folder is not in a repository, and nothing
                // is staged.
                if (RunGit(workDir, "rev-parse", "--git-dir") == null) return;

                RunGit(workDir, "add", "--", sidecarPath);
                bool hasIndex = !string.IsNullOrEmpty(indexPath) && File.Exists(indexPath);
                // The index is staged only when a path was returned and the file exists.
                if (hasIndex) RunGit(workDir, "add", "--", indexPath);

                string docName = Path.GetFileName(snapshot.RhinoDocPath ?? "");
                string time = snapshot.SnapshotTimeUtc ?? "";
                string summary = "";
                if (snapshot.LastChanges != null)
                {
                    DeltaRecord delta = snapshot.LastChanges;
                    summary = string.Format(" +{0} -{1} ~{2}", delta.Added.Count, delta.Removed.Count, delta.Modified.Count);
                }
                // Example message: "elephant: model.3dm <time> +2 -0 ~1". The change summary is
                // empty when LastChanges is null.
                string message = "elephant: " + docName + " " + time + summary;

                // The pathspec limits the commit to these files, so other changes already staged
                // in the repository stay out of it.
                if (hasIndex)
                    RunGit(workDir, "commit", "-m", message, "--", sidecarPath, indexPath);
                else
                    RunGit(workDir, "commit", "-m", message, "--", sidecarPath);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Elephant: git commit skipped: " + ex.Message);
            }
        }

        static string RunGit(string workDir, params string[] args)
        {
            var sb = new StringBuilder();
            // Each argument is escaped on its own and joined with spaces. "commit", "-m",
            // "elephant: a.3dm" becomes: commit -m "elephant: a.3dm".
            for (int i = 0; i < args.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(EscapeArg(args[i]));
            }
            try
            {
                var psi = new ProcessStartInfo("git", sb.ToString())
                {
                    WorkingDirectory = workDir,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (Process proc = Process.Start(psi))
                {
                    // Standard error is drained alongside and standard output is read to the end
                    // before waiting, so a child that fills either pipe cannot block.
                    proc.StandardError.ReadToEndAsync();
                    string output = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit(5000);
                    // A nonzero exit gives null; success gives the trimmed standard output, which
                    // may be empty.
                    if (proc.ExitCode != 0) return null;
                    return output.Trim();
                }
            }
            catch
            {
                // Any exception, including git not being found, also gives null, which callers
                // treat like a failed command.
                return null;
            }
        }

        // Quotes a single command-line argument using the Windows
        // CommandLineToArgvW backslash/quote rules.
        static string EscapeArg(string arg)
        {
            // An empty argument becomes a pair of quotes so it is not dropped from the command
            // line.
            if (string.IsNullOrEmpty(arg)) return "\"\"";
            // Arguments without space, quote, backslash, tab, newline or vertical tab are passed
            // unchanged.
            if (arg.IndexOfAny(new[] { ' ', '"', '\\', '\t', '\n', '\v' }) < 0) return arg;

            var sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in arg)
            {
                if (ch == '\\')
                {
                    // Backslashes are counted rather than written, because how they are escaped
                    // depends on the character that follows.
                    backslashes++;
                }
                else if (ch == '"')
                {
                    // Backslashes before a quote are doubled, plus one more to escape the quote:
                    // the input a\"b becomes "a\\\"b".
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                    backslashes = 0;
                }
                else
                {
                    if (backslashes > 0)
                    {
                        // Backslashes not followed by a quote are literal and are written as they
                        // are.
                        sb.Append('\\', backslashes);
                        backslashes = 0;
                    }
                    sb.Append(ch);
                }
            }
            // Trailing backslashes precede the closing quote, so they are doubled: C:\dir\ becomes
            // "C:\dir\\".
            if (backslashes > 0) sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Stamps objects that have no stable_id yet and re-stamps all but the
        /// oldest object of any group sharing the same stable_id.
        /// </summary>
        void BackfillStableIds(RhinoDoc doc)
        {
            int stamped = 0;
            int restamped = 0;
            // Hidden, normal, locked and light objects are all included in the scan.
            var settings = new ObjectEnumeratorSettings
            {
                HiddenObjects = true,
                NormalObjects = true,
                LockedObjects = true,
                IncludeLights = true
            };
            var byId = new Dictionary<string, List<RhinoObject>>(StringComparer.Ordinal);
            foreach (RhinoObject obj in doc.Objects.GetObjectList(settings))
            {
                string id = obj.Attributes.GetUserString(StableId.UserStringKey);
                // Objects without an id are stamped at once and are not grouped, so they never
                // count as duplicates in this pass.
                if (string.IsNullOrEmpty(id))
                {
                    StableId.GetOrCreate(obj);
                    stamped++;
                }
                else
                {
                    List<RhinoObject> list;
                    // Groups are keyed by the exact id text, using ordinal comparison.
                    if (!byId.TryGetValue(id, out list))
                        byId[id] = list = new List<RhinoObject>();
                    list.Add(obj);
                }
            }

            foreach (KeyValuePair<string, List<RhinoObject>> pair in byId)
            {
                if (pair.Value.Count < 2) continue;
                string sharedId = pair.Key;
                // The lowest RuntimeSerialNumber keeps the id. With serials 10, 12 and 15 sharing
                // X, object 10 keeps X, while 12 and 15 get new GUIDs with X recorded as their
                // parent.
                pair.Value.Sort((x, y) => x.RuntimeSerialNumber.CompareTo(y.RuntimeSerialNumber));
                for (int i = 1; i < pair.Value.Count; i++)
                {
                    RhinoObject duplicate = pair.Value[i];
                    // The lineage is stamped while the object still carries the shared id, before
                    // it is overwritten.
                    StableId.StampParentLineage(duplicate, sharedId);
                    string newId = Guid.NewGuid().ToString();
                    duplicate.Attributes.SetUserString(StableId.UserStringKey, newId);
                    // Writes the changed attributes back to the document object.
                    duplicate.CommitChanges();
                    restamped++;
                }
            }

            if (stamped > 0)
                RhinoApp.WriteLine(string.Format("Elephant: stamped {0} pre-existing objects with stable_ids.", stamped));
            if (restamped > 0)
                RhinoApp.WriteLine(string.Format("Elephant: re-stamped {0} duplicate stable_ids.", restamped));
            // StableId.InvalidateDoc runs only when at least one id was written.
            if (stamped > 0 || restamped > 0)
                StableId.InvalidateDoc(doc);
        }

        /// <summary>
        /// Reached from the UI thread and background tasks; every access locks the dictionary
        /// itself.
        /// </summary>
        static readonly Dictionary<string, SnapshotData> _prevSnapshotByPath =
            new Dictionary<string, SnapshotData>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One permit: git sequences from all captures run one at a time.
        /// </summary>
        static readonly SemaphoreSlim GitGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// One permit: phases 2 and 3 and the writes for all documents run one capture at a time.
        /// </summary>
        static readonly SemaphoreSlim _captureGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// One token source per normalized path, case-insensitive; every access holds _ctsLock.
        /// </summary>
        static readonly Dictionary<string, CancellationTokenSource> _ctsByPath =
            new Dictionary<string, CancellationTokenSource>(StringComparer.OrdinalIgnoreCase);
        static readonly object _ctsLock = new object();
    }

    /// <summary>
    /// Thread-safe accumulated time budget.
    /// </summary>
    public sealed class MetricBudget
    {
        /// <summary>
        /// Updated only through Interlocked, so concurrent Add calls are atomic and 64-bit reads
        /// are not torn in 32-bit processes.
        /// </summary>
        long _elapsedTicks;

        public TimeSpan Budget { get; }

        public MetricBudget(TimeSpan budget)
        {
            Budget = budget;
        }

        /// <summary>
        /// With a 2 s budget, adds of 1.5 s and 0.6 s total 2.1 s, so this becomes true; a zero
        /// budget is exhausted from the start.
        /// </summary>
        public bool Exhausted => Interlocked.Read(ref _elapsedTicks) >= Budget.Ticks;

        public TimeSpan Elapsed => new TimeSpan(Interlocked.Read(ref _elapsedTicks));

        /// <summary>
        /// Add an observed call duration to the budget. Subsequent
        /// <see cref="Exhausted"/> calls return true once the accumulated
        /// time crosses the budget. Threading-safe.
        /// </summary>
        public void Add(TimeSpan elapsed)
        {
            // A negative elapsed value lowers the total.
            Interlocked.Add(ref _elapsedTicks, elapsed.Ticks);
        }
    }

    /// <summary>
    /// Numeric geometric facts extracted per object. Each field is independently
    /// nullable; labels of fields that were not captured are appended to
    /// <see cref="Skipped"/>.
    /// </summary>
    public struct GeometricMetrics
    {
        public double? Length;
        public double? Area;
        public double? Volume;
        public double[] Centroid;
        public bool? IsClosed;
        public bool? IsPlanar;
        public bool? IsPeriodic;
        public int? Degree;
        public int? FaceCount;
        public int? EdgeCount;
        public int? VertexCount;
        public List<string> Skipped;

        /// <summary>
        /// Because this is a struct, a list created here belongs only to the instance called. Once
        /// the list exists, copies of the struct share the same list.
        /// </summary>
        internal void Skip(string field)
        {
            if (Skipped == null) Skipped = new List<string>();
            Skipped.Add(field);
        }
    }

    /// <summary>
    /// SHA256 content hash for a Rhino geometry. Stable across sessions as long
    /// as the geometry content is identical.
    /// </summary>
    public static class GeomHash
    {
        public static string Compute(GeometryBase geometry)
        {
            // Null geometry, or geometry that serializes to no bytes, gives an empty string rather
            // than a hash.
            if (geometry == null) return "";
            byte[] bytes = SerializeGeometry(geometry);
            if (bytes == null || bytes.Length == 0) return "";
            // The 32-byte digest becomes 64 lowercase hex characters.
            return BytesToHex(Sha.ComputeHash(bytes));
        }

        /// <summary>
        /// Compose the canonical byte representation of a geometry: object
        /// type + bounding box, plus the plane and domain for clipping planes
        /// or the DataCRC for everything else, as invariant UTF-8 text.
        /// </summary>
        private static byte[] SerializeGeometry(GeometryBase geometry)
        {
            var sb = new StringBuilder();
            // The type name comes first, so different types with equal boxes hash differently.
            sb.Append(geometry.ObjectType.ToString());

            // The false argument asks Rhino for the fast bounding box, not the accurate one;
            // invalid boxes add nothing.
            BoundingBox bbox = geometry.GetBoundingBox(false);
            if (bbox.IsValid)
            {
                AppendDouble(sb, bbox.Min.X);
                AppendDouble(sb, bbox.Min.Y);
                AppendDouble(sb, bbox.Min.Z);
                AppendDouble(sb, bbox.Max.X);
                AppendDouble(sb, bbox.Max.Y);
                AppendDouble(sb, bbox.Max.Z);
            }

            // A clipping plane's position is not fully captured by its
            // bounding box; hash the Plane (origin + Z axis) and Domain as
            // well so position changes and normal flips change geom_hash.
            if (geometry is ClippingPlaneSurface clip)
            {
                AppendPlane(sb, clip.Plane);
                try
                {
                    var domU = clip.Domain(0);
                    var domV = clip.Domain(1);
                    AppendDouble(sb, domU.T0);
                    AppendDouble(sb, domU.T1);
                    AppendDouble(sb, domV.T0);
                    AppendDouble(sb, domV.T1);
                }
                catch { /* Domain access can throw on degenerate clipping planes */ }
                // Clipping planes return here, without the DataCRC.
                return Encoding.UTF8.GetBytes(sb.ToString());
            }

            // Mix in a CRC of the underlying geometry data when available.
            try
            {
                // The CRC, seeded with 0, is appended as decimal text.
                sb.Append(geometry.DataCRC(0u));
            }
            catch { /* not all types support DataCRC; bbox + type is enough */ }

            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        private static void AppendPlane(StringBuilder sb, Plane p)
        {
            AppendDouble(sb, p.OriginX);
            AppendDouble(sb, p.OriginY);
            AppendDouble(sb, p.OriginZ);
            Vector3d z = p.ZAxis;
            AppendDouble(sb, z.X);
            AppendDouble(sb, z.Y);
            AppendDouble(sb, z.Z);
        }

        private static void AppendDouble(StringBuilder sb, double v)
        {
            // The "R" format with invariant culture gives the same text in every locale, for
            // example "0.1" rather than "0,1".
            sb.Append(v.ToString("R", CultureInfo.InvariantCulture));
        }

        internal static string BytesToHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            // Each byte becomes two lowercase hex digits: 0x0A becomes "0a".
            for (int i = 0; i < bytes.Length; i++) sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// One SHA256 instance, created once, is used by every Compute call.
        /// </summary>
        static readonly System.Security.Cryptography.SHA256 Sha =
            System.Security.Cryptography.SHA256.Create();
    }
}
