/*
 * Draws skid marks for one car. Each Tick call looks at every wheel: it casts down to find ground,
 * then appends spaced points to that wheel's current mark while the wheels are locked and moving.
 * It then ages every mark, recycles spent ones into a pool, hides those far from the camera, and
 * rebuilds the mesh of each visible mark that has changed. The raycast and mesh buffers, the
 * ground mask and the material are static, so every instance shares them. Break ends the current
 * runs, and Dispose destroys all mark objects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace YabbaDabbaDoo.Vehicles
{
    // The dark marks a locked wheel leaves on the ground, one per wheel.
    // Each mark is a mesh that grows as the car drives, dropped where a wheel
    // is no longer on the ground, a steady triangle strip filling each stretch.
    internal sealed class CarSkids : IDisposable
    {
        /// <summary>
        /// Age in seconds at which Tick trims a point. The last FadeFor seconds of that span are
        /// the fade-out applied in Build.
        /// </summary>
        private const float Lasts = 30f;
        private const float FadeFor = 5f;
        /// <summary>
        /// Minimum flat speed for a locked wheel to leave a mark. Strength ramps from 0.35 at this
        /// speed to 0.8 at six units above it.
        /// </summary>
        private const float StartsAt = 1.5f;
        /// <summary>
        /// Minimum distance between stored points. A gap of more than eight times this, 2 units,
        /// starts a new mark instead of bridging the gap.
        /// </summary>
        private const float Spacing = 0.25f;
        private const float Lift = 0.03f;
        /// <summary>
        /// Distance along a mark over which the texture repeats once, since U is Along divided by
        /// this.
        /// </summary>
        private const float MarkRepeat = 3f;
        /// <summary>
        /// A mark whose middle point is farther than this from the camera is hidden and not
        /// rebuilt.
        /// </summary>
        private const float SeenFrom = 150f;
        /// <summary>
        /// A run that reaches MostPoints carries on in a new mark. Once there are more than
        /// MostMarks marks, the oldest inactive one is recycled.
        /// </summary>
        private const int MostPoints = 400;
        private const int MostMarks = 64;

        private static Material s_material;
        /// <summary>
        /// A value of -1 means the mask has not been looked up yet. The constructor fills it once
        /// for all cars.
        /// </summary>
        private static int s_groundMask = -1;
        /// <summary>
        /// Buffers shared across every instance and call. Build clears them before use.
        /// </summary>
        private static readonly RaycastHit[] s_hits = new RaycastHit[8];
        private static readonly List<Vector3> s_vertices = new List<Vector3>();
        private static readonly List<Vector2> s_uvs = new List<Vector2>();
        private static readonly List<Color32> s_colours = new List<Color32>();
        private static readonly List<int> s_triangles = new List<int>();

        private readonly FlintstoneCar m_car;
        private readonly Rigidbody m_body;
        private readonly float m_width;
        /// <summary>
        /// The mark each wheel is extending. Indices 0 and 1 use the front hub, and even indices
        /// sit on the +x side. A null entry means that wheel is not marking.
        /// </summary>
        private readonly Mark[] m_active = new Mark[4];
        /// <summary>
        /// Every live mark, active or fading. NewMark appends, so index 0 is the oldest.
        /// </summary>
        private readonly List<Mark> m_marks = new List<Mark>();
        /// <summary>
        /// Marks whose GameObject and mesh are kept for NewMark to reuse.
        /// </summary>
        private readonly Stack<Mark> m_spare = new Stack<Mark>();
        /// <summary>
        /// Passed by ref to Floating.GetWaterLevel on each ground check.
        /// </summary>
        private WaterVolume m_water;

        internal CarSkids(FlintstoneCar car)
        {
            m_car = car;
            m_body = car.GetComponent<Rigidbody>();
            // Mark width follows wheel size: 0.6 of the scaled radius, never under 0.2. A radius
            // of 0.5 at scale 1 gives 0.3.
            m_width = Mathf.Max(0.2f, car.m_wheelRadius * 0.6f * car.transform.lossyScale.x);
            if (s_groundMask < 0)
                s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        }

        internal void Tick(Vector3 velocity, bool locked)
        {
            Transform transform = m_car.transform;
            float now = Time.time;
            Vector3 flat = new Vector3(velocity.x, 0f, velocity.z);
            float speed = flat.magnitude;
            bool marking = locked && speed > StartsAt;
            float wheelRadius = m_car.m_wheelRadius * transform.lossyScale.y;
            // Opacity for new points. At speed 4.5, (4.5 - 1.5) / 6 = 0.5, which gives 0.575. Any
            // speed of 7.5 or more gives 0.8.
            float strength = Mathf.Lerp(0.35f, 0.8f, Mathf.Clamp01((speed - StartsAt) / 6f));

            // Four wheels, four marks. Two only on a single track.
            for (int i = 0; i < m_active.Length; i++)
            {
                bool front = i < 2;
                Vector3 hub = front ? m_car.FrontHub : m_car.BackHub;
                // On a single track the side is zero, so both wheels of an axle sit on the centre
                // line, and odd indices are skipped below so each axle draws one mark.
                float side = m_car.m_singleTrack ? 0f : (i % 2 == 0 ? 1f : -1f);
                Vector3 wheel = transform.TransformPoint(hub + Vector3.right * (side * m_car.m_halfTrack));

                // Clearing the slot ends the run. The mark stays in m_marks and fades out like any
                // other.
                if (!marking || m_car.m_singleTrack && i % 2 == 1 || !Ground(wheel, wheelRadius, out var ground))
                {
                    m_active[i] = null;
                    continue;
                }

                // Lifted slightly along the normal so the strip sits above the surface it was cast
                // onto.
                Vector3 point = ground.point + ground.normal * Lift;
                Mark mark = m_active[i] ?? (m_active[i] = NewMark());
                List<Point> points = mark.Points;
                // The first point has no previous point to give a direction, so its cross
                // direction comes from the velocity.
                if (points.Count == 0)
                {
                    points.Add(new Point
                    {
                        At = point,
                        Side = Across(ground.normal, flat),
                        Born = now,
                        Along = 0f,
                        Alpha = strength
                    });
                    continue;
                }

                Point last = points[points.Count - 1];
                float gap = Vector3.Distance(last.At, point);
                // Closer than Spacing: keep the last point until the wheel has moved far enough.
                if (gap < Spacing)
                    continue;

                // A long jump from the last point: start fresh rather than
                // stretch between the two.
                if (gap > Spacing * 8f)
                {
                    // The old mark is left in m_marks but no longer active, so it ages out or is
                    // recycled once it has fewer than two points.
                    m_active[i] = mark = NewMark();
                    mark.Points.Add(new Point
                    {
                        At = point,
                        Side = Across(ground.normal, flat),
                        Born = now,
                        Along = 0f,
                        Alpha = strength
                    });
                    continue;
                }

                Point next = new Point
                {
                    At = point,
                    Side = Across(ground.normal, point - last.At),
                    Born = now,
                    Along = last.Along + gap,
                    Alpha = strength
                };
                points.Add(next);
                mark.Dirty = true;
                if (points.Count >= MostPoints)
                {
                    // Full but still skidding: start a new run from here.
                    m_active[i] = mark = NewMark();
                    // Sharing this point joins the two strips without a gap. Its Along carries
                    // over, so the texture and taper continue unbroken.
                    mark.Points.Add(next);
                }
            }

            Camera camera = Utils.GetMainCamera();
            for (int m = m_marks.Count - 1; m >= 0; m--)
            {
                Mark mark = m_marks[m];
                List<Point> points = mark.Points;
                int finished = 0;
                // Points are appended in time order, so the expired ones form a prefix, and
                // trimming stops at the first young point.
                while (finished < points.Count && now - points[finished].Born > Lasts)
                    finished++;
                if (finished > 0)
                {
                    points.RemoveRange(0, finished);
                    mark.Dirty = true;
                }

                bool active = Array.IndexOf(m_active, mark) >= 0;
                // A mark that can no longer draw a segment is dropped unless a wheel is still
                // extending it. While over MostMarks, index 0, the oldest, is dropped if inactive,
                // at most once per Tick, because the backward loop reaches m == 0 last.
                if (points.Count < 2 && !active || m_marks.Count > MostMarks && !active && m == 0)
                {
                    Recycle(m);
                    continue;
                }

                // The tail fades as well as the rest; rebuilding it when the oldest
                // point is getting old is what makes it wash out at the far end.
                if (points.Count > 0 && now - points[0].Born > Lasts - FadeFor && now - mark.BuiltAt > 0.1f)
                    mark.Dirty = true;

                // Distance is judged by the middle point only. A hidden mark stays dirty and is
                // rebuilt once it comes back in range.
                bool seen = points.Count >= 2 && camera &&
                            (camera.transform.position - points[points.Count / 2].At).sqrMagnitude < SeenFrom * SeenFrom;
                mark.Renderer.enabled = seen;
                if (seen && mark.Dirty)
                    Build(mark, now);
            }
        }

        /// <summary>
        /// Casts down from the hub by the radius plus 0.35 and keeps the nearest hit that is not on
        /// a rigidbody, which leaves out the car's own body. Ground whose water level is at least
        /// 0.05 above the hit point counts as no ground.
        /// </summary>
        private bool Ground(Vector3 hub, float radius, out RaycastHit ground)
        {
            ground = default;
            int hits = Physics.RaycastNonAlloc(hub, Vector3.down, s_hits, radius + 0.35f, s_groundMask, QueryTriggerInteraction.Ignore);
            bool found = false;
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = s_hits[i];
                if (hit.collider.attachedRigidbody != null || hit.distance <= 0f && hit.point == Vector3.zero)
                    continue;
                // Raycast results are not sorted, so the nearest hit is picked by distance here.
                if (found && hit.distance >= ground.distance)
                    continue;
                ground = hit;
                found = true;
            }

            return found && Floating.GetWaterLevel(hub, ref m_water) < ground.point.y + 0.05f;
        }

        /// <summary>
        /// Returns a unit vector across the heading on the surface. It falls back to world right
        /// when the cross product is near zero.
        /// </summary>
        private static Vector3 Across(Vector3 normal, Vector3 heading)
        {
            Vector3 side = Vector3.Cross(normal, heading);
            return side.sqrMagnitude > 0.000001f ? side.normalized : Vector3.right;
        }

        /// <summary>
        /// Rebuilds the whole mesh from Points, placing two vertices per point, half the width
        /// either side, joined to the previous pair by two triangles. So n points make 2n vertices
        /// and 6(n-1) indices.
        /// </summary>
        private void Build(Mark mark, float now)
        {
            s_vertices.Clear();
            s_uvs.Clear();
            s_colours.Clear();
            s_triangles.Clear();

            float half = m_width * 0.5f;
            List<Point> points = mark.Points;
            for (int i = 0; i < points.Count; i++)
            {
                Point point = points[i];
                // Stays at 1 until the last FadeFor seconds of a point's life. A point 27 seconds
                // old gives (30 - 27) / 5 = 0.6.
                float fading = Mathf.Clamp01((Lasts - (now - point.Born)) / FadeFor);
                // Tapers the start of a mark: 0.3 at Along 0, reaching full from Along 0.42 on.
                float tapering = Mathf.Clamp01(0.3f + point.Along / 0.6f);
                // Only alpha varies per vertex. For example, strength 0.8, fading 0.6 and tapering
                // 1 give 0.48, which is 122.
                Color32 colour = new Color32(38, 33, 28, (byte)(point.Alpha * fading * tapering * 255f));

                s_vertices.Add(point.At + point.Side * half);
                s_vertices.Add(point.At - point.Side * half);
                float along = point.Along / MarkRepeat;
                s_uvs.Add(new Vector2(along, 0f));
                s_uvs.Add(new Vector2(along, 1f));
                s_colours.Add(colour);
                s_colours.Add(colour);

                if (i <= 0)
                    continue;
                int v = (i - 1) * 2;
                s_triangles.Add(v);
                s_triangles.Add(v + 2);
                s_triangles.Add(v + 1);
                s_triangles.Add(v + 1);
                s_triangles.Add(v + 2);
                s_triangles.Add(v + 3);
            }

            Mesh mesh = mark.Mesh;
            // Clearing first keeps the old, possibly longer, index list from referring past the
            // new vertex count.
            mesh.Clear();
            mesh.SetVertices(s_vertices);
            mesh.SetUVs(0, s_uvs);
            mesh.SetColors(s_colours);
            mesh.SetTriangles(s_triangles, 0);
            mesh.RecalculateBounds();
            mark.Dirty = false;
            mark.BuiltAt = now;
        }

        /// <summary>
        /// Takes a pooled mark or creates a GameObject with a dynamic mesh, the shared material and
        /// no shadows. Either way the mark starts empty, hidden and dirty, and is appended to
        /// m_marks. It stays active only if the caller stores it in m_active.
        /// </summary>
        private Mark NewMark()
        {
            Mark mark;
            if (m_spare.Count > 0)
                mark = m_spare.Pop();
            else
            {
                mark = new Mark { Holder = new GameObject("ydd_skid"), Mesh = new Mesh { name = "ydd_skid" } };
                mark.Mesh.MarkDynamic();
                mark.Holder.AddComponent<MeshFilter>().sharedMesh = mark.Mesh;
                mark.Renderer = mark.Holder.AddComponent<MeshRenderer>();
                mark.Renderer.sharedMaterial = SkidMaterial(m_car);
                mark.Renderer.shadowCastingMode = ShadowCastingMode.Off;
                mark.Renderer.receiveShadows = false;
            }

            mark.Points.Clear();
            mark.Renderer.enabled = false;
            mark.Dirty = true;
            m_marks.Add(mark);
            return mark;
        }

        /// <summary>
        /// Removes the mark by index, which keeps Tick's backward loop valid. The mesh is emptied
        /// and hidden, but its objects are kept for reuse.
        /// </summary>
        private void Recycle(int index)
        {
            Mark mark = m_marks[index];
            m_marks.RemoveAt(index);
            mark.Points.Clear();
            mark.Mesh.Clear();
            mark.Renderer.enabled = false;
            m_spare.Push(mark);
        }

        /// <summary>
        /// Ends every wheel's current run, so the next marking point starts new marks. Existing
        /// marks keep fading as usual.
        /// </summary>
        internal void Break()
        {
            for (int i = 0; i < m_active.Length; i++)
                m_active[i] = null;
        }

        public void Dispose()
        {
            foreach (Mark mark in m_marks)
                Destroy(mark);
            foreach (Mark mark in m_spare)
                Destroy(mark);
            m_marks.Clear();
            m_spare.Clear();
        }

        private static void Destroy(Mark mark)
        {
            if (mark.Holder != null)
                UnityEngine.Object.Destroy(mark.Holder);
            if (mark.Mesh != null)
                UnityEngine.Object.Destroy(mark.Mesh);
        }

        /// <summary>
        /// Built on the first call from CarWake.ParticleMaterial and cached statically, so later
        /// calls return it for any car. It is rebuilt only if it has been destroyed.
        /// </summary>
        private static Material SkidMaterial(FlintstoneCar car)
        {
            if (s_material)
                return s_material;
            s_material = CarWake.ParticleMaterial(car);
            s_material.name = "ydd_skid";
            s_material.mainTexture = SkidTexture();
            s_material.renderQueue = (int)RenderQueue.Transparent;
            if (s_material.HasProperty("_InvFade"))
                s_material.SetFloat("_InvFade", 1000f);
            return s_material;
        }

        /// <summary>
        /// Dirty means the mesh no longer matches Points. BuiltAt is the time of the last Build.
        /// </summary>
        private sealed class Mark
        {
            public GameObject Holder;
            public Mesh Mesh;
            public MeshRenderer Renderer;
            public readonly List<Point> Points = new List<Point>();
            public bool Dirty;
            public float BuiltAt;
        }

        /// <summary>
        /// Side is a unit vector across the strip, and Born is the Time.time at creation. Along is
        /// the distance from the mark's start, and Alpha is the strength at creation.
        /// </summary>
        private struct Point
        {
            public Vector3 At;
            public Vector3 Side;
            public float Born;
            public float Along;
            public float Alpha;
        }

        // White, and dark where it has worn off: the mark's colour comes from the
        // vertices, so the texture only carries the wear.
        private static Texture2D SkidTexture()
        {
            // A fixed seed makes the texture the same on every run.
            System.Random random = new System.Random(23);
            float[,] across = CarWake.Grid(random, 2, 20);
            float[,] drag = CarWake.Grid(random, 6, 3);

            const int width = 64;
            const int height = 32;
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                float v = (y + 0.5f) / height;
                // Darkens both long edges: sin is 0 at v = 0 and v = 1, and the 1.6 factor
                // saturates the middle. At v = 0.1, sin is about 0.31, giving 0.49.
                float ends = Mathf.Clamp01(Mathf.Sin(Mathf.PI * v) * 1.6f);
                for (int x = 0; x < width; x++)
                {
                    float u = (x + 0.5f) / width;
                    float worn = 0.45f + 0.55f * CarWake.Sample(across, u, v);
                    float streak = 0.7f + 0.3f * CarWake.Sample(drag, u, v);
                    pixels[y * width + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(ends * worn * streak) * 255f));
                }
            }

            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, true) { name = "ydd_skid" };
            texture.SetPixels32(pixels);
            // Repeat along U lets the texture tile down the mark every MarkRepeat units. V is
            // clamped across the width.
            texture.wrapModeU = TextureWrapMode.Repeat;
            texture.wrapModeV = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            // Generates mipmaps and drops the CPU-side copy of the pixels.
            texture.Apply(true, true);
            return texture;
        }
    }
}
