/*
 * Times each metric call between BeginSnapshot and EndAndDump into a static sample list, but only
 * while the ELEPHANT_PROFILE_METRICS environment variable is non-empty. Record and RecordDeferred
 * append rows, and Record also keeps a copy of the first Brep whose volume took 5–50 ms.
 * EndAndDump prints a per-metric rollup, the slowest calls and a histogram to the Rhino command
 * line. It then writes a CSV and recomputes the copied Brep's volume on a pool thread, waiting at
 * most 5 seconds. Calls made outside a Begin/End pair do nothing, because the sample list is null
 * then.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Rhino;
using Rhino.Geometry;

namespace Elephant
{
    // One-shot profiling instrumentation for the metric-compute path. Gated
    // behind the ELEPHANT_PROFILE_METRICS env var; when off, the only cost is
    // a static bool check per call site.
    internal static class MetricProfile
    {
        /// <summary>
        /// One row per metric call; deferred rows carry 0 ms and are left out of the averages and
        /// the histogram.
        /// </summary>
        private struct Sample
        {
            public string ObjectId;
            public string Type;
            public int    FaceCount;
            public int    VertexCount;
            public string MetricName;
            public double ElapsedMs;
            public bool   Deferred;
        }

        /// <summary>
        /// Null outside a snapshot, which is what makes Record and RecordDeferred return early;
        /// BeginSnapshot must run first.
        /// </summary>
        private static List<Sample> _samples;
        /// <summary>
        /// Measures wall time from BeginSnapshot to EndAndDump for the rollup header.
        /// </summary>
        private static Stopwatch _snapshotWall;
        // A mid-size Brep captured for the background-thread spike. We don't
        // know at Record() time whether the next thing the main thread does is
        // a curve or a brep, so we stash the first brep with volume elapsed in
        // a reasonable band (5-50ms) rather than the largest one we see.
        private static Brep _spikeCandidate;
        private static string _spikeCandidateId;
        private static int _spikeCandidateFaceCount;

        /// <summary>
        /// Each thread sees its own value, and a thread that never called SetCurrentId reads null.
        /// </summary>
        [ThreadStatic]
        private static string _currentId;

        public static bool Enabled
        {
            // Checked again on every access, so each entry point re-reads the environment rather
            // than a cached flag.
            get { return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ELEPHANT_PROFILE_METRICS")); }
        }

        public static void SetCurrentId(string id) { _currentId = id; }
        public static string CurrentId { get { return _currentId; } }

        public static void BeginSnapshot()
        {
            if (!Enabled) return;
            // Replaces any earlier list, so samples from the previous snapshot are dropped; 8192
            // is only the starting capacity.
            _samples = new List<Sample>(8192);
            _snapshotWall = Stopwatch.StartNew();
            _spikeCandidate = null; _spikeCandidateId = null; _spikeCandidateFaceCount = 0;
        }

        public static void Record(string objectId, GeometryBase geom, string metricName, double elapsedMs)
        {
            if (!Enabled || _samples == null) return;

            int faces = 0, verts = 0;
            // Counts stay 0 for curves and other non-Brep, non-Mesh geometry. Exceptions are
            // swallowed so profiling cannot break the metric path; if the vertex read fails after
            // the face read, only faces is kept.
            try
            {
                if (geom is Brep b) { faces = b.Faces.Count; verts = b.Vertices.Count; }
                else if (geom is Mesh m) { faces = m.Faces.Count; verts = m.Vertices.Count; }
            }
            catch { }

            // Type holds the runtime class name, or "" when geom is null.
            _samples.Add(new Sample
            {
                ObjectId    = objectId,
                Type        = geom?.GetType().Name ?? "",
                FaceCount   = faces,
                VertexCount = verts,
                MetricName  = metricName,
                ElapsedMs   = elapsedMs,
                Deferred    = false,
            });

            // Stash a mid-size Brep for the spike. Only do this once per
            // snapshot, and only for a volume computation that took 5-50ms.
            if (_spikeCandidate == null &&
                geom is Brep brepCandidate &&
                metricName == "volume" &&
                elapsedMs >= 5.0 && elapsedMs <= 50.0)
            {
                try
                {
                    // A duplicate is stored so the spike does not depend on the caller's Brep
                    // staying alive; faces is reused from the count above.
                    _spikeCandidate = brepCandidate.DuplicateBrep();
                    _spikeCandidateId = objectId;
                    _spikeCandidateFaceCount = faces;
                }
                catch
                {
                    // Leaving the candidate null lets a later qualifying volume call try again.
                    _spikeCandidate = null;
                }
            }
        }

        /// <summary>
        /// Logs a call whose metric was not computed now, so call counts include it while its time
        /// stays 0.
        /// </summary>
        public static void RecordDeferred(string objectId, GeometryBase geom, string metricName)
        {
            if (!Enabled || _samples == null) return;

            int faces = 0, verts = 0;
            try
            {
                if (geom is Brep b) { faces = b.Faces.Count; verts = b.Vertices.Count; }
                else if (geom is Mesh m) { faces = m.Faces.Count; verts = m.Vertices.Count; }
            }
            catch { }

            _samples.Add(new Sample
            {
                ObjectId    = objectId,
                Type        = geom?.GetType().Name ?? "",
                FaceCount   = faces,
                VertexCount = verts,
                MetricName  = metricName,
                ElapsedMs   = 0,
                Deferred    = true,
            });
        }

        public static void EndAndDump(string sidecarDir)
        {
            if (!Enabled || _samples == null) { return; }
            // Stopped before dumping, so the reported wall time excludes the rollup, CSV and spike
            // work.
            _snapshotWall.Stop();

            // An exception in one step skips the later steps, but the finally block still ends the
            // snapshot.
            try
            {
                DumpRollup();
                DumpCsv(sidecarDir);
                RunThreadingSpike();
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("Elephant PROFILE: dump failed: " + ex.Message);
            }
            finally
            {
                // After this, Record calls are ignored until the next BeginSnapshot.
                _samples = null;
                _snapshotWall = null;
                // Free the captured Brep so it doesn't linger past the
                // snapshot that built it.
                if (_spikeCandidate != null)
                {
                    try { _spikeCandidate.Dispose(); } catch { }
                    _spikeCandidate = null;
                }
            }
        }

        private static void DumpRollup()
        {
            var byMetric = new Dictionary<string, (int Count, double TotalMs, int Deferred)>();
            foreach (var s in _samples)
            {
                // A missing key leaves agg at the default (0, 0.0, 0), so the first sample starts
                // from zero. The tuple is a value type, so it has to be written back below.
                byMetric.TryGetValue(s.MetricName, out var agg);
                agg.Count++;
                agg.TotalMs += s.ElapsedMs;
                if (s.Deferred) agg.Deferred++;
                byMetric[s.MetricName] = agg;
            }

            RhinoApp.WriteLine("--- Elephant PROFILE: metric rollup ---");
            RhinoApp.WriteLine($"wall: {_snapshotWall.Elapsed.TotalSeconds:F2}s, samples: {_samples.Count}");
            foreach (var kv in byMetric)
            {
                var (count, totalMs, deferred) = kv.Value;
                // Example: 10 calls with 3 deferred and 70 ms total give computed=7 and avg=10 ms,
                // so the 0 ms deferred rows do not pull the average down.
                int computed = count - deferred;
                double avg = computed > 0 ? totalMs / computed : 0;
                RhinoApp.WriteLine($"  {kv.Key,-22} calls={count,5} computed={computed,5} deferred={deferred,5} " +
                                   $"total={totalMs,8:F1}ms avg={avg,7:F2}ms");
            }

            // Top 10 slowest calls.
            _samples.Sort((a, b) => b.ElapsedMs.CompareTo(a.ElapsedMs));
            // The sort above reorders _samples in place, so the CSV written next is slowest-first
            // too. With fewer than 10 samples, all of them are printed.
            int top = Math.Min(10, _samples.Count);
            RhinoApp.WriteLine("--- top 10 slowest calls ---");
            for (int i = 0; i < top; i++)
            {
                var s = _samples[i];
                RhinoApp.WriteLine($"  {s.ElapsedMs,8:F1}ms  {s.MetricName,-22} faces={s.FaceCount,5} verts={s.VertexCount,6} id={s.ObjectId}");
            }

            // Log10 bucket histogram on computed calls only.
            int b0 = 0, b1 = 0, b2 = 0, b3 = 0, b4 = 0;
            foreach (var s in _samples)
            {
                if (s.Deferred) continue;
                // Buckets are half-open: 0.4 ms lands in <1ms, 9.99 ms in 1-10ms, and exactly 10.0
                // ms in 10-100.
                if (s.ElapsedMs < 1) b0++;
                else if (s.ElapsedMs < 10) b1++;
                else if (s.ElapsedMs < 100) b2++;
                else if (s.ElapsedMs < 1000) b3++;
                else b4++;
            }
            RhinoApp.WriteLine("--- bucket histogram (computed calls) ---");
            RhinoApp.WriteLine($"  <1ms:    {b0}");
            RhinoApp.WriteLine($"  1-10ms:  {b1}");
            RhinoApp.WriteLine($"  10-100:  {b2}");
            RhinoApp.WriteLine($"  100-1k:  {b3}");
            RhinoApp.WriteLine($"  1k+:     {b4}");
        }

        private static void DumpCsv(string sidecarDir)
        {
            // With no usable directory the CSV is skipped silently; the rollup has already been
            // printed.
            if (string.IsNullOrEmpty(sidecarDir) || !Directory.Exists(sidecarDir)) return;
            // The UTC stamp uses hyphens instead of colons so it is valid in a file name. Two
            // dumps in the same second share a name, and WriteAllText replaces the earlier file.
            string ts = DateTime.UtcNow.ToString("yyyy-MM-ddTHH-mm-ssZ");
            string fn = Path.Combine(sidecarDir, "_profile-" + ts + ".csv");

            var sb = new StringBuilder();
            sb.AppendLine("object_id,type,face_count,vertex_count,metric_name,elapsed_ms,deferred");
            foreach (var s in _samples)
            {
                // InvariantCulture keeps '.' as the decimal mark, so a locale's decimal comma
                // cannot add extra CSV columns.
                sb.AppendLine(string.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0},{1},{2},{3},{4},{5:F3},{6}",
                    s.ObjectId, s.Type, s.FaceCount, s.VertexCount, s.MetricName, s.ElapsedMs, s.Deferred ? 1 : 0));
            }
            File.WriteAllText(fn, sb.ToString());
            RhinoApp.WriteLine("--- profile csv: " + fn + " ---");
        }

        private static void RunThreadingSpike()
        {
            if (_spikeCandidate == null)
            {
                RhinoApp.WriteLine("--- threading spike: no mid-sized brep captured, skipping ---");
                return;
            }

            RhinoApp.WriteLine("--- threading spike: starting ---");
            RhinoApp.WriteLine($"  candidate: id={_spikeCandidateId} faces={_spikeCandidateFaceCount}");

            // The lambda writes these captured locals; they are read only after Wait reports
            // completion.
            double? bgVolume = null;
            string bgError = null;
            double bgElapsedMs = 0;
            // The task works on its own reference, which it keeps past a timeout.
            Brep spike = _spikeCandidate;
            var task = System.Threading.Tasks.Task.Run(() =>
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    // Only volume is requested; the first moments, second moments and product
                    // moments are all turned off.
                    using (var vmp = VolumeMassProperties.Compute(spike, true, false, false, false))
                    {
                        sw.Stop();
                        bgElapsedMs = sw.Elapsed.TotalMilliseconds;
                        if (vmp != null) bgVolume = vmp.Volume;
                    }
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    bgElapsedMs = sw.Elapsed.TotalMilliseconds;
                    bgError = ex.GetType().Name + ": " + ex.Message;
                }
            });

            // Blocks the calling thread for up to 5 seconds.
            bool completed = task.Wait(TimeSpan.FromSeconds(5));
            if (!completed)
            {
                RhinoApp.WriteLine("  result: TIMEOUT (>5s, task did not complete)");
                // The brep is still in use, so the task disposes it when it ends, not EndAndDump.
                _spikeCandidate = null;
                // The continuation runs whether the task succeeds or throws, so the Brep is freed
                // either way.
                task.ContinueWith(_ => { try { spike.Dispose(); } catch { } });
                return;
            }
            // The error is checked before the null result because the catch path never sets
            // bgVolume.
            if (bgError != null)
            {
                RhinoApp.WriteLine("  result: EXCEPTION on background thread: " + bgError);
                return;
            }
            if (bgVolume == null)
            {
                // A null return from Compute means no result and no exception; the elapsed time
                // still shows how long the attempt took.
                RhinoApp.WriteLine($"  result: NULL return from VolumeMassProperties.Compute ({bgElapsedMs:F1}ms)");
                return;
            }
            RhinoApp.WriteLine($"  result: SUCCESS volume={bgVolume:F4} elapsed={bgElapsedMs:F1}ms");
        }
    }
}
