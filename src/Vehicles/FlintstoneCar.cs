using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace YabbaDabbaDoo.Vehicles;

// A drivable ride with a driver's seat and an optional passenger seat. The owner of the
// network object drives the rigidbody on four raycast wheels and writes the steer, brake
// and handbrake state to the ZDO; every other copy mirrors what it reads there.
//
// Layout is read from the prefab:
//   m_seats                 Transforms the riders sit on; index 0 is the driver.
//   m_frontAxle, m_backAxle Wheel spindles; their positions give the wheel base and they are
//                           spun with the speed.
//   m_steeringWheel         Turned about m_steeringAxis with the steer.
//   m_headLights            Lit while driven at night.
//   m_tailLights            Lit while driven at night and while braking.
//   m_headSwitch,           Whole objects switched on and off with the lamps; null for a ride
//     m_tailSwitch          whose lamps are plain Lights.
//   m_headLenses, m_tailLenses
//                           Renderers whose emissive colour follows the lamps.
//   m_leanPivot             Transform given the ride's bank in turns and its wheelie pitch.
//   m_wheelie               The front comes up under the handbrake instead of sliding.
//   m_feelRadius            When larger than the wheel radius, the radius the ground is felt by.
//   m_bodyMin, m_bodyMax    Corners of the body box in the ride's local frame.
internal class FlintstoneCar : MonoBehaviour, Hoverable, Interactable, IDoodadController
{
    internal const int DriverSeat = 0;
    internal const int PassengerSeat = 1;
    internal const float Mass = 600f;

    private static readonly string[] SeatKeys = { "ydd_driver", "ydd_passenger" };

    public float m_wheelRadius = 0.575f;
    public float m_halfTrack = 1.3f;
    public float m_steeringRim = 0.25f;
    public Vector3 m_steeringAxis = Vector3.up;
    public Color m_headGlow = new Color(1.00f, 0.93f, 0.75f) * 2.2f;
    public Color m_tailGlow = new Color(1.00f, 0.10f, 0.05f);
    public float m_mass = Mass;
    public float m_steeringTurn = SteeringWheelTurn;
    public float m_leanMax = 30f;
    public string m_driveText = "$ydd_drive";
    // The horn's pitch.
    public float m_hornPitch = 1f;
    public float m_wheelieMax = 35f;
    public float m_travel = Travel;
    public float m_damping = Damping;
    public float m_springRise = SpringRise;

    public Transform[] m_seats;
    public Transform m_frontAxle;
    public Transform m_backAxle;
    public Transform m_steeringWheel;
    public Light[] m_headLights;
    public Light[] m_tailLights;
    public Vector3 m_bodyMin;
    public Vector3 m_bodyMax;
    public Renderer[] m_headLenses;
    public Renderer[] m_tailLenses;
    public GameObject m_headSwitch;
    public GameObject m_tailSwitch;
    public Vector3[] m_grips;
    public Transform m_leanPivot;
    public bool m_singleTrack;
    public bool m_bike;
    public bool m_single;
    public bool m_wheelie;
    public float m_feelRadius;

    private const float Travel = 0.35f;
    private const float Damping = 0.45f;
    private const float SpringRise = 4f;

    private const float SmallHeight = 0.5f;
    private const float SmallWidth = 1.5f;

    private const float UseRange = 4f;
    private const float MinRadius = 3.5f;

    private const string AttachAnimation = "attach_chair";
    private const float SteeringWheelTurn = 120f;
    private const string RpcClaim = "ydd_Claim";
    private const string RpcClaimed = "ydd_Claimed";
    private const string RpcRelease = "ydd_Release";
    private const string RpcRight = "ydd_Right";
    private const string RpcHorn = "ydd_Horn";
    private const string RpcMoved = "ydd_Moved";
    private const string SteerKey = "ydd_steer";
    private const string BrakeKey = "ydd_brake";
    private const string HandbrakeKey = "ydd_handbrake";
    private const string FuelKey = "ydd_fuel";
    private const string RpcAddFuel = "ydd_AddFuel";
    // Chop and pickaxe damage dealt to whatever the ride smashes through.
    private const float SmashDamage = 5000f;

    // Slopes steeper than this lose the hill assist.
    private const float SteepestClimb = 45f;

    // Speed factor while every wheel is on water.
    private const float WaterSpeed = 0.7f;

    // The smash speed used when the settings have none.
    private const float RunOverSpeed = 3f;

    private const float WaterGrip = 0.5f;

    // The handbrake slide builds up from this speed.
    private const float SlideFrom = 4f;
    private const float SlideFull = 5f;
    private const float HandbrakeStop = 6f;

    private float[] m_tailIntensity;
    private ZNetView m_nview;
    private Rigidbody m_body;
    private Collider[] m_colliders;
    private Vector3[] m_mounts;
    private Vector3 m_frontRest;
    private Vector3 m_backRest;
    private Quaternion m_frontSpinRest;
    private Quaternion m_backSpinRest;
    private Quaternion m_steeringRest;
    private Quaternion m_leanRest;
    private float m_lean;
    private float m_wheelieAngle;
    private float m_wheeliePeak;
    private Vector3 m_leanRestPos;
    private string m_name;
    private WaterVolume m_water;
    private float m_throttle;
    private float m_steerIn;
    private float m_steer;
    private bool m_run;
    private bool m_brake;
    private bool m_handbrake;
    private float m_slide;
    private bool m_handbrakeWritten;
    private float m_seatCheckAt;
    private float m_stuckFor;
    private float m_flippedFor;
    private float m_clearAt;
    private Vector3 m_lastPos;
    private float m_speed;
    private float m_spin;
    private float m_steerShown;
    private float m_steerWritten;
    private float m_steerWrittenAt;
    private CarSound m_sound;
    private CarSplash m_splash;
    private CarWake m_wake;
    private CarSkids m_skids;
    private DriverArms m_arms;
    private Container m_chest;
    private bool m_lidOpen;
    private Vector3 m_velocity;
    private int m_grounded;
    private int m_wet;
    private float m_airTime;
    private float m_airVy;
    private float m_lastYaw;
    private float m_yawRate;
    private bool m_reversing;
    private float m_smashAt;
    private MaterialPropertyBlock m_block;
    private bool m_brakingWritten;
    private float m_fuelUsed;
    private float m_fuelWarnAt;
    private float m_refuelAt;
    private bool m_hornHeld;
    private float m_hornUntil;
    private float m_inputAt = -99f;
    private float m_turnSign = 1f;
    private readonly bool[] m_seatValid = new bool[2];
    private readonly float[] m_compress = new float[4];
    private float m_claimedAt = -99f;
    private readonly Dictionary<int, float> m_smashed = new Dictionary<int, float>();
    private int m_lightState = -1;
    private readonly HashSet<Collider> m_ignoring = new HashSet<Collider>();

    private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

    internal static IEnumerable<FlintstoneCar> All => s_all;

    // The instances Awake registered and OnDestroy removes.
    private static readonly List<FlintstoneCar> s_all = new List<FlintstoneCar>();

    private static int s_groundMask = -1;
    private static readonly RaycastHit[] s_hits = new RaycastHit[16];

    private static readonly Collider[] s_smashHits = new Collider[64];
    private static int s_smashMask = -1;
    private static int s_exitMask = -1;
    private static int s_creatureMask = -1;
    private static readonly Dictionary<Collider, bool> s_small = new Dictionary<Collider, bool>();

    // The fuel item by prefab name, null for a name that will not resolve.
    private static readonly Dictionary<string, ItemDrop> s_fuelItems =
        new Dictionary<string, ItemDrop>();

    // Offsets along the wheel, as fractions of its radius, at which the ground is felt.
    private static readonly float[] s_rollerProfile = { 0.45f, 0.75f, 0.95f, -0.45f, -0.75f, -0.95f };
    private static readonly List<Material> s_lensMaterials = new List<Material>();

    internal int SeatCount => Mathf.Min(SeatKeys.Length, m_seats.Length);

    internal float CruiseSpeed => GetSettings().CruiseSpeed.Value;
    internal float TopSpeed => GetSettings().RunSpeed.Value;

    // The player's settings for this ride's class.
    internal VehicleSettings GetSettings() =>
        m_bike ? MainConfig.Bike : m_single ? MainConfig.Single : MainConfig.Car;

    // What it drives on, read off the settings each time. An empty name drives free.
    internal ItemDrop FuelItem => FuelPrefab(GetSettings().FuelItem?.Value);

    internal int FuelCapacity => GetSettings().FuelCapacity?.Value ?? 0;

    // How much is in the tank now: the ZDO value less what this owner has burned since.
    internal float Fuel =>
        m_nview != null && m_nview.IsValid()
            ? Mathf.Max(0f, m_nview.GetZDO().GetFloat(FuelKey, 0f) - m_fuelUsed)
            : 0f;

    internal bool Fuelled => FuelItem == null || Fuel > 0f;

    internal Vector3 FrontHub => m_frontRest;
    internal Vector3 BackHub => m_backRest;

    internal float Speed => m_speed;

    // The ride this seated character is in, if any.
    internal static FlintstoneCar SatIn(Player player)
    {
        if (player == null || !player.IsAttached()) return null;

        foreach (FlintstoneCar car in s_all)
            if (car != null && car.m_nview.IsValid() && car.SeatOf(player) >= 0)
                return car;

        return null;
    }

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        // Without its network view, ZDO, body or at least one seat the component disables itself,
        // so Update and FixedUpdate never run on a broken prefab.
        if (m_nview == null || m_body == null || m_nview.GetZDO() == null ||
            m_seats == null || m_seats.Length < 1)
        {
            enabled = false;
            return;
        }

