/*
 * Builds a snapshot of a Rhino document: one record per object with id, type, layer path, name,
 * rounded bounding box, geometry hash, user strings, non-layer attribute overrides and geometric
 * metrics, plus document-level fields and the layer table. The live path runs in three ordered
 * steps that share one Phase1Result. CapturePhase1 walks the objects, reuses hashes and metrics
 * from a prior snapshot for objects it judges unchanged, and queues MetricJobs for the rest.
 * CapturePhase2 computes the queued metrics under one shared budget, and CapturePhase3Assemble
 * sorts records by id and adds the file's SHA-256. CaptureFromFile3dm instead reads a saved .3dm
 * and computes every object's metrics in a single pass with no prior reuse, while static Phase1*
 * counters, reset at the start of each Phase 1, collect per-block timings.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;

namespace Elephant
{
    /// <summary>
    /// Holds no state apart from the Phase1* timing counters, which are static and therefore shared
    /// by every capture running in the process.
    /// </summary>
    public static class Snapshot
    {
        /// <summary>
        /// Stamped into every snapshot and compared ordinally with a prior snapshot's
        /// ElephantVersion in CapturePhase1; any change to this string makes unchanged objects that
        /// carry metric skips get recomputed once.
        /// </summary>
        public const string Version = "0.7.0-pre10";
        /// <summary>
        /// Written as SchemaVersion by both the live path and the file-based path.
        /// </summary>
        public const int CurrentSchemaVersion = 6;
        // ---- Phase 1 per-block timing accumulators ----
        // Inclusive wall ticks around each per-object block. Line up
        // against GeomHash + GeomMetrics in the MetricProfile dump.
        internal static long Phase1HashTicks;              // total ticks in GeomHash.Compute
        internal static long Phase1HashSkipped;            // # skipped via prior bbox+type reuse
        internal static long Phase1HashComputed;           // # performed a real hash
        internal static long Phase1IdLookupTicks;          // fast-path BuildRecordSkeleton id resolution
        internal static long Phase1LayerLookupTicks;       // doc.Layers[idx] + FullPath
        internal static long Phase1BboxTicks;              // GetBoundingBox + Round6 + double[][] alloc
        internal static long Phase1UserStringsTicks;       // GetUserStrings + per-key filter
        internal static long Phase1AttrTicks;              // CaptureObjectAttrs (color/material/group/etc.)
        /// <summary>
        /// Ticks spent building the prior-id dictionary, assigned rather than accumulated once per
        /// Phase 1. Like the other Phase1* fields, the value is in Stopwatch ticks, so divide by
        /// Stopwatch.Frequency to get seconds.
        /// </summary>
        internal static long Phase1BuildPriorIndexTicks;
        internal static long Phase1LoopTicks;              // whole foreach block
        internal static long Phase1DocFieldsTicks;         // CaptureDocFields + layers
        internal static long Phase1FileHashTicks;          // 3dm SHA256 hash in Phase 3 assembly

        /// <summary>
        /// Runs Phase 1, an uncancellable Phase 2 and Phase 3 back to back on the calling thread.
        /// Passing the previous snapshot as prior lets unchanged objects skip hashing and metric
        /// work.
        /// </summary>
        public static SnapshotData Capture(RhinoDoc doc, string filePath, SnapshotData prior = null)
        {
            // Synchronous convenience over the 3-phase pipeline.
            var phase1 = CapturePhase1(doc, filePath, prior);
            // CancellationToken.None means every queued job is attempted.
            CapturePhase2(phase1, CancellationToken.None);
            return CapturePhase3Assemble(phase1);
        }

        /// <summary>
        /// Reads everything that is cheap per object and defers metric work. The returned
        /// Phase1Result holds the partial snapshot, the record list that Phase 2 fills in place,
        /// the queued jobs, the tolerance and a fresh budget. Call CapturePhase2 and then
        /// CapturePhase3Assemble on the same result.
        /// </summary>
        internal static Phase1Result CapturePhase1(RhinoDoc doc, string filePath, SnapshotData prior = null)
        {
            var records = new List<ObjectRecord>();
            // Falls back to 0.001 if the document tolerance cannot be read; this value is passed
            // to every GeomMetrics.Compute call in Phase 2.
            var tol = 0.001;
            try { tol = doc.ModelAbsoluteTolerance; } catch { }
            // One budget object is shared by every job in Phase 2, and its Exhausted flag is
            // checked once Phase 2 finishes.
            var budget = new MetricBudget(GeomMetrics.DefaultBudget);

            // The profiler is thread-local; per-snapshot
            // dumps are honest across concurrent captures.
            MetricProfile.BeginSnapshot();

            // Schema-to-schema bump invalidation. If the prior
            // snapshot was written by a different Elephant build, its
            // MetricsSkipped lists were generated under different rules
            // and must not be carried forward — otherwise the new
            // build's diagnostics never fire on unchanged objects. Trade:
            // one full metrics pass per doc on first capture after bump.
            string priorVersion = prior?.ElephantVersion;
            // False when there is no prior or its version is empty, so in those cases any prior
            // record with a non-empty skip list counts as stale. Example: the prior was written
            // under another version string and an object is unchanged with a skip list of
            // ["volume"]; it is requeued at priority 2.
            bool priorVersionMatchesCurrent = !string.IsNullOrEmpty(priorVersion)
                && string.Equals(priorVersion, Version, StringComparison.Ordinal);

            // Per-block timings reset for this snapshot. Diagnostic only.
            Phase1HashTicks          = 0L;
            Phase1HashSkipped        = 0L;
            Phase1HashComputed       = 0L;
            Phase1IdLookupTicks      = 0L;
            Phase1LayerLookupTicks   = 0L;
            Phase1BboxTicks          = 0L;
            Phase1UserStringsTicks   = 0L;
            Phase1AttrTicks          = 0L;
            Phase1BuildPriorIndexTicks = 0L;
            Phase1LoopTicks          = 0L;
            Phase1DocFieldsTicks     = 0L;
            Phase1FileHashTicks      = 0L;

            // One stopwatch times every block in this capture. Its ElapsedTicks is sampled before
            // and after each block, and the difference goes into the matching counter.
            var swTotal = System.Diagnostics.Stopwatch.StartNew();

            long t0 = swTotal.ElapsedTicks;
            // Null when there is no prior or the prior has no objects, which turns every object
            // below into a priority-0 new job.
            var priorById = BuildPriorIndex(prior);
            Phase1BuildPriorIndexTicks = swTotal.ElapsedTicks - t0;

            // Walks hidden, locked and normal objects plus lights; grips and phantoms are
            // excluded, so they never get records.
            var objSettings = new Rhino.DocObjects.ObjectEnumeratorSettings
            {
                HiddenObjects = true,
                NormalObjects = true,
                LockedObjects = true,
                IncludeLights = true,
                IncludeGrips = false,
                IncludePhantoms = false
            };

            // Phase 1 produces a lightweight partial snapshot — for each
            // object: id, type, layer, name, bbox, geom hash, user_strings,
            // attrs; metrics gated by hash-equality. Phase 2 computes metrics
            // for the queued changed/new objects. CaptureFromFile3dm path
            // untouched — different geom source.
            var jobs = new List<MetricJob>();
            long tLoop = swTotal.ElapsedTicks;

            // Each iteration adds at most one record. An exception anywhere inside drops that
            // object from the snapshot, and the exception is only logged.
            foreach (var obj in doc.Objects.GetObjectList(objSettings))
            {
                try
                {
                    long tID = swTotal.ElapsedTicks;
                    // The id is computed once here and handed to BuildRecordSkeleton, so the prior
                    // lookup and the record use the same key.
                    string id = StableId.GetWithFallback(obj);
                    ObjectRecord priorRec = null;
                    // TryGetValue leaves priorRec null when the id is not in the prior snapshot.
                    if (priorById != null) priorById.TryGetValue(id, out priorRec);
                    Interlocked.Add(ref Phase1IdLookupTicks, swTotal.ElapsedTicks - tID);
                    // Passing priorRec lets BuildRecordSkeleton reuse the prior hash when the type
                    // and rounded bbox match. In that case the hash comparison below is always
                    // true, unless the prior hash was null; a null prior hash becomes an empty
                    // string and sends the object down the changed path.
                    var rec = BuildRecordSkeleton(obj, doc, priorRec, id, swTotal);
                    if (rec == null) continue;

                    records.Add(rec);

                    // Equal hashes mean the object counts as unchanged, so its prior metrics are
                    // copied instead of recomputed. Because of hash reuse, an object whose type
                    // and rounded bbox did not change also lands here.
                    if (priorRec != null && string.Equals(priorRec.GeomHash, rec.GeomHash, StringComparison.Ordinal))
                    {
                        // Copying first means a requeued record still holds values if its Phase 2
                        // job is cancelled or fails.
                        CarryForwardMetrics(rec, priorRec);
                        // Also requeue if prior had real diagnostic
                        // skips written by a different build.
                        bool hasRealSkip = priorRec.MetricsSkipped != null && priorRec.MetricsSkipped.Count > 0;
                        bool schemaSkipStale = hasRealSkip && !priorVersionMatchesCurrent;
                        // Objects whose prior record lacks fields the current
                        // gates would populate are requeued so Phase 2 recomputes
                        // with the full field set.
                        bool metricFieldMissing = !hasRealSkip && ExpectedMetricsMissing(priorRec);
                        // Example: a prior record of type "curve" with a null Length and no skip
                        // list sets metricFieldMissing, so the object is requeued at priority 2.
                        // When both flags are false, the carried metrics stand and no job is
                        // queued.
                        if (schemaSkipStale || metricFieldMissing)
                            jobs.Add(new MetricJob(rec, obj.Geometry, 2));
                        continue;
                    }

                    // Priority based on prior relationship —
                    //   0 = new object   (no prior record at all)
                    //   1 = hash changed  (had a prior, but geom or bbox moved)
                    //   2 = requeued unchanged object (above)
                    // Sorted-by-priority before dispatch inside CapturePhase2,
                    // so new objects are computed first.
                    jobs.Add(new MetricJob(rec, obj.Geometry, priorRec != null ? 1 : 0));
                }
                catch (Exception ex)
                {
                    // Uses obj.Id because the stable id may not have been computed when the
                    // exception was thrown.
                    RhinoApp.WriteLine($"Elephant: skipped object {obj.Id}: {ex.Message}");
                }
            }
            Phase1LoopTicks = swTotal.ElapsedTicks - tLoop;

            // Objects refers to the same list that Phase 2 updates and Phase 3 sorts, so the
            // snapshot sees those changes without any copying.
            var snap = new SnapshotData
            {
                ElephantVersion = Version,
                SchemaVersion = CurrentSchemaVersion,
                // Ship basename only — the user's filesystem
                // path is a PII leak vector.
                RhinoDocPath = Path.GetFileName(filePath),
                SnapshotTimeUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                Tag = TagState.Consume(),
                Objects = records
            };

            // Doc-level forensic fields (mirrors CaptureFromFile3dm)
            long tDocFields = swTotal.ElapsedTicks;
            // Fills units, tolerances, file size, document user text, notes, the saving user and
            // machine, and the layer table. Each field is guarded separately, so one failure
            // leaves the rest filled.
            CaptureDocFields(snap, doc, filePath);
            Phase1DocFieldsTicks = swTotal.ElapsedTicks - tDocFields;

            return new Phase1Result
            {
                PartialSnap = snap,
                Records     = records,
                Jobs        = jobs,
                Tolerance   = tol,
                Budget      = budget,
                FilePath    = filePath,
                Prior       = prior,
            };
        }

        /// <summary>
        /// Duplicates the geometry; returns null when the geometry is null
        /// or the duplicate fails.
        /// </summary>
        private static GeometryBase SafeDuplicate(GeometryBase g)
        {
            if (g == null) return null;
            // Any exception from Duplicate is swallowed, and the caller then skips that job.
            try { return g.Duplicate(); }
            catch { return null; }
        }

        // Phase 2: runs on the caller thread. Sequential foreach over
        // the queued jobs; each job's geometry is duplicated and metrics are
        // computed on the copy, which is disposed afterwards.
        internal static void CapturePhase2(Phase1Result state, CancellationToken ct)
        {
            // Lowest priority value first: new, then changed, then requeued.
            state.Jobs.Sort((a, b) => a.Priority.CompareTo(b.Priority));

            // List.Sort is not stable, so jobs with equal priority may run in any order relative
            // to each other.
            foreach (var job in state.Jobs)
            {
                // Cancellation stops before the next job. Records not yet reached keep what Phase
                // 1 gave them: carried metrics for requeued objects, and no applied metrics for
                // new or changed ones.
                if (ct.IsCancellationRequested) break;

                GeometryBase dup = null;
                try
                {
                    // Metrics are computed on a copy, so GeomMetrics never works on the document's
                    // own geometry; a failed copy skips the job without a message.
                    dup = SafeDuplicate(job.Geometry);
                    if (dup == null) continue;
                    // Tags the profiler entries recorded during this Compute with the object's id.
                    MetricProfile.SetCurrentId(job.Record.Id);
                    // ApplyMetrics overwrites every metric field, including any values carried
                    // forward in Phase 1.
                    ApplyMetrics(job.Record, GeomMetrics.Compute(dup, state.Tolerance, state.Budget));
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"Elephant: metric compute failed for {job.Record.Id}: {ex.Message}");
                }
                finally
                {
                    // Always release the clone.
                    try { dup?.Dispose(); } catch { }
                }
            }
            state.Jobs = null;   // release geometry+record refs

            // Dump the metric profile after Compute so exhaustion is
            // visible next to the archive.
            string archiveDir = null;
            // archiveDir stays null when there is no file path or the lookup throws; the dump is
            // still requested in that case.
            try { if (!string.IsNullOrEmpty(state.FilePath)) archiveDir = SidecarWriter.GetArchiveDir(state.FilePath); }
            catch { }
            // Ends the profiling session that BeginSnapshot started in Phase 1.
            MetricProfile.EndAndDump(archiveDir);

            if (state.Budget.Exhausted)
            {
                // Only count actual deferrals (MetricsSkipped non-empty).
                // Many closed objects write Volume=0 with an empty skip-list —
                // that's Volume computed fast, not deferred.
                int deferred = 0;
                // Example: with 500 records of which 3 have a non-empty skip list, the message
                // reports 3 deferred objects along with the budget's elapsed seconds.
                foreach (var r in state.Records)
                    if (r.MetricsSkipped != null && r.MetricsSkipped.Count > 0) deferred++;
                RhinoApp.WriteLine($"Elephant: metric budget hit ({state.Budget.Elapsed.TotalSeconds:F1}s), " +
                    $"{deferred} objects have deferred metrics");
            }
        }

        /// <summary>
        /// Drops the job list so its geometry and record references can be released without running
        /// Phase 2. A null state or an already-cleared list does nothing.
        /// </summary>
        internal static void DisposeJobs(Phase1Result state)
        {
            if (state == null || state.Jobs == null) return;
            state.Jobs = null;
        }

        /// <summary>
        /// Final step: sorts the records, sets ObjectCount, adds the file hash and returns the same
        /// SnapshotData built in Phase 1. Call it only after Phase 2 so the sorted records already
        /// carry their metrics.
        /// </summary>
        internal static SnapshotData CapturePhase3Assemble(Phase1Result state)
        {
            // deterministic ordering regardless of cache hit pattern
            state.Records.Sort((a, b) => string.Compare(a.Id, b.Id, StringComparison.Ordinal));

            // Objects dropped by exceptions in Phase 1 are not counted, because they were never
            // added to Records.
            state.PartialSnap.ObjectCount = state.Records.Count;

            // Doc 3dm SHA256 scales with doc size; timed into
            // Phase1FileHashTicks.
            try
            {
                // No hash is written when the path is empty or the file is missing, for example
                // for a document never saved; DocSha256 then stays unset.
                if (!string.IsNullOrEmpty(state.FilePath) && File.Exists(state.FilePath))
                {
                    var swHashFile = System.Diagnostics.Stopwatch.StartNew();
                    state.PartialSnap.DocSha256 = ComputeFileSha256(state.FilePath);
                    swHashFile.Stop();
                    // Added to a counter that Phase 1 reset, so it reports this capture's
                    // file-hash time.
                    System.Threading.Interlocked.Add(ref Phase1FileHashTicks, swHashFile.ElapsedTicks);
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Elephant: doc file hash skipped: {ex.Message}");
            }

            return state.PartialSnap;
        }

        /// <summary>
        /// Fills the document-level fields of the live snapshot. RhinoDocFullPath receives the path
        /// exactly as given, while RhinoDocPath was set to the basename only.
        /// </summary>
        private static void CaptureDocFields(SnapshotData snap, RhinoDoc doc, string filePath)
        {
            try { snap.RhinoDocFullPath = filePath; } catch { }
            try { snap.Units = doc.ModelUnitSystem.ToString(); } catch { }
            try { snap.ToleranceAbs = doc.ModelAbsoluteTolerance; } catch { }
            try { snap.ToleranceAngleRad = doc.ModelAngleToleranceRadians; } catch { }
            try { snap.RhinoVersion = Rhino.RhinoApp.Version?.ToString(); } catch { }
            try
            {
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    var fi = new FileInfo(filePath);
                    // The size is taken from the file on disk, not from the open document.
                    snap.DocSizeBytes = fi.Length;
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Elephant: doc size skipped: {ex.Message}");
            }
            try
            {
                // Doc-level user text (Rhino's document user-string table — distinct from
                // per-object user_strings).
                var textDict = new Dictionary<string, string>();
                // The count is 0 when the string table is null, so the loop does not run.
                int cnt = doc.Strings?.Count ?? 0;
                for (int i = 0; i < cnt; i++)
                {
                    string k = doc.Strings.GetKey(i);
                    // Entries with empty keys are dropped, a null value becomes an empty string,
                    // and a repeated key keeps its last value.
                    if (string.IsNullOrEmpty(k)) continue;
                    string v = doc.Strings.GetValue(i) ?? "";
                    textDict[k] = v;
                }
                // Left unset rather than empty when no usable entries exist.
                if (textDict.Count > 0) snap.DocUserText = textDict;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Elephant: doc_user_text skipped: {ex.Message}");
            }
            try
            {
                string notes = doc.Notes;
                if (!string.IsNullOrEmpty(notes)) snap.Notes = notes;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Elephant: doc notes skipped: {ex.Message}");
            }
            // Records the account and machine running the capture, which are not necessarily the
            // ones that saved the file.
            try { snap.SavedByUser    = Environment.UserName;     } catch { }
            try { snap.SavedByMachine = Environment.MachineName;  } catch { }
            try { snap.Layers = CaptureLayers(doc); }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Elephant: layer table skipped: {ex.Message}");
            }
        }

        /// <summary>
        /// Capture the doc's layer table as a flat list of structural attributes.
        /// Deleted layers are skipped. Always captured even when empty list —
        /// explicit "we looked, nothing" is more useful than absent. Layers inside
        /// Rhino are STRUCTURAL (visibility/lock states cascade onto object trees)
        /// so tampering them has reach beyond just the layer entry; that's why
        /// schema 6 carries them as their own field family rather than nested
        /// under each object.
        /// </summary>
        private static List<LayerRecord> CaptureLayers(RhinoDoc doc)
        {
            // Layers are visited by table index. An index that throws on access, a null layer or a
            // deleted layer is skipped, and a layer whose fields throw is logged and skipped.
            var layers = new List<LayerRecord>();
            if (doc.Layers == null) return layers;

            int n = doc.Layers.Count;
            for (int i = 0; i < n; i++)
            {
                Rhino.DocObjects.Layer layer;
                try { layer = doc.Layers[i]; }
                catch { continue; }
                if (layer == null || layer.IsDeleted) continue;

                try
                {
                    // Name uses the full nesting path with "::" turned into "/", so "Site::Walls"
                    // becomes "Site/Walls". Color is eight lowercase hex digits, alpha first.
                    var rec = new LayerRecord
                    {
                        Id    = layer.Id.ToString(),
                        Name  = layer.FullPath.Replace("::", "/"),
                        Color = ArgbHex(layer.Color)
                    };
                    // Only non-default states are written: Visible only when false, Locked only
                    // when true, PlotWeight only when positive, PlotColor only when not opaque
                    // black, and indices only when not negative.
                    if (!layer.IsVisible) rec.Visible = false;
                    if (layer.IsLocked)    rec.Locked  = true;
                    if (layer.ParentLayerId != Guid.Empty) rec.ParentId = layer.ParentLayerId.ToString();
                    if (layer.PlotWeight > 0) rec.PlotWeight = layer.PlotWeight;
                    if (layer.PlotColor.ToArgb() != Color.Black.ToArgb()) rec.PlotColor = ArgbHex(layer.PlotColor);
                    // Material + linetype refs as raw indices.
                    if (layer.LinetypeIndex >= 0) rec.LinetypeIndex = layer.LinetypeIndex;
                    if (layer.RenderMaterialIndex >= 0) rec.MaterialIndex = layer.RenderMaterialIndex;
                    layers.Add(rec);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"Elephant: skipped layer {layer?.Id}: {ex.Message}");
                }
            }
            // Sorting by the Guid string gives the same order for the same set of layers, whatever
            // their table order.
            layers.Sort((a, b) => string.Compare(a.Id, b.Id, StringComparison.Ordinal));
            return layers;
        }

        // SHA-256 hex of the file on disk, opened with permissive sharing.
        private static string ComputeFileSha256(string filePath)
        {
            // Sharing includes Write and Delete, so opening does not fail when another handle
            // already has the file open for writing or deletion.
            using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                                                FileShare.Read | FileShare.Write | FileShare.Delete))
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var hash = sha.ComputeHash(stream);
                // A SHA-256 digest is 32 bytes, so the result is 64 lowercase hex characters.
                var sb = new System.Text.StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++)
                    sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Maps record id to prior record, with ordinal keys, for the Phase 1 lookup. Returns null
        /// for a null prior, a null object list or an empty list; records with null or empty ids
        /// are left out.
        /// </summary>
        internal static Dictionary<string, ObjectRecord> BuildPriorIndex(SnapshotData prior)
        {
            if (prior?.Objects == null || prior.Objects.Count == 0) return null;
            var idx = new Dictionary<string, ObjectRecord>(prior.Objects.Count, StringComparer.Ordinal);
            foreach (var r in prior.Objects)
                if (!string.IsNullOrEmpty(r.Id)) idx[r.Id] = r;   // later dupes overwrite earlier
            return idx;
        }

        /// <summary>
        /// Copies every metric field, including the skip list, from the prior record. It mirrors
        /// ApplyMetrics field for field, so a metric added to one must also be added to the other
        /// or unchanged objects would lose it.
        /// </summary>
        internal static void CarryForwardMetrics(ObjectRecord cur, ObjectRecord prior)
        {
            cur.Length      = prior.Length;
            cur.Area        = prior.Area;
            cur.Volume      = prior.Volume;
            cur.Centroid    = prior.Centroid;
            cur.IsClosed    = prior.IsClosed;
            cur.IsPlanar    = prior.IsPlanar;
            cur.IsPeriodic  = prior.IsPeriodic;
            cur.Degree      = prior.Degree;
            cur.FaceCount   = prior.FaceCount;
            cur.EdgeCount   = prior.EdgeCount;
            cur.VertexCount = prior.VertexCount;
            cur.MetricsSkipped = prior.MetricsSkipped;
        }

        // Returns true if the prior record lacks a metric field that the
        // current gates would populate for its type (and that was not explicitly
        // skipped). Forces recompute for any such record even when the geom hash
        // is unchanged.
        private static bool ExpectedMetricsMissing(ObjectRecord prior)
        {
            // Fields are tested only for null, so a metric computed as zero counts as present.
            if (prior == null) return false;
            var t = prior.Type;
            // An IsClosed of null or false means no volume is expected.
            var closed = prior.IsClosed == true;
            bool Skipped(string fname) =>
                prior.MetricsSkipped != null && prior.MetricsSkipped.Contains(fname);

            // Type strings are lowercased ObjectType names from the capture path. Any other type,
            // lights included, never forces a recompute.
            switch (t)
            {
                case "brep":
                case "extrusion":
                    // closed brep: volume; then area + centroid
                    if (closed && prior.Volume == null && !Skipped("volume")) return true;
                    if (prior.Area == null && !Skipped("area")) return true;
                    if (prior.Centroid == null && !Skipped("centroid")) return true;
                    break;
                case "mesh":
                    // closed mesh: volume; then area + centroid
                    if (closed && prior.Volume == null && !Skipped("volume")) return true;
                    if (prior.Area == null && !Skipped("area")) return true;
                    if (prior.Centroid == null && !Skipped("centroid")) return true;
                    break;
                case "surface":
                    // area + centroid
                    if (prior.Area == null && !Skipped("area")) return true;
                    if (prior.Centroid == null && !Skipped("centroid")) return true;
                    break;
                case "curve":
                    // length
                    if (prior.Length == null && !Skipped("length")) return true;
                    break;
            }
            return false;
        }


        // Phase 1 record construction — id, layer, name, bbox, geom hash, user
        // strings, attrs, but no metrics. priorRecForHashReuse, when non-null AND
        // type + bbox match, skips GeomHash.Compute entirely (hash-reuse fast path).
        // swSlice is the capture-loop Stopwatch; per-block ticks accumulate into
        // Phase1* fields.
        private static ObjectRecord BuildRecordSkeleton(RhinoObject obj, RhinoDoc doc,
                                                        ObjectRecord priorRecForHashReuse,
                                                        string id, System.Diagnostics.Stopwatch swSlice)
        {
            // Timing blocks: layer lookup, bbox+Round6, hash, userstrings, attrs.
            long tLayer = swSlice.ElapsedTicks;
            // Type is the ObjectType enum name in lower case, such as "brep" or "curve", which is
            // what ExpectedMetricsMissing switches on.
            string type = obj.ObjectType.ToString().ToLowerInvariant();
            int layerIdx = obj.Attributes.LayerIndex;
            // An out-of-range layer index gives an empty layer string instead of throwing.
            string layer = (layerIdx >= 0 && layerIdx < doc.Layers.Count)
                ? doc.Layers[layerIdx].FullPath.Replace("::", "/") : "";
            string name = obj.Attributes.Name ?? "";
            Interlocked.Add(ref Phase1LayerLookupTicks, swSlice.ElapsedTicks - tLayer);

            long tBbox = swSlice.ElapsedTicks;
            double[][] bbox = null;
            if (obj.Geometry != null)
            {
                // accurate: false requests the fast bounding box, which can be looser than the
                // tight one. It only needs to be repeatable between captures for hash reuse to
                // work.
                var bb = obj.Geometry.GetBoundingBox(accurate: false);
                // An invalid box leaves bbox null. Two null boxes compare equal in BboxEqual, so
                // such objects can still reuse a prior hash.
                if (bb.IsValid)
                    bbox = new[] {
                        new[] { Round6(bb.Min.X), Round6(bb.Min.Y), Round6(bb.Min.Z) },
                        new[] { Round6(bb.Max.X), Round6(bb.Max.Y), Round6(bb.Max.Z) }
                    };
            }
            Interlocked.Add(ref Phase1BboxTicks, swSlice.ElapsedTicks - tBbox);

            string hash;
            // Hash reuse needs the same type string and an exactly equal rounded bbox; a
            // difference in either computes a fresh hash.
            if (priorRecForHashReuse != null
                && string.Equals(priorRecForHashReuse.Type, type, StringComparison.Ordinal)
                && BboxEqual(priorRecForHashReuse.Bbox, bbox))
            {
                // A null prior hash is reused as an empty string.
                hash = priorRecForHashReuse.GeomHash ?? "";
                Interlocked.Increment(ref Phase1HashSkipped);
            }
            else
            {
                var swHash = System.Diagnostics.Stopwatch.StartNew();
                // Timed with its own stopwatch and counted as computed; the reuse path counts into
                // Phase1HashSkipped instead.
                hash = GeomHash.Compute(obj.Geometry);
                swHash.Stop();
                Interlocked.Add(ref Phase1HashTicks, swHash.ElapsedTicks);
                Interlocked.Increment(ref Phase1HashComputed);
            }

            long tUserStrings = swSlice.ElapsedTicks;
            List<string> parentIds = null;
            string parentRaw = obj.Attributes.GetUserString(LineageTracker.ParentKey);
            // Parent ids come from one comma-separated user string with empty pieces dropped, so
            // "a,,b" gives [a, b]. A missing value leaves ParentIds null.
            if (!string.IsNullOrEmpty(parentRaw))
                parentIds = new List<string>(parentRaw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));

            // Collect all user_strings except elephant_stable_id and
            // elephant_parent_ids (already captured above, don't double-emit).
            var userStrings = new Dictionary<string, string>();
            var ns = obj.Attributes.GetUserStrings();
            if (ns != null)
            {
                foreach (string key in ns.AllKeys)
                {
                    if (key == StableId.UserStringKey || key == LineageTracker.ParentKey)
                        continue;
                    userStrings[key] = ns[key];
                }
            }
            Interlocked.Add(ref Phase1UserStringsTicks, swSlice.ElapsedTicks - tUserStrings);

            long tAttrs = swSlice.ElapsedTicks;
            // UserStrings is null when nothing is left after filtering, so an empty dictionary is
            // never emitted.
            var rec = new ObjectRecord
            {
                Id = id,   // reuse id computed by the caller
                Type = type,
                Layer = layer,
                Name = name,
                Bbox = bbox,
                GeomHash = hash,
                ParentIds = parentIds,
                UserStrings = userStrings.Count > 0 ? userStrings : null,
            };

            // Object attrs — per-object material/color/linetype overrides
            CaptureObjectAttrs(rec, obj, doc);
            Interlocked.Add(ref Phase1AttrTicks, swSlice.ElapsedTicks - tAttrs);

            return rec;
        }

        /// <summary>
        /// Compares two 2×3 boxes element by element with exact equality. Both null counts as
        /// equal; one null or any malformed shape counts as unequal. Because values went through
        /// Round6, 1.0000004 and 1.0000001 are both stored as 1 and compare equal.
        /// </summary>
        private static bool BboxEqual(double[][] a, double[][] b)
        {
            if (a == null && b == null) return true;
            if (a == null || b == null) return false;
            if (a.Length != 2 || b.Length != 2) return false;
            for (int r = 0; r < 2; r++)
            {
                if (a[r] == null || b[r] == null) return false;
                if (a[r].Length != 3 || b[r].Length != 3) return false;
                for (int c = 0; c < 3; c++)
                    if (a[r][c] != b[r][c]) return false;
            }
            return true;
        }

        /// <summary>
        /// Overwrites every metric field with the fresh result, nulls included, so values carried
        /// forward in Phase 1 are replaced.
        /// </summary>
        private static void ApplyMetrics(ObjectRecord rec, GeometricMetrics m)
        {
            rec.Length      = m.Length;
            rec.Area        = m.Area;
            rec.Volume      = m.Volume;
            rec.Centroid    = m.Centroid;
            rec.IsClosed    = m.IsClosed;
            rec.IsPlanar    = m.IsPlanar;
            rec.IsPeriodic  = m.IsPeriodic;
            rec.Degree      = m.Degree;
            rec.FaceCount   = m.FaceCount;
            rec.EdgeCount   = m.EdgeCount;
            rec.VertexCount = m.VertexCount;
            // Record which metric keys were auto-skipped this snapshot
            // so inter-snap deltas can flag bucket transitions as topological
            // events rather than metric drift.
            rec.MetricsSkipped = m.Skipped;
        }

        /// <summary>
        /// Records per-object overrides of color, material, linetype, plot weight and plot color,
        /// plus lock and hide state and group names. Each block has its own try, so one failing
        /// attribute leaves the others filled.
        /// </summary>
        private static void CaptureObjectAttrs(ObjectRecord rec, RhinoObject obj, RhinoDoc doc)
        {
            var a = obj.Attributes;
            if (a == null) return;

            // Captured only when not FromLayer — those are inheriting defaults and
            // capturing them adds noise without verification value.
            try
            {
                var colorSrc = a.ColorSource;
                if (colorSrc != Rhino.DocObjects.ObjectColorSource.ColorFromLayer)
                {
                    rec.ColorSource = colorSrc.ToString();
                    // The color is written only together with its source; an object set to opaque
                    // red gets ColorSource plus "ffff0000".
                    rec.Color = ArgbHex(a.ObjectColor);
                }
            }
            catch { }

            try
            {
                var matSrc = a.MaterialSource;
                if (matSrc != Rhino.DocObjects.ObjectMaterialSource.MaterialFromLayer)
                {
                    rec.MaterialSource = matSrc.ToString();
                    rec.MaterialIndex = a.MaterialIndex;
                }
            }
            catch { }

            try
            {
                var ltSrc = a.LinetypeSource;
                if (ltSrc != Rhino.DocObjects.ObjectLinetypeSource.LinetypeFromLayer)
                {
                    rec.LinetypeSource = ltSrc.ToString();
                    rec.LinetypeIndex = a.LinetypeIndex;
                }
            }
            catch { }

            try
            {
                var pwSrc = a.PlotWeightSource;
                if (pwSrc != Rhino.DocObjects.ObjectPlotWeightSource.PlotWeightFromLayer)
                {
                    rec.PlotWeightSource = pwSrc.ToString();
                    rec.PlotWeight = a.PlotWeight;
                }
            }
            catch { }

            try
            {
                var pcSrc = a.PlotColorSource;
                if (pcSrc != Rhino.DocObjects.ObjectPlotColorSource.PlotColorFromLayer)
                {
                    rec.PlotColorSource = pcSrc.ToString();
                    rec.PlotColor = ArgbHex(a.PlotColor);
                }
            }
            catch { }

            // Locked / hidden are captured only when set (the defaults are omitted).
            try
            {
                // Mode holds a single value, so at most one of Locked and Visible is set, and
                // normal mode sets neither.
                if (a.Mode == Rhino.DocObjects.ObjectMode.Locked)  rec.Locked  = true;
                if (a.Mode == Rhino.DocObjects.ObjectMode.Hidden)  rec.Visible = false;
            }
            catch { }

            // Groups: object can belong to multiple. Resolve group indices to names;
            // fall back to "#<index>" if name lookup fails.
            try
            {
                var groupIdxs = a.GetGroupList();
                if (groupIdxs != null && groupIdxs.Length > 0)
                {
                    var groupNames = new List<string>(groupIdxs.Length);
                    foreach (int gi in groupIdxs)
                    {
                        // Indices outside the group table are skipped entirely. A valid index
                        // without a readable name becomes "#" plus the index, for example "#3".
                        if (gi < 0 || gi >= doc.Groups.Count) continue;
                        string gname = null;
                        try { gname = doc.Groups.GroupName(gi); } catch { }
                        if (string.IsNullOrEmpty(gname)) gname = "#" + gi;
                        groupNames.Add(gname);
                    }
                    if (groupNames.Count > 0)
                    {
                        groupNames.Sort(StringComparer.Ordinal); // deterministic order
                        rec.Groups = groupNames;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// The unsigned cast keeps the value non-negative so it prints as eight hex digits, alpha
        /// first; opaque black gives "ff000000".
        /// </summary>
        private static string ArgbHex(Color c) => ((uint)c.ToArgb()).ToString("x8");

        /// <summary>
        /// Rounds to six decimals with Math.Round's default midpoint-to-even rule, so 12.3456789
        /// becomes 12.345679; values within rounding of each other then compare equal in BboxEqual.
        /// </summary>
        private static double Round6(double v) => Math.Round(v, 6);

        // Fallback: extract snapshot from a saved .3dm without a running Rhino.
        // Used by: batch-snapshot, compare, which need to Read historical .3dm files.
        public static SnapshotData CaptureFromFile3dm(string filePath)
        {
            // Returns null when the file cannot be read or Read yields null. Otherwise every
            // object gets a full record and its metrics in one pass, with no prior reuse and no
            // cancellation.
            Rhino.FileIO.File3dm file3dm;
            try { file3dm = Rhino.FileIO.File3dm.Read(filePath); }
            catch (Exception) { return null; }

            if (file3dm == null) return null;

            // The using disposes the File3dm once the snapshot is built, including when an
            // exception escapes.
            using (var f = file3dm)
            {
                var records = new List<ObjectRecord>();
                var tol = 0.001;
                try { tol = f.Settings.ModelAbsoluteTolerance; } catch { }
                // One budget serves the whole file and is consumed in object order.
                var budget = new MetricBudget(GeomMetrics.DefaultBudget);

                // An object that throws is logged with the file's basename and left out of the
                // snapshot.
                foreach (var obj in f.Objects)
                {
                    try
                    {
                        var rec = BuildRecordFromFile3dm(obj, f, tol, budget);
                        if (rec != null) records.Add(rec);
                    }
                    catch (Exception ex)
                    {
                        RhinoApp.WriteLine($"Elephant: skipped object {obj?.Id} in {Path.GetFileName(filePath)}: {ex.Message}");
                    }
                }

                if (budget.Exhausted)
                {
                    int deferred = 0;
                    foreach (var r in records) if (r.MetricsSkipped != null && r.MetricsSkipped.Count > 0) deferred++;
                    RhinoApp.WriteLine($"Elephant: metric budget hit on {Path.GetFileName(filePath)} " +
                        $"({budget.Elapsed.TotalSeconds:F1}s), {deferred} objects deferred");
                }
                // Sorted by id to match the ordering of the live path.
                records.Sort((a, b) => string.Compare(a.Id, b.Id, StringComparison.Ordinal));

                var snap = new SnapshotData
                {
                    ElephantVersion = Version,
                    SchemaVersion = CurrentSchemaVersion,
                    RhinoDocPath    = Path.GetFileName(filePath),  // basename only
                    SnapshotTimeUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                    ObjectCount     = records.Count,
                    Objects         = records,
                    // Batch/file-based captures key objects by the
                    // stable-id user string, else the native object GUID, not via
                    // StableId.GetWithFallback as the live Capture path does. Tag
                    // this snap so cross-snapshot diff can refuse-by-default to
                    // compare it against live-keyed snaps.
                    IdScheme        = "native_guid_fallback",
                };
                // Doc-level forensic fields (file-backed equivalents)
                CaptureDocFieldsFromFile3dm(snap, f, filePath);
                return snap;
            }
        }

        /// <summary>
        /// File-backed counterpart of CaptureDocFields. DocSha256 is computed here directly because
        /// this path has no Phase 3, and every failure except the layer table's is swallowed
        /// without a message.
        /// </summary>
        private static void CaptureDocFieldsFromFile3dm(SnapshotData snap, Rhino.FileIO.File3dm file3dm, string filePath)
        {
            try { snap.RhinoDocFullPath = filePath; } catch { }
            try { snap.Units = file3dm.Settings.ModelUnitSystem.ToString(); } catch { }
            try { snap.ToleranceAbs = file3dm.Settings.ModelAbsoluteTolerance; } catch { }
            try { snap.ToleranceAngleRad = file3dm.Settings.ModelAngleToleranceRadians; } catch { }
            // docSize: populate from the file we already opened.
            try
            {
                if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
                {
                    var fi = new FileInfo(filePath);
                    snap.DocSizeBytes = fi.Length;
                    // The hash reopens the file by path with the same permissive sharing as in the
                    // live path.
                    snap.DocSha256    = ComputeFileSha256(filePath);
                }
            }
            catch { }
            try
            {
                var textDict = new Dictionary<string, string>();
                int cnt = file3dm.Strings?.Count ?? 0;
                for (int i = 0; i < cnt; i++)
                {
                    string k = file3dm.Strings.GetKey(i);
                    if (string.IsNullOrEmpty(k)) continue;
                    string v = file3dm.Strings.GetValue(i) ?? "";
                    textDict[k] = v;
                }
                if (textDict.Count > 0) snap.DocUserText = textDict;
            }
            catch { }
            try
            {
                // File3dm.Notes → string or null (File3dmNotes has .Notes + .Visible + .WindowRectangle)
                string notes = file3dm.Notes?.Notes;
                if (!string.IsNullOrEmpty(notes)) snap.Notes = notes;
            }
            catch { }
            // File3dm doesn't expose creating-user info, but batch process IS the creator
            try { snap.SavedByUser    = Environment.UserName;     } catch { }
            try { snap.SavedByMachine = Environment.MachineName;  } catch { }
            try { snap.Layers = CaptureLayersFromFile3dm(file3dm); } catch (Exception ex) { RhinoApp.WriteLine($"Elephant: layer table (batch) skipped: {ex.Message}"); }
        }

        /// <summary>
        /// Applies the same filtering, default omission and id sort as CaptureLayers, reading the
        /// file's layer table by index.
        /// </summary>
        private static List<LayerRecord> CaptureLayersFromFile3dm(Rhino.FileIO.File3dm file3dm)
        {
            var layers = new List<LayerRecord>();
            if (file3dm.AllLayers == null) return layers;
            int n = file3dm.AllLayers.Count;
            for (int i = 0; i < n; i++)
            {
                Rhino.DocObjects.Layer layer;
                try { layer = file3dm.AllLayers.FindIndex(i); }
                catch { continue; }
                if (layer == null || layer.IsDeleted) continue;
                try
                {
                    var rec = new LayerRecord
                    {
                        Id    = layer.Id.ToString(),
                        Name  = layer.FullPath.Replace("::", "/"),
                        Color = ArgbHex(layer.Color)
                    };
                    if (!layer.IsVisible) rec.Visible = false;
                    if (layer.IsLocked)    rec.Locked  = true;
                    if (layer.ParentLayerId != Guid.Empty) rec.ParentId = layer.ParentLayerId.ToString();
                    if (layer.PlotWeight > 0) rec.PlotWeight = layer.PlotWeight;
                    if (layer.PlotColor.ToArgb() != Color.Black.ToArgb()) rec.PlotColor = ArgbHex(layer.PlotColor);
                    if (layer.LinetypeIndex >= 0) rec.LinetypeIndex = layer.LinetypeIndex;
                    if (layer.RenderMaterialIndex >= 0) rec.MaterialIndex = layer.RenderMaterialIndex;
                    layers.Add(rec);
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"Elephant: skipped layer {layer?.Id} (batch): {ex.Message}");
                }
            }
            layers.Sort((a, b) => string.Compare(a.Id, b.Id, StringComparison.Ordinal));
            return layers;
        }

        /// <summary>
        /// Builds a complete record for one file object. It matches BuildRecordSkeleton plus
        /// ApplyMetrics, except that the hash is always computed and the metrics run immediately on
        /// the file's geometry.
        /// </summary>
        private static ObjectRecord BuildRecordFromFile3dm(Rhino.FileIO.File3dmObject obj, Rhino.FileIO.File3dm file3dm, double tolerance,
                                                            MetricBudget budget)
        {
            // Prefer the stable-id user string; fall back to the
            // native object GUID.
            string id;
            // An object with the stable-id user string uses that value, and one without it uses
            // its GUID string; this is why the snapshot is tagged native_guid_fallback.
            var userStrId = obj.Attributes?.GetUserString(StableId.UserStringKey);
            if (!string.IsNullOrEmpty(userStrId))       id = userStrId;
            else                                         id = obj.Id.ToString();
            // Missing geometry gives the type "unknown", for which ExpectedMetricsMissing never
            // expects any metric.
            string type = obj.Geometry?.ObjectType.ToString().ToLowerInvariant() ?? "unknown";
            int layerIdx = obj.Attributes?.LayerIndex ?? -1;
            string layer = "";
            // Guarded by the layer count and a null check, so a bad index leaves layer empty.
            if (layerIdx >= 0 && layerIdx < file3dm.AllLayers.Count)
            {
                var l = file3dm.AllLayers.FindIndex(layerIdx);
                if (l != null) layer = l.FullPath.Replace("::", "/");
            }
            string name = obj.Attributes?.Name ?? "";

            double[][] bbox = null;
            if (obj.Geometry != null)
            {
                var bb = obj.Geometry.GetBoundingBox(accurate: false);
                if (bb.IsValid)
                    bbox = new[] {
                        new[] { Round6(bb.Min.X), Round6(bb.Min.Y), Round6(bb.Min.Z) },
                        new[] { Round6(bb.Max.X), Round6(bb.Max.Y), Round6(bb.Max.Z) }
                    };
            }

            string hash = GeomHash.Compute(obj.Geometry);

            List<string> parentIds = null;
            string parentRaw = obj.Attributes?.GetUserString(LineageTracker.ParentKey);
            if (!string.IsNullOrEmpty(parentRaw))
                parentIds = new List<string>(parentRaw.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));

            var userStrings = new Dictionary<string, string>();
            var ns = obj.Attributes?.GetUserStrings();
            if (ns != null)
            {
                foreach (string key in ns.AllKeys)
                {
                    if (key == StableId.UserStringKey || key == LineageTracker.ParentKey) continue;
                    userStrings[key] = ns[key];
                }
            }

            var rec = new ObjectRecord
            {
                Id = id, Type = type, Layer = layer, Name = name,
                Bbox = bbox, GeomHash = hash,
                ParentIds = parentIds, UserStrings = userStrings.Count > 0 ? userStrings : null,
            };

            CaptureObjectAttrsFromFile3dm(rec, obj, file3dm);
            // Uses the budget passed in from CaptureFromFile3dm, which is shared across all
            // objects of the file.
            ApplyMetrics(rec, GeomMetrics.Compute(obj.Geometry, tolerance, budget));
            return rec;
        }

        /// <summary>
        /// Applies the same override rules as CaptureObjectAttrs, with group names read from the
        /// file's group table.
        /// </summary>
        private static void CaptureObjectAttrsFromFile3dm(ObjectRecord rec, Rhino.FileIO.File3dmObject obj, Rhino.FileIO.File3dm file3dm)
        {
            var a = obj.Attributes;
            if (a == null) return;

            try
            {
                var colorSrc = a.ColorSource;
                if (colorSrc != Rhino.DocObjects.ObjectColorSource.ColorFromLayer)
                {
                    rec.ColorSource = colorSrc.ToString();
                    rec.Color = ArgbHex(a.ObjectColor);
                }
            }
            catch { }

            try
            {
                var matSrc = a.MaterialSource;
                if (matSrc != Rhino.DocObjects.ObjectMaterialSource.MaterialFromLayer)
                {
                    rec.MaterialSource = matSrc.ToString();
                    rec.MaterialIndex = a.MaterialIndex;
                }
            }
            catch { }

            try
            {
                var ltSrc = a.LinetypeSource;
                if (ltSrc != Rhino.DocObjects.ObjectLinetypeSource.LinetypeFromLayer)
                {
                    rec.LinetypeSource = ltSrc.ToString();
                    rec.LinetypeIndex = a.LinetypeIndex;
                }
            }
            catch { }

            try
            {
                var pwSrc = a.PlotWeightSource;
                if (pwSrc != Rhino.DocObjects.ObjectPlotWeightSource.PlotWeightFromLayer)
                {
                    rec.PlotWeightSource = pwSrc.ToString();
                    rec.PlotWeight = a.PlotWeight;
                }
            }
            catch { }

            try
            {
                var pcSrc = a.PlotColorSource;
                if (pcSrc != Rhino.DocObjects.ObjectPlotColorSource.PlotColorFromLayer)
                {
                    rec.PlotColorSource = pcSrc.ToString();
                    rec.PlotColor = ArgbHex(a.PlotColor);
                }
            }
            catch { }

            try
            {
                if (a.Mode == Rhino.DocObjects.ObjectMode.Locked)  rec.Locked  = true;
                if (a.Mode == Rhino.DocObjects.ObjectMode.Hidden)  rec.Visible = false;
            }
            catch { }

            try
            {
                var groupIdxs = a.GetGroupList();
                if (groupIdxs != null && groupIdxs.Length > 0)
                {
                    var groupNames = new List<string>(groupIdxs.Length);
                    foreach (int gi in groupIdxs)
                    {
                        if (gi < 0 || gi >= file3dm.AllGroups.Count) continue;
                        string gname = null;
                        // A null group or an empty name falls back to "#" plus the index.
                        try { gname = file3dm.AllGroups.FindIndex(gi)?.Name; } catch { }
                        if (string.IsNullOrEmpty(gname)) gname = "#" + gi;
                        groupNames.Add(gname);
                    }
                    if (groupNames.Count > 0)
                    {
                        groupNames.Sort(StringComparer.Ordinal);
                        rec.Groups = groupNames;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Carries state from CapturePhase1 through CapturePhase2 to CapturePhase3Assemble. Records
        /// and PartialSnap.Objects refer to the same list, and Jobs is cleared after Phase 2.
        /// </summary>
        internal class Phase1Result
        {
            public SnapshotData PartialSnap { get; set; }
            public List<ObjectRecord> Records { get; set; }
            public List<MetricJob> Jobs { get; set; }
            public double Tolerance { get; set; }
            public MetricBudget Budget { get; set; }
            public string FilePath { get; set; }
            public SnapshotData Prior { get; set; }
        }

        /// <summary>
        /// Pairs a record with the live document geometry to measure and a priority: 0 for new, 1
        /// for changed, 2 for requeued unchanged. Lower values run first.
        /// </summary>
        internal struct MetricJob
        {
            public readonly ObjectRecord Record;
            public readonly GeometryBase Geometry;
            public readonly int Priority;

            public MetricJob(ObjectRecord r, GeometryBase g, int p)
            {
                Record = r;
                Geometry = g;
                Priority = p;
            }
        }
    }
}
