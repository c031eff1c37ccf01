// Stand-in for the game's hits and the things they break: trees, logs, rocks and destructibles.
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

// One blow: its damage by kind, tool tier, where, which way, and who struck.
public class HitData
{
    public DamageTypes m_damage;
    public int m_toolTier;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_radius;
    public ZDOID m_attacker;
    public Collider m_hitCollider;

    public struct DamageTypes
    {
        public float m_damage;
        public float m_chop;
        public float m_pickaxe;

        public float GetTotal() => m_damage + m_chop + m_pickaxe;
    }

    public float GetTotalDamage() => m_damage.GetTotal();
}

// Anything a hit can damage.
public interface IDestructible
{
    void Damage(HitData hit);
}

// What a Destructible is.
public enum DestructibleType
{
    Default,
    Tree
}

// Shared by the breakable things: health, the hits taken (host-readable), destroyed at zero health.
public abstract class Breakable : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public int m_minToolTier;

    // Host-facing: every hit taken, in order.
    public List<HitData> Hits { get; } = new List<HitData>();

    // The part of a hit this kind of thing takes.
    protected abstract float Takes(HitData hit);

    public void Damage(HitData hit)
    {
        if (hit == null || m_health <= 0f) return;
        Hits.Add(hit);
        if (hit.m_toolTier < m_minToolTier) return;
        float damage = Takes(hit);
        if (damage <= 0f) return;
        m_health -= damage;
        if (m_health <= 0f) Object.Destroy(gameObject);
    }
}

// A standing tree: chop damage.
public class TreeBase : Breakable
{
    protected override float Takes(HitData hit) => hit.m_damage.m_chop;
}

// A felled log: chop damage.
public class TreeLog : Breakable
{
    protected override float Takes(HitData hit) => hit.m_damage.m_chop;
}

// A rock: pickaxe damage.
public class MineRock : Breakable
{
    protected override float Takes(HitData hit) => hit.m_damage.m_pickaxe;
}

// A large rock of breakable areas: pickaxe damage.
public class MineRock5 : Breakable
{
    protected override float Takes(HitData hit) => hit.m_damage.m_pickaxe;
}

// A bush, stump or small rock: trees take chop damage, the rest any damage.
public class Destructible : Breakable
{
    public DestructibleType m_destructibleType = DestructibleType.Default;

    protected override float Takes(HitData hit) =>
        m_destructibleType == DestructibleType.Tree ? hit.m_damage.m_chop : hit.GetTotalDamage();
}
