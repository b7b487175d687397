using System;
using System.Diagnostics;
using Rhino.Geometry;

namespace Elephant
{
    /// <summary>
    /// Optional geometric metrics for snapshot emission — per-object area,
    /// length, volume, and centroid.
    ///
    /// Every metric is emitted as null on the JSON record when the object does
    /// not have that property (e.g. volume on an open surface) or when the
    /// wall-clock budget for this snapshot has been exhausted (defer rather than
    /// abort — centroid and area are the "save matters" metrics; volume often
    /// falls out of closed-brep computations for free). Counts of vertices /
    /// degree / edges are cheap API hits (PolyCurve length is already O(segments)).
    /// </summary>
    public static class GeomMetrics
    {
        /// <summary>Per-snapshot wall-clock budget for geometric metrics. If the
        /// accumulated area/volume/centroid computation time exceeds this budget for
        /// a given snapshot, the remaining objects have those metrics set to null and
        /// encoded under metrics_skipped instead of aborting the save.</summary>
        public static readonly TimeSpan DefaultBudget = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Compute the metric bundle for a geometry object. Null geometry returns
        /// a struct with every nullable field null (no-op safe). Budget is the
        /// caller-owned shared stopwatch that decides whether expensive metrics
        /// (area/volume/centroid) should run or be deferred.
        /// </summary>
        public static GeometricMetrics Compute(GeometryBase? geom, double tolerance, MetricBudget budget)
        {
            // Every metric starts unset; the switch below fills in only what applies to the
            // geometry's type. Any type outside the handled cases comes back with nothing filled
            // in and nothing skipped.
            GeometricMetrics m = default;
            if (geom == null) return m;
            // A tolerance of zero or below is replaced with 0.001 before it reaches
            // VolumeMassProperties. Only the brep, extrusion and surface paths take a tolerance at
            // all.
            if (tolerance <= 0) tolerance = 0.001;

            switch (geom)
            {
                case Curve curve:
                    ComputeCurveCheap(curve, ref m);
                    ComputeCurveExpensive(curve, budget, ref m);
                    break;
                case Brep brep:
                    ComputeBrepCheap(brep, ref m);
                    ComputeBrepExpensive(brep, tolerance, budget, ref m);
                    break;
                // Exhaustion is never checked partway through a computation. One
                // slow call can therefore push the accumulated time well past the budget, and the
                // skips only start with the next check.
                case Extrusion extrusion:
                    ComputeExtrusionCheap(extrusion, ref m);
                    ComputeExtrusionExpensive(extrusion, tolerance, budget, ref m);
                    break;
                case Mesh mesh:
                    ComputeMeshCheap(mesh, ref m);
                    ComputeMeshExpensive(mesh, budget, ref m);
                    break;
                // Case order matters here because the first match wins. If this case were moved
                // above Extrusion, extrusions would lose their volume and closed-solid handling.
                case Surface surface:
                    // Non-brep surfaces (NURBS surface, planar surface, etc.). Extrusion
                    // is a Surface subclass and is handled above, so this only fires for
                    // the rare leaf cases.
                    ComputeSurfaceExpensive(surface, tolerance, budget, ref m);
                    break;
            }
            return m;
        }

        // ---- Cheap metrics (no budget cost — always computed) -----------------

        private static void ComputeCurveCheap(Curve curve, ref GeometricMetrics m)
        {
            // Each property sits in its own try block, so a throwing getter leaves only that field
            // unset and the others are still recorded.
            try { m.IsClosed = curve.IsClosed; } catch { }
            try { if (curve.IsPeriodic) m.IsPeriodic = true; } catch { }
            try { if (curve.IsPlanar()) m.IsPlanar = true; } catch { }
            try { m.Length = curve.GetLength(); } catch { }
            try
            {
                if (curve is NurbsCurve nc)
                    m.Degree = nc.Degree;
                else
                    m.Degree = curve.Degree;
            }
            catch { }
        }

