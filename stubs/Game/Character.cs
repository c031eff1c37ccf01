// Stand-in for the game's characters (creatures, humanoids, players), the player's controller and the hover/use interfaces.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Something the player can point at and read.
public interface Hoverable
{
    string GetHoverText();
}

// Something the player can use with the use key or with an item from the hotbar.
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

// Something a player steers: it gets the player's movement each frame while in control.
public interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    bool IsValid();
}

// A creature: health, death and a body.
public class Character : MonoBehaviour
{
    // Max health; the current health starts there.
    public float m_health = 100f;
    public bool m_tamed;
    public bool m_boss;
    // Host-readable state.
    public float m_currentHealth = -1f;
    public bool m_dead;
    public List<HitData> m_hits = new List<HitData>();

    protected virtual void Awake()
    {
        if (m_currentHealth < 0f)
        {
            m_currentHealth = m_health;
        }
    }

    public virtual bool IsPlayer() => false;
    public virtual bool IsDead() => m_dead;
    public bool IsTamed() => m_tamed;
    public bool IsBoss() => m_boss;
    public float GetMaxHealth() => m_health;

    public Collider GetCollider() => GetComponentInChildren<Collider>();

    public Vector3 GetCenterPoint()
    {
        Collider body = GetCollider();
        return body != null ? body.bounds.center : transform.position + Vector3.up;
    }

    // Takes the hit's total damage off the health; dies at zero, and the body goes as the game removes it.
    public void Damage(HitData hit)
    {
        if (m_dead || hit == null)
        {
            return;
        }
        if (m_currentHealth < 0f)
        {
            m_currentHealth = m_health;
        }
        m_hits.Add(hit);
        m_currentHealth -= hit.GetTotalDamage();
        if (m_currentHealth <= 0f)
        {
            m_currentHealth = 0f;
            m_dead = true;
            Destroy(gameObject);
        }
    }

    // Creatures have nobody to tell.
    public virtual void Message(MessageHud.MessageType type, string msg)
    {
    }
}

// A character with an inventory.
public class Humanoid : Character
{
    private Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;
}

