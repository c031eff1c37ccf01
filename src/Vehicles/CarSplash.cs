using BepInEx.Configuration;
using UnityEngine;

namespace YabbaDabbaDoo.Vehicles;

/// <summary>
/// A wheel in the water throws up spray: a splash when it first hits the water hard,
/// and a trailing spray from the leading wheels while driving through it.
/// </summary>
internal sealed class CarSplash
{
    private static GameObject? s_effect;
    private static bool s_looked;

    private static readonly string[] EffectNames = ["vfx_WaterImpact_Raft", "vfx_WaterImpact_Karve", "vfx_water_surface"];

    // Past this distance from the camera no spray is drawn.
    private const float SeenFrom = 90f;
    // How fast the car has to be going to spray while driving.
    private const float SprayFrom = 1.5f;

    private const float SplashLasts = 3f;

    private readonly FlintstoneCar m_car;
    private WaterVolume m_water;
    private readonly bool[] m_wet = new bool[4];
    private readonly float[] m_next = new float[4];

    internal CarSplash(FlintstoneCar car)
    {
        m_car = car;
    }

    internal void Tick(Vector3 velocity, float speed, CarSound? sound)
    {
        Transform tr = m_car.transform;
        Camera? camera = Utils.GetMainCamera();
        bool seen = camera != null && (camera.transform.position - tr.position).sqrMagnitude < (SeenFrom * SeenFrom);
        float radius = m_car.m_wheelRadius * tr.lossyScale.y;
        float driven = Mathf.Abs(speed);
        float pace = Mathf.Clamp01(driven / Mathf.Max(1f, m_car.TopSpeed));
        float sinking = -velocity.y;
        float across = new Vector2(velocity.x, velocity.z).magnitude;

        for (int i = 0; i < 4; i++)
        {
            // A single-track car has one wheel per axle and uses only the even slots, set on the
            // centre line.
            if (m_car.m_singleTrack && i % 2 == 1)
            {
                continue;
            }
            Vector3 hub = i < 2 ? m_car.FrontHub : m_car.BackHub;
            float sign = m_car.m_singleTrack ? 0f : (i % 2 == 0 ? 1f : -1f);
            Vector3 wheel = tr.TransformPoint(hub + Vector3.right * (sign * m_car.m_halfTrack));
            // Per wheel, so a banked car can have one wheel in the water and not another.
            float level = Floating.GetWaterLevel(wheel, ref m_water);
            // Wet when the surface is above the wheel bottom, with 5 cm to spare, and below twice
            // the radius over the hub. A wheel deep under water throws no spray.
            bool wet = level > wheel.y - radius + 0.05f && level < wheel.y + radius * 2f;

            bool wasWet = m_wet[i];
            m_wet[i] = wet;
            if (!wet || !seen || Time.time < m_next[i])
            {
                continue;
            }
            var surface = new Vector3(wheel.x, level, wheel.z);
            // The big splash comes only on the frame a wheel enters the water while falling faster
            // than 1.2 or moving faster than 3. Example: sinking at 3 gives drop 0.5, so the
            // splash is scaled 1.0.
            if (!wasWet && (sinking > 1.2f || across > 3f))
            {
                float drop = Mathf.Clamp01(Mathf.Max(sinking / 6f, across / 12f));
                Splash(surface, velocity, 0.7f + 0.6f * drop);
                sound?.Splash(0.4f + 0.6f * drop);
                m_next[i] = Time.time + 0.3f;
            }
            else if (driven > SprayFrom && (i < 2) == (speed > 0f))
            {
                Splash(surface + tr.right * (sign * 0.3f), velocity, 0.4f + 0.5f * pace);
                sound?.Splash(0.12f + 0.25f * pace);
                // Faster driving sprays more often, from every 0.4 s down to every 0.12 s, with
                // ±20% jitter so the wheels do not pulse together.
                m_next[i] = Time.time + Mathf.Lerp(0.4f, 0.12f, pace) * Random.Range(0.8f, 1.2f);
            }
        }
    }

    private static void Splash(Vector3 point, Vector3 velocity, float scale)
    {
        GameObject? effect = Effect();
        if (effect == null)
        {
            return;
        }
        var flat = new Vector3(velocity.x, 0f, velocity.z);
        Quaternion rotation = flat.sqrMagnitude > 0.01f ? Quaternion.LookRotation(flat) : Quaternion.identity;
        GameObject instance = Object.Instantiate(effect, point, rotation);
        instance.transform.localScale = effect.transform.localScale * scale;
        foreach (ParticleSystem part in instance.GetComponentsInChildren<ParticleSystem>())
        {
            ParticleSystem.MainModule main = part.main;
            // Looping is turned off so each copy plays once before it is destroyed.
            main.loop = false;
        }
        Object.Destroy(instance, SplashLasts);
    }

    // The first of the water effects found that is not a networked object.
    private static GameObject? Effect()
    {
        if (s_looked || ZNetScene.instance == null)
        {
            return s_effect;
        }
        // The search runs once. A failure is not retried, so the warning is logged at most once.
        s_looked = true;
        foreach (string name in EffectNames)
        {
            // Jotunn's cache holds what ZNetScene does not.
            GameObject? prefab = ZNetScene.instance.GetPrefab(name) ?? Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(name);
            // Networked prefabs are skipped, since spawning them locally would make objects the
            // network tracks.
            if (prefab != null && prefab.GetComponent<ZNetView>() == null)
            {
                s_effect = prefab;
                return s_effect;
            }
        }
        Jotunn.Logger.LogWarning("[YabbaDabbaDoo] No water splash effect found: the car only sounds like it splashes.");
        return null;
    }
}