        private static void ComputeCurveExpensive(Curve curve, MetricBudget budget, ref GeometricMetrics m)
        {
            // Area is only meaningful on closed curves (area of the enclosed region).
            bool areaApplicable = false;
            // The planarity check is part of the gate, so a closed but non-planar curve is neither
            // measured nor marked skipped. It reads as "not applicable", not as "deferred".
            try { areaApplicable = curve.IsClosed && curve.IsPlanar(); } catch { }
            if (!areaApplicable) return;
            // An exhausted budget records the deferral in the profile and marks both area and
            // centroid as skipped. The caller can then tell "out of time" apart from "does not
            // apply".
            if (budget.Exhausted)
            {
                MetricProfile.RecordDeferred(MetricProfile.CurrentId, curve, "area_curve");
                m.Skip("area");
                m.Skip("centroid");
                return;
            }
            try
            {
                // Only the mass-property call is timed, and its elapsed time is added to the
                // shared budget before the result is checked. A call that returns null still uses
                // up budget.
                var sw = Stopwatch.StartNew();
                using var amp = AreaMassProperties.Compute(curve);
                sw.Stop();
                budget.Add(sw.Elapsed);
                MetricProfile.Record(MetricProfile.CurrentId, curve, "area_curve", sw.Elapsed.TotalMilliseconds);
                if (amp != null)
                {
                    m.Area = amp.Area;
                    var c = amp.Centroid;
                    m.Centroid = new double[] { c.X, c.Y, c.Z };
                }
                else
                {
                    m.Skip("area");
                    m.Skip("centroid");
                }
            }
            catch
            {
                m.Skip("area");
                m.Skip("centroid");
            }
        }

        private static void ComputeBrepCheap(Brep brep, ref GeometricMetrics m)
        {
            // The IsClosed field holds IsSolid here, and ComputeBrepExpensive reads it to choose
            // between the volume path and the area-only path.
            try { m.IsClosed = brep.IsSolid; }             catch { }
            try { m.FaceCount = brep.Faces.Count; }        catch { }
            try { m.EdgeCount = brep.Edges.Count; }        catch { }
            try { m.VertexCount = brep.Vertices.Count; }   catch { }
            try
            {
                // Single-face planar brep surfaces report IsPlanar naturally.
                if (brep.Faces.Count == 1 && brep.Faces[0].IsPlanar())
                    m.IsPlanar = true;
            }
            catch { }
        }

