// Stand-in for the Melmedex Artemis platform: the geometry views that a plug-in reads (topology, tessellation,
// bounding boxes, parts, location resolution) and the plain in-memory geometry model that the host builds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Melmedex.Artemis.Contracts.Data.Locations;
using Melmedex.Artemis.Data.Contracts.Views;
using Melmedex.Artemis.Geometry.Data.Contracts.Components;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Locations;
using Melmedex.Artemis.Simulation.Contracts.Data.Core.Units;
using Melmedex.Artemis.Simulation.Contracts.Data.Enums;
using Melmedex.JIDL.Common.Interop.DSPartMgr;

namespace Melmedex.Artemis.Geometry.Data.Contracts.Components
{
    public readonly record struct Vector3(float X, float Y, float Z)
    {
        private const float Tolerance = 1e-6f;

        public bool Equivalent(float x, float y, float z) =>
            Math.Abs(X - x) <= Tolerance && Math.Abs(Y - y) <= Tolerance && Math.Abs(Z - z) <= Tolerance;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static Vector3 operator *(float s, Vector3 a) => new(s * a.X, s * a.Y, s * a.Z);
    }

    public readonly record struct BoundingBox(Vector3 Minimum, Vector3 Maximum);

    public readonly record struct TopologyReference(ulong Id);

    /// <summary>Vertices as x, y, z floats; indices as a count followed by that many vertex indices, per polygon.</summary>
    public record Tessellation(IReadOnlyList<float> Vertices, IReadOnlyList<uint> Indices);
}

namespace Melmedex.Artemis.Geometry.Data.Contracts.Views
{
    public interface IUnitSystem
    {
        Unit GetExpectedUnit(QuantityName quantity);
    }

    public interface IPartView
    {
        IUnitSystem UnitSystem { get; }
    }

    public interface ITopologyView
    {
        TopologyReference Reference { get; }

        IPartView Part { get; }

        BoundingBox BoundingBox { get; }

        public interface WithFaces
        {
            IReadOnlySet<IFaceView> Faces { get; }
        }
    }

    public interface IBodyView : ITopologyView, ITopologyView.WithFaces
    {
    }

    public interface IShellBodyView : IBodyView
    {
    }

    public interface IFaceView : ITopologyView
    {
        Tessellation Tessellation { get; }
    }

    public interface IVertexView : ITopologyView
    {
        Vector3 Position { get; }
    }

    public interface IEdgeView : ITopologyView
    {
        IReadOnlyList<IVertexView> Vertices { get; }

        Tessellation Tessellation { get; }

        IEnumerable<IBodyView> Bodies { get; }

        Vector3 Centroid { get; }
    }

    public interface IGeometryView
    {
        bool TryGetLocationView(Location location, out ISet<ITopologyView> views);

        bool TryGetLocationView(Location location, ISimulationView simulation, out ISet<ITopologyView> views);

        ISet<ITopologyView> GetLocationView(Location location);

        /// <summary>Hands a pointer to the CAD system's part manager, where the geometry has one.</summary>
        bool TryGetPartManagerPointer(out IntPtr pointer);
    }

    public static class TopologyViewExtensions
    {
        /// <summary>Extends topology to the objects it references; this host's topology references no other objects.</summary>
        public static IEnumerable<ITopologyView> DecomposeReferencedObjectScopes(this ISet<ITopologyView> views) => views;
    }

    /// <summary>The host's in-memory geometry: boxes and rectangular sheets, one part, resolved by reference id.</summary>
    public class GeometryModel : IGeometryView
    {
        private readonly Dictionary<ulong, ITopologyView> _topology = new();
        private ulong _nextId = 1;

        public GeometryModel(Unit lengthUnit = null)
        {
            Part = new PartView(new UnitSystem(lengthUnit ?? new SIUnit { Type = SIUnitType.Meter }));
            PartManager = new PmPartMgr(() => Bodies.Select(b => b.Reference.Id).ToList());
        }

        public IPartView Part { get; }

        /// <summary>The CAD part manager; null for geometry that has none.</summary>
        public IPmPartMgr PartManager { get; set; }

        public IEnumerable<IBodyView> Bodies => _topology.Values.OfType<IBodyView>();