// A player: the local one is driven by the keyboard through the game's controller logic below.
public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    // Host-settable state.
    public bool m_encumbered;
    public bool m_inInterior;
    public bool m_placeMode;
    public bool m_intro;
    // How often SetControls was handed an attack or a block (after any patch), for the host.
    public int m_attacks;
    public int m_blocks;
    // Every message this player was shown (localized).
    public List<string> m_messages = new List<string>();

    private bool m_attached;
    private Transform m_attachPoint;
    private Vector3 m_detachOffset;
    private IDoodadController m_doodadController;
    private GameObject m_hovering;
    private ZNetView m_nview;
    // The network session this player's client runs as.
    internal long m_peer;
    private float m_useHeld = -1f;
    // The rig's rest pose, put back each frame as the game's animator would.
    private Transform[] m_rig;
    private Vector3[] m_rigPosition;
    private Quaternion[] m_rigRotation;

    internal static void ResetStatics()
    {
        m_localPlayer = null;
        s_players.Clear();
    }

    protected override void Awake()
    {
        base.Awake();
        m_nview = GetComponent<ZNetView>();
        m_peer = ZNet.GetUID();
        s_players.Add(this);
    }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public static List<Player> GetAllPlayers() => s_players;

    public override bool IsPlayer() => true;
    public override bool IsDead() => m_dead;
    public bool InIntro() => m_intro;
    public bool InPlaceMode() => m_placeMode;
    public bool IsEncumbered() => m_encumbered;
    public bool InInterior() => m_inInterior;
    // The player's network identity: its ZDO's id, whose UserID is its client's session.
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : new ZDOID(m_peer, 0);
    public GameObject GetHoverObject() => m_hovering ? m_hovering : null;
    internal void SetHover(GameObject target) => m_hovering = target;

    public override void Message(MessageHud.MessageType type, string msg)
    {
        string text = Localization.instance != null ? Localization.instance.Localize(msg) : msg;
        m_messages.Add(text);
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, msg);
        }
    }

    // Doodad control: the controller gets the movement until stopped.
    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
    }

    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        if (controller != null && controller.IsValid())
        {
            controller.OnUseStop(this);
        }
    }

    public IDoodadController GetDoodadController()
    {
        if (m_doodadController != null && !m_doodadController.IsValid())
        {
            m_doodadController = null;
        }
        return m_doodadController;
    }

    // Sits the player on an attach point; they follow it until AttachStop.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
        string attachAnimation, Vector3 detachOffset)
    {
        m_attached = true;
        m_attachPoint = attachPoint;
        m_detachOffset = detachOffset;
        transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
    }

    // Stands the player up at the attach point's detach offset.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachStop()
    {
        if (!m_attached)
        {
            return;
        }
        if (m_attachPoint != null)
        {
            transform.position = m_attachPoint.position + m_attachPoint.TransformVector(m_detachOffset);
        }
        m_attached = false;
        m_attachPoint = null;
    }

    public bool IsAttached() => m_attached;

    // The game's controls for this frame: to the doodad controller while there is one, else walking.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun)
    {
        if (attack)
        {
            m_attacks++;
        }
        if (block)
        {
            m_blocks++;
        }

        // Jumping stands a seated player up.
        if (jump && m_attached)
        {
            AttachStop();
        }

        IDoodadController controller = GetDoodadController();
        if (controller != null)
        {
            Camera camera = Utils.GetMainCamera();
            Vector3 look = camera != null ? camera.transform.forward : transform.forward;
            controller.ApplyControlls(movedir, look, run, autoRun, blockHold);
            return;
        }

        // Plain walking on the spot's height, along the player's heading.
        if (!m_attached && !m_dead && movedir.sqrMagnitude > 0f)
        {
            float speed = run ? 7f : 4f;
            transform.position += transform.rotation * movedir.normalized * (speed * Time.deltaTime);
        }
    }

    // The game's controller for the local player: keys to controls, the use key to the hovered object.
    private void Update()
    {
        Pose();
        if (this != m_localPlayer)
        {
            return;
        }

        bool typing = (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() ||
            TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible();
        if (typing)
        {
            SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false);
            return;
        }

        Vector3 move = new Vector3(Axis(KeyCode.D, KeyCode.A), 0f, Axis(KeyCode.W, KeyCode.S));
        SetControls(move, Engine.GetKeyDown(KeyCode.Mouse0), Engine.GetKey(KeyCode.Mouse0), false, false,
            Engine.GetKeyDown(KeyCode.Mouse1), Engine.GetKey(KeyCode.Mouse1), Engine.GetKeyDown(KeyCode.Space), false,
            Engine.GetKey(KeyCode.LeftShift), false);

        bool alt = Engine.GetKey(KeyCode.LeftShift);
        if (Engine.GetKeyDown(KeyCode.E))
        {
            m_useHeld = Time.time;
            Use(false, alt);
        }
        else if (Engine.GetKey(KeyCode.E))
        {
            // Held: repeated as hold-use every 0.2 s after the first 0.2 s.
            if (m_useHeld >= 0f && Time.time - m_useHeld >= 0.2f)
            {
                m_useHeld = Time.time;
                Use(true, alt);
            }
        }
        else
        {
            m_useHeld = -1f;
        }
    }

    private static float Axis(KeyCode plus, KeyCode minus) =>
        (Engine.GetKey(plus) ? 1f : 0f) - (Engine.GetKey(minus) ? 1f : 0f);

    // The use key: stands a seated player up, otherwise uses the hovered object.
    internal bool Use(bool hold, bool alt)
    {
        if (m_attached || GetDoodadController() != null)
        {
            if (hold)
            {
                return false;
            }
            if (GetDoodadController() != null)
            {
                StopDoodadControl();
            }
            AttachStop();
            return true;
        }
        GameObject hover = GetHoverObject();
        Interactable target = hover != null ? hover.GetComponentInParent<Interactable>() : null;
        return target != null && target.Interact(this, hold, alt);
    }

    // The animator's pose for this frame: standing, or sitting (hips down on the seat, leaning forward) while attached.
    private void Pose()
    {
        if (m_rig == null)
        {
            Animator animator = GetComponentInChildren<Animator>();
            if (animator == null)
            {
                return;
            }
            m_rig = animator.GetComponentsInChildren<Transform>(true);
            m_rigPosition = new Vector3[m_rig.Length];
            m_rigRotation = new Quaternion[m_rig.Length];
            for (int i = 0; i < m_rig.Length; i++)
            {
                m_rigPosition[i] = m_rig[i].localPosition;
                m_rigRotation[i] = m_rig[i].localRotation;
            }
        }
        for (int i = 0; i < m_rig.Length; i++)
        {
            if (m_rig[i] == null)
            {
                continue;
            }
            m_rig[i].localPosition = m_rigPosition[i];
            m_rig[i].localRotation = m_rigRotation[i];
            if (m_attached && i == 0)
            {
                m_rig[i].localPosition += Vector3.down * 0.9f;
            }
            if (m_attached && m_rig[i].name == "Hips")
            {
                m_rig[i].localRotation = Quaternion.Euler(20f, 0f, 0f) * m_rigRotation[i];
            }
        }
    }

    // Seated players follow their attach point; the local one carries the camera.
    private void LateUpdate()
    {
        if (m_attached)
        {
            if (m_attachPoint == null)
            {
                AttachStop();
            }
            else
            {
                transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
            }
        }
        if (this == m_localPlayer)
        {
            World.FollowCamera(this);
        }
    }
}