        private static void ComputeBrepExpensive(Brep brep, double tol, MetricBudget budget, ref GeometricMetrics m)
        {
            // Volume + centroid: solid breps only. VolumeMassProperties.Compute returns
            // null on open breps, so we gate on IsClosed to avoid the no-op call.
            if (m.IsClosed == true)
            {
                // This single check covers both expensive passes, so all three metrics are skipped
                // at once. Only the volume deferral is profiled, because the area pass never
                // starts.
                if (budget.Exhausted)
                {
                    MetricProfile.RecordDeferred(MetricProfile.CurrentId, brep, "volume");
                    m.Skip("volume");
                    m.Skip("centroid");
                    m.Skip("area");
                    return;
                }
                try
                {
                    var sw = Stopwatch.StartNew();
                    // The mass-property flags request volume and centroid only; the moment-related
                    // flags are off. The caller's tolerance is used as both the relative and the
                    // absolute tolerance.
                    using var vmp = VolumeMassProperties.Compute(brep, true, true, false, false, tol, tol);
                    sw.Stop();
                    budget.Add(sw.Elapsed);
                    MetricProfile.Record(MetricProfile.CurrentId, brep, "volume", sw.Elapsed.TotalMilliseconds);
                    if (vmp != null)
                    {
                        m.Volume = vmp.Volume;
                        var c = vmp.Centroid;
                        // For closed breps the centroid is the volume centroid. The area pass
                        // below does not overwrite it.
                        m.Centroid = new double[] { c.X, c.Y, c.Z };
                    }
                    else
                    {
                        m.Skip("volume");
                        m.Skip("centroid");
                    }
                }
                catch
                {
                    m.Skip("volume");
                    m.Skip("centroid");
                }
                // The budget is checked again because the volume call may have used it up. In that
                // case the volume and centroid already computed are kept and only the area is
                // skipped.
                if (budget.Exhausted)
                {
                    MetricProfile.RecordDeferred(MetricProfile.CurrentId, brep, "area_closed_brep");
                    m.Skip("area");
                    return;
                }
                try
                {
                    var sw = Stopwatch.StartNew();
                    using var amp = AreaMassProperties.Compute(brep);
                    sw.Stop();
                    budget.Add(sw.Elapsed);
                    MetricProfile.Record(MetricProfile.CurrentId, brep, "area_closed_brep", sw.Elapsed.TotalMilliseconds);
                    if (amp != null)
                        m.Area = amp.Area;
                    else
                        m.Skip("area");
                }
                catch
                {
                    m.Skip("area");
                }
            }
            else
            {
                // Open brep: area and centroid only.
                if (budget.Exhausted)
                {
                    MetricProfile.RecordDeferred(MetricProfile.CurrentId, brep, "area_open_brep");
                    m.Skip("area");
                    m.Skip("centroid");
                    return;
                }
                try
                {
                    var sw = Stopwatch.StartNew();
                    // For open breps the centroid is the area centroid, unlike the closed path
                    // above.
                    using var amp = AreaMassProperties.Compute(brep);
                    sw.Stop();
                    budget.Add(sw.Elapsed);
                    MetricProfile.Record(MetricProfile.CurrentId, brep, "area_open_brep", sw.Elapsed.TotalMilliseconds);
                    if (amp != null)
                    {
                        m.Area = amp.Area;
                        var c = amp.Centroid;
                        m.Centroid = new double[] { c.X, c.Y, c.Z };
                    }
                    else
                    {
                        m.Skip("area");
                        m.Skip("centroid");
                    }
                }
                catch
                {
                    m.Skip("area");
                    m.Skip("centroid");
                }
            }
        }

        private static void ComputeExtrusionCheap(Extrusion ext, ref GeometricMetrics m)
        {
            // Only IsClosed is recorded for an extrusion; face, edge and vertex counts stay unset.
            // Even so, ComputeBrepExpensive picks its path from this value, not from the converted
            // brep.
            try { m.IsClosed = ext.IsSolid; } catch { }
        }

        private static void ComputeExtrusionExpensive(Extrusion ext, double tol, MetricBudget budget, ref GeometricMetrics m)
        {
            // Convert to Brep and reuse. Preserves a single metric path so volume/centroid
            // semantics stay identical across extrusions, breps, and other analytic solids.
            Brep? brep;
            try { brep = ext.ToBrep(); }
            catch { brep = null; }
            // If the conversion fails, the result is neither measured nor marked skipped.
            if (brep == null) return;
            try
            {
                // Cheap metadata (IsClosed) was already captured from the Extrusion's
                // own Surface.IsSolid in ComputeExtrusionCheap; skip the redundant
                // brep-level cheap path.
                ComputeBrepExpensive(brep, tol, budget, ref m);
            }
            finally
            {
                // The brep is a temporary copy made only for this computation, and it is always
                // disposed, even when the expensive pass throws.
                brep.Dispose();
            }
        }

        private static void ComputeMeshCheap(Mesh mesh, ref GeometricMetrics m)
        {
            try { m.IsClosed = mesh.IsClosed; } catch { }
            try { m.FaceCount = mesh.Faces.Count; } catch { }
            try { m.VertexCount = mesh.Vertices.Count; } catch { }
        }