        public IBodyView AddBox(Vector3 min, Vector3 max)
        {
            var body = Add(new Body(this));
            Vector3 P(int i) => new((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z);
            foreach (var q in new[] { (0, 2, 3, 1), (4, 5, 7, 6), (0, 1, 5, 4), (2, 6, 7, 3), (0, 4, 6, 2), (1, 3, 7, 5) })
            {
                body.FaceSet.Add(Add(new Face(this, new[] { P(q.Item1), P(q.Item2), P(q.Item3), P(q.Item4) })));
            }

            return body;
        }

        /// <summary>Adds a rectangular sheet with corners origin, origin + u, origin + u + v, origin + v.</summary>
        public IShellBodyView AddSheet(Vector3 origin, Vector3 u, Vector3 v)
        {
            var body = Add(new SheetBody(this));
            var corners = new[] { origin, origin + u, origin + u + v, origin + v };
            body.FaceSet.Add(Add(new Face(this, corners)));
            var vertices = corners.Select(c => Add(new Vertex(this, c))).ToArray();
            for (var i = 0; i < 4; i++)
            {
                body.Edges.Add(Add(new Edge(this, body, vertices[i], vertices[(i + 1) % 4])));
            }

            return body;
        }

        public IReadOnlyList<IEdgeView> EdgesOf(IShellBodyView sheet) => ((Body)sheet).Edges;

        public static Location LocationOf(params ITopologyView[] views) => new TopologyLocation(views.Select(v => v.Reference.Id).ToArray());

        public bool TryGetLocationView(Location location, out ISet<ITopologyView> views)
        {
            views = new HashSet<ITopologyView>();
            return Collect(location, views);
        }

        public bool TryGetLocationView(Location location, ISimulationView simulation, out ISet<ITopologyView> views) => TryGetLocationView(location, out views);

        public ISet<ITopologyView> GetLocationView(Location location) =>
            TryGetLocationView(location, out var views) ? views : throw new ArgumentException("The location names topology that the geometry does not hold.");

        public bool TryGetPartManagerPointer(out IntPtr pointer)
        {
            pointer = PartManager is null ? IntPtr.Zero : GCHandle.ToIntPtr(GCHandle.Alloc(PartManager, GCHandleType.Weak));
            return PartManager is not null;
        }

        private bool Collect(Location location, ISet<ITopologyView> views)
        {
            switch (location)
            {
                case TopologyLocation topology:
                    foreach (var id in topology.ReferenceIds)
                    {
                        if (!_topology.TryGetValue(id, out var view))
                        {
                            return false;
                        }

                        views.Add(view);
                    }

                    return true;
                case LocationSet set:
                    return set.Locations.Aggregate(true, (found, l) => Collect(l, views) && found);
                default:
                    return false;
            }
        }

        private T Add<T>(T view) where T : Topology
        {
            view.Reference = new TopologyReference(_nextId++);
            _topology[view.Reference.Id] = view;
            return view;
        }

        private record PartView(IUnitSystem UnitSystem) : IPartView;

        private record UnitSystem(Unit Length) : IUnitSystem
        {
            public Unit GetExpectedUnit(QuantityName quantity) =>
                quantity == QuantityName.Length ? Length : throw new NotSupportedException($"No unit for {quantity}.");
        }

        private abstract class Topology : ITopologyView
        {
            protected Topology(GeometryModel model, IEnumerable<Vector3> points)
            {
                Part = model.Part;
                Points = points.ToList();
            }

            public TopologyReference Reference { get; set; }

            public IPartView Part { get; }

            protected virtual IReadOnlyList<Vector3> Points { get; }

            public BoundingBox BoundingBox => new(
                new Vector3(Points.Min(p => p.X), Points.Min(p => p.Y), Points.Min(p => p.Z)),
                new Vector3(Points.Max(p => p.X), Points.Max(p => p.Y), Points.Max(p => p.Z)));

            protected static Tessellation Tessellate(IReadOnlyList<Vector3> points, params uint[] indices) =>
                new(points.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToList(), indices);
        }

        private class Body : Topology, IBodyView
        {
            public Body(GeometryModel model) : base(model, Array.Empty<Vector3>())
            {
            }

            public HashSet<IFaceView> FaceSet { get; } = new();

            public List<IEdgeView> Edges { get; } = new();

            public IReadOnlySet<IFaceView> Faces => FaceSet;

            protected override IReadOnlyList<Vector3> Points => FaceSet.Cast<Face>().SelectMany(f => f.Corners).ToList();
        }

        private class SheetBody : Body, IShellBodyView
        {
            public SheetBody(GeometryModel model) : base(model)
            {
            }
        }

        private class Face : Topology, IFaceView
        {
            public Face(GeometryModel model, Vector3[] corners) : base(model, corners)
            {
                Corners = corners;
                Tessellation = Tessellate(corners, 3, 0, 1, 2, 3, 0, 2, 3);
            }

            public IReadOnlyList<Vector3> Corners { get; }

            public Tessellation Tessellation { get; }
        }

        private class Vertex : Topology, IVertexView
        {
            public Vertex(GeometryModel model, Vector3 position) : base(model, new[] { position }) => Position = position;

            public Vector3 Position { get; }
        }

        private class Edge : Topology, IEdgeView
        {
            public Edge(GeometryModel model, Body body, Vertex start, Vertex end) : base(model, new[] { start.Position, end.Position })
            {
                Vertices = new IVertexView[] { start, end };
                Bodies = new IBodyView[] { body };
                Tessellation = Tessellate(new[] { start.Position, end.Position }, 2, 0, 1);
            }

            public IReadOnlyList<IVertexView> Vertices { get; }

            public Tessellation Tessellation { get; }

            public IEnumerable<IBodyView> Bodies { get; }

            public Vector3 Centroid => 0.5f * (Vertices[0].Position + Vertices[1].Position);
        }
    }
}