        m_nview.Register<int, long>(RpcClaim, RPC_Claim);
        m_nview.Register<int, bool>(RpcClaimed, RPC_Claimed);
        m_nview.Register<int, long>(RpcRelease, RPC_Release);
        m_nview.Register(RpcRight, RPC_Right);
        m_nview.Register<bool>(RpcHorn, RPC_Horn);
        m_nview.Register<Vector3, Quaternion>(RpcMoved, RPC_Moved);
        m_nview.Register<int>(RpcAddFuel, RPC_AddFuel);

        m_colliders = GetComponentsInChildren<Collider>(true);
        m_chest = GetComponentInChildren<Container>(true);
        // Measured in the prefab rather than assumed.
        m_frontRest = transform.InverseTransformPoint(m_frontAxle.position);
        m_backRest = transform.InverseTransformPoint(m_backAxle.position);
        m_frontSpinRest = m_frontAxle.localRotation;
        m_backSpinRest = m_backAxle.localRotation;
        m_steeringRest = m_steeringWheel != null ? m_steeringWheel.localRotation : Quaternion.identity;
        m_leanRest = m_leanPivot != null ? m_leanPivot.localRotation : Quaternion.identity;
        m_leanRestPos = m_leanPivot != null ? m_leanPivot.localPosition : Vector3.zero;

        Piece piece = GetComponent<Piece>();
        m_name = piece != null && !string.IsNullOrEmpty(piece.m_name) ? piece.m_name : "$piece_mm_flintstone_car";

        // Mounts sit half the travel above the axle rests.
        PlaceMounts(m_travel);

        m_body.mass = m_mass;
        m_body.linearDamping = 0.02f;
        m_body.angularDamping = 2f;
        m_body.interpolation = RigidbodyInterpolation.Interpolate;
        // The centre of mass sits low, 0.8 of a wheel radius up, midway between the axles, against
        // rolling over.
        m_body.centerOfMass = new Vector3(
            0f, m_wheelRadius * 0.8f, (m_frontRest.z + m_backRest.z) * 0.5f);

        if (s_groundMask < 0)
        {
            s_groundMask = LayerMask.GetMask(
                "Default", "static_solid", "Default_small", "piece", "terrain");
        }

