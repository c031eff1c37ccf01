// Stand-in for the Unity engine's colliders: box, capsule, mesh (as its mesh's box) and terrain (a height field).
using System;

namespace UnityEngine
{
    // The world-space shape of a collider, as the queries see it.
    internal enum ShapeKind { None, Box, Capsule, Terrain }

    internal struct Shape
    {
        public ShapeKind Kind;
        public Vector3 Centre;      // box centre
        public Quaternion Rotation; // box orientation
        public Vector3 Half;        // box half extents
        public Vector3 A, B;        // capsule segment ends
        public float Radius;        // capsule radius
        public TerrainCollider Terrain;

        public static Shape Box(Vector3 centre, Quaternion rotation, Vector3 half) =>
            new Shape { Kind = ShapeKind.Box, Centre = centre, Rotation = rotation, Half = half };

        public static Shape Capsule(Vector3 a, Vector3 b, float radius) =>
            new Shape { Kind = ShapeKind.Capsule, A = a, B = b, Radius = radius };
    }

    public class Collider : Component
    {
        public bool isTrigger;
        public bool enabled = true;

        public Collider()
        {
            Physics.Register(this);
        }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // World AABB of the oriented shape.
        public Bounds bounds
        {
            get
            {
                Shape s = GetShape();
                switch (s.Kind)
                {
                    case ShapeKind.Box:
                    {
                        Vector3 ax = s.Rotation * Vector3.right, ay = s.Rotation * Vector3.up, az = s.Rotation * Vector3.forward;
                        Vector3 ext = new Vector3(
                            Math.Abs(ax.x) * s.Half.x + Math.Abs(ay.x) * s.Half.y + Math.Abs(az.x) * s.Half.z,
                            Math.Abs(ax.y) * s.Half.x + Math.Abs(ay.y) * s.Half.y + Math.Abs(az.y) * s.Half.z,
                            Math.Abs(ax.z) * s.Half.x + Math.Abs(ay.z) * s.Half.y + Math.Abs(az.z) * s.Half.z);
                        return new Bounds(s.Centre, ext * 2f);
                    }
                    case ShapeKind.Capsule:
                    {
                        Vector3 r = new Vector3(s.Radius, s.Radius, s.Radius);
                        Vector3 min = new Vector3(Math.Min(s.A.x, s.B.x), Math.Min(s.A.y, s.B.y), Math.Min(s.A.z, s.B.z)) - r;
                        Vector3 max = new Vector3(Math.Max(s.A.x, s.B.x), Math.Max(s.A.y, s.B.y), Math.Max(s.A.z, s.B.z)) + r;
                        return new Bounds((min + max) * 0.5f, max - min);
                    }
                    // Unity sizes terrain bounds from the terrain data. This stub gives a flat box
                    // Span wide on x and z and zero high, centred on the transform, whatever
                    // Height returns.
                    case ShapeKind.Terrain:
                    {
                        Vector3 p = transform.position;
                        return new Bounds(p, new Vector3(TerrainCollider.Span, 0f, TerrainCollider.Span));
                    }
                    default:
                        return new Bounds(transform.position, Vector3.zero);
                }
            }
        }

        internal virtual Shape GetShape() => default;

        // A local box (centre, size) carried into world space by the transform.
        internal Shape LocalBox(Vector3 centre, Vector3 size)
        {
            Transform t = transform;
            Vector3 scale = t.lossyScale;
            Vector3 half = new Vector3(Math.Abs(size.x * scale.x), Math.Abs(size.y * scale.y), Math.Abs(size.z * scale.z)) * 0.5f;
            return Shape.Box(t.TransformPoint(centre), t.rotation, half);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override Shape GetShape() => LocalBox(center, size);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        // 0 = x, 1 = y, 2 = z.
        public int direction = 1;

        internal override Shape GetShape()
        {
            Transform t = transform;
            Vector3 scale = t.lossyScale;
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float sx = Math.Abs(scale.x), sy = Math.Abs(scale.y), sz = Math.Abs(scale.z);
            float across = direction == 0 ? Math.Max(sy, sz) : direction == 2 ? Math.Max(sx, sy) : Math.Max(sx, sz);
            float r = radius * across;
            // The segment between the two sphere centres, in world space.
            Vector3 a = t.TransformPoint(center + axis * (height * 0.5f));
            Vector3 b = t.TransformPoint(center - axis * (height * 0.5f));
            float length = (a - b).magnitude;
            float inner = Math.Max(0f, length * 0.5f - r);
            Vector3 mid = (a + b) * 0.5f;
            Vector3 dir = length > 1e-6f ? (a - b) / length : Vector3.up;
            return Shape.Capsule(mid + dir * inner, mid - dir * inner, r);
        }
    }

    // The box of its MeshFilter's mesh bounds.
    public class MeshCollider : Collider
    {
        /// <summary>
        /// Unity's MeshCollider collides with the triangles of its own sharedMesh, or their convex
        /// hull. This stub instead reads the MeshFilter's mesh and uses only the oriented box of
        /// that mesh's bounds. With no filter or no mesh it has no shape.
        /// </summary>
        internal override Shape GetShape()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            if (filter == null || filter.sharedMesh == null) return default;
            Bounds b = filter.sharedMesh.bounds;
            return LocalBox(b.center, b.size);
        }
    }

    // The ground: a height field without edges.
    public class TerrainCollider : Collider
    {
        internal const float Span = 100000f;

        // Host-facing: the ground height at world (x, z). Null: flat at the transform's height.
        public Func<float, float, float> Height;

        internal float HeightAt(float x, float z) => Height != null ? Height(x, z) : transform.position.y;

        internal Vector3 NormalAt(float x, float z)
        {
            const float e = 0.05f;
            float dx = HeightAt(x - e, z) - HeightAt(x + e, z);
            float dz = HeightAt(x, z - e) - HeightAt(x, z + e);
            return new Vector3(dx, 2f * e, dz).normalized;
        }

        internal override Shape GetShape() => new Shape { Kind = ShapeKind.Terrain, Terrain = this };
    }
}
