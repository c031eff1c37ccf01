using System;
using System.Collections.Generic;
using UnityEngine;

namespace YabbaDabbaDoo.Vehicles
{
    /// <summary>
    /// A white line behind each spinning hub while a car drives the shallows, fading out over a few
    /// seconds. Worked out locally on each client, with nothing to send or synchronise. Each line is
    /// its own quad strip, so the two hubs are laid out independently.
    /// </summary>
    internal sealed class CarWake : IDisposable
    {
        private const float Lasts = 3f;
        private const float StartsAt = 0.8f;
        private const float StopsAt = 0.5f;
        private const float Spacing = 0.3f;
        private const float FoamRepeat = 4f;
        private const float SeenFrom = 120f;
        private const int MostPoints = 160;

        private sealed class Strip
        {
            public GameObject Holder;
            public Mesh Mesh;
            public MeshRenderer Renderer;
            public readonly List<Point> Points = new List<Point>();
            public Point Head;
            public bool Emitting;
        }

        private struct Point
        {
            public Vector3 At;
            public Vector3 Side;
            public float Born;
            public float Along;
        }

        private static readonly List<Vector3> s_vertices = new List<Vector3>();
        private static readonly List<Vector2> s_uvs = new List<Vector2>();
        private static readonly List<Color32> s_colours = new List<Color32>();
        private static readonly List<int> s_triangles = new List<int>();
        private static Material s_material;

        private readonly FlintstoneCar m_car;
        private readonly Strip[] m_strips = new Strip[2];
        private readonly float m_width;
        private bool m_frontTrails;
        private bool m_moving;
        private WaterVolume m_water;

        internal CarWake(FlintstoneCar car)
        {
            m_car = car;
            // About two wheels wide, and never under half a metre.
            m_width = Mathf.Max(0.5f, car.m_wheelRadius * 4f * car.transform.lossyScale.x);
            Material material = WakeMaterial(car);
            for (int i = 0; i < m_strips.Length; i++)
            {
                Strip strip = new Strip { Holder = new GameObject("ydd_wake") };
                strip.Mesh = new Mesh { name = "ydd_wake" };
                strip.Mesh.MarkDynamic();
                strip.Holder.AddComponent<MeshFilter>().sharedMesh = strip.Mesh;
                strip.Renderer = strip.Holder.AddComponent<MeshRenderer>();
                strip.Renderer.sharedMaterial = material;
                strip.Renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                strip.Renderer.receiveShadows = false;
                strip.Renderer.enabled = false;
                m_strips[i] = strip;
            }
        }

        internal void Tick(Vector3 velocity, float speed)
        {
            Transform transform = m_car.transform;
            float now = Time.time;

            // Further off than this and there is nothing to see.
            Camera camera = Utils.GetMainCamera();
            bool seen = camera != null
                        && (camera.transform.position - transform.position).sqrMagnitude < SeenFrom * SeenFrom;

            // Horizontal ground speed, whatever the direction of travel; a car sliding sideways
            // counts as moving.
            float flatSpeed = new Vector2(velocity.x, velocity.z).magnitude;
            // Two thresholds so the line does not flicker on and off near one speed: it starts
            // above 0.8 and only stops once below 0.5.
            m_moving = flatSpeed > (m_moving ? StopsAt : StartsAt);

            // Only in the shallows. The boat's own wake carries the car through deeper water.
            float radius = m_car.m_wheelRadius * transform.lossyScale.y;

            // It trails from the front hub in reverse.
            bool front = speed < -0.3f || (m_frontTrails && speed < Spacing);
            if (front != m_frontTrails)
            {
                m_frontTrails = front;
                // A line cannot jump from one hub to the other, so both strips start over whenever
                // the trailing hub changes.
                Clear();
            }

            Vector3 hub = front ? m_car.FrontHub : m_car.BackHub;
            Vector3 side = Vector3.ProjectOnPlane(transform.right, Vector3.up);
            side = side.sqrMagnitude > 0.01f ? side.normalized : Vector3.right;

            for (int i = 0; i < m_strips.Length; i++)
            {
                Strip strip = m_strips[i];

                // A single-track car lays only one line, down the middle, so the second strip is
                // kept empty and hidden.
                if (m_car.m_singleTrack && i == 1)
                {
                    strip.Points.Clear();
                    strip.Emitting = false;
                    strip.Renderer.enabled = false;
                    continue;
                }

                float sign = m_car.m_singleTrack ? 0f : (i == 0 ? 1f : -1f);
                Vector3 corner =
                    transform.TransformPoint(hub + Vector3.right * (sign * m_car.m_halfTrack));

                float waterLevel = Floating.GetWaterLevel(corner, ref m_water);

                // Wet from just above the bottom of the wheel up to twice its radius over the hub;
                // deeper than that there is no line.
                bool wet = waterLevel > corner.y - radius + 0.05f && waterLevel < corner.y + radius * 2f;

                bool emitting = wet && m_moving;

                // Raised a little above the surface so the strip is not lost in the water mesh.
                Vector3 at = new Vector3(corner.x, waterLevel + 0.08f, corner.z);

                // Forget the stamps left behind long ago.
                int dropped = 0;
                // Points are stored oldest first, so the expired ones are always a run at the
                // start of the list.
                while (dropped < strip.Points.Count && now - strip.Points[dropped].Born > Lasts)
                {
                    dropped++;
                }

                if (dropped > 0)
                {
                    strip.Points.RemoveRange(0, dropped);
                }

                if (emitting)
                {
                    int count = strip.Points.Count;
                    // After a pause in emitting, the old points are dropped rather than joined, so
                    // no strip bridges a dry stretch.
                    if (!strip.Emitting || count == 0)
                    {
                        // Starts over again from here.
                        strip.Points.Clear();
                        strip.Points.Add(new Point { At = at, Side = side, Born = now, Along = 0f });
                    }
                    else
                    {
                        Point last = strip.Points[count - 1];
                        float gap = Vector3.Distance(last.At, at);

                        // A new stamp only once the hub has moved far enough.
                        if (gap >= Spacing)
                        {
                            strip.Points.Add(new Point
                            {
                                At = at, Side = side, Born = now, Along = last.Along + gap
                            });
                            // Caps the strip at 160 points; at 0.3 m apart that is about 48 m of
                            // line, so the oldest point goes even if it has not yet expired.
                            if (strip.Points.Count > MostPoints)
                            {
                                strip.Points.RemoveAt(0);
                            }
                        }
                    }

                    Point end = strip.Points[strip.Points.Count - 1];
                    // The head follows the hub every frame between stamps so the line reaches the
                    // wheel; it is drawn after the stored points but never kept.
                    strip.Head = new Point
                    {
                        At = at,
                        Side = side,
                        Born = now,
                        Along = end.Along + Vector3.Distance(end.At, at)
                    };
                }

                strip.Emitting = emitting;

                // A strip needs at least two points, counting the head, before it has a quad to
                // draw.
                bool visible = seen && (strip.Points.Count + (emitting ? 1 : 0)) >= 2;
                strip.Renderer.enabled = visible;
                if (visible)
                {
                    Build(strip, now);
                }
            }
        }