        m_lastPos = transform.position;
        // The yaw the body starts on, so the first Update does not read a turn from zero.
        m_lastYaw = transform.eulerAngles.y;
        m_block = new MaterialPropertyBlock();
        // A headless build has no sound device or renderer, so the effects are not built there.
        if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            m_sound = new CarSound(transform, m_hornPitch, GetSettings());
            m_splash = new CarSplash(this);
            m_wake = new CarWake(this);
            m_skids = new CarSkids(this);
            m_arms = new DriverArms(this);
        }

        s_all.Add(this);
    }

    private void OnDestroy()
    {
        s_all.Remove(this);
        m_sound?.Dispose();
        m_wake?.Dispose();
        m_skids?.Dispose();

        // Whoever sat here has a controller stuck on a destroyed ride unless it is taken back.
        Player player = Player.m_localPlayer;
        if (player != null && m_nview != null && m_nview.GetZDO() != null)
        {
            if (player.GetDoodadController() == (IDoodadController)this)
                player.StopDoodadControl();

            if (player.IsAttached() && SeatOf(player) >= 0)
                player.AttachStop();
        }
    }

    // The user id holding a seat, 0 for none.
    internal long SeatUser(int seat)
    {
        if (!m_nview.IsValid()) return 0;
        return m_nview.GetZDO().GetLong(SeatKeys[seat], 0L);
    }

    private static long UserOf(Player player) => player.GetZDOID().UserID;

    // Which seat on this ride this Player occupies, -1 for none.
    private int SeatOf(Player player)
    {
        long id = UserOf(player);
        for (int seat = 0; seat < SeatCount; seat++)
        {
            // A user id of 0 means no one, so it never matches a seat.
            if (id != 0 && SeatUser(seat) == id) return seat;
        }

        return -1;
    }

    internal bool DrivenByOther(Player player)
    {
        return SeatUser(DriverSeat) != 0 && SeatUser(DriverSeat) != UserOf(player);
    }

    internal bool Occupied() => m_nview.IsValid() && (SeatUser(DriverSeat) != 0 || SeatUser(PassengerSeat) != 0);

    /// <summary>
    /// An occupied ride never counts as flipped, so a rider is not offered the righting action.
    /// </summary>
    private bool IsFlipped() => transform.up.y < 0.45f && !Occupied();

    public string GetHoverName() => Localization.instance.Localize(m_name);

    // The driver's seat while it is free, otherwise the passenger's.
    public string GetHoverText()
    {
        if (!m_nview.IsValid()) return "";
        // One-seat rides always offer the driver's seat.
        int seat = SeatUser(DriverSeat) == 0 || SeatCount < 2 ? 0 : 1;
        return SeatHoverText(seat);
    }

    internal string SeatHoverText(int seat)
    {
        Player player = Player.m_localPlayer;
        if (!m_nview.IsValid() || player == null) return "";

        if (Vector3.Distance(player.transform.position, m_seats[seat].position) > UseRange)
            return Localization.instance.Localize("<color=#888888>$piece_toofar</color>");

        string what = IsFlipped() ? "$ydd_set_upright" : seat == DriverSeat ? m_driveText : "$ydd_ride";
        return Localization.instance.Localize(
            GetHoverName() + FuelHoverLine() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + what + FuelAddLine() + CarMover.HoverLine(this));
    }

    public bool Interact(Humanoid user, bool hold, bool alt) =>
        InteractSeat(user, hold, SeatUser(DriverSeat) == 0 || SeatCount < 2 ? DriverSeat : PassengerSeat, alt);

    // An item used on the ride is fuel, if it runs on any.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) =>
        FuelItem != null && AddFuel(user, item);

    public float GetHoverOffset() => 0f;

    internal bool InteractSeat(Humanoid user, bool hold, int seat, bool alt = false)
    {
        // The alternate use adds fuel from the inventory.
        if (alt && FuelItem != null && m_nview.IsValid())
            return AddFuel(user, null);

        Player player = user as Player;
        // Holding the key does nothing, and an already seated player cannot claim another seat.
        if (hold || player == null || !m_nview.IsValid() || player.IsAttached())
            return false;

        if (IsFlipped())
        {
            if (PrivateArea.CheckAccess(transform.position))
                m_nview.InvokeRPC(RpcRight);
            return true;
        }

        if (Vector3.Distance(player.transform.position, m_seats[seat].position) > UseRange)
        {
            player.Message(MessageHud.MessageType.Center, "$piece_toofar");
            return true;
        }

        if (seat == DriverSeat && player.IsEncumbered())
        {
            player.Message(MessageHud.MessageType.Center, "$ydd_too_heavy");
            return true;
        }

        if (!PrivateArea.CheckAccess(transform.position))
            return true;

        m_claimedAt = Time.time;
        m_nview.InvokeRPC(RpcClaim, seat, UserOf(player));
        return true;
    }

    // Owner-side: give the seat to the asker if it is free.
    private void RPC_Claim(long sender, int seat, long userId)
    {
        // Only the owner decides, so two claims never both win; seats outside the seat count are
        // ignored.
        if (!m_nview.IsValid() || !m_nview.IsOwner() || seat < 0 || seat >= SeatCount) return;
        CheckSeats();

        // A rider already in the other seat is refused.
        long held = SeatUser(seat);
        // A seat counts as free when empty, held by the asker, or left by a rider CheckSeats just
        // found gone or far off.
        bool free = held == 0 || held == userId || !m_seatValid[seat];
        // A rider holding the other seat is refused rather than moved across.
        bool moves = SeatCount > 1 && SeatUser(1 - seat) == userId && m_seatValid[1 - seat];
        if (!free || moves)
        {
            m_nview.InvokeRPC(sender, RpcClaimed, seat, false);
            return;
        }

        m_nview.GetZDO().Set(SeatKeys[seat], userId);
        m_seatValid[seat] = true;
        if (seat == DriverSeat) ResetInput();

        m_nview.InvokeRPC(sender, RpcClaimed, seat, true);
        // Ownership goes to the new driver, whose FixedUpdate then runs the physics; the grant is
        // sent first while this end still owns the ZDO.
        if (seat == DriverSeat)
            m_nview.GetZDO().SetOwner(sender);
    }

    // The asker's side of the verdict: a refusal is said, a grant is sat in.
    private void RPC_Claimed(long sender, int seat, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.IsAttached()) return;

        if (!granted)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }

        if (seat == DriverSeat)
            player.StartDoodadControl(this);

        player.AttachStart(m_seats[seat], gameObject, seat == 0, false, false, AttachAnimation,
            DetachOffset(m_seats[seat]));

        if (seat == DriverSeat)
            ControlsHint.Show(player, m_wheelie ? "$ydd_bike_controls" : "$ydd_driving_controls");
    }

    // Where the rider steps to when they dismount: outside the body on their own side.
    private Vector3 DetachOffset(Transform attach)
    {
        // The rider's side, from the seat's x in the ride's frame.
        float side = transform.InverseTransformPoint(attach.position).x < 0f ? -1f : 1f;
        Vector3 offset = new Vector3(
            side * (m_halfTrack / 0.8f + 0.9f - Mathf.Abs(transform.InverseTransformPoint(attach.position).x)),
            0.6f,
            0f);
        return attach.InverseTransformVector(transform.TransformVector(offset));
    }

    internal void PlaceOutside(Player player, Transform attach) => PutDown(player, OutsideOf(attach));

    // Where a seated player is best put down, null when they sit on no seat here.
    internal Vector3? LogoutSpot(Player player)
    {
        int seat = SeatOf(player);
        return seat < 0 ? null : OutsideOf(m_seats[seat]);
    }

    // The first standable spot beside the body: the seat's side, further out on it, the other
    // side, behind and in front; on the roof when none is clear.
    private Vector3 OutsideOf(Transform attach)
    {
        const float radius = 0.45f;
        const float height = 1.9f;

        if (s_exitMask < 0)
            s_exitMask = LayerMask.GetMask(
                "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");

        Transform car = transform;
        Vector3 local = car.InverseTransformPoint(attach.position);
        float side = local.x < 0f ? -1f : 1f;
        // Just past the wider side of the body box.
        float dist = Mathf.Max(Mathf.Abs(m_bodyMin.x), Mathf.Abs(m_bodyMax.x)) + 0.1f;
        float floor = m_bodyMin.y + 0.2f;

        Vector3[] spots =
        {
            new Vector3(side * (dist + radius + 0.15f), floor, local.z),
            new Vector3(side * (dist + radius + 0.8f), floor, local.z),
            new Vector3(-side * (dist + radius + 0.15f), floor, local.z),
            new Vector3(local.x, floor, m_bodyMin.z - radius - 0.4f),
            new Vector3(local.x, floor, m_bodyMax.z + radius + 0.4f)
        };

        foreach (Vector3 spot in spots)
            if (Footing(car.TransformPoint(spot), radius, height, out Vector3 feet))
                return feet;

        // On the roof, halfway along the body, when no side is standable.
        return car.TransformPoint(new Vector3(0f, m_bodyMax.y + 0.1f, (m_bodyMin.z + m_bodyMax.z) * 0.5f));
    }

    // Whether a standing capsule fits on the ground or water below the point, and where the
    // feet would then be.
    private bool Footing(Vector3 at, float radius, float height, out Vector3 feet)
    {
        feet = at;
        int hits = Physics.RaycastNonAlloc(
                new Vector3(at.x, at.y + 2.5f, at.z),
                Vector3.down, s_hits, 6f, s_exitMask, QueryTriggerInteraction.Ignore);
        // Hits on the ride's own body are skipped so a rider is never put on top of it by
        // accident.
        float top = float.MinValue;
        for (int n = 0; n < hits; n++)
            if (s_hits[n].collider.attachedRigidbody != m_body && s_hits[n].point.y > top)
                top = s_hits[n].point.y;

        float water = Floating.GetWaterLevel(at, ref m_water);
        // Water above all hits, from the ray's reach below to three metres over the point, is stood
        // in 0.2 below its surface.
        if (water > top && water > at.y - 3.5f && water < at.y + 3f) top = water - 0.2f;

        if (top == float.MinValue) return false;

        feet = new Vector3(at.x, top + 0.05f, at.z);
        Vector3 min = feet + Vector3.up * (radius + 0.05f);
        Vector3 max = feet + Vector3.up * (height - radius);

        // Free only when a 1.9 tall capsule of 0.45 radius fits there without touching anything.
        return !Physics.CheckCapsule(min, max, radius, s_exitMask,
            QueryTriggerInteraction.Ignore);
    }

    private void PutDown(Player player, Vector3 feet)
    {
        player.transform.position = feet;

        Rigidbody rb = player.GetComponent<Rigidbody>();
        if (rb != null) { rb.position = feet; rb.linearVelocity = Vector3.zero; }
    }

    private void RPC_Release(long sender, int seat, long userId)
    {
        // Only the seat's holder may release it.
        if (!m_nview.IsValid() || !m_nview.IsOwner() || seat < 0 || seat >= SeatCount) return;
        if (SeatUser(seat) != userId) return;
        m_nview.GetZDO().Set(SeatKeys[seat], 0L);
        m_seatValid[seat] = false;
        if (seat == DriverSeat) ResetInput();
    }

    // Set an empty, overturned ride back on its wheels at its current heading.
    private void RPC_Right(long sender)
    {
        // Only an empty, non-kinematic ride is righted, by the owner, 0.8 above its spot keeping
        // only the heading.
        if (!m_nview.IsValid() || !m_nview.IsOwner() || Occupied() || m_body.isKinematic) return;

        Vector3 position = transform.position + Vector3.up * 0.8f;
        Quaternion rotation = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
        m_body.linearVelocity = Vector3.zero;
        m_body.angularVelocity = Vector3.zero;
        m_body.position = position;
        m_body.rotation = rotation;
        transform.SetPositionAndRotation(position, rotation);
    }

    // Whether the ride may be picked up and moved: empty, chest closed and not kinematic.
    internal bool CanBeMoved() => m_nview.IsValid() && !Occupied() && !m_lidOpen && !m_body.isKinematic;

    internal void MoveTo(Vector3 position, Quaternion rotation)
    {
        if (!CanBeMoved()) return;
        // Taking ownership first lets this end write the new position to the ZDO in RPC_Moved.
        m_nview.ClaimOwnership();
        m_nview.InvokeRPC(ZNetView.Everybody, RpcMoved, position, rotation);
    }

    // The ride was moved: every copy puts its body there and forgets its motion.
    private void RPC_Moved(long sender, Vector3 position, Quaternion rotation)
    {
        if (!m_nview.IsValid()) return;

        // Velocities are only set on a dynamic body.
        if (!m_body.isKinematic) { m_body.linearVelocity = Vector3.zero; m_body.angularVelocity = Vector3.zero; }
        m_body.position = position;
        m_body.rotation = rotation;
        transform.SetPositionAndRotation(position, rotation);
        if (m_nview.IsOwner()) { m_nview.GetZDO().SetPosition(position); m_nview.GetZDO().SetRotation(rotation); ResetInput(); }
        // Makes the moved transform visible to the next physics queries in this frame.
        Physics.SyncTransforms();

        m_lastPos = position;
        // The yaw being moved to, so the move is not read as a turn.
        m_lastYaw = rotation.eulerAngles.y;
        m_velocity = Vector3.zero;
        m_speed = 0f;
        m_yawRate = 0f;
        m_airTime = 0f;
        m_airVy = 0f;
        m_wake?.Clear();
        m_skids?.Break();
    }

    internal bool IsSmall(Collider part) => Small(part);

    private void Release(Player player, int seat)
    {
        if (m_nview.IsValid() && seat >= 0)
            m_nview.InvokeRPC(RpcRelease, seat, UserOf(player));
    }

    // Clear any seat whose character is gone or too far off.
    private void CheckSeats()
    {
        for (int seat = 0; seat < SeatCount; seat++)
        {
            long user = SeatUser(seat);
            m_seatValid[seat] = false;
            if (user == 0 || ZNet.instance == null) continue;

            foreach (ZDO zdo in ZNet.instance.GetAllCharacterZDOS())
            {
                if (zdo.m_uid.UserID != user) continue;
                // A seat holder is valid only while their character is within 15 metres; otherwise
                // the seat is cleared.
                m_seatValid[seat] = Vector3.Distance(zdo.GetPosition(), transform.position) < 15f;
                break;
            }

            if (!m_seatValid[seat])
                m_nview.GetZDO().Set(SeatKeys[seat], 0L);
        }
    }

    private void PlaceMounts(float travel)
    {
        Vector3 up = Vector3.up * (travel * 0.5f);
        m_mounts = new[]
        {
            m_frontRest + Vector3.right * m_halfTrack + up,
            m_frontRest - Vector3.right * m_halfTrack + up,
            m_backRest + Vector3.right * m_halfTrack + up,
            m_backRest - Vector3.right * m_halfTrack + up
        };
    }

    // What the given name drives on: null for no fuel at all (empty or None), and for a name
    // that will not resolve, which logs once and drives without fuel.
    private static ItemDrop FuelPrefab(string name)
    {
        name = (name ?? "").Trim();
        // No lookup can be done before ObjectDB exists, and the result then is not cached.
        if (name.Length == 0 || name.Equals("None", StringComparison.OrdinalIgnoreCase) ||
            ObjectDB.instance == null)
            return null;

        // Unresolved names are cached as null too, so the warning is logged once per name.
        if (s_fuelItems.TryGetValue(name, out ItemDrop known)) return known;

        ItemDrop item = ObjectDB.instance.GetItemPrefab(name)?.GetComponent<ItemDrop>();
        if (item == null) Logger.LogWarning($"[YabbaDabbaDoo] Unknown fuel item: {name} (the vehicles set to it drive without fuel).");

        s_fuelItems[name] = item;
        return item;
    }

    // One item into the tank, the one in hand or one taken out of the inventory.
    private bool AddFuel(Humanoid user, ItemDrop.ItemData item)
    {
        ItemDrop fuel = FuelItem;
        if (fuel == null || user == null || !m_nview.IsValid()) return false;

        string name = fuel.m_itemData.m_shared.m_name;
        // An item in hand must be the fuel prefab itself.
        if (item != null && (item.m_dropPrefab == null || item.m_dropPrefab.name != fuel.name))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_wontwork");
            return false;
        }

        // A hundredth short of capacity counts as full.
        if (Fuel > FuelCapacity - 0.01f)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_itsfull");
            return false;
        }

        Inventory inventory = user.GetInventory();
        // With nothing in hand one unit is taken from the inventory by its display name.
        if (item != null) inventory.RemoveItem(item, 1);
        else if (inventory.CountItems(name) > 0) inventory.RemoveItem(name, 1);
        else
        {
            user.Message(MessageHud.MessageType.Center, "$msg_outof " + name);
            return false;
        }

        user.Message(MessageHud.MessageType.Center, "$msg_added " + name);
        m_nview.InvokeRPC(RpcAddFuel, 1);
        return true;
    }

    // Owner-side: add to the tank in the ZDO.
    private void RPC_AddFuel(long sender, int count)
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        float fill = Fuel;
        // The burn so far is folded into the value read above, so it resets with the write.
        m_fuelUsed = 0f;
        // The fill is capped at capacity, but a tank already over it, as after the capacity was
        // lowered, is never cut back.
        m_nview.GetZDO().Set(FuelKey, Mathf.Min(Mathf.Max(FuelCapacity, fill), fill + count));
    }

    // Tops the tank up out of the ride's own chest, when the settings allow it and this end
    // owns both the ride and the chest.
    private void RefuelFromChest()
    {
        ItemDrop fuel = FuelItem;
        if (fuel == null || m_chest == null ||
            GetSettings().RefuelFromChest == null || !GetSettings().RefuelFromChest.Value) return;

        ZNetView box = m_chest.m_rootObjectOverride != null
            ? m_chest.m_rootObjectOverride
            : m_chest.GetComponent<ZNetView>();
        if (box == null || !box.IsValid() || !box.IsOwner() || !m_nview.IsOwner()) return;

        // Not while somebody has the chest open.
        if (m_chest.IsInUse() || m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1 ||
            box.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1) return;

        // Whole units only, with a small margin so that 3.9995 still counts as room for 4.
        int room = Mathf.FloorToInt(FuelCapacity - Fuel + 0.001f);
        if (room < 1) return;

        ZDO boxZdo = box.GetZDO();
        // The chest is edited through its saved bytes, loaded into a scratch inventory, trimmed
        // and saved back, which is why both ZDOs must be owned here.
        byte[] raw = boxZdo.GetByteArray(ZDOVars.s_items);
        if (raw == null) return;

        Inventory inventory = m_chest.GetInventory();
        Inventory held = new Inventory("ydd_refuel", null, inventory.GetWidth(), inventory.GetHeight());
        held.Load(new ZPackage(raw));

        string name = fuel.m_itemData.m_shared.m_name;
        int take = Mathf.Min(room, held.CountItems(name));
        if (take < 1) return;

        held.RemoveItem(name, take);
        ZPackage package = new ZPackage();
        held.Save(package);
        boxZdo.Set(ZDOVars.s_items, package.GetArray());

        float filled = Fuel;
        m_fuelUsed = 0f;
        m_nview.GetZDO().Set(FuelKey, Mathf.Min(Mathf.Max(FuelCapacity, filled), filled + take));

        Player player = Player.m_localPlayer;
        if (player != null && SatIn(player) == this)
            player.Message(MessageHud.MessageType.TopLeft,
                "$msg_added " + name + (take > 1 ? " x" + take : ""));
    }

    // The burn: metres driven against the settings' distance per unit of fuel, written to the
    // ZDO once a hundredth of a unit has gone or the tank runs dry.
    private void BurnFuel(float metres)
    {
        if (FuelItem == null || GetSettings().FuelDistance == null) return;

        // The distance per unit is kept at 1 or more. With 100 metres a unit, driving a metre
        // burns 0.01 and triggers a write.
        m_fuelUsed += metres / Mathf.Max(1f, GetSettings().FuelDistance.Value);
        // Burn gathers in m_fuelUsed and reaches the ZDO in steps of a hundredth, or when the tank
        // reads empty.
        if (m_fuelUsed >= 0.01f || Fuel <= 0f)
        {
            float used = Fuel;
            m_fuelUsed = 0f;
            m_nview.GetZDO().Set(FuelKey, used);
        }
    }

    // The gauge and the fill prompt's own lines while the ride runs on something.
    private string FuelHoverLine()
    {
        ItemDrop fuel = FuelItem;
        return fuel == null ? ""
            : "\n( $piece_fire_fuel " +
              Fuel.ToString("0.#", CultureInfo.InvariantCulture) + "/" +
              FuelCapacity + " " + fuel.m_itemData.m_shared.m_name + " )";
    }

    private string FuelAddLine()
    {
        ItemDrop fuel = FuelItem;
        return fuel == null ? ""
            : "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] $piece_smelter_add " + fuel.m_itemData.m_shared.m_name;
    }

    // The driver stopped controlling the ride: release the seat and stand them up.
    public void OnUseStop(Player player)
    {
        if (!m_nview.IsValid()) return;
        Release(player, DriverSeat);
        if (player.IsAttached()) player.AttachStop();
    }

    // IDoodadController. The owner reads these in FixedUpdate.
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        m_inputAt = Time.time;
        m_throttle = Mathf.Clamp(moveDir.z, -1f, 1f);
        m_steerIn = Mathf.Clamp(moveDir.x, -1f, 1f);
        m_run = run;
        m_brake = block;
        m_handbrake = !Typing() &&
            (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump"));
        // The fuel warning, at most every four seconds while the throttle is asked for.
        if (Mathf.Abs(m_throttle) > 0.1f && !Fuelled && Time.time >= m_fuelWarnAt)
        {
            m_fuelWarnAt = Time.time + 4f;
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                "$msg_outof " + FuelItem.m_itemData.m_shared.m_name);
        }
    }

    public Component GetControlledComponent() => this;
    public Vector3 GetPosition() => m_seats != null && m_seats[DriverSeat] != null
        ? m_seats[DriverSeat].position : transform.position;
    public bool IsValid() => this != null;

    // Cleared when the wheel changes hands.
    private void ResetInput()
    {
        m_throttle = 0f;
        m_steerIn = 0f;
        m_steer = 0f;
        m_run = false;
        m_brake = false;
        m_handbrake = false;
        m_slide = 0f;
    }

    private void FixedUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || m_body.isKinematic) return;

        float dt = Time.fixedDeltaTime;
        Transform body = transform;

        // The seats are checked every half second and the chest every two, not every physics step.
        if (Time.time >= m_seatCheckAt)
        {
            m_seatCheckAt = Time.time + 0.5f;
            CheckSeats();
        }
        if (Time.time >= m_refuelAt)
        {
            m_refuelAt = Time.time + 2f;
            RefuelFromChest();
        }

        // Controls count only while a valid driver has sent them recently.
        bool driving = m_seatValid[DriverSeat] && Time.time - m_inputAt < 0.4f;
        float throttle = driving ? m_throttle : 0f;
        float steerIn = driving ? m_steerIn : 0f;
        bool run = driving && m_run;
        bool brake = driving && m_brake;
        bool handbrake = driving && m_handbrake;
        bool handbrakeSlide = handbrake && !m_wheelie;
        bool fuelled = Fuelled;

        // The wheel toward what's held, straightening faster than it turns.
        float steerRate = Mathf.Abs(steerIn) < Mathf.Abs(m_steer) || steerIn * m_steer < 0f ? 9f : 5f;
        m_steer = Mathf.MoveTowards(m_steer, steerIn, steerRate * dt);

        // The ZDO is written only when the steer moved over 0.02 and 0.15 seconds passed since the
        // last write, or when it came back to zero, so other copies are not flooded yet see the
        // wheel straighten.
        if (Mathf.Abs(m_steer - m_steerWritten) > 0.02f && Time.time - m_steerWrittenAt > 0.15f ||
            (m_steer == 0f && m_steerWritten != 0f))
        {
            m_steerWritten = m_steer;
            m_steerWrittenAt = Time.time;
            m_nview.GetZDO().Set(SteerKey, m_steer);
        }

        // A backward throttle reads as braking only while driven; brake and handbrake already need
        // a driver.
        bool braking = driving && throttle < -0.1f || brake || handbrakeSlide;
        if (braking != m_brakingWritten)
        {
            m_brakingWritten = braking;
            m_nview.GetZDO().Set(BrakeKey, braking);
        }

        if (handbrake != m_handbrakeWritten)
        {
            m_handbrakeWritten = handbrake;
            m_nview.GetZDO().Set(HandbrakeKey, handbrake);
        }

        // Deep water floats the body instead of driving it.
        bool water = GetSettings().DriveOnWater != null && GetSettings().DriveOnWater.Value;
        Vector3 com = m_body.worldCenterOfMass;
        float depth = Floating.GetWaterLevel(com, ref m_water) - com.y;
        // With water driving allowed only a body sunk deeper than 1.5 floats; otherwise 0.3
        // is enough. The early return skips wheels, steering and fuel while afloat.
        if (depth > (water ? 1.5f : 0.3f))
        {
            // Lift grows with depth as depth·1.5, capped at 1.6 times the weight; at 1.2
            // under it is 1.6 g, which lifts the body back toward the surface.
            m_body.AddForce(Vector3.up * (m_body.mass * -Physics.gravity.y * Mathf.Clamp(depth * 1.5f, 0f, 1.6f)));
            m_body.linearVelocity *= Mathf.Exp(-1.5f * dt);
            m_body.angularVelocity *= Mathf.Exp(-1f * dt);
            m_grounded = 0;
            m_airTime = 0f;
            return;
        }

        float travel = m_travel;

        // How fast a compressed spring may extend again, per second.
        float rise = m_springRise;

        int contacts = 0;
        int wetWheels = 0;
        int wheels = m_mounts.Length;
        // The sphere cast's own radius, at most 0.18 and never over half the wheel, so the cast
        // does not slip through narrow gaps; it is added back to every hit distance.
        float bite = Mathf.Min(0.18f, m_wheelRadius * 0.5f);
        // The cast starts 0.45 above the mount and reaches through the travel and the wheel
        // radius, so a spring is loaded only while the ground lies within that span.
        float reach = 0.45f + travel + m_wheelRadius;
        // Each spring alone holds a quarter of the weight at half travel: with a mass of 600,
        // gravity 9.81, four wheels and 0.35 travel, that is 600·9.81/(4·0.175), about 8409 N per
        // metre.
        float stiffness = m_body.mass * -Physics.gravity.y / (wheels * travel * 0.5f);
        // Critical damping for a quarter of the mass, scaled by m_damping; at 0.45 it is
        // 0.9·√(8409·150), about 1011 N·s per metre.
        float damping = 2f * m_damping * Mathf.Sqrt(stiffness * m_body.mass / wheels);

        float radius = m_feelRadius > m_wheelRadius ? m_feelRadius : m_wheelRadius;

        ClearSmallThings();

        // The cap on one wheel's push: two and a half times the ride's whole weight.
        float stopAt = m_body.mass * -Physics.gravity.y * 2.5f;
        Vector3 normals = Vector3.zero;
        for (int i = 0; i < wheels; i++)
        {
            Vector3 origin = body.TransformPoint(m_mounts[i]) + body.up * 0.45f;
            float found = float.MaxValue;
            Vector3 ground = Vector3.up;
            bool wet = false;

            if (CastToGround(origin, bite, -body.up, reach - bite, out RaycastHit actual))
            {
                found = actual.distance + bite;
                ground = actual.normal;
            }

            // The wheel's round profile ahead of and behind the hub.
            for (int p = 0; p < s_rollerProfile.Length; p++)
            {
                float offset = s_rollerProfile[p] * radius;
                // How far the wheel's rim rises at this offset from the hub; a hit felt there
                // counts as that much further away. With a radius of 0.575 and an offset of
                // 0.95·r, the dip is about 0.4.
                float dip = radius - Mathf.Sqrt(radius * radius - offset * offset);

                if (CastToGround(origin + body.forward * offset, bite, -body.up,
                    reach - bite, out RaycastHit bulged) && bulged.distance + bite + dip < found)
                {
                    // A roller hit is taken only when nothing was found yet or it is less than
                    // nine tenths of a radius nearer than the hub hit, so a tall wall beside the
                    // wheel does not lift it straight up.
                    if (found == float.MaxValue || found - (bulged.distance + bite + dip) < m_wheelRadius * 0.9f)
                    {
                        found = bulged.distance + bite + dip;
                        ground = bulged.normal;
                    }
                }
            }

            // The water surface counts as ground when the ride may drive on it.
            if (water)
            {
                float level = Floating.GetWaterLevel(origin, ref m_water) - m_wheelRadius * 0.5f;
                // Distance down the body's up axis to half a radius below the surface; the divisor
                // is kept at 0.3 or more so a steeply tilted body does not read the water as
                // infinitely far.
                float under = (origin.y - level) / Mathf.Max(0.3f, body.up.y);
                if (under < found && under < reach)
                {
                    found = under;
                    ground = Vector3.up;
                    wet = true;
                }
            }

            if (found < reach)
            {
                float height = Mathf.Clamp(reach - found, 0f, travel + 0.45f);

                // A compressed spring may extend only by rise·dt each step, so the wheel does not
                // kick the body up as it drops off an edge; a spring starting from zero is not
                // limited.
                if (height > m_compress[i] && m_compress[i] > 0f)
                    height = Mathf.Min(height, m_compress[i] + rise * dt);
                m_compress[i] = height;

                Vector3 point = origin - body.up * (found - m_wheelRadius);
                float closing = Vector3.Dot(m_body.GetPointVelocity(point), body.up);
                // Spring less damping along the body's up, never pulling and capped at 2.5 times
                // the ride's weight so a hard landing cannot launch it.
                float push = Mathf.Clamp(stiffness * height - damping * closing, 0f, stopAt);

                m_body.AddForceAtPosition(body.up * push, point);

                contacts++;
                normals += ground;
                if (wet) wetWheels++;
            }
            else
            {
                m_compress[i] = 0f;
            }
        }

        // Stuck against something while the throttle is on: a small hop forward.
        if (driving && fuelled && throttle > 0.1f && m_body.linearVelocity.sqrMagnitude < 0.09f) m_stuckFor += dt;
        else m_stuckFor = 0f;

        if (m_stuckFor > 1.2f)
        {
            m_stuckFor = 0f;
            m_body.position += Vector3.up * 0.35f;
            m_body.linearVelocity = body.forward * 1.5f + Vector3.up * 1.5f;
        }

        // Upside down while driven: the driver lets go.
        m_flippedFor = body.up.y < 0.1f && driving ? m_flippedFor + dt : 0f;
        if (m_flippedFor > 0.6f && Player.m_localPlayer != null &&
            Player.m_localPlayer.GetDoodadController() == (IDoodadController)this)
        {
            m_flippedFor = 0f;
            Player.m_localPlayer.StopDoodadControl();
        }

        // Roll the body toward the ground it stands on.
        Vector3 normal = contacts > 0 ? normals.normalized : Vector3.up;
        Vector3 forward = body.forward;
        // The bank between the ground normal, seen along the heading, and the body's up, in
        // radians; the roll rate is eased toward minus six times this at up to 16.8 rad/s² so the
        // body settles onto uneven ground without snapping.
        float tilt = Vector3.SignedAngle(Vector3.ProjectOnPlane(normal, forward), body.up, forward) * Mathf.Deg2Rad;
        float roll = Vector3.Dot(m_body.angularVelocity, forward);
        m_body.angularVelocity += forward *
            (Mathf.MoveTowards(roll, -tilt * 5f * 1.2f, 14f * 1.2f * dt) - roll);

        m_grounded = contacts;
        m_wet = wetWheels;

        // Only when every wheel touching is on water do water speed and grip apply.
        bool wadingAll = wetWheels > 0 && wetWheels == contacts;

        if (contacts == 0)
        {
            // Airborne: remember the fall speed for the landing thud.
            m_airTime += dt;
            m_airVy = m_body.linearVelocity.y;
            return;
        }

        // A landing thud only after a quarter second aloft while falling faster than 2.5 m/s,
        // louder with the speed, reaching full at 12.
        if (m_airTime > 0.25f && driving && Mathf.Abs(m_airVy) > 2.5f)
        {
            m_sound?.Thud(Mathf.Abs(m_airVy) / 12f);
        }

        m_airTime = 0f;

        Vector3 flat = Vector3.ProjectOnPlane(body.forward, normal);
        Vector3 ahead = flat.normalized;
        Vector3 sideways = Vector3.Cross(normal, ahead);
        Vector3 velocity = m_body.linearVelocity;
        float forwardSpeed = Vector3.Dot(velocity, ahead);
        float sideSpeed = Vector3.Dot(velocity, sideways);

        if (driving && fuelled && Mathf.Abs(throttle) > 0.1f)
            BurnFuel(Mathf.Abs(forwardSpeed) * dt);

        float scaled = contacts / (float)wheels;

        float cruise = CruiseSpeed * (wadingAll ? WaterSpeed : 1f);
        float top = TopSpeed * (wadingAll ? WaterSpeed : 1f);
        float accel = GetSettings().Acceleration.Value;
        float target;
        float rate;
        if (!driving)
        {
            target = 0f;
            rate = 12f;
        }
        else if (handbrakeSlide)
        {
            target = 0f;
            rate = HandbrakeStop * (wadingAll ? 0.5f : 1f);
        }
        else if (throttle > 0.1f && fuelled)
        {
            target = (run ? top : cruise) * throttle;
            rate = forwardSpeed < target ? accel : accel * 1.5f;
        }
        else if (throttle < -0.1f || brake)
        {
            // Braking to a stop while going forward faster than 1 m/s; reverse at no less than 30
            // percent of the reverse speed.
            target = forwardSpeed > 1f || !fuelled
                ? 0f : -GetSettings().ReverseSpeed.Value * Mathf.Max(0.3f, -throttle);
            rate = forwardSpeed > 0f ? accel * 2f : accel * 0.6f;
        }
        else
        {
            target = 0f;
            rate = GetSettings().Coasting.Value;
        }

        // Gravity working against the asked speed adds to the rate, less so on steep slopes.
        float pull = -Vector3.Dot(Physics.gravity, ahead) * Mathf.Sign(target - forwardSpeed);
        if (driving && pull > 0f && !wadingAll)
        {
            float angle = Vector3.Angle(normal, Vector3.up);
            // The assist is whole up to SteepestClimb and fades linearly to nothing at one and a
            // half times it: at 45° and below 1, at 56.25° 0.5, at 67.5° and beyond 0.
            float gone = 1f - Mathf.Clamp01((angle - SteepestClimb) / (SteepestClimb / 2f));
            rate += pull * GetSettings().HillPower.Value * gone;
        }

        // The speed change is scaled by the share of wheels on the ground, so one wheel touching
        // gives a quarter of the drive.
        float next = Mathf.MoveTowards(forwardSpeed, target, rate * dt * scaled);
        float allowed = Mathf.Max(Mathf.Abs(forwardSpeed), Mathf.Abs(target));
        // The step may never overshoot in magnitude both the current speed and the target, so
        // added rate cannot fling the ride faster than either.
        next = Mathf.Clamp(next, -allowed, allowed);

        // The handbrake slide builds with speed and relaxes once released.
        float sliding = Mathf.Sqrt(forwardSpeed * forwardSpeed + sideSpeed * sideSpeed);
        // Zero at SlideFrom and full SlideFull above it: at 4 m/s nothing, at 6.5 m/s half, at 9
        // m/s and over a full slide.
        float wanted = handbrakeSlide ? Mathf.Clamp01((sliding - SlideFrom) / SlideFull) : 0f;
        // Builds at 4 per second and relaxes at 1.5, so a slide lingers briefly after the
        // handbrake is released.
        m_slide = Mathf.MoveTowards(m_slide, wanted, (wanted > m_slide ? 4f : 1.5f) * dt);

        // The turning radius widens with speed and tightens in a slide.
        float heldAlong = Mathf.Lerp(Mathf.Abs(forwardSpeed), sliding, m_slide);
        // From MinRadius when still to 8.75 at top speed; at half of top the radius is about 6.1.
        float radiusNow = Mathf.Lerp(MinRadius, 8.75f,
            Mathf.Clamp01(heldAlong / Mathf.Max(1f, top)));
        radiusNow = Mathf.Lerp(radiusNow, 2.8f, m_slide);

        // The yaw rate is speed over radius, capped by the settings' turn rate, which a full slide
        // raises by half.
        float wheelTurn = Mathf.Min(heldAlong / radiusNow, GetSettings().TurnRate.Value * Mathf.Deg2Rad * (1f + 0.5f * m_slide));

        // A ride with fuel still turns on the spot.
        if (fuelled) wheelTurn = Mathf.Max(wheelTurn, GetSettings().TurnInPlace.Value * Mathf.Deg2Rad);

        // Backing up turns the other way.
        if (m_slide < 0.1f) m_turnSign = forwardSpeed < -0.5f ? -1f : 1f;
        float turnRate = m_steer * wheelTurn * m_turnSign;
        float spin = Vector3.Dot(m_body.angularVelocity, normal);
        // Yaw eases down at 6 rad/s² and builds at 4.
        float turnStep = Mathf.Abs(turnRate) < Mathf.Abs(spin) ? 6f : 4f;
        float turning = Mathf.MoveTowards(spin, turnRate, turnStep * dt);
        m_body.angularVelocity += normal * (turning - spin);

        // Sideways speed is gripped away, less so in a slide.
        float grip = GetSettings().SlideGrip != null
            ? Mathf.Lerp(GetSettings().Grip.Value, GetSettings().SlideGrip.Value, m_slide)
            : GetSettings().Grip.Value;
        // Sideways speed decays exponentially; water halves the grip and an undriven ride grips
        // four times harder so it does not drift away.
        float sidewaysNext = sideSpeed * Mathf.Exp(-grip * (wadingAll ? WaterGrip : 1f) * dt * scaled * (driving ? 1f : 4f));

        Vector3 steady = velocity + ahead * (next - forwardSpeed) + sideways * (sidewaysNext - sideSpeed);

        // Parked or standing still: hold the ride against sliding down the slope.
        bool stopped = driving && Mathf.Abs(throttle) <= 0.1f &&
            Vector3.ProjectOnPlane(velocity, normal).sqrMagnitude < 0.25f;
        if ((!driving || stopped) && !wadingAll)
        {
            float angle = Vector3.Angle(normal, Vector3.up);
            float reached = 1f - Mathf.Clamp01((angle - SteepestClimb) / (SteepestClimb / 2f));
            // Cancels the part of gravity along the ground, faded like the hill assist, so a
            // parked ride stays put on moderate slopes.
            m_body.AddForce(-Vector3.ProjectOnPlane(Physics.gravity, normal) * (reached * scaled), ForceMode.Acceleration);

            Vector3 brace = Vector3.ProjectOnPlane(steady, normal);
            // Only slow creep under 0.5 m/s is braced away, so a push or hit still moves the ride.
            if (brace.sqrMagnitude < 0.25f) steady -= brace * scaled;
        }

        // Less of the turn carries the velocity round while sliding.
        float traction = Mathf.Lerp(1f, 0.15f, m_slide);

        // The velocity is swung by this step's turn, less in a slide, so the ride travels along
        // its heading instead of only yawing.
        m_body.linearVelocity = Quaternion.AngleAxis(turning * Mathf.Rad2Deg * dt * traction, normal) * steady;

        // Smashing runs only with a wheel on the ground, after the new velocity so its slowing stays.
        if (driving) Smash(forwardSpeed);
    }

    // Breaks rocks, trees and bushes in front of the ride and runs over small creatures,
    // slowing the ride for each thing struck.
    private void Smash(float along)
    {
        Player driver = Player.m_localPlayer;
        bool smash = GetSettings().Smash != null && GetSettings().Smash.Value;
        bool creatures = GetSettings().SmashCreatures.Value;
        float speedOver = GetSettings().SmashSpeed != null ? GetSettings().SmashSpeed.Value : RunOverSpeed;
        if ((!smash && !creatures) || Mathf.Abs(along) < speedOver ||
                Time.time < m_smashAt || driver == null ||
                driver.GetDoodadController() != (IDoodadController)this) return;

        // A tenth of a second between sweeps.
        m_smashAt = Time.time + 0.1f;

        if (s_smashMask < 0)
            s_smashMask = LayerMask.GetMask(
                "Default", "static_solid", "Default_small", "item");

        Transform body = transform;
        float dir = along > 0f ? 1f : -1f;
        // A box across the nose (or the tail when backing), longer the faster the ride goes.
        float depth = 0.8f + Mathf.Abs(along) * 0.25f;
        float floor = m_bodyMin.y + 0.25f;
        // As wide as the body plus 0.4, from 0.25 above its floor to its top but at least 0.5
        // high.
        Vector3 size = new Vector3(m_bodyMax.x - m_bodyMin.x + 0.4f, Mathf.Max(0.5f, m_bodyMax.y - floor), depth);
        // The box overlaps the body by 0.3.
        float fore = dir > 0f
            ? m_bodyMax.z + depth * 0.5f - 0.3f
            : m_bodyMin.z - depth * 0.5f + 0.3f;
        Vector3 centre = body.TransformPoint(new Vector3(
            (m_bodyMin.x + m_bodyMax.x) * 0.5f,
            floor + size.y * 0.5f,
            fore));

        int hits = smash
            ? Physics.OverlapBoxNonAlloc(centre, size * 0.5f, s_smashHits, body.rotation, s_smashMask, QueryTriggerInteraction.Ignore)
            : 0;
        int struck = 0;
        for (int i = 0; i < hits; i++)
        {
            Collider hit = s_smashHits[i];
            if (hit == null || hit.attachedRigidbody == m_body) continue;

            IDestructible thing = hit.GetComponentInParent<IDestructible>();
            Component component = thing as Component;
            if (component == null || !Smashable(component)) continue;

            // Each thing struck at most twice a second; a MineRock by the collider hit.
            int key = component is MineRock ? hit.GetInstanceID() : component.GetInstanceID();
            if (m_smashed.TryGetValue(key, out float ready) && Time.time < ready) continue;
            m_smashed[key] = Time.time + 0.5f;

            HitData blow = new HitData();
            blow.m_damage.m_chop = SmashDamage;
            blow.m_damage.m_pickaxe = SmashDamage;
            blow.m_toolTier = 100;
            blow.m_point = hit.bounds.ClosestPoint(centre);
            blow.m_dir = body.forward * dir;
            blow.m_pushForce = Mathf.Abs(along) * 20f;
            blow.m_attacker = driver.GetZDOID();
            blow.m_hitCollider = hit;

            // A MineRock5 breaks the areas within a radius of the point.
            if (component is MineRock5)
            {
                blow.m_point = centre;
                blow.m_radius = Mathf.Max(size.x, size.y, size.z) * 0.6f;
            }

            thing.Damage(blow);
            struck++;
        }

        if (creatures) struck += RunOver(driver, centre, size, body.rotation,
            body.forward * dir, Mathf.Abs(along));

        if (struck > 0)
            m_body.linearVelocity *= Mathf.Pow(0.94f, Mathf.Min(struck, 3));

        // Expired cooldowns are dropped once the map grows.
        if (m_smashed.Count > 64)
        {
            List<int> stale = new List<int>();
            foreach (KeyValuePair<int, float> entry in m_smashed)
                if (Time.time > entry.Value) stale.Add(entry.Key);
            foreach (int key in stale) m_smashed.Remove(key);
        }
    }

    // Creatures in the box smaller than the ride, neither players, tamed, dead nor bosses.
    private int RunOver(Player driver, Vector3 centre, Vector3 size, Quaternion rotation,
        Vector3 dir, float speed)
    {
        if (s_creatureMask < 0)
            s_creatureMask = LayerMask.GetMask("character", "character_net", "character_noenv");

        Vector3 scale = transform.lossyScale;
        float bodyHigh = (m_bodyMax.y - m_bodyMin.y) * scale.y;
        float bodyWide = (m_bodyMax.x - m_bodyMin.x) * scale.x;
        int struck = 0;
        int hits = Physics.OverlapBoxNonAlloc(
            centre, size * 0.5f, s_smashHits, rotation, s_creatureMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits; i++)
        {
            Character thing = s_smashHits[i] != null
                ? s_smashHits[i].GetComponentInParent<Character>()
                : null;
            if (thing == null || thing.IsPlayer() || thing.IsDead() || thing.IsTamed() ||
                thing.IsBoss()) continue;

            Collider body = thing.GetCollider();
            if (body != null)
            {
                Vector3 bodySize = body.bounds.size;
                // Creatures as tall as the ride or as wide as it are left alone.
                if (bodySize.y >= bodyHigh || Mathf.Max(bodySize.x, bodySize.z) >= bodyWide) continue;
            }

            if (m_smashed.TryGetValue(thing.GetInstanceID(), out float ready) && Time.time < ready) continue;

            m_smashed[thing.GetInstanceID()] = Time.time + 0.5f;

            HitData blow = new HitData();
            // At least 1000, or ten times the creature's health, so one hit kills.
            blow.m_damage.m_damage = Mathf.Max(1000f, thing.GetMaxHealth() * 10f);
            blow.m_point = thing.GetCenterPoint();
            blow.m_dir = (dir + Vector3.up * 0.3f).normalized;
            blow.m_pushForce = speed * 30f;
            blow.m_attacker = driver.GetZDOID();

            thing.Damage(blow);
            struck++;
        }

        return struck;
    }

    // The things the ride breaks through: trees, logs, rocks, and destructibles that are trees
    // or named like rocks, stumps or bushes.
    private static bool Smashable(Component thing)
    {
        if (thing is TreeBase || thing is TreeLog || thing is MineRock || thing is MineRock5)
            return true;

        if (thing is Destructible destructible)
        {
            if (destructible.m_destructibleType == DestructibleType.Tree) return true;
            string prefab = Utils.GetPrefabName(destructible.gameObject)?.ToLowerInvariant() ?? "";
            return prefab.Contains("rock") || prefab.Contains("stone") ||
                prefab.Contains("boulder") || prefab.Contains("stub") || prefab.Contains("bush") ||
                prefab.Contains("shrub");
        }

        return false;
    }

    // The nearest hit that is neither the ride itself nor something small.
    private bool CastToGround(Vector3 origin, float radius, Vector3 direction, float distance, out RaycastHit nearest)
    {
        nearest = default;
        bool found = false;
        int hits = Physics.SphereCastNonAlloc(origin, radius, direction, s_hits, distance, s_groundMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits; i++)
        {
            RaycastHit hit = s_hits[i];
            if (hit.collider.attachedRigidbody == m_body) continue;
            // A hit at zero distance at the world origin is a sphere cast starting inside a
            // collider, which reports no real contact.
            if (hit.distance <= 0f && hit.point == Vector3.zero) continue;
            if (Small(hit.collider)) continue;
            if (!found || hit.distance < nearest.distance)
            {
                nearest = hit;
                found = true;
            }
        }

        return found;
    }

    // A small static collider the ride drives through: not terrain, no rigidbody, no
    // heightmap or building piece, and under the size limits.
    private bool Small(Collider part)
    {
        if (part == null) return false;
        if (s_small.TryGetValue(part, out bool known)) return known;

        // The cache is emptied past 2048 entries so destroyed colliders do not pile up.
        if (s_small.Count > 2048) s_small.Clear();

        Vector3 size = part.bounds.size;
        // The limits scale with the ride's height scale, never below a tenth.
        float scale = Mathf.Max(0.1f, transform.lossyScale.y);
        known =
            !(part is TerrainCollider) &&
            part.attachedRigidbody == null &&
            size.y < SmallHeight * scale &&
            Mathf.Max(size.x, size.z) < SmallWidth * scale &&
            part.GetComponentInParent<Heightmap>() == null &&
            part.GetComponentInParent<Piece>() == null;
        s_small[part] = known;

        return known;
    }

    // Small things around and just ahead of the body stop colliding with it.
    private void ClearSmallThings()
    {
        if (Time.time < m_clearAt) return;
        m_clearAt = Time.time + 0.1f;

        Transform body = transform;
        Vector3 ahead = m_body.linearVelocity * 0.3f;
        // Half extents of the body grown by 0.6 and half the distance travelled in 0.3 seconds,
        // moved ahead by half of that.
        Vector3 size = Vector3.Scale((m_bodyMax - m_bodyMin) * 0.5f, body.lossyScale) +
            Vector3.one * (0.6f + ahead.magnitude * 0.5f);

        int hits = Physics.OverlapBoxNonAlloc(
            body.TransformPoint((m_bodyMin + m_bodyMax) * 0.5f) + ahead * 0.5f,
            size, s_smashHits, body.rotation, s_groundMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hits; i++)
        {
            Collider part = s_smashHits[i];
            if (part == null || part.attachedRigidbody == m_body || !Small(part)) continue;
            Ignore(part, true);
        }
    }

    private void OnCollisionEnter(Collision collision)
    {
        if (m_nview != null && m_nview.IsValid() && Small(collision.collider)) Ignore(collision.collider, true);
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        if (dt <= 0f || !m_nview.IsValid()) return;

        // How fast the ride is actually moving, measured from where it came.
        Vector3 pos = transform.position;
        // Speed is measured from the transform, so copies that only mirror the ride measure it
        // too.
        Vector3 velocity = (pos - m_lastPos) / dt;
        float along = Vector3.Dot(velocity, transform.forward);
        m_lastPos = pos;

        m_velocity = Vector3.Lerp(m_velocity, velocity, Mathf.Clamp01(dt * 8f));
        m_speed = Mathf.Lerp(m_speed, along, Mathf.Clamp01(dt * 8f));

        bool slide = SeatUser(DriverSeat) != 0 && m_nview.GetZDO().GetBool(HandbrakeKey);
        bool sliding = slide && !m_wheelie;

        // Locked wheels while sliding.
        if (!sliding)
        {
            // The axle turns speed over radius in radians per second; at 5 m/s and a radius of
            // 0.575 that is about 498 degrees a second.
            m_spin = (m_spin + m_speed / Mathf.Max(0.05f, m_wheelRadius) * Mathf.Rad2Deg * dt) % 360f;
        }

        Quaternion spin = Quaternion.Euler(m_spin, 0f, 0f);
        m_frontAxle.localRotation = m_frontSpinRest * spin;
        m_backAxle.localRotation = m_backSpinRest * spin;

        float heading = transform.eulerAngles.y;
        m_yawRate = Mathf.Lerp(m_yawRate,
            Mathf.DeltaAngle(m_lastYaw, heading) * Mathf.Deg2Rad / dt,
            Mathf.Clamp01(dt * 8f));
        m_lastYaw = heading;

        if (m_leanPivot != null)
        {
            // Banked into the turn while on the ground; held while airborne.
            if (m_grounded > 0 || !m_nview.IsOwner())
            {
                // The bank that balances the turn: atan(speed·yaw rate/g), clamped to m_leanMax.
                // At 10 m/s and 0.5 rad/s it is about -27°.
                float target = Mathf.Clamp(-Mathf.Atan(m_speed * m_yawRate / 9.81f) * Mathf.Rad2Deg,
                    -m_leanMax, m_leanMax);
                m_lean = Mathf.Lerp(m_lean, target, Mathf.Clamp01(dt * 5f));
            }

            Quaternion roll = Quaternion.AngleAxis(m_lean, Vector3.forward);
            // The handbrake lifts the front of a wheelie ride while it moves.
            if (m_wheelie)
            {
                // The front rises to the peak with a small 3° wobble above 2 m/s, rising at 60°/s
                // and falling at 110°/s.
                float wanted = slide && m_speed > 2f
                    ? m_wheelieMax + Mathf.Sin(Time.time * 2.7f) * 3f
                    : 0f;

                float before = m_wheelieAngle;
                m_wheelieAngle = Mathf.MoveTowards(m_wheelieAngle, wanted,
                    (wanted > m_wheelieAngle ? 60f : 110f) * dt);
                m_wheeliePeak = Mathf.Max(m_wheeliePeak, m_wheelieAngle);

                // Back down: a thud as strong as the wheelie was high.
                if (before > 0f && m_wheelieAngle <= 0f)
                {
                    if (m_wheeliePeak > 10f) m_sound?.Thud(Mathf.Clamp01(m_wheeliePeak / 60f));
                    m_wheeliePeak = 0f;
                }
            }

            Quaternion air = Quaternion.AngleAxis(-m_wheelieAngle, Vector3.right);

            // Pitched about the rear wheel's contact line.
            Vector3 pivot = new Vector3(0f, m_backRest.y - m_wheelRadius, m_backRest.z);
            m_leanPivot.localRotation = air * roll * m_leanRest;
            // The pivot turns about the rear contact so the back wheel stays on the ground as the
            // front lifts.
            m_leanPivot.localPosition = pivot + air * (m_leanRestPos - pivot);
        }

        if (m_sound != null)
        {
            // Turn noise grows past 7 and is full at 14 of speed times yaw rate, or from sideways
            // slip of 1.5 to 4.5 m/s.
            float turn = Mathf.Clamp01((Mathf.Abs(m_speed * m_yawRate) - 7f) / 7f);
            float slip = Mathf.Abs(Vector3.Dot(m_velocity, transform.right));
            turn = Mathf.Max(turn, Mathf.Clamp01((slip - 1.5f) / 3f));
            if (sliding)
                turn = Mathf.Max(turn, Mathf.Clamp01((Vector3.ProjectOnPlane(m_velocity, transform.up).magnitude - 1.5f) / 5f));
            float throttle = Mathf.Clamp01(Mathf.Abs(m_speed) / Mathf.Max(1f, TopSpeed));
            m_sound.Tick(SeatUser(DriverSeat) != 0 && Fuelled, throttle, !m_nview.IsOwner() || m_grounded > m_wet, turn);

            // The reversing beep, latched with a margin.
            m_reversing = SeatUser(DriverSeat) != 0 &&
                (m_reversing ? m_speed < -0.1f : m_speed < -0.3f);
            m_sound.TickBeep(m_reversing && !m_bike);
        }

        // The wheel follows the owner's steer, or the steer the owner wrote.
        if (m_steeringWheel != null)
        {
            float steer = m_nview.IsOwner() ? m_steer : m_nview.GetZDO().GetFloat(SteerKey, 0f);
            m_steerShown = Mathf.MoveTowards(m_steerShown, steer, 6f * dt);
            m_steeringWheel.localRotation =
                m_steeringRest * Quaternion.AngleAxis(m_steerShown * m_steeringTurn, m_steeringAxis);
        }
        m_splash?.Tick(m_velocity, m_speed, m_sound);
        m_wake?.Tick(m_velocity, m_speed);
        m_skids?.Tick(m_velocity, sliding);

        SnapSeated();
        UpdateLights();
        UpdateHorn();
        UpdateChestLid();

        Player local = Player.m_localPlayer;
        // Seat checks wait two seconds after a claim so the grant can arrive before the seat is
        // judged empty.
        if (local != null && Time.time - m_claimedAt > 2f)
        {
            int seat = SeatOf(local);
            if (seat >= 0)
            {
                // No longer sitting on the seat: let it go.
                bool seated = local.IsAttached() &&
                    Vector3.Distance(local.transform.position, m_seats[seat].position) < 1f;
                if (!seated)
                {
                    if (local.GetDoodadController() == (IDoodadController)this)
                        local.StopDoodadControl();
                    else
                        Release(local, seat);
                }
            }
            else if (local.GetDoodadController() == (IDoodadController)this)
            {
                local.StopDoodadControl();
            }
        }
    }

    private void UpdateHorn()
    {
        Player driver = Player.m_localPlayer;
        bool held = driver != null &&
                    driver.GetDoodadController() == (IDoodadController)this &&
                    !Typing() &&
                    MainConfig.Held(MainConfig.hornKey.Value);

        // Sent on every change, and again while held before the last one runs out.
        if (held != m_hornHeld || (held && Time.time > m_hornUntil - 3f))
        {
            m_hornHeld = held;
            m_nview.InvokeRPC(ZNetView.Everybody, RpcHorn, held);
        }

        if (m_sound != null)
        {
            if (Time.time > m_hornUntil) m_sound.Horn(false);
            m_sound.TickHorn();
        }
    }

    private void RPC_Horn(long sender, bool on)
    {
        // Each receiver sounds the horn for five seconds at most unless renewed.
        m_hornUntil = on ? Time.time + 5f : 0f;
        m_sound?.Horn(on);
    }

    // The chest's lid, open while somebody has its inventory open: the owner writes the ZDO
    // and the other copies follow it.
    private void UpdateChestLid()
    {
        if (m_chest == null || (m_chest.m_open == null && m_chest.m_closed == null)) return;

        ZDO zdo = m_nview.GetZDO();
        bool open;
        if (m_nview.IsOwner())
        {
            open = m_chest.IsInUse();
            if ((zdo.GetInt(ZDOVars.s_inUse, 0) == 1) != open)
                zdo.Set(ZDOVars.s_inUse, open ? 1 : 0);
        }
        else
        {
            open = zdo.GetInt(ZDOVars.s_inUse, 0) == 1;
        }

        // Also fixes a lid whose open object disagrees with the state, as at start.
        if (open == m_lidOpen && (m_chest.m_open == null || m_chest.m_open.activeSelf == open)) return;

        m_lidOpen = open;
        if (m_chest.m_open != null) m_chest.m_open.SetActive(open);
        if (m_chest.m_closed != null) m_chest.m_closed.SetActive(!open);
    }

    // The player has a text box or menu open, so the keys must not drive.
    private static bool Typing() =>
        (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() ||
        TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible();

    // Head lamps while driven in the dark, tail lamps while driven in the dark or braking.
    private void UpdateLights()
    {
        if (m_headLights == null || m_tailLights == null) return;

        bool driven = SeatUser(DriverSeat) != 0;
        bool dark = !EnvMan.IsDaylight() ||
            (Player.m_localPlayer != null && Player.m_localPlayer.InInterior());
        bool braking = driven && m_nview.GetZDO().GetBool(BrakeKey);
        // The lamps are redone only when driven, dark or braking changes.
        int state = (driven ? 1 : 0) | (dark ? 2 : 0) | (braking ? 4 : 0);
        if (state == m_lightState) return;
        m_lightState = state;

        bool head = driven && dark;
        bool tail = driven && dark || braking;

        // Lamps built as whole objects: switched on and off, the tail lights brightened
        // from their own intensity while braking.
        if (m_headSwitch != null && m_tailSwitch != null)
        {
            // The tail lamps' own intensities are read once, before any braking brightening is
            // applied.
            if (m_tailIntensity == null)
            {
                m_tailIntensity = new float[m_tailLights.Length];
                for (int n = 0; n < m_tailLights.Length; n++)
                    m_tailIntensity[n] = m_tailLights[n] != null ? m_tailLights[n].intensity : 1f;
            }

            m_headSwitch.SetActive(head);
            m_tailSwitch.SetActive(tail);
            for (int n = 0; n < m_tailLights.Length; n++)
                if (m_tailLights[n] != null)
                    m_tailLights[n].intensity = m_tailIntensity[n] * (braking ? 1.6f : 1f);

            Glow(m_headLenses, head ? 1f : 0f, m_headGlow);
            // A driven ride's tail lenses glow faintly, at 0.35, by day when not braking.
            Glow(m_tailLenses, driven ? braking ? 1.6f : dark ? 1f : 0.35f : 0f, m_tailGlow);
            return;
        }

        foreach (Light light in m_headLights)
            if (light != null) light.enabled = head;

        foreach (Light light in m_tailLights)
        {
            if (light != null)
            {
                light.enabled = tail;
                light.intensity = braking ? 1.6f : 0.5f;
            }
        }

        Glow(m_headLenses, head ? 1f : 0f, m_headGlow);
        Glow(m_tailLenses, driven ? braking ? 3f : dark ? 1f : 0.35f : 0f, m_tailGlow);
    }

    // Each lens's emissive, by a property block so the material stays shared. A renderer with
    // several materials lights only its "Lantern" ones; otherwise the whole renderer.
    private void Glow(Renderer[] lenses, float strength, Color colour)
    {
        if (lenses == null) return;

        foreach (Renderer lens in lenses)
        {
            if (lens == null) continue;

            bool own = false;
            lens.GetSharedMaterials(s_lensMaterials);
            // A single-material renderer is lit whole.
            if (s_lensMaterials.Count > 1)
            {
                for (int i = 0; i < s_lensMaterials.Count; i++)
                {
                    Material material = s_lensMaterials[i];
                    if (material != null && material.name.StartsWith("Lantern"))
                    {
                        own = true;
                        // A block per material slot lights the lantern material alone.
                        lens.GetPropertyBlock(m_block, i);
                        m_block.SetColor(EmissionId, colour * strength);
                        lens.SetPropertyBlock(m_block, i);
                    }
                }
            }

            if (!own)
            {
                lens.GetPropertyBlock(m_block);
                m_block.SetColor(EmissionId, colour * strength);
                lens.SetPropertyBlock(m_block);
            }
        }
    }

    // After every controller has had its say this frame: the riders are put back on their
    // seats, and their colliders ignore the ride's for as long as they sit.
    private void LateUpdate()
    {
        if (!m_nview.IsValid()) return;

        HashSet<Collider> seatedNow = null;
        for (int seat = 0; seat < SeatCount; seat++)
        {
            long user = SeatUser(seat);
            if (user == 0) continue;

            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || UserOf(player) != user) continue;
                if (Vector3.Distance(player.transform.position, m_seats[seat].position) > 8f) continue;

                // The local player is held only while still attached, so a dismount is not undone.
                if (player != Player.m_localPlayer || player.IsAttached())
                    player.transform.SetPositionAndRotation(m_seats[seat].position, m_seats[seat].rotation);

                Collider body = player.GetCollider();
                if (body != null) (seatedNow ??= new HashSet<Collider>()).Add(body);
            }
        }

        if (seatedNow != null)
            foreach (Collider body in seatedNow)
                if (m_ignoring.Add(body)) Ignore(body, true);

        UpdateDriverArms();

        // Riders who no longer sit collide with the ride again.
        if (m_ignoring.Count > (seatedNow?.Count ?? 0))
            m_ignoring.RemoveWhere(body =>
            {
                if (seatedNow != null && seatedNow.Contains(body)) return false;
                if (body != null) Ignore(body, false);
                return true;
            });
    }

    // Puts every seated rider within reach of their seat onto it.
    private void SnapSeated()
    {
        for (int seat = 0; seat < SeatCount; seat++)
        {
            long user = SeatUser(seat);
            if (user == 0) continue;

            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || UserOf(player) != user) continue;
                // The local player is only held while still attached.
                if (player == Player.m_localPlayer && !player.IsAttached()) continue;
                if (Vector3.Distance(player.transform.position, m_seats[seat].position) >= 8f) continue;

                player.transform.SetPositionAndRotation(m_seats[seat].position, m_seats[seat].rotation);
            }
        }
    }

    // The driver sitting within reach of the driver's seat, or none, for the arms.
    private void UpdateDriverArms()
    {
        if (m_arms == null) return;

        Player driver = null;
        long user = SeatUser(DriverSeat);
        if (user != 0)
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || UserOf(player) != user) continue;
                if (player == Player.m_localPlayer && !player.IsAttached()) continue;

                // The arms follow a driver only within three metres of the seat.
                if (Vector3.Distance(player.transform.position, m_seats[DriverSeat].position) >= 3f)
                    continue;

                driver = player;
                break;
            }

        m_arms.Tick(driver, m_seats[DriverSeat]);
    }

    // A collider against each of the ride's own.
    private void Ignore(Collider body, bool ignore)
    {
        // IgnoreCollision works pair by pair, so each of the ride's colliders is set.
        foreach (Collider part in m_colliders)
            if (part != null) Physics.IgnoreCollision(body, part, ignore);
    }
}
