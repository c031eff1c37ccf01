// Stand-in for the game's environment: day and night, wards, water, no-build zones, the ground, camera and material helpers.
using System.Collections.Generic;
using UnityEngine;

public class EnvMan
{
    internal static bool s_daylight = true;
    public static bool IsDaylight() => s_daylight;
}

// A ward: inside its radius only permitted players may build and use things.
public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> s_all = new List<PrivateArea>();

    public float m_radius = 32f;
    // Whether the local player is permitted here.
    public bool m_access;
    // Host-readable: how often a refusal flashed the ward.
    public int m_flashes;

    internal static void ResetStatics() => s_all.Clear();

    private void Awake() => s_all.Add(this);
    private void OnDestroy() => s_all.Remove(this);

    // False when the point (within radius) is inside an active ward the player has no access to.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        bool allowed = true;
        foreach (PrivateArea area in s_all)
        {
            if (area == null || !area.isActiveAndEnabledArea() || area.m_access)
            {
                continue;
            }
            if (Vector3.Distance(area.transform.position, point) <= area.m_radius + radius)
            {
                allowed = false;
                if (flash)
                {
                    area.m_flashes++;
                }
            }
        }
        return allowed;
    }

    private bool isActiveAndEnabledArea() => enabled && gameObject.activeInHierarchy;
}

public enum LiquidType
{
    All = 10
}

public class WaterVolume : MonoBehaviour
{
}

// Water level, one flat sea over the whole world, set by the host.
public class Floating
{
    internal static float s_waterLevel = -10000f;

    public static float GetWaterLevel(Vector3 p, ref WaterVolume previousAndOut) => s_waterLevel;

    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.All) => s_waterLevel;
}

public class Location
{
    internal static readonly List<(Vector3 center, float radius)> s_noBuild = new List<(Vector3 center, float radius)>();

    public static bool IsInsideNoBuildLocation(Vector3 point)
    {
        foreach ((Vector3 center, float radius) in s_noBuild)
        {
            if (Vector3.Distance(center, point) <= radius)
            {
                return true;
            }
        }
        return false;
    }
}

// Marks the ground.
public class Heightmap : MonoBehaviour
{
}

public class Utils
{
    public static Camera GetMainCamera() => World.MainCamera;

    // The name without the "(Clone)" the engine adds to spawned copies.
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)");
        return clone >= 0 ? name.Substring(0, clone).TrimEnd() : name;
    }
}

// Per-object material overrides; nothing here draws, so they are not kept.
public class MaterialMan
{
    public static MaterialMan instance;

    public void SetValue(GameObject go, int nameID, Color value, bool instant)
    {
    }

    public void ResetValue(GameObject go, int nameID)
    {
    }
}