        private void Build(Strip strip, float now)
        {
            s_vertices.Clear();
            s_uvs.Clear();
            s_colours.Clear();
            s_triangles.Clear();

            // Must match the count used in Tick, or the head would be left out or read when stale.
            int total = strip.Points.Count + (strip.Emitting ? 1 : 0);
            for (int i = 0; i < total; i++)
            {
                Point point = i < strip.Points.Count ? strip.Points[i] : strip.Head;

                // Age runs from 0 when stamped to 1 at the end of its life; for example, a point
                // 1.5 s old has age 0.5.
                float age = Mathf.Clamp01((now - point.Born) / Lasts);

                // Spreads from a quarter of the full width to all of it as it ages.
                float half = m_width * (0.25f + 0.75f * age) * 0.5f;

                // Fades in quickly, then out over its lifetime.
                float alpha = 0.75f * Mathf.Clamp01(age / 0.05f) * Mathf.Pow(1f - age, 1.3f);
                Color32 colour = new Color32(240, 245, 255, (byte)(alpha * 255f));

                s_vertices.Add(point.At + point.Side * half);
                s_vertices.Add(point.At - point.Side * half);

                // 0 to 1 across the wake, so the foam texture repeats every few metres.
                float along = point.Along / FoamRepeat;
                s_uvs.Add(new Vector2(along, 0f));
                s_uvs.Add(new Vector2(along, 1f));

                s_colours.Add(colour);
                s_colours.Add(colour);

                if (i > 0)
                {
                    // Each pair of points adds two triangles joining the previous left/right pair
                    // to this one.
                    int k = (i - 1) * 2;
                    s_triangles.Add(k);
                    s_triangles.Add(k + 2);
                    s_triangles.Add(k + 1);
                    s_triangles.Add(k + 1);
                    s_triangles.Add(k + 2);
                    s_triangles.Add(k + 3);
                }
            }

            Mesh mesh = strip.Mesh;
            // Cleared first so a shorter vertex list does not clash with the triangles from last
            // time.
            mesh.Clear();
            mesh.SetVertices(s_vertices);
            mesh.SetUVs(0, s_uvs);
            mesh.SetColors(s_colours);
            mesh.SetTriangles(s_triangles, 0);

            // Bounds for the camera's culling.
            mesh.RecalculateBounds();
        }

        internal void Clear()
        {
            foreach (Strip strip in m_strips)
            {
                strip.Points.Clear();
                strip.Emitting = false;
                if (strip.Renderer != null)
                {
                    strip.Renderer.enabled = false;
                }
            }
        }

