// Stand-in for the Unity engine's rigid body: forces, velocities and a plain integration step.
using System;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        // The engine's cap on spin, in radians per second.
        private const float MaxSpin = 7f;

        public float mass = 1f;
        public bool useGravity = true;
        public bool isKinematic;
        public float linearDamping;
        public float angularDamping = 0.05f;
        public CollisionDetectionMode collisionDetectionMode;
        public RigidbodyInterpolation interpolation;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;

        private bool m_comSet;
        private Vector3 m_com;
        // Forces (N) and torques (N·m) gathered until the next step, and impulses (N·s).
        private Vector3 m_force;
        private Vector3 m_torque;
        private Vector3 m_impulse;

        // Local; by default the centre of the body's own colliders' bounds.
        public Vector3 centerOfMass
        {
            get
            {
                if (m_comSet) return m_com;
                return Measure(out Vector3 centre, out _) ? transform.InverseTransformPoint(centre) : Vector3.zero;
            }
            set
            {
                m_com = value;
                m_comSet = true;
            }
        }

        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            switch (mode)
            {
                case ForceMode.Force: m_force += force; break;
                case ForceMode.Acceleration: m_force += force * Mass; break;
                case ForceMode.Impulse: m_impulse += force; break;
                case ForceMode.VelocityChange: m_impulse += force * Mass; break;
            }
        }

        // A force at a world point also turns the body about its centre of mass.
        public void AddForceAtPosition(Vector3 force, Vector3 position)
        {
            if (isKinematic) return;
            m_force += force;
            m_torque += Vector3.Cross(position - worldCenterOfMass, force);
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) =>
            linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        private float Mass => Math.Max(mass, 1e-4f);

        // One physics step: gravity, forces, damping, then velocities into the transform.
        internal void Step(float dt)
        {
            float m = Mass;
            Transform t = transform;
            Quaternion rot = t.rotation;

            Vector3 v = linearVelocity + m_impulse / m + m_force * (dt / m);
            if (useGravity) v += Physics.gravity * dt;
            v *= 1f / (1f + dt * linearDamping);

            // Torque into the body's frame, divided by a box's inertia, and back.
            Vector3 size = Measure(out _, out Vector3 measured) ? measured : Vector3.one;
            // Unity takes rotational inertia from an inertia tensor it derives from the colliders
            // and exposes as inertiaTensor. This stub has no such property and instead treats the
            // body as a solid box of the measured size, each side at least 0.1 m (1 m per side
            // when no solid collider is found), keeping only the diagonal terms mass times (b
            // squared plus c squared) over 12. A 1 kg body of 2 by 1 by 4 gets about 1.42, 1.67
            // and 0.42 about x, y and z.
            float sx = Math.Max(size.x, 0.1f), sy = Math.Max(size.y, 0.1f), sz = Math.Max(size.z, 0.1f);
            Vector3 inertia = new Vector3(sy * sy + sz * sz, sx * sx + sz * sz, sx * sx + sy * sy) * (m / 12f);
            Vector3 local = Quaternion.Inverse(rot) * m_torque;
            Vector3 spinUp = rot * new Vector3(local.x / inertia.x, local.y / inertia.y, local.z / inertia.z);
            Vector3 w = angularVelocity + spinUp * dt;
            w *= 1f / (1f + dt * angularDamping);
            if (w.magnitude > MaxSpin) w = w.normalized * MaxSpin;

            linearVelocity = v;
            angularVelocity = w;
            m_force = m_torque = m_impulse = Vector3.zero;

            // Turn about the centre of mass, then move.
            Vector3 com = worldCenterOfMass;
            Vector3 pos = t.position;
            float angle = w.magnitude * dt;
            if (angle > 1e-9f)
            {
                Quaternion turn = Quaternion.AngleAxis(angle * (180f / MathF.PI), w.normalized);
                rot = Normalize(turn * rot);
                pos = com + turn * (pos - com);
            }
            t.position = pos + v * dt;
            t.rotation = rot;
        }

        private static Quaternion Normalize(Quaternion q)
        {
            float n = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return n > 1e-9f ? new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n) : Quaternion.identity;
        }

        // The box round the body's own solid colliders: its world centre and its size along the body's axes.
        private bool Measure(out Vector3 centre, out Vector3 size)
        {
            Transform t = transform;
            Quaternion inv = Quaternion.Inverse(t.rotation);
            Vector3 origin = t.position;
            bool any = false;
            Vector3 min = Vector3.zero, max = Vector3.zero;

            void Add(Vector3 world)
            {
                Vector3 p = inv * (world - origin);
                if (!any)
                {
                    min = max = p;
                    any = true;
                    return;
                }
                min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
            }

            foreach (Collider c in GetComponentsInChildren<Collider>(true))
            {
                if (c == null || c.isTrigger || !c.enabled || !c.gameObject.activeInHierarchy || c.attachedRigidbody != this) continue;
                Shape s = c.GetShape();
                if (s.Kind == ShapeKind.Box)
                {
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 corner = new Vector3(
                            (i & 1) == 0 ? -s.Half.x : s.Half.x,
                            (i & 2) == 0 ? -s.Half.y : s.Half.y,
                            (i & 4) == 0 ? -s.Half.z : s.Half.z);
                        Add(s.Centre + s.Rotation * corner);
                    }
                }
                else if (s.Kind == ShapeKind.Capsule)
                {
                    Vector3[] axes = { t.rotation * Vector3.right, t.rotation * Vector3.up, t.rotation * Vector3.forward };
                    foreach (Vector3 end in new[] { s.A, s.B })
                    foreach (Vector3 axis in axes)
                    {
                        Add(end + axis * s.Radius);
                        Add(end - axis * s.Radius);
                    }
                }
            }

            centre = any ? origin + t.rotation * ((min + max) * 0.5f) : origin;
            size = max - min;
            return any;
        }
    }
}