        private static void ComputeMeshExpensive(Mesh mesh, MetricBudget budget, ref GeometricMetrics m)
        {
            // Volume for closed meshes; area for either open or closed. AreaMassProperties
            // is surprisingly expensive on dense game-exported meshes — shared budget is
            // what keeps a pathological save from hanging Rhino.
            if (m.IsClosed == true)
            {
                // The profile gets both a volume and an area deferral here, whereas the equivalent
                // brep path records only the volume one.
                if (budget.Exhausted)
                {
                    MetricProfile.RecordDeferred(MetricProfile.CurrentId, mesh, "volume_mesh");
                    MetricProfile.RecordDeferred(MetricProfile.CurrentId, mesh, "area_closed_mesh");
                    m.Skip("volume");
                    m.Skip("area");
                    m.Skip("centroid");
                    return;
                }
                try
                {
                    var sw = Stopwatch.StartNew();
                    using var vmp = VolumeMassProperties.Compute(mesh);
                    sw.Stop();
                    budget.Add(sw.Elapsed);
                    MetricProfile.Record(MetricProfile.CurrentId, mesh, "volume_mesh", sw.Elapsed.TotalMilliseconds);
                    if (vmp != null)
                    {
                        m.Volume = vmp.Volume;
                        var c = vmp.Centroid;
                        m.Centroid = new double[] { c.X, c.Y, c.Z };
                    }
                    else
                    {
                        m.Skip("volume");
                        m.Skip("centroid");
                    }
                }
                catch
                {
                    m.Skip("volume");
                    m.Skip("centroid");
                }
                // As with breps, a second check lets an exhausted budget keep the volume and
                // centroid while skipping only the area.
                if (budget.Exhausted)
                {
                    MetricProfile.RecordDeferred(MetricProfile.CurrentId, mesh, "area_closed_mesh");
                    m.Skip("area");
                    return;
                }
                try
                {
                    var sw = Stopwatch.StartNew();
                    // On a closed mesh the centroid stays the volume centroid; this call
                    // contributes only the area.
                    using var amp = AreaMassProperties.Compute(mesh);
                    sw.Stop();
                    budget.Add(sw.Elapsed);
                    MetricProfile.Record(MetricProfile.CurrentId, mesh, "area_closed_mesh", sw.Elapsed.TotalMilliseconds);
                    if (amp != null)
                        m.Area = amp.Area;
                    else
                        m.Skip("area");
                }
                catch
                {
                    m.Skip("area");
                }
            }
            else
            {
                if (budget.Exhausted)
                {
                    MetricProfile.RecordDeferred(MetricProfile.CurrentId, mesh, "area_open_mesh");
                    m.Skip("area");
                    m.Skip("centroid");
                    return;
                }
                try
                {
                    var sw = Stopwatch.StartNew();
                    using var amp = AreaMassProperties.Compute(mesh);
                    sw.Stop();
                    budget.Add(sw.Elapsed);
                    MetricProfile.Record(MetricProfile.CurrentId, mesh, "area_open_mesh", sw.Elapsed.TotalMilliseconds);
                    if (amp != null)
                    {
                        m.Area = amp.Area;
                        var c = amp.Centroid;
                        m.Centroid = new double[] { c.X, c.Y, c.Z };
                    }
                    else
                    {
                        m.Skip("area");
                        m.Skip("centroid");
                    }
                }
                catch
                {
                    m.Skip("area");
                    m.Skip("centroid");
                }
            }
        }

        private static void ComputeSurfaceExpensive(Surface surface, double tol, MetricBudget budget, ref GeometricMetrics m)
        {
            // Planarity is recorded before the budget check, so it is filled in even when area and
            // centroid are deferred. IsClosed is never set for surfaces on this path.
            try { if (surface.IsPlanar()) m.IsPlanar = true; } catch { }
            if (budget.Exhausted)
            {
                MetricProfile.RecordDeferred(MetricProfile.CurrentId, surface, "area_surface");
                m.Skip("area");
                m.Skip("centroid");
                return;
            }
            try
            {
                var sw = Stopwatch.StartNew();
                using var amp = AreaMassProperties.Compute(surface);
                sw.Stop();
                budget.Add(sw.Elapsed);
                MetricProfile.Record(MetricProfile.CurrentId, surface, "area_surface", sw.Elapsed.TotalMilliseconds);
                if (amp != null)
                {
                    m.Area = amp.Area;
                    var c = amp.Centroid;
                    m.Centroid = new double[] { c.X, c.Y, c.Z };
                }
                else
                {
                    m.Skip("area");
                    m.Skip("centroid");
                }
            }
            catch
            {
                m.Skip("area");
                m.Skip("centroid");
            }
        }
    }
}