        public void Dispose()
        {
            foreach (Strip strip in m_strips)
            {
                if (strip.Holder != null)
                {
                    UnityEngine.Object.Destroy(strip.Holder);
                }

                if (strip.Mesh != null)
                {
                    UnityEngine.Object.Destroy(strip.Mesh);
                }
            }
        }

        private static Material WakeMaterial(FlintstoneCar car)
        {
            // One material shared by every car's wake, made the first time it is needed.
            if (s_material != null)
            {
                return s_material;
            }

            // Built from the first particle material the first car carries, so every later car
            // shares that car's look.
            s_material = ParticleMaterial(car);
            s_material.name = "ydd_wake";

            // A soft foam texture in place of the particle one.
            s_material.mainTexture = FoamTexture();

            // It must be drawn after the water in the way, or it is hidden behind it.
            s_material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 100;
            return s_material;
        }

        internal static Material ParticleMaterial(FlintstoneCar car)
        {
            Material seed = null;
            foreach (ParticleSystemRenderer renderer in car.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                // Only the first matching renderer is taken; the rest of the loop changes nothing.
                if (seed == null && renderer.sharedMaterial != null && renderer.sharedMaterial.shader != null
                    && renderer.sharedMaterial.shader.name.Contains("Particles"))
                {
                    seed = renderer.sharedMaterial;
                }
            }

            Material material = seed != null
                ? new Material(seed)
                : new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default"));

            // A neutral tint, so the vertex colour alone decides the colour.
            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            }

            return material;
        }

        // White, and soft at both edges. The vertex colour fades a new stamp in, so a polyline
        // needs nothing baked into its texture along it.
        private static Texture2D FoamTexture()
        {
            // Fixed seed, so the foam looks the same every time and on every client.
            System.Random rnd = new System.Random(11);
            float[,] coarse = Grid(rnd, 8, 4);
            float[,] fine = Grid(rnd, 32, 8);

            Color32[] pixels = new Color32[128 * 32];
            for (int y = 0; y < 32; y++)
            {
                // Position across the wake, 0 at one edge and 1 at the other.
                float level = (y + 0.5f) / 32f;

                // Soft at both edges, a little thinner in the middle.
                float edges =
                    Mathf.Pow(Mathf.Sin(Mathf.PI * level), 0.5f)
                    * (0.55f + 0.45f * Mathf.Pow(Mathf.Abs(level * 2f - 1f), 1.5f));

                for (int x = 0; x < 128; x++)
                {
                    float u = (x + 0.5f) / 128f;

                    // Two grids of noise, one coarse and one fine.
                    float noise = 0.6f * Sample(coarse, u, level) + 0.4f * Sample(fine, u, level);

                    // Thresholded, so the wake is a pattern of threads with soft gaps between them
                    // rather than a uniform haze.
                    noise = Mathf.Clamp01((noise - 0.25f) * 1.8f);

                    float alpha = Mathf.Clamp01(edges * (0.25f + 0.75f * noise));
                    pixels[y * 128 + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }

            Texture2D texture = new Texture2D(128, 32, TextureFormat.RGBA32, true) { name = "ydd_foam" };
            texture.SetPixels32(pixels);
            texture.wrapModeU = TextureWrapMode.Repeat;
            texture.wrapModeV = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            // Mipmaps are built, and the pixel copy is then released because the texture is never
            // changed again.
            texture.Apply(true, true);
            return texture;
        }

        // Random strengths at the corners of a grid of cells.
        internal static float[,] Grid(System.Random rnd, int across, int down)
        {
            // One more row than cells down, since the edges are not wrapped; across wraps, so it
            // needs none.
            float[,] grid = new float[across, down + 1];
            for (int i = 0; i < across; i++)
            {
                for (int j = 0; j <= down; j++)
                {
                    grid[i, j] = (float)rnd.NextDouble();
                }
            }

            return grid;
        }

        // Wraps around the horizontal, so the foam has no seam.
        internal static float Sample(float[,] grid, float u, float v)
        {
            int across = grid.GetLength(0);
            int down = grid.GetLength(1) - 1;

            float x = u * across;
            float y = v * down;
            // The modulo wraps u = 1 back to the first column, so the pattern repeats with no
            // seam.
            int x0 = (int)x % across;
            // Clamped so v = 1 falls in the last cell rather than past the grid.
            int y0 = Mathf.Min((int)y, down - 1);
            int x1 = (x0 + 1) % across;

            // Smoothed, so the threads are soft and rounded rather than blocky.
            float tx = Mathf.SmoothStep(0f, 1f, x - (int)x);
            float ty = Mathf.SmoothStep(0f, 1f, y - y0);

            float low = Mathf.Lerp(grid[x0, y0], grid[x1, y0], tx);
            float high = Mathf.Lerp(grid[x0, y0 + 1], grid[x1, y0 + 1], tx);
            return Mathf.Lerp(low, high, ty);
        }
    }
}
