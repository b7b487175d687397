// Stand-in for Rhino's SDK (RhinoCommon): geometry. Every shape is kept as plain points, polygons
// over them and a few numbers; lengths, areas, volumes and centroids are computed from those.
using System.Runtime.CompilerServices;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public record struct Point3d(double X, double Y, double Z)
    {
        public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        internal Vector3d FromOrigin => new(X, Y, Z);
    }

    public record struct Vector3d(double X, double Y, double Z)
    {
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator *(Vector3d v, double s) => new(v.X * s, v.Y * s, v.Z * s);
        internal Vector3d Unit => this * (1 / Length);
        internal Point3d AsPoint => new(X, Y, Z);
        internal static double Dot(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        internal static Vector3d Cross(Vector3d a, Vector3d b) =>
            new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    }

    public readonly record struct Interval(double T0, double T1);

    public readonly struct BoundingBox(Point3d min, Point3d max)
    {
        public Point3d Min { get; } = min;
        public Point3d Max { get; } = max;
        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

        internal static BoundingBox Of(IEnumerable<Point3d> points)
        {
            var min = new Point3d(double.MaxValue, double.MaxValue, double.MaxValue);
            var max = new Point3d(double.MinValue, double.MinValue, double.MinValue);
            foreach (Point3d p in points)
            {
                min = new Point3d(Math.Min(min.X, p.X), Math.Min(min.Y, p.Y), Math.Min(min.Z, p.Z));
                max = new Point3d(Math.Max(max.X, p.X), Math.Max(max.Y, p.Y), Math.Max(max.Z, p.Z));
            }
            return new BoundingBox(min, max);
        }
    }

    /// <summary>
    /// Readonly here, so the origin and axes cannot be set after construction, unlike RhinoCommon's
    /// mutable Plane.
    /// </summary>
    public readonly struct Plane
    {
        // The axes are made orthonormal: x as given, z = x cross y, y = z cross x.
        public Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis)
        {
            Origin = origin;
            XAxis = xAxis.Unit;
            ZAxis = Vector3d.Cross(XAxis, yAxis).Unit;
            YAxis = Vector3d.Cross(ZAxis, XAxis);
        }

        public static Plane WorldXY => new(new Point3d(0, 0, 0), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));
        public Point3d Origin { get; }
        public Vector3d XAxis { get; }
        public Vector3d YAxis { get; }
        public Vector3d ZAxis { get; }
        public double OriginX => Origin.X;
        public double OriginY => Origin.Y;
        public double OriginZ => Origin.Z;
        public Point3d PointAt(double x, double y) => Origin + XAxis * x + YAxis * y;
    }

    public abstract class GeometryBase : IDisposable
    {
        internal List<Point3d> Pts = new();
        internal List<int[]> Loops = new();
        internal double[] Values = [];

        public abstract ObjectType ObjectType { get; }

        // The polygons that areas, volumes and boxes are computed from: the loops over the points,
        // or the points themselves as one polygon when there are no loops.
        internal virtual IEnumerable<Point3d[]> Polygons =>
            Loops.Count == 0 ? [Pts.ToArray()] : Loops.Select(loop => loop.Select(i => Pts[i]).ToArray());

        /// <summary>
        /// The accurate flag is ignored; the box always bounds the polygon corners exactly.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate) => BoundingBox.Of(Polygons.SelectMany(p => p));

        // CRC-32 of the defining numbers, continuing from the given remainder.
        public uint DataCRC(uint currentRemainder)
        {
            uint crc = ~currentRemainder;
            foreach (byte b in Bytes())
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
            }
            return ~crc;
        }

        public GeometryBase Duplicate() => Read(new BinaryReader(new MemoryStream(Bytes())));

        public bool Translate(Vector3d motion)
        {
            for (int i = 0; i < Pts.Count; i++) Pts[i] += motion;
            return true;
        }

        /// <summary>
        /// Dispose does nothing here, whereas RhinoCommon frees the native geometry.
        /// </summary>
        public void Dispose() { }

        byte[] Bytes()
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            Write(writer);
            writer.Flush();
            return stream.ToArray();
        }

        internal void Write(BinaryWriter w)
        {
            w.Write(GetType().Name);
            w.Write(Pts.Count);
            foreach (Point3d p in Pts) { w.Write(p.X); w.Write(p.Y); w.Write(p.Z); }
            w.Write(Loops.Count);
            foreach (int[] loop in Loops)
            {
                w.Write(loop.Length);
                foreach (int i in loop) w.Write(i);
            }
            w.Write(Values.Length);
            foreach (double v in Values) w.Write(v);
        }

        internal static GeometryBase Read(BinaryReader r)
        {
            Type type = typeof(GeometryBase).Assembly.GetType("Rhino.Geometry." + r.ReadString());
            var g = (GeometryBase)RuntimeHelpers.GetUninitializedObject(type);
            g.Pts = Enumerable.Range(0, r.ReadInt32()).Select(_ => new Point3d(r.ReadDouble(), r.ReadDouble(), r.ReadDouble())).ToList();
            g.Loops = Enumerable.Range(0, r.ReadInt32()).Select(_ => Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadInt32()).ToArray()).ToList();
            g.Values = Enumerable.Range(0, r.ReadInt32()).Select(_ => r.ReadDouble()).ToArray();
            return g;
        }
    }

    // A curve is a polyline through its points; Values holds its degree.
    public class Curve : GeometryBase
    {
        /// <summary>
        /// RhinoCommon's Curve has no public constructor. This stub makes Curve itself a concrete
        /// polyline through the given points, with degree 1.
        /// </summary>
        public Curve(IEnumerable<Point3d> points)
        {
            Pts = points.ToList();
            Values = [1];
        }

        public override ObjectType ObjectType => ObjectType.Curve;
        public bool IsClosed => Pts.Count > 2 && Pts[0] == Pts[^1];
        // A polyline through its points is never periodic.
        public bool IsPeriodic => false;
        public int Degree => (int)Values[0];
        public bool IsPlanar() => Polygon.IsPlanar(Pts);
        public double GetLength() => Pts.Zip(Pts.Skip(1), (a, b) => (b - a).Length).Sum();
    }

    public class NurbsCurve : Curve
    {
        /// <summary>
        /// Only the stored degree changes. Shape, closedness and length stay those of the polyline
        /// through the points, whereas a real NURBS curve of degree above one does not in general
        /// pass through its interior control points.
        /// </summary>
        public NurbsCurve(int degree, IEnumerable<Point3d> points) : base(points)
        {
            Values = [degree];
        }
    }

    // A polyhedron: vertices and planar polygon faces.
    public class Brep : GeometryBase
    {
        public Brep(IEnumerable<Point3d> vertices, IEnumerable<int[]> faces)
        {
            Pts = vertices.ToList();
            Loops = faces.ToList();
        }

        public static Brep CreateFromBox(BoundingBox box)
        {
            Point3d a = box.Min, b = box.Max;
            return new Brep(
                [new(a.X, a.Y, a.Z), new(b.X, a.Y, a.Z), new(b.X, b.Y, a.Z), new(a.X, b.Y, a.Z),
                 new(a.X, a.Y, b.Z), new(b.X, a.Y, b.Z), new(b.X, b.Y, b.Z), new(a.X, b.Y, b.Z)],
                [[0, 3, 2, 1], [4, 5, 6, 7], [0, 1, 5, 4], [1, 2, 6, 5], [2, 3, 7, 6], [3, 0, 4, 7]]);
        }

        public override ObjectType ObjectType => ObjectType.Brep;
        public IReadOnlyList<BrepFace> Faces => Polygons.Select(p => new BrepFace(p)).ToList();
        /// <summary>
        /// Edges here are pairs of vertex indices with the smaller first, and Vertices are plain
        /// points; RhinoCommon gives BrepEdge and BrepVertex objects instead.
        /// </summary>
        public IReadOnlyCollection<(int, int)> Edges => Polygon.EdgeUses(Loops).Keys;
        public IReadOnlyList<Point3d> Vertices => Pts;
        public bool IsSolid => Polygon.IsClosed(Loops);
        public Brep DuplicateBrep() => (Brep)Duplicate();
    }

    public sealed class BrepFace(Point3d[] corners)
    {
        public bool IsPlanar() => Polygon.IsPlanar(corners);
    }

    public class Mesh : GeometryBase
    {
        public override ObjectType ObjectType => ObjectType.Mesh;
        public MeshVertexList Vertices => new(this);
        public MeshFaceList Faces => new(this);
        public bool IsClosed => Polygon.IsClosed(Loops);
    }

    public sealed class MeshVertexList(Mesh mesh)
    {
        public int Count => mesh.Pts.Count;
        public int Add(double x, double y, double z)
        {
            mesh.Pts.Add(new Point3d(x, y, z));
            return mesh.Pts.Count - 1;
        }
    }

    public sealed class MeshFaceList(Mesh mesh)
    {
        public int Count => mesh.Loops.Count;
        /// <summary>
        /// AddFace takes any number of indices here. RhinoCommon's MeshFaceList.AddFace takes three
        /// or four, since its mesh faces are triangles or quads.
        /// </summary>
        public int AddFace(params int[] vertexIndices)
        {
            mesh.Loops.Add(vertexIndices);
            return mesh.Loops.Count - 1;
        }
    }

    public abstract class Surface : GeometryBase
    {
        public virtual bool IsPlanar() => false;
        public virtual bool IsSolid => false;
        public abstract Interval Domain(int direction);
    }

    // A rectangle on a plane: Pts holds its four corners, Values its x and y extents.
    public class PlaneSurface : Surface
    {
        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents)
        {
            Pts = [plane.PointAt(xExtents.T0, yExtents.T0), plane.PointAt(xExtents.T1, yExtents.T0),
                   plane.PointAt(xExtents.T1, yExtents.T1), plane.PointAt(xExtents.T0, yExtents.T1)];
            Values = [xExtents.T0, xExtents.T1, yExtents.T0, yExtents.T1];
        }

        public override ObjectType ObjectType => ObjectType.Surface;
        public override bool IsPlanar() => true;
        public override Interval Domain(int direction) =>
            direction == 0 ? new Interval(Values[0], Values[1]) : new Interval(Values[2], Values[3]);

        // The plane is found again from the corners, so it follows a move.
        internal Plane Frame
        {
            get
            {
                Vector3d x = (Pts[1] - Pts[0]).Unit, y = (Pts[3] - Pts[0]).Unit;
                return new Plane(Pts[0] + x * -Values[0] + y * -Values[2], x, y);
            }
        }
    }

    public class ClippingPlaneSurface(Plane plane, Interval xExtents, Interval yExtents) : PlaneSurface(plane, xExtents, yExtents)
    {
        public override ObjectType ObjectType => ObjectType.ClipPlane;
        public Plane Plane => Frame;
    }

    // A planar profile moved along its plane's normal by a height (Values[0]); a closed profile is
    // capped at both ends.
    public class Extrusion : Surface
    {
        /// <summary>
        /// RhinoCommon builds extrusions from a planar curve with Extrusion.Create, where an
        /// argument chooses capping. Here the profile is a point list, and it is capped exactly
        /// when it is closed.
        /// </summary>
        public Extrusion(IEnumerable<Point3d> profile, double height)
        {
            Pts = profile.ToList();
            Values = [height];
        }

        public override ObjectType ObjectType => ObjectType.Extrusion;
        public override bool IsSolid => new Curve(Pts).IsClosed;
        public override Interval Domain(int direction) =>
            direction == 0 ? new Interval(0, new Curve(Pts).GetLength()) : new Interval(0, Values[0]);
        internal override IEnumerable<Point3d[]> Polygons => ToBrep().Polygons;

        public Brep ToBrep()
        {
            bool closed = IsSolid;
            List<Point3d> ring = closed ? Pts.Take(Pts.Count - 1).ToList() : Pts;
            int n = ring.Count;
            Vector3d up = Polygon.Normal(ring).Unit * Values[0];
            var faces = new List<int[]>();
            if (closed) faces.AddRange([Enumerable.Range(0, n).Reverse().ToArray(), Enumerable.Range(n, n).ToArray()]);
            for (int i = 0; i < (closed ? n : n - 1); i++)
                faces.Add([i, (i + 1) % n, n + (i + 1) % n, n + i]);
            return new Brep(ring.Concat(ring.Select(p => p + up)), faces);
        }
    }

    public sealed class AreaMassProperties(double area, Point3d centroid) : IDisposable
    {
        public double Area { get; } = area;
        public Point3d Centroid { get; } = centroid;
        public void Dispose() { }

        // A curve has an area only when it is closed and planar: the area it encloses.
        public static AreaMassProperties Compute(Curve curve) => curve.IsClosed && curve.IsPlanar() ? From(curve) : null;
        public static AreaMassProperties Compute(Brep brep) => From(brep);
        public static AreaMassProperties Compute(Mesh mesh) => From(mesh);
        public static AreaMassProperties Compute(Surface surface) => From(surface);

        // Sums the polygons' areas, each fanned into triangles signed along the polygon's normal.
        static AreaMassProperties From(GeometryBase g)
        {
            var (area, centroid) = Polygon.Sum(g, (a, b, c, normal) => Vector3d.Dot(Vector3d.Cross(b - a, c - a), normal) / 2, 3);
            return new AreaMassProperties(area, centroid);
        }
    }

    public sealed class VolumeMassProperties(double volume, Point3d centroid) : IDisposable
    {
        public double Volume { get; } = volume;
        public Point3d Centroid { get; } = centroid;
        public void Dispose() { }

        // Only a closed brep or mesh has a volume.
        public static VolumeMassProperties Compute(Brep brep, bool volume, bool firstMoments, bool secondMoments,
            bool productMoments, double relativeTolerance = 0, double absoluteTolerance = 0) => brep.IsSolid ? From(brep) : null;
        public static VolumeMassProperties Compute(Mesh mesh) => mesh.IsClosed ? From(mesh) : null;

        // Divergence theorem: the tetrahedra from the origin to each face triangle.
        static VolumeMassProperties From(GeometryBase g)
        {
            var (volume, centroid) = Polygon.Sum(g, (a, b, c, _) => Vector3d.Dot(a.FromOrigin, Vector3d.Cross(b.FromOrigin, c.FromOrigin)) / 6, 4);
            return new VolumeMassProperties(Math.Abs(volume), centroid);
        }
    }

    internal static class Polygon
    {
        // Newell's normal: its length is twice the area of a planar polygon.
        internal static Vector3d Normal(IList<Point3d> p)
        {
            var n = new Vector3d();
            for (int i = 0; i < p.Count; i++)
            {
                Point3d a = p[i], b = p[(i + 1) % p.Count];
                n += new Vector3d((a.Y - b.Y) * (a.Z + b.Z), (a.Z - b.Z) * (a.X + b.X), (a.X - b.X) * (a.Y + b.Y));
            }
            return n;
        }

        internal static bool IsPlanar(IList<Point3d> p)
        {
            Vector3d n = Normal(p);
            return n.Length < 1e-12 || p.All(q => Math.Abs(Vector3d.Dot(q - p[0], n.Unit)) < 1e-9);
        }

        internal static IEnumerable<(Point3d, Point3d, Point3d, Vector3d)> Triangles(GeometryBase g)
        {
            foreach (Point3d[] p in g.Polygons)
            {
                Vector3d n = Normal(p);
                if (n.Length < 1e-12) continue;
                for (int i = 1; i + 1 < p.Length; i++) yield return (p[0], p[i], p[i + 1], n.Unit);
            }
        }

        // Sums a measure over the triangles, and its centroid: each triangle's share sits at the
        // mean of its corners and the origin (divisor 4) or of its corners alone (divisor 3).
        internal static (double Total, Point3d Centroid) Sum(GeometryBase g, Func<Point3d, Point3d, Point3d, Vector3d, double> measure, double divisor)
        {
            double total = 0;
            var moment = new Vector3d();
            foreach (var (a, b, c, normal) in Triangles(g))
            {
                double t = measure(a, b, c, normal);
                total += t;
                moment += (a.FromOrigin + b.FromOrigin + c.FromOrigin) * (t / divisor);
            }
            return (total, (moment * (1 / total)).AsPoint);
        }

        // How many faces use each undirected edge.
        internal static Dictionary<(int, int), int> EdgeUses(List<int[]> loops)
        {
            var uses = new Dictionary<(int, int), int>();
            foreach (int[] loop in loops)
                for (int i = 0; i < loop.Length; i++)
                {
                    int a = loop[i], b = loop[(i + 1) % loop.Length];
                    var edge = (Math.Min(a, b), Math.Max(a, b));
                    uses[edge] = uses.GetValueOrDefault(edge) + 1;
                }
            return uses;
        }

        // Closed when every edge is shared by exactly two faces.
        internal static bool IsClosed(List<int[]> loops) => loops.Count > 0 && EdgeUses(loops).Values.All(n => n == 2);
    }
}
