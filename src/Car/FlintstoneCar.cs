using System.Collections.Generic;
using UnityEngine;
using static ItemDrop;

namespace YabbaDabbaDoo.Car
{
    /// <summary>
    /// The car is a network object whose seats, steering, brake, handbrake and chest state live in
    /// its ZDO. Only the ZDO owner runs the physics, and a granted driver claim makes the driver's
    /// machine the owner.
    /// </summary>
    internal class FlintstoneCar : MonoBehaviour, Hoverable, Interactable, IDoodadController
    {
        // seat occupancy is stored on the car's ZDO
        internal const int DriverSeat = 0, PassengerSeat = 1;
        internal const float Mass = 600f;

        // suspension travel per spring (each of the four tyres has its own)
        private const float Travel = .35f, Damping = .45f;
        /// <summary>
        /// The rate, in metres per second, at which an already pressed spring may press further.
        /// This keeps a sudden step from hitting the body with the spring's full force in one
        /// physics step.
        /// </summary>
        private const float SpringRise = 4f;
        /// <summary>
        /// The small-thing limits are scaled by the car's vertical scale in Small. UseRange is the
        /// furthest a player may be from a seat to use it. MinRadius is the tightest turning
        /// circle, used at a standstill.
        /// </summary>
        private const float SmallHeight = .5f, SmallWidth = 1.5f; private const float UseRange = 4f, MinRadius = 3.5f;

        /// <summary>
        /// RPC and ZDO key names are shared by every machine running this code. Renaming one breaks
        /// the exchange between machines that use different names.
        /// </summary>
        private const string RpcClaim = "ydd_Claim", RpcClaimed = "ydd_Claimed", RpcRelease = "ydd_Release", RpcRight = "ydd_Right", RpcHorn = "ydd_Horn", RpcMoved = "ydd_Moved", SteerKey = "ydd_steer", BrakeKey = "ydd_brake", HandbrakeKey = "ydd_handbrake", AttachAnimation = "attach_chair";

        /// <summary>
        /// SteepestClimb is in degrees; above it, the extra uphill power fades out over a further
        /// 22.5 degrees. SlideFrom is the speed in metres per second at which the handbrake starts
        /// to slide the car.
        /// </summary>
        private const float SmashDamage = 5000f, SteepestClimb = 45f, WaterSpeed = .7f, WaterGrip = .5f, SlideFrom = 4f;
        private const float HandbrakeStop = 6f, SteeringWheelTurn = 120f;
        /// <summary>
        /// The handbrake slide reaches full strength SlideFull metres per second above SlideFrom.
        /// At 4 m/s nothing slides; at 9 m/s the slide is full.
        /// </summary>
        private const float SlideFull = 5f;

        /// <summary>
        /// Indexed by DriverSeat and PassengerSeat, so the order must match those constants. Each
        /// value is the seated user's id, with 0 meaning empty.
        /// </summary>
        private static readonly string[] SeatKeys = { "ydd_driver", "ydd_passenger" };

        public float m_wheelRadius = 0.575f, m_halfTrack = 1.3f, m_steeringRim = 0.25f;
        public Vector3 m_steeringAxis = Vector3.up;        // the axis the steering wheel turns about
        public Transform[] m_seats;         // driver, passenger
        public Transform m_frontAxle, m_backAxle, m_steeringWheel;
        public Light[] m_headLights, m_tailLights;
        public Vector3 m_bodyMin, m_bodyMax; // ---- bounds
        public GameObject m_headSwitch, m_tailSwitch;       // the lamps as their own objects, switched on and off as a whole

        private ZNetView m_nview;
        private Rigidbody m_body;
        private Collider[] m_colliders;
        /// <summary>
        /// m_tailIntensity records the prefab's tail light intensities the first time the switched
        /// lamps are used, so braking scales from those values rather than compounding.
        /// </summary>
        private Vector3[] m_mounts;   private float[] m_tailIntensity;                  // the four tyre positions, local to the body
        /// <summary>
        /// -1 never matches a real state (0..7), so the first UpdateLights call always applies.
        /// </summary>
        private int m_lightState = -1;

        private Vector3 m_frontRest, m_backRest;   // the axles at rest
        private WaterVolume m_water; private float m_speed, m_spin;
        private Vector3 m_lastPos;

        private float m_steerShown;                          // lags the synced steering, for a smooth wheel
        private float m_steerWritten, m_steerWrittenAt;
        private bool m_brakingWritten;
        private CarSound m_sound; private CarSplash m_splash; private CarWake m_wake; private CarSkids m_skids;
        private Container m_chest;   private bool m_lidOpen;

        // the car's motion, for sound, spray and skid marks
        private Vector3 m_velocity;
        /// <summary>
        /// Counts out of four corners; Update compares them to tell whether any tyre is on solid
        /// ground.
        /// </summary>
        private int m_grounded, m_wet;                          // corners on the ground / on the water
        private float m_airTime, m_airVy, m_lastYaw, m_yawRate;

        /// <summary>
        /// Turns on below -0.3 m/s and off only above -0.1 m/s.
        /// </summary>
        private bool m_reversing;                               // with its own hysteresis - creeping back shouldn't flicker the alarm
        private float m_smashAt;                     // last sweep of destructibles

        private MaterialPropertyBlock m_block;

        /// <summary>
        /// Set only on the owner by CheckSeats and by claims and releases. A seat whose user is no
        /// longer online or nearby may be taken over.
        /// </summary>
        private readonly bool[] m_seatValid = new bool[2];
        private readonly float[] m_compress = new float[4];
        /// <summary>
        /// Starts far in the past so that the seat check in Update is not held off at load.
        /// </summary>
        private float m_claimedAt = -99f;
        /// <summary>
        /// Instance id mapped to the time before which that thing may not be hit again. Shared by
        /// destructibles and creatures.
        /// </summary>
        private readonly Dictionary<int, float> m_smashed = new Dictionary<int, float>();
        private readonly HashSet<Collider> m_ignoring = new HashSet<Collider>();

        private static readonly List<FlintstoneCar> s_all = new List<FlintstoneCar>();
        private static int s_groundMask = -1;
        /// <summary>
        /// Shared scratch buffers for the non-allocating queries. They are static, so they are only
        /// valid until the next query by any car.
        /// </summary>
        private static readonly RaycastHit[] s_hits = new RaycastHit[16];
        private static readonly Collider[] s_smashHits = new Collider[64];
        private static int s_smashMask = -1;
        private static int s_exitMask = -1;
        private static int s_creatureMask = -1;
        /// <summary>
        /// A cache of the Small answer per collider, shared by all cars. It is cleared whole once
        /// it passes 2048 entries.
        /// </summary>
        private static readonly Dictionary<Collider, bool> s_small = new Dictionary<Collider, bool>();
        /// <summary>
        /// Fractions of the wheel radius ahead of (positive) and behind (negative) the tyre's
        /// contact point, sampled to follow the round tyre face.
        /// </summary>
        private static readonly float[] s_rollerProfile = { 0.45f, 0.75f, 0.95f, -0.45f, -0.75f, -0.95f };

        internal float Speed { get { return m_speed; } } // metres per second, forward is positive

        internal static IEnumerable<FlintstoneCar> All { get { return s_all; } } // every loaded car

        // which car (if any) Player is currently sitting in - driver or passenger
        internal static FlintstoneCar SatIn(Player player)
        {
            // Only attached players can be seated. This also skips the scan for everyone walking
            // around.
            if (player == null || !player.IsAttached()) return null;
            foreach (FlintstoneCar car in s_all)
                if (car != null && car.m_nview.IsValid() && car.SeatOf(player) >= 0) return car;
            return null;
        }

        private void Awake()
        {
            // need the network object, the physics body, and the two seat transforms set up in the prefab
            m_nview = GetComponent<ZNetView>();
            m_body = GetComponent<Rigidbody>();
            // Without these the car cannot work. It is disabled before registering RPCs or joining
            // s_all, so OnDestroy's Remove finds nothing to remove.
            if (m_nview == null || m_body == null || m_nview.GetZDO() == null || m_seats == null || m_seats.Length < 2)
            {
                enabled = false;
                return;
            }
            // the seat calls are requests - the owner's check is done in each handler
            m_nview.Register<int, long>(RpcClaim, RPC_Claim);
            m_nview.Register<int, bool>(RpcClaimed, RPC_Claimed);
            m_nview.Register<int, long>(RpcRelease, RPC_Release);
            m_nview.Register(RpcRight, RPC_Right);
            m_nview.Register<bool>(RpcHorn, RPC_Horn);
            m_nview.Register<Vector3, Quaternion>(RpcMoved, RPC_Moved);

            // Includes inactive children, so colliders that are enabled later are also ignored
            // against seated players and small things.
            m_colliders = GetComponentsInChildren<Collider>(true);
            m_chest = GetComponentInChildren<Container>(true);
            m_frontRest = m_frontAxle.localPosition;
            m_backRest = m_backAxle.localPosition;
            // the four spring mounts, either side of each axle, a little above it
            Vector3 up = Vector3.up * 0.175f;
            // Order is front right, front left, back right, back left. m_compress uses the same
            // index.
            m_mounts = new Vector3[] {
                m_frontRest + Vector3.right * m_halfTrack + up, m_frontRest - Vector3.right * m_halfTrack + up,
                m_backRest + Vector3.right * m_halfTrack + up, m_backRest - Vector3.right * m_halfTrack + up };

            m_body.mass = Mass;
            m_body.linearDamping = 0.02f; m_body.angularDamping = 2f;
            m_body.interpolation = RigidbodyInterpolation.Interpolate;
            // centre of mass low, between the axles
            m_body.centerOfMass = new Vector3(0f, m_wheelRadius * 0.8f, (m_frontRest.z + m_backRest.z) * 0.5f);

            // Layer masks are looked up once and cached statically; -1 means not yet looked up.
            if (s_groundMask < 0) s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
            m_lastPos = transform.position;
            m_lastYaw = transform.eulerAngles.y;
            m_block = new MaterialPropertyBlock();          // per-instance emission writes
            // On a headless server there is no graphics device, so sound, spray, wake, skids and
            // arms are never created. Every use of them must allow null.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                m_sound = new CarSound(transform); m_splash = new CarSplash(this); m_wake = new CarWake(this);
                m_skids = new CarSkids(this); m_arms = new DriverArms(this);
            }
            s_all.Add(this);
        }
        /// <summary>
        /// Frees the local player if the car unloads under him, so he is not left attached to or
        /// steering a destroyed object.
        /// </summary>
        private void OnDestroy()
        {
            s_all.Remove(this);
            m_sound?.Dispose(); m_wake?.Dispose(); m_skids?.Dispose();
            Player self = Player.m_localPlayer;
            if (self != null && m_nview != null && m_nview.GetZDO() != null)
            {
                // When he is driving, StopDoodadControl leads to OnUseStop, which releases the
                // seat and detaches him.
                if (self.GetDoodadController() == (IDoodadController)this) self.StopDoodadControl();
                if (self.IsAttached() && SeatOf(self) >= 0) self.AttachStop();
            }
        }

        // seat: the long id of the user sitting there (0 = empty)
        internal long SeatUser(int seat) { return m_nview.IsValid() ? m_nview.GetZDO().GetLong(SeatKeys[seat]) : 0L; }
        private static long UserOf(Player player) { return player.GetZDOID().UserID; }

        private int SeatOf(Player player)
        {
            long userId = UserOf(player);
            for (int seat = 0; seat < SeatKeys.Length; seat++)
                if (userId != 0 && SeatUser(seat) == userId) return seat;
            return -1;
        }

        // someone other than this player is at the wheel
        internal bool DrivenByOther(Player player) { return SeatUser(DriverSeat) != 0 && SeatUser(DriverSeat) != UserOf(player); }

        internal bool Occupied() { return m_nview.IsValid() && (SeatUser(DriverSeat) != 0 || SeatUser(PassengerSeat) != 0); }

        // lying on its side or roof with nobody in it
        private bool IsFlipped() { return transform.up.y < 0.45f && !Occupied(); }

        public string GetHoverName()
        {
            return Localization.instance.Localize("$piece_mm_flintstone_car");
        }
        public string GetHoverText()
        {
            if (!m_nview.IsValid()) return "";
            // Shows the driver's seat while it is free, otherwise the passenger seat. This matches
            // the choice Interact makes.
            int free = SeatUser(DriverSeat) == 0 ? DriverSeat : PassengerSeat;
            return SeatHoverText(free);
        }
        internal string SeatHoverText(int seat)
        {
            Player local = Player.m_localPlayer;
            if (!m_nview.IsValid() || local == null) return "";
            if (Vector3.Distance(local.transform.position, m_seats[seat].position) > UseRange) // too far away = no interaction with this seat
                return Localization.instance.Localize("<color=#888888>$piece_toofar</color>");
            string action = IsFlipped() ? "$ydd_set_upright" : (seat == 0 ? "$ydd_drive" : "$ydd_ride");
            return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] " + action + CarMover.HoverLine(this));
        }

        // the wheel if it's free, otherwise the passenger seat
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // An invalid view falls through to the driver's seat; InteractSeat then refuses
            // anyway.
            int seat = !m_nview.IsValid() || SeatUser(DriverSeat) == 0 ? DriverSeat : PassengerSeat;
            return InteractSeat(user, hold, seat);
        }

        public bool UseItem(Humanoid user, ItemData item) { return false; }
        public float GetHoverOffset()
        {
            return 0f;
        }

        internal bool InteractSeat(Humanoid user, bool hold, int seat)
        {
            Player player = user as Player;
            // Holding the key does nothing, so one press yields one claim. Already attached
            // players are ignored, which also blocks claiming a second seat locally.
            if (hold || player == null || !m_nview.IsValid() || player.IsAttached()) return false;
            if (IsFlipped()) // on its side or roof - anyone with access may set it back on its wheels
            {
                // Righting is asked of the owner. RPC_Right refuses if anyone is seated or the
                // body is kinematic.
                if (PrivateArea.CheckAccess(transform.position)) m_nview.InvokeRPC(RpcRight);
                return true;
            }
            if (Vector3.Distance(player.transform.position, m_seats[seat].position) > UseRange) { player.Message(MessageHud.MessageType.Center, "$piece_toofar"); return true; }
            if (seat == DriverSeat && player.IsEncumbered()) { player.Message(MessageHud.MessageType.Center, "$ydd_too_heavy"); return true; } // can't drive overloaded
            if (!PrivateArea.CheckAccess(transform.position)) return true;
            // Update releases the seat if the local player holds it but is not sitting in it. That
            // check is suspended for 2 seconds after a claim, while the answer travels and he is
            // attached.
            m_claimedAt = Time.time;        // gives the claim time to be answered before the seat check in Update
            m_nview.InvokeRPC(RpcClaim, seat, UserOf(player));
            return true;
        }

        private void RPC_Claim(long sender, int seat, long userId)
        {
            // only the owner decides
            if (!m_nview.IsValid() || !m_nview.IsOwner() || seat < DriverSeat || seat > PassengerSeat) return;
            // Clears seats held by players who are offline or more than 15 m away, so they can be
            // retaken at once.
            CheckSeats();   // ghosts of players who've gone
            long claimed = SeatUser(seat);
            // A seat counts as free when it is empty, already this user's (a repeated claim), or
            // held by someone CheckSeats no longer finds.
            bool seatNotTaken = claimed == 0 || claimed == userId || !m_seatValid[seat];
            // only one seat to a player
            bool alreadySitting = SeatUser(1 - seat) == userId && m_seatValid[1 - seat];
            if (!seatNotTaken || alreadySitting) { m_nview.InvokeRPC(sender, RpcClaimed, seat, false); return; }
            m_nview.GetZDO().Set(SeatKeys[seat], userId);
            m_seatValid[seat] = true;
            if (seat == DriverSeat) ResetInput(); // a new driver starts with no input
            // The answer is sent before ownership moves, so the claimant hears it from the machine
            // that granted the seat.
            m_nview.InvokeRPC(sender, RpcClaimed, seat, true);
            // From here on the driver's machine runs FixedUpdate and reads his local keys without
            // network delay.
            if (seat == DriverSeat) m_nview.GetZDO().SetOwner(sender); // the driver's machine does the driving
        }

        private void RPC_Claimed(long sender, int seat, bool granted)
        {
            Player local = Player.m_localPlayer;
            // A late grant for a player who has meanwhile sat down elsewhere is dropped. The seat
            // stays claimed until CheckSeats or the Update check clears it.
            if (local == null || local.IsAttached()) return; // already seated
            if (!granted) { local.Message(MessageHud.MessageType.Center, "$msg_inuse"); return; }
            if (seat == DriverSeat) local.StartDoodadControl(this); // hands the keyboard to the driving code below
            // The detach offset is given in the seat's own space, so it holds however the car is
            // turned when he stands up.
            local.AttachStart(m_seats[seat], gameObject, seat == DriverSeat, false, false, AttachAnimation, DetachOffset(m_seats[seat]), null);
            if (seat == DriverSeat) ControlsHint.Show(local);
        }
        // where the player is put when he stands up: out to the side he sits on, clear of the body
        private Vector3 DetachOffset(Transform attach)
        {
            // Seats left of the car's centre line put the player out on the left, and seats on the
            // right put him out on the right.
            float side = transform.InverseTransformPoint(attach.position).x < 0f ? -1f : 1f; // seat side, in car space
            // The sideways distance is measured from the seat. With the default half track of 1.3,
            // a seat at x = 0.5 puts him 2.525 - 0.5 = 2.025 further out, and 0.6 up.
            Vector3 want = new Vector3(side * (m_halfTrack / 0.8f + 0.9f
                - Mathf.Abs(transform.InverseTransformPoint(attach.position).x)), 0.6f, 0f);
            // Converts the car-space offset to world space, then to seat space, as AttachStart
            // expects.
            return attach.InverseTransformVector(transform.TransformVector(want));
        }
        internal void PlaceOutside(Player player, Transform attach) { PutDown(player, OutsideOf(attach)); } // stepping out, or logging out

        // where this player would be put down if he logged out from his seat
        internal Vector3? LogoutSpot(Player player) { int seat = SeatOf(player); return seat < 0 ? (Vector3?)null : OutsideOf(m_seats[seat]); }
        private Vector3 OutsideOf(Transform attach)
        {
            // Includes the vehicle layer, so the spot chosen is clear of other vehicles as well as
            // terrain and buildings.
            if (s_exitMask < 0) s_exitMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            Transform t = transform;
            Vector3 seat = t.InverseTransformPoint(attach.position);
            float side = seat.x < 0f ? -1f : 1f;
            // straight out through the side past the hull; if that's blocked, further out, the other side,
            // behind or in front; the roof as a last resort
            const float radius = 0.45f;
            // The half width of the widest side plus 0.1. Exit spots are placed beyond it by the
            // capsule radius and a margin.
            float hull = Mathf.Max(Mathf.Abs(m_bodyMin.x), Mathf.Abs(m_bodyMax.x)) + 0.1f;
            float floor = m_bodyMin.y + 0.2f;
            // Candidates are tried in order and the first with standing room wins: near side, far
            // out on the near side, other side, behind, in front.
            foreach (Vector3 step in new Vector3[] {
                new Vector3(side * (hull + radius + 0.15f), floor, seat.z),
                new Vector3(side * (hull + radius + 0.8f), floor, seat.z),
                new Vector3(-side * (hull + radius + 0.15f), floor, seat.z),
                new Vector3(seat.x, floor, m_bodyMin.z - radius - 0.4f),
                new Vector3(seat.x, floor, m_bodyMax.z + radius + 0.4f) })
                if (Footing(t.TransformPoint(step), radius, 1.9f, out Vector3 feet)) return feet;
            // The roof is used without a footing check, so this always returns a position.
            return t.TransformPoint(new Vector3(0f, m_bodyMax.y + 0.1f, (m_bodyMin.z + m_bodyMax.z) * 0.5f)); // on the roof, at worst
        }
        // is there standing room for a person of capsule radius/height at this point: solid enough
        // underfoot, nothing solid through their body. If so, where their feet go.
        private bool Footing(Vector3 at, float radius, float height, out Vector3 feet)
        {
            feet = at;
            // Casts from 2.5 m above and over 6 m, so ground from 2.5 above to 3.5 below the point
            // is found.
            Vector3 above = new Vector3(at.x, at.y + 2.5f, at.z);
            float ground = float.MinValue;
            int found = Physics.RaycastNonAlloc(above, Vector3.down, s_hits, 6f, s_exitMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < found; i++)
                if (s_hits[i].collider.attachedRigidbody != m_body && s_hits[i].point.y > ground) ground = s_hits[i].point.y;
            float water = Floating.GetWaterLevel(at, ref m_water);
            // Water above the found ground, from the ray's reach below to 3 m above the point, puts
            // the feet 0.2 below the water surface. A player getting out at sea is therefore placed
            // in the water and not on the sea bed.
            if (water > ground && water > at.y - 3.5f && water < at.y + 3f) ground = water - 0.2f; // stand in the water, not on the ground under it
            // Nothing solid and no water within reach: no footing here.
            if (ground == float.MinValue) return false; // nothing below
            feet = new Vector3(at.x, ground + 0.05f, at.z);
            // The capsule is lifted 0.05 off the ground so the ground itself does not fail the
            // check.
            Vector3 bottom = feet + Vector3.up * (radius + 0.05f), top = feet + Vector3.up * (height - radius);
            return !Physics.CheckCapsule(bottom, top, radius, s_exitMask, QueryTriggerInteraction.Ignore);
        }
        // moves both the transform and the rigidbody, so the physics doesn't pull him back
        private void PutDown(Player player, Vector3 feet)
        {
            player.transform.position = feet;
            Rigidbody body = player.GetComponent<Rigidbody>();
            // The player's velocity is zeroed so any motion carried from the car does not slide
            // him off the spot.
            if (body != null) { body.position = feet; body.linearVelocity = Vector3.zero; }
        }

        private void RPC_Release(long sender, int seat, long userId)
        {
            if (!m_nview.IsValid() || !m_nview.IsOwner() || seat < DriverSeat || seat > PassengerSeat) return;
            // Only the player in the seat can free it. A late or repeated release after someone
            // else has taken the seat is ignored.
            if (SeatUser(seat) != userId) return; // a leaver's message sent twice, or late
            m_nview.GetZDO().Set(SeatKeys[seat], 0L);
            m_seatValid[seat] = false;
            // With the driver gone, any held keys are dropped so the car coasts to a stop.
            if (seat == DriverSeat) ResetInput();
        }

        // stand it back upright, lifted a little, facing the same way
        private void RPC_Right(long sender)
        {
            // Only the owner moves the body. An occupied car is never flipped, and a kinematic
            // body is not driven by physics.
            if (!m_nview.IsValid() || !m_nview.IsOwner() || Occupied() || m_body.isKinematic) return;
            Vector3 pos = transform.position + Vector3.up * 0.8f;
            // Only the yaw is kept, which sets the car level on its wheels and still facing the
            // same way.
            Quaternion rot = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            m_body.linearVelocity = Vector3.zero; m_body.angularVelocity = Vector3.zero;
            m_body.position = pos; m_body.rotation = rot;
            // Both the rigidbody and the transform are set, so the new pose takes effect at once
            // and not at the next physics step.
            transform.SetPositionAndRotation(pos, rot);
        }

        // being moved with the hammer: nobody seated, the chest closed, the body not kinematic
        internal bool CanBeMoved() { return m_nview.IsValid() && !Occupied() && !m_lidOpen && !m_body.isKinematic; }
        internal void MoveTo(Vector3 position, Quaternion rotation)
        {
            if (!CanBeMoved()) return;
            m_nview.ClaimOwnership(); // the one taking hold moves it, and a remote-owned one tends to snap back
            // Sent to everyone, including this machine, so all copies jump together.
            m_nview.InvokeRPC(ZNetView.Everybody, RpcMoved, position, rotation);
        }
        private void RPC_Moved(long sender, Vector3 position, Quaternion rotation)
        {
            if (!m_nview.IsValid()) return;
            // Velocity may only be written on a non-kinematic body.
            if (!m_body.isKinematic) { m_body.linearVelocity = Vector3.zero; m_body.angularVelocity = Vector3.zero; }
            m_body.position = position; m_body.rotation = rotation;
            transform.SetPositionAndRotation(position, rotation);
            if (m_nview.IsOwner())
            {
                // The owner writes the pose to the ZDO at once, so remote copies do not drift back
                // to the old spot.
                m_nview.GetZDO().SetPosition(position); m_nview.GetZDO().SetRotation(rotation);
                ResetInput();
            }
            // Brings the physics scene up to date with the moved transform before anything else
            // queries it this frame.
            Physics.SyncTransforms();
            // Resets the tracking used for speed and yaw rate. Without this, the jump would read
            // as one frame of huge speed, giving a wheel spin, skid and splash burst.
            m_lastPos = position; m_lastYaw = rotation.eulerAngles.y; m_velocity = Vector3.zero;
            m_speed = 0f; m_yawRate = 0f; m_airTime = 0f; m_airVy = 0f;
            m_wake?.Clear(); m_skids?.Break();             // and nothing of the old spot follows it
        }

        internal bool IsSmall(Collider part) { return Small(part); }

        private void Release(Player player, int seat)
        {
            // Sends this player's own id, which RPC_Release uses to check he still holds the seat.
            if (m_nview.IsValid() && seat >= 0) m_nview.InvokeRPC(RpcRelease, seat, UserOf(player));
        }

        // anyone in a seat who is no longer online, or no longer near the car, loses it
        private void CheckSeats()
        {
            // Runs on the owner every 0.5 s and before each claim.
            for (int seat = 0; seat < SeatKeys.Length; seat++)
            {
                long userId = SeatUser(seat);
                // Invalid until the user's character is found online within 15 m of the car.
                m_seatValid[seat] = false;
                if (userId == 0 || ZNet.instance == null) continue;
                // A seat whose user is offline, or whose character is 15 m or more away, is
                // emptied in the ZDO.
                foreach (ZDO zdo in ZNet.instance.GetAllCharacterZDOS())
                {
                    if (zdo.m_uid.UserID != userId) continue;
                    m_seatValid[seat] = Vector3.Distance(zdo.GetPosition(), transform.position) < 15f;
                    break;
                }
                if (!m_seatValid[seat]) m_nview.GetZDO().Set(SeatKeys[seat], 0L);
            }
        }

        /// <summary>
        /// Called when the driver gives up control. It releases only the driver's seat and stands
        /// him up.
        /// </summary>
        public void OnUseStop(Player player)
        {
            if (!m_nview.IsValid()) return;
            Release(player, DriverSeat);
            if (player.IsAttached()) player.AttachStop();
        }

        // the driving's keys - ApplyControlls sets these, FixedUpdate (on the driver's computer) reads them
        private float m_throttle, m_steerIn, m_steer;
        private bool m_run, m_brake, m_handbrake;
        private float m_slide;                       // 0..1 - how sideways we are going
        private bool m_handbrakeWritten;
        private float m_seatCheckAt;                 // how often to ask whether the seats are still occupied
        private float m_stuckFor;                    // seconds of driving while not going anywhere
        private float m_flippedFor;                  // seconds spent the wrong way up
        private float m_clearAt;                     // when the small things were last cleared

        private float m_inputAt = -99f;              // last time keys came in
        private float m_turnSign = 1f;               // flips the steering when reversing

        public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
        {
            m_inputAt = Time.time;
            // moveDir.z is forward/back input in -1..1.
            m_throttle = Mathf.Clamp(moveDir.z, -1f, 1f);   // W/S: forward(/back)
            m_steerIn = Mathf.Clamp(moveDir.x, -1f, 1f);    // A/D
            m_run = run;                                    // shift: go faster
            m_brake = block;                                // block: brake
            // The handbrake is read straight from the jump buttons, ignored while typing in a
            // chat, console or menu.
            m_handbrake = !Typing() && (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump"));       // jump: handbrake
        }

        public Component GetControlledComponent() { return this; }
        public Vector3 GetPosition() {
            if (m_seats != null && m_seats[DriverSeat] != null) return m_seats[DriverSeat].position;
            return transform.position;
        }
        /// <summary>
        /// Unity's overloaded equality makes this false once the car has been destroyed, so the
        /// player drops control of a dead car.
        /// </summary>
        public bool IsValid() { return this != null; }

        /// <summary>
        /// Also clears the steering in use and the slide, so a new driver starts straight and
        /// gripping.
        /// </summary>
        private void ResetInput() { m_throttle = 0f; m_steerIn = 0f; m_steer = 0f; m_run = false; m_brake = false; m_handbrake = false; m_slide = 0f; }

        private void FixedUpdate()
        {
            // Only the owner simulates. Other machines only receive the synced pose and ZDO
            // values.
            if (!m_nview.IsValid() || !m_nview.IsOwner() || m_body.isKinematic) return;
            float dt = Time.fixedDeltaTime;
            Transform t = transform;
            if (Time.time >= m_seatCheckAt) { m_seatCheckAt = Time.time + 0.5f; CheckSeats(); } // seats gone empty -> it stops

            // The car counts as driven only while the driver seat is valid and keys arrived within
            // the last 0.4 s. A driver who lags or leaves lets the car coast to a stop instead of
            // holding the last keys.
            bool driven = m_seatValid[DriverSeat] && Time.time - m_inputAt < 0.4f;
            float inThrottle = driven ? m_throttle : 0f, inSteer = driven ? m_steerIn : 0f;
            bool inRun = driven && m_run;
            bool inBrake = driven && m_brake;
            bool inHandbrake = driven && m_handbrake;
            // the steering turns in at 5 a second and returns at 9
            float lockRate = Mathf.Abs(inSteer) < Mathf.Abs(m_steer) || inSteer * m_steer < 0f ? 9f : 5f;
            m_steer = Mathf.MoveTowards(m_steer, inSteer, lockRate * dt);
            // shared with everyone so the steering wheel turns; throttled a little
            if ((Mathf.Abs(m_steer - m_steerWritten) > 0.02f && Time.time - m_steerWrittenAt > 0.15f) || (m_steer == 0f && m_steerWritten != 0f))
            { m_steerWritten = m_steer; m_steerWrittenAt = Time.time; m_nview.GetZDO().Set(SteerKey, m_steer); }
            // brake lights, for everyone's copy
            bool braking = driven && (inThrottle < -0.1f || inBrake || inHandbrake);
            // ZDO writes happen only on change, to keep network traffic down.
            if (braking != m_brakingWritten) { m_brakingWritten = braking; m_nview.GetZDO().Set(BrakeKey, braking); }
            // the handbrake, so other machines can stop the wheels spinning
            if (inHandbrake != m_handbrakeWritten) { m_handbrakeWritten = inHandbrake; m_nview.GetZDO().Set(HandbrakeKey, inHandbrake); }

            // ---- floating: deep enough in the water, it floats instead of driving ----
            bool drive = MainConfig.driveOnWater.Value;
            Vector3 centreOfMass = m_body.worldCenterOfMass;
            float depth = Floating.GetWaterLevel(centreOfMass, ref m_water) - centreOfMass.y;
            // Floating replaces the whole driving step, so there is no spring, steering or
            // throttle in deep water.
            if (depth > (drive ? 1.5f : 0.3f))
            {
                // Lift is weight times 1.5 × depth, capped at 1.6. It balances the weight at about
                // 0.67 m depth and pushes up harder below that.
                m_body.AddForce(Vector3.up * (m_body.mass * -Physics.gravity.y * Mathf.Clamp(depth * 1.5f, 0f, 1.6f)));
                // Frame-rate independent drag: about 78% of the speed is kept each second.
                m_body.linearVelocity *= Mathf.Exp(-1.5f * dt);
                m_body.angularVelocity *= Mathf.Exp(-1f * dt);
                // Reading as airborne with no air time keeps a landing thud from sounding when it
                // leaves the water.
                m_grounded = 0; m_airTime = 0f;
                return;
            }

            // ---- suspension: each corner is hung on a spring that pushes it out of the ground ----
            int n = m_mounts.Length;
            int on = 0, onWater = 0;
            // With the default wheel radius of 0.575, the sweep radius is 0.18.
            float r = Mathf.Min(0.18f, m_wheelRadius * 0.5f);     // the radius of the sphere swept for the ground
            // The reach below each mount: 0.35 + 0.45 + 0.575 = 1.375 with the defaults. The
            // ground counts as touching within this distance.
            float reach = Travel + 0.45f + m_wheelRadius;      // how far below the mount the ground can be reached
            // Stiffness is set so the four springs hold the car at half travel. For 600 kg: 5886 N
            // / (4 × 0.175 m) ≈ 8409 N/m, which gives 1471.5 N per spring at 0.175 m.
            float stiffness = m_body.mass * -Physics.gravity.y / (n * Travel * 0.5f);
            // The damping coefficient per corner is 2 × 0.45 × sqrt(k × m/4) ≈ 1011 N·s/m with the
            // defaults. That is 0.45 of critical damping.
            float damping = 2f * Damping * Mathf.Sqrt(stiffness * m_body.mass / n);
            // Called before the casts so newly reached small things are ignored by collisions, as
            // they already are by the ground casts.
            ClearSmallThings();     // small loose things nearby are not ground
            // A single spring pushes at most 2.5 times the car's weight, about 14715 N, so deep
            // compression cannot launch the body.
            float maxForce = m_body.mass * -Physics.gravity.y * 2.5f;
            Vector3 push = Vector3.zero;
            for (int i = 0; i < n; i++)
            {
                // Each cast starts 0.45 above the mount, which is why 0.45 is part of the reach. A
                // tyre already pressed into a bump still finds its top.
                Vector3 mount = t.TransformPoint(m_mounts[i]) + t.up * 0.45f;
                float floorDist = float.MaxValue;
                Vector3 floorNormal = Vector3.up;
                bool floorIsWater = false;
                if (CastToGround(mount, r, -t.up, reach - r, out RaycastHit hit)) { floorDist = hit.distance + r; floorNormal = hit.normal; }
                // the tyre's round profile ahead of and behind the contact, so bumps are met before they're under it
                for (int k = 0; k < s_rollerProfile.Length; k++)
                {
                    float ahead = s_rollerProfile[k] * m_wheelRadius;
                    // The height of the tyre's arc at that distance ahead of the contact. At 0.45
                    // of the radius, with a 0.575 radius, that is 0.0615.
                    float lift = m_wheelRadius - Mathf.Sqrt(m_wheelRadius * m_wheelRadius - ahead * ahead);
                    if (CastToGround(mount + t.forward * ahead, r, -t.up, reach - r, out RaycastHit ripple) && ripple.distance + r + lift < floorDist)
                        if (floorDist == float.MaxValue || floorDist - (ripple.distance + r + lift) < m_wheelRadius * 0.9f)
                        { floorDist = ripple.distance + r + lift; floorNormal = ripple.normal; }
                }
                if (drive) // and the water surface it drives on
                {
                    // The water surface counts as ground half a wheel radius down. Dividing by the
                    // car's uprightness (at least 0.3) measures the distance along the tilted
                    // spring axis.
                    float surface = Floating.GetWaterLevel(mount, ref m_water) - m_wheelRadius * 0.5f;
                    float over = (mount.y - surface) / Mathf.Max(0.3f, t.up.y);
                    if (over < floorDist && over < reach) { floorDist = over; floorNormal = Vector3.up; floorIsWater = true; }
                }
                bool touches = floorDist < reach;
                if (touches)
                {
                    // a spring that was already pressed may only press further at a limited rate
                    float compression = Mathf.Clamp(reach - floorDist, 0f, Travel + 0.45f);
                    // Only a spring that was already touching is rate limited. A tyre just landing
                    // takes its full compression at once.
                    if (compression > m_compress[i] && m_compress[i] > 0f)
                        compression = Mathf.Min(compression, m_compress[i] + SpringRise * dt);
                    m_compress[i] = compression;
                    Vector3 contact = mount - t.up * (floorDist - m_wheelRadius);
                    float closing = Vector3.Dot(m_body.GetPointVelocity(contact), t.up); // for damping
                    // Damping uses the contact's velocity along the car's up axis. The result is
                    // clamped at 0, so a spring never pulls the car down.
                    float f = Mathf.Clamp(stiffness * compression - damping * closing, 0f, maxForce);
                    m_body.AddForceAtPosition(t.up * f, contact);
                    on++; push += floorNormal; if (floorIsWater) onWater++;
                }
                else m_compress[i] = 0f;
            }
            // Full throttle with a driver but speed under 0.3 m/s adds up stuck time.
            m_stuckFor = driven && inThrottle > 0.1f && m_body.linearVelocity.sqrMagnitude < 0.09f ? m_stuckFor + dt : 0f;
            // After 1.2 s stuck, the car is lifted by one spring travel and nudged forward and up,
            // to get it off whatever it has caught on.
            if (m_stuckFor > 1.2f) { m_stuckFor = 0f; m_body.position += Vector3.up * Travel; m_body.linearVelocity = t.forward * 1.5f + Vector3.up * 1.5f; } // wedged: lift it clear
            // Counts only when the car is tipped past about 84 degrees with a driver present.
            m_flippedFor = t.up.y < 0.1f && driven ? m_flippedFor + dt : 0f;                        // on its side, with a driver
            // After 0.6 s on its side, the local driver gives up control, which stands him up and
            // frees the seat.
            if (m_flippedFor > 0.6f && Player.m_localPlayer != null && Player.m_localPlayer.GetDoodadController() == (IDoodadController)this)
            { m_flippedFor = 0f; Player.m_localPlayer.StopDoodadControl(); }
            // The average normal of the touching corners. Straight up when airborne.
            Vector3 contactNormal = on > 0 ? push.normalized : Vector3.up;
            // roll it back level with the ground
            Vector3 toUp = Vector3.ProjectOnPlane(contactNormal, t.forward);
            // Signed roll between the car's up axis and the ground normal, about the car's forward
            // axis. Pitch is left to the springs.
            float leanError = Vector3.SignedAngle(toUp, t.up, t.forward) * Mathf.Deg2Rad;
            float leanSpin = Vector3.Dot(m_body.angularVelocity, t.forward);
            // Roll rate is steered toward 6 × the error in radians, changing at most 16.8 rad/s
            // per second. This prevents a sideways snap.
            m_body.angularVelocity += t.forward * (Mathf.MoveTowards(leanSpin, -leanError * 5f * 1.2f, 14f * 1.2f * dt) - leanSpin);
            // wet means every touching corner is on water, which turns on the water speed and
            // grip.
            m_grounded = on; m_wet = onWater; bool wet = onWater > 0 && onWater == on;
            // Airborne, no drive or grip applies. The vertical speed is kept for the landing thud.
            if (on == 0) { m_airTime += dt; m_airVy = m_body.linearVelocity.y; return; }
            // A thud sounds only for a landing after more than 0.25 s in the air at over 2.5 m/s.
            // Loudness is the fall speed over 12.
            if (m_airTime > 0.25f && driven && Mathf.Abs(m_airVy) > 2.5f) m_sound?.Thud(Mathf.Abs(m_airVy) / 12f); // landing
            m_airTime = 0f;

            // ---- driving, in the ground's own plane ----
            Vector3 flat = Vector3.ProjectOnPlane(t.forward, contactNormal);
            Vector3 along = flat.normalized;
            Vector3 across = Vector3.Cross(contactNormal, along);
            Vector3 v = m_body.linearVelocity;
            float vForward = Vector3.Dot(v, along), vSide = Vector3.Dot(v, across);
            // Drive and grip scale with how many corners touch, so two wheels on the ground give
            // half the effect.
            float contactShare = (float)on / n;

            // crash through small trees, bushes and rocks while going fast
            if (driven) Smash(vForward);

            // along: where it's trying to go, and how hard it's trying
            float cruise = (wet ? WaterSpeed : 1f) * MainConfig.cruiseSpeed.Value, topRun = (wet ? WaterSpeed : 1f) * MainConfig.runSpeed.Value;
            float accel = MainConfig.acceleration.Value;
            float target, rate;
            // Without a driver the car brakes at 12 m/s², so an abandoned car does not roll away.
            if (!driven) { target = 0f; rate = 12f; }
            else if (inHandbrake) { target = 0f; rate = HandbrakeStop * (wet ? 0.5f : 1f); }                         // handbrake (slower in the water)
            else if (inThrottle > 0.1f) { target = (inRun ? topRun : cruise) * inThrottle; rate = vForward < target ? accel : accel * 1.5f; }  // W
            else if (inThrottle < -0.1f || inBrake) { target = vForward > 1f ? 0f : -MainConfig.reverseSpeed.Value * Mathf.Max(0.3f, -inThrottle); rate = vForward > 0f ? accel * 2f : accel * 0.6f; } // S / braking
            else { target = 0f; rate = MainConfig.coasting.Value; }                                       // let go: roll to a stop
            // uphill: extra power against gravity, fading out above the steepest climbable slope
            float resolved = -Vector3.Dot(Physics.gravity, along) * Mathf.Sign(target - vForward);
            if (driven && resolved > 0f && !wet)
            {
                float slope = Vector3.Angle(contactNormal, Vector3.up);
                // 1 up to 45 degrees, 0.5 at 56.25 degrees, 0 at 67.5 degrees and steeper.
                float assist = 1f - Mathf.Clamp01((slope - SteepestClimb) / 22.5f);
                rate += resolved * MainConfig.hillPower.Value * assist;
            }
            float forward = Mathf.MoveTowards(vForward, target, rate * dt * contactShare);
            float cap = Mathf.Max(Mathf.Abs(vForward), Mathf.Abs(target));
            // Speed is kept within the larger of the current and target speeds, so the uphill
            // boost can never push past the target.
            forward = Mathf.Clamp(forward, -cap, cap);

            // sideways: full grip normally, less with the handbrake pulled
            float sliding = Mathf.Sqrt(vForward * vForward + vSide * vSide);
            float slideTarget = inHandbrake ? Mathf.Clamp01((sliding - SlideFrom) / SlideFull) : 0f;
            // The slide builds at 4 per second and recovers at 1.5 per second.
            m_slide = Mathf.MoveTowards(m_slide, slideTarget, (slideTarget > m_slide ? 4f : 1.5f) * dt);
            float grip = Mathf.Lerp(MainConfig.grip.Value, MainConfig.slideGrip.Value, m_slide);
            // Sideways speed decays exponentially. Without a driver it decays four times as fast,
            // so a parked car does not drift on a slope.
            float side = vSide * Mathf.Exp(-grip * (wet ? WaterGrip : 1f) * dt * contactShare * (driven ? 1f : 4f));

            // turning: the circle widens with speed and tightens while sliding; at a standstill it still turns in place
            float turnSpeed = Mathf.Lerp(Mathf.Abs(vForward), sliding, m_slide);
            // Turning circle grows from 3.5 m at a standstill to 8.75 m at the run speed. A
            // handbrake slide then pulls it toward 2.8 m.
            float radiusWanted = Mathf.Lerp(MinRadius, 8.75f, Mathf.Clamp01(turnSpeed / Mathf.Max(1f, topRun)));
            radiusWanted = Mathf.Lerp(radiusWanted, 2.8f, m_slide);
            float yaw = Mathf.Min(turnSpeed / radiusWanted, MainConfig.turnRate.Value * Mathf.Deg2Rad * (1f + 0.5f * m_slide));
            // The turn-in-place rate is a floor, so the car still turns with no speed.
            yaw = Mathf.Max(yaw, MainConfig.turnInPlace.Value * Mathf.Deg2Rad);
            // The turn sign is only updated while barely sliding, so a handbrake spin does not
            // flip the steering mid-slide.
            if (m_slide < 0.1f) m_turnSign = vForward < -0.5f ? -1f : 1f;       // steering reversed when backing
            float wantYaw = m_steer * yaw * m_turnSign;
            float spin = Vector3.Dot(m_body.angularVelocity, contactNormal);
            // Yaw rate is eased toward the wanted rate: 6 rad/s² when slowing the turn, 4 when
            // speeding it up.
            float yawChange = Mathf.MoveTowards(spin, wantYaw, (Mathf.Abs(wantYaw) < Mathf.Abs(spin) ? 6f : 4f) * dt);
            m_body.angularVelocity += contactNormal * (yawChange - spin);

            Vector3 next = v + along * (forward - vForward) + across * (side - vSide);
            float traction = Mathf.Lerp(1f, 0.15f, m_slide);
            // The velocity is turned with the body so the car goes where it points. While sliding
            // only 15% of the turn is carried into the velocity, which leaves it drifting.
            m_body.linearVelocity = Quaternion.AngleAxis(yawChange * Mathf.Rad2Deg * dt * traction, contactNormal) * next;
        }

        // knock small trees, bushes and rocks down as the car goes through them (high speed only, a little cooldown)
        private void Smash(float along)
        {
            Player driver = Player.m_localPlayer;
            // Only runs on the machine where the local player holds control of this car, above the
            // configured speed, every 0.1 s.
            if (!MainConfig.smashEnabled.Value || Mathf.Abs(along) < MainConfig.smashSpeed.Value || Time.time < m_smashAt || driver == null || driver.GetDoodadController() != (IDoodadController)this) return;
            m_smashAt = Time.time + 0.1f;
            if (s_smashMask < 0) s_smashMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "item");
            Transform t = transform;
            float dir = along > 0f ? 1f : -1f;                  // drive direction in car space
            // The sweep grows with speed: 0.8 m standing, 2.8 m at 8 m/s.
            float reach = 0.8f + Mathf.Abs(along) * 0.25f;                      // how far ahead the bumper sweeps
            float bottom = m_bodyMin.y + 0.25f;
            Vector3 size = new Vector3(m_bodyMax.x - m_bodyMin.x + 0.4f, Mathf.Max(0.5f, m_bodyMax.y - bottom), reach);
            // The box sits on the front or rear bumper, depending on travel direction, overlapping
            // the body by 0.3 m.
            float frontZ = dir > 0f ? m_bodyMax.z + reach * 0.5f - 0.3f : m_bodyMin.z - reach * 0.5f + 0.3f;
            Vector3 centre = t.TransformPoint(new Vector3((m_bodyMin.x + m_bodyMax.x) * 0.5f, bottom + size.y * 0.5f, frontZ));
            int found = Physics.OverlapBoxNonAlloc(centre, size * 0.5f, s_smashHits, t.rotation, s_smashMask, QueryTriggerInteraction.Ignore);
            int smashed = 0;
            for (int i = 0; i < found; i++)
            {
                Collider part = s_smashHits[i];
                if (part == null || part.attachedRigidbody == m_body) continue;
                IDestructible target = part.GetComponentInParent<IDestructible>();
                Component thing = target as Component;
                if (thing == null || !Smashable(thing)) continue;
                // each part of a MineRock counts on its own
                int id = thing is MineRock ? part.GetInstanceID() : thing.GetInstanceID();
                // Each thing is hit at most once per 0.5 s.
                if (m_smashed.TryGetValue(id, out float at) && Time.time < at) continue;
                m_smashed[id] = Time.time + 0.5f;
                HitData hit = new HitData();
                hit.m_damage.m_chop = SmashDamage; hit.m_damage.m_pickaxe = SmashDamage;
                // Chop and pickaxe damage at tier 100, so the hit is not refused for tool tier.
                hit.m_toolTier = 100;
                hit.m_point = part.bounds.ClosestPoint(centre);
                hit.m_dir = t.forward * dir;
                hit.m_pushForce = Mathf.Abs(along) * 20f;
                hit.m_attacker = driver.GetZDOID();
                hit.m_hitCollider = part;
                if (thing is MineRock5)
                { hit.m_point = centre; hit.m_radius = Mathf.Max(new float[] { size.x, size.y, size.z }) * 0.6f; } // every part the sweep touches
                target.Damage(hit); smashed++;
            }
            if (MainConfig.smashCreatures.Value) smashed += RunOver(driver, centre, size, t.rotation, t.forward * dir, Mathf.Abs(along));
            // Each hit slows the car by 6%, counting at most three per sweep (0.94³ ≈ 0.83).
            if (smashed > 0) m_body.linearVelocity *= Mathf.Pow(0.94f, Mathf.Min(smashed, 3));
            // Expired entries are pruned only once more than 64 are held, so the lookups stay
            // cheap.
            if (m_smashed.Count > 64)                       // clear out long-passed ones
            {
                List<int> stale = new List<int>();
                foreach (KeyValuePair<int, float> entry in m_smashed) if (Time.time > entry.Value) stale.Add(entry.Key);
                foreach (int id in stale) m_smashed.Remove(id);
            }
        }

        private int RunOver(Player driver, Vector3 centre, Vector3 size, Quaternion rotation, Vector3 dir, float speed)
        {
            if (s_creatureMask < 0) s_creatureMask = LayerMask.GetMask("character", "character_net", "character_noenv");
            Vector3 scale = transform.lossyScale;
            // Creatures as tall as the car body, or as long as its width, are skipped. The body
            // size is scaled to world units to match the collider bounds.
            float maxHeight = (m_bodyMax.y - m_bodyMin.y) * scale.y, maxLength = (m_bodyMax.x - m_bodyMin.x) * scale.x;
            int found = Physics.OverlapBoxNonAlloc(centre, size * 0.5f, s_smashHits, rotation, s_creatureMask, QueryTriggerInteraction.Ignore);
            int hit = 0;
            for (int i = 0; i < found; i++)
            {
                Character creature = s_smashHits[i] != null ? s_smashHits[i].GetComponentInParent<Character>() : null;
                // Players, the dead, tamed creatures and bosses are never run over.
                if (creature == null || creature.IsPlayer() || creature.IsDead() || creature.IsTamed() || creature.IsBoss()) continue;
                Collider body = creature.GetCollider(); // only creatures smaller than the car
                if (body != null)
                {
                    Vector3 bodySize = body.bounds.size;
                    if (bodySize.y >= maxHeight || Mathf.Max(bodySize.x, bodySize.z) >= maxLength) continue;
                }
                if (m_smashed.TryGetValue(creature.GetInstanceID(), out float at) && Time.time < at) continue;
                m_smashed[creature.GetInstanceID()] = Time.time + 0.5f;
                HitData flattened = new HitData();
                // Ten times the maximum health, and at least 1000, so one hit is meant to kill.
                flattened.m_damage.m_damage = Mathf.Max(1000f, creature.GetMaxHealth() * 10f);

                flattened.m_point = creature.GetCenterPoint();
                flattened.m_dir = (dir + Vector3.up * 0.3f).normalized;
                flattened.m_pushForce = speed * 30f;
                flattened.m_attacker = driver.GetZDOID();
                creature.Damage(flattened); hit++;
            }
            return hit;
        }

        // trees, logs, ore veins, and destructibles that are trees or look like rocks and bushes by name
        private static bool Smashable(Component thing)
        {
            // Anything of these types is smashable whatever its size. The name test below applies
            // only to Destructible.
            if (thing is TreeBase || thing is TreeLog || thing is MineRock || thing is MineRock5) return true;
            if (thing is Destructible bush)
            {
                if (bush.m_destructibleType == DestructibleType.Tree) return true;
                string name = Utils.GetPrefabName(bush.gameObject).ToLowerInvariant();
                return name.Contains("rock") || name.Contains("stone") || name.Contains("boulder") || name.Contains("stub") || name.Contains("bush") || name.Contains("shrub");
            }
            return false;
        }
        private bool CastToGround(Vector3 origin, float radius, Vector3 direction, float distance, out RaycastHit nearest)
        {
            nearest = default;
            bool found = false;
            int hits = Physics.SphereCastNonAlloc(origin, radius, direction, s_hits, distance, s_groundMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                RaycastHit hit = s_hits[i];
                if (hit.collider.attachedRigidbody == m_body) continue; // ourself
                // Sweeps that start inside a collider report distance 0 and a zero point. Those
                // hits are dropped, since their point is not a contact.
                if (hit.distance <= 0f && hit.point == Vector3.zero) continue; // already inside something when the sweep started
                if (Small(hit.collider)) continue;                      // doesn't count as ground
                if (!found || hit.distance < nearest.distance) { nearest = hit; found = true; }
            }
            return found;
        }
        // small loose static things that the car drives through rather than onto
        private bool Small(Collider part)
        {
            if (part == null) return false;
            if (s_small.TryGetValue(part, out bool answer)) return answer;
            // The cache is dropped whole rather than evicted, so memory stays bounded as colliders
            // come and go.
            if (s_small.Count > 2048) s_small.Clear();
            Vector3 bounds = part.bounds.size;
            // The scale used is this car's, but the cached answer is shared by every car.
            float scale = Mathf.Max(0.1f, transform.lossyScale.y);
            // Terrain, anything with a rigidbody, anything on a Heightmap and building pieces are
            // never small, however tiny their bounds.
            answer = !(part is TerrainCollider)
                && part.attachedRigidbody == null
                && bounds.y < SmallHeight * scale
                && Mathf.Max(bounds.x, bounds.z) < SmallWidth * scale
                && part.GetComponentInParent<Heightmap>() == null
                && part.GetComponentInParent<Piece>() == null;
            s_small[part] = answer;
            return answer;
        }

        // stops the car colliding with small things around and a little ahead of it, at most every 0.1 seconds
        private void ClearSmallThings()
        {
            if (Time.time < m_clearAt) return;
            m_clearAt = Time.time + 0.1f;
            Transform t = transform;
            Vector3 velocity = m_body.linearVelocity * 0.3f;  // look a little way ahead of where it's going
            Vector3 scale = t.lossyScale;
            // The box is the body's bounds plus 0.6 m, plus half the look-ahead speed, and is
            // shifted half that look-ahead ahead.
            Vector3 half = Vector3.Scale((m_bodyMax - m_bodyMin) * 0.5f, scale) + Vector3.one * (0.6f + velocity.magnitude * 0.5f);
            int found = Physics.OverlapBoxNonAlloc(t.TransformPoint((m_bodyMin + m_bodyMax) * 0.5f) + velocity * 0.5f, half,
                s_smashHits, t.rotation, s_groundMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < found; i++)
            {
                Collider part = s_smashHits[i];
                if (part != null && part.attachedRigidbody != m_body && Small(part))
                    Ignore(part, true);
            }
        }
        private void OnCollisionEnter(Collision collision)
        {
            // Anything small that the box missed is ignored from its first contact on.
            if (m_nview != null && m_nview.IsValid() && Small(collision.collider)) Ignore(collision.collider, true);
        }
        private void Update()
        {
            float dt = Time.deltaTime;
            // Paused frames (dt 0) are skipped, since they would divide by zero.
            if (dt <= 0f || !m_nview.IsValid()) return;

            // speed measured from the movement itself, so remote copies get it too
            Vector3 pos = transform.position;
            // Position difference per frame gives speed on every machine, including remote copies.
            // Those have no simulated velocity.
            Vector3 velocity = (pos - m_lastPos) / dt;
            float along = Vector3.Dot(velocity, transform.forward);
            m_lastPos = pos;
            // Smoothed at 8 per second to hide network jitter in the movement.
            m_velocity = Vector3.Lerp(m_velocity, velocity, Mathf.Clamp01(dt * 8f));
            m_speed = Mathf.Lerp(m_speed, along, Mathf.Clamp01(dt * 8f));

            bool hand = SeatUser(DriverSeat) != 0 && m_nview.GetZDO().GetBool(HandbrakeKey);
            // the wheels stop turning with the handbrake on
            if (!hand) m_spin = (m_spin + m_speed / Mathf.Max(0.05f, m_wheelRadius) * Mathf.Rad2Deg * dt) % 360f;
            Quaternion wheelTurn = Quaternion.Euler(m_spin, 0f, 0f);
            m_frontAxle.localRotation = wheelTurn;
            m_backAxle.localRotation = wheelTurn;

            float yaw = transform.eulerAngles.y;
            m_yawRate = Mathf.Lerp(m_yawRate, Mathf.DeltaAngle(m_lastYaw, yaw) * Mathf.Deg2Rad / dt, Mathf.Clamp01(dt * 8f));
            m_lastYaw = yaw;

            if (m_sound != null)
            {
                // Skid sound from turning hard: speed × yaw rate (lateral acceleration) from 7 to
                // 14 gives 0 to 1. Sideways speed from 1.5 to 4.5 m/s also counts.
                float skidding = Mathf.Clamp01((Mathf.Abs(m_speed * m_yawRate) - 7f) / 7f);
                float sliding = Mathf.Abs(Vector3.Dot(m_velocity, transform.right));
                skidding = Mathf.Max(skidding, Mathf.Clamp01((sliding - 1.5f) / 3f));
                if (hand) skidding = Mathf.Max(skidding, Mathf.Clamp01((Vector3.ProjectOnPlane(m_velocity, transform.up).magnitude - 1.5f) / 5f));
                float revs = Mathf.Clamp01(Mathf.Abs(m_speed) / Mathf.Max(1f, MainConfig.runSpeed.Value));
                // Remote copies always treat the car as grounded for sound, since only the owner
                // knows the contacts.
                m_sound.Tick(SeatUser(DriverSeat) != 0, revs, !m_nview.IsOwner() || m_grounded > m_wet, skidding);
                m_reversing = SeatUser(DriverSeat) != 0 && (m_reversing ? m_speed < -0.1f : m_speed < -0.3f);
                m_sound.TickBeep(m_reversing);
            }
            // the steering wheel follows the steering
            if (m_steeringWheel != null)
            {
                // The owner shows its own steering without network delay. Others show the synced
                // value, eased at 6 per second.
                float angle = m_nview.IsOwner() ? m_steer : m_nview.GetZDO().GetFloat(SteerKey);
                m_steerShown = Mathf.MoveTowards(m_steerShown, angle, 6f * dt);
                m_steeringWheel.localRotation = Quaternion.AngleAxis(m_steerShown * SteeringWheelTurn, m_steeringAxis);
            }

            m_splash?.Tick(m_velocity, m_speed, m_sound);
            m_wake?.Tick(m_velocity, m_speed);
            m_skids?.Tick(m_velocity, hand);
            // Corrects seated players' positions before the frame's other updates. LateUpdate
            // places them again after animation.
            SnapSeated();           // them sitting in it, wherever the car has gone
            UpdateLights();         // head and tail, from the seat state and the brake
            UpdateHorn();
            UpdateChestLid();
            // the local player is in a seat but no longer sitting in it (or controls it without a seat): let go
            Player self = Player.m_localPlayer;
            // Held off for 2 s after a claim, while the grant and the attach are in flight.
            if (self != null && Time.time - m_claimedAt > 2f)
            {
                int seat = SeatOf(self);
                if (seat >= 0)
                {
                    // Attached but more than 1 m from the seat also counts as having left.
                    if (!self.IsAttached() || Vector3.Distance(self.transform.position, m_seats[seat].position) >= 1f)
                    {
                        // Giving up control releases the driver seat through OnUseStop; otherwise
                        // the seat is released directly.
                        if (self.GetDoodadController() == (IDoodadController)this) self.StopDoodadControl();
                        else Release(self, seat);
                    }
                }
                else if (self.GetDoodadController() == (IDoodadController)this) self.StopDoodadControl();
            }
        }

        public Renderer[] m_headLenses, m_tailLenses;   // lens parts whose emission tracks the lights
        public Color m_headGlow = new Color(1f, 0.93f, 0.75f) * 2.2f, m_tailGlow = new Color(1f, 0.1f, 0.05f);
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        // the horn sounds on every machine while the driver holds the key; each press lasts five seconds
        // unless renewed, so a horn never sticks when the driver leaves
        private bool m_hornHeld;
        private float m_hornUntil;

        private void UpdateHorn()
        {
            Player self = Player.m_localPlayer;
            bool held = self != null && self.GetDoodadController() == (IDoodadController)this && !Typing() && MainConfig.Held(MainConfig.hornKey.Value);
            // The horn is re-sent 3 s before the 5 s timeout while held, about every 2 s, and once
            // on release. Late joiners hear it within 2 s.
            if (held != m_hornHeld || (held && Time.time > m_hornUntil - 3f)) { m_hornHeld = held; m_nview.InvokeRPC(ZNetView.Everybody, RpcHorn, held); }
            // Sound stops locally when the timeout passes, even if the release message is lost.
            if (m_sound != null) { if (Time.time > m_hornUntil) m_sound.Horn(false); m_sound.TickHorn(); }
        }
        private void RPC_Horn(long sender, bool on)
        {
            m_hornUntil = on ? Time.time + 5f : 0f;
            m_sound?.Horn(on);
        }

        // the chest lid shows open on every machine while anyone has the chest open
        private void UpdateChestLid()
        {
            if (m_chest == null || (m_chest.m_open == null && m_chest.m_closed == null)) return;
            ZDO zdo = m_nview.GetZDO();
            bool open;
            // Only the owner reads the chest's in-use state and writes it to the ZDO. Other
            // machines only read it.
            if (m_nview.IsOwner()) { open = m_chest.IsInUse(); if (zdo.GetInt(ZDOVars.s_inUse) == 1 != open) zdo.Set(ZDOVars.s_inUse, open ? 1 : 0); }
            else open = zdo.GetInt(ZDOVars.s_inUse) == 1;
            // Skips the work when nothing has changed, but still corrects a lid object that was
            // toggled elsewhere.
            if (open == m_lidOpen && (m_chest.m_open == null || m_chest.m_open.activeSelf == open)) return;
            m_lidOpen = open;
            if (m_chest.m_open != null) m_chest.m_open.SetActive(open);
            if (m_chest.m_closed != null) m_chest.m_closed.SetActive(!open);
        }
        private static bool Typing()
        {
            return (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible();
        }

        private void UpdateLights()
        {
            if (m_headLights == null || m_tailLights == null) return;
            bool driven = SeatUser(DriverSeat) != 0;
            // lit at night, and indoors
            bool dark = !EnvMan.IsDaylight() || (Player.m_localPlayer != null && Player.m_localPlayer.InInterior());
            bool braked = driven && m_nview.GetZDO().GetBool(BrakeKey);
            // Three bits — driven, dark, braked — and the lights are only touched when one
            // changes.
            int state = (driven ? 1 : 0) | (dark ? 2 : 0) | (braked ? 4 : 0);       // changes only
            if (state == m_lightState) return;
            m_lightState = state;
            // Headlights need a driver and darkness. Tail lights also come on with the brake, in
            // daylight too.
            bool head = driven && dark, tail = (driven && dark) || braked;
            if (m_headSwitch != null && m_tailSwitch != null)
            {
                // The prefab's tail intensities are recorded once, so braking is always 1.6 times
                // the original and does not compound.
                if (m_tailIntensity == null) { m_tailIntensity = new float[m_tailLights.Length]; for (int i = 0; i < m_tailLights.Length; i++) m_tailIntensity[i] = m_tailLights[i] != null ? m_tailLights[i].intensity : 1f; }
                m_headSwitch.SetActive(head); m_tailSwitch.SetActive(tail);
                for (int i = 0; i < m_tailLights.Length; i++)      // brighter while braking
                    if (m_tailLights[i] != null) m_tailLights[i].intensity = m_tailIntensity[i] * (braked ? 1.6f : 1f);
                Glow(m_headLenses, head ? 1f : 0f, m_headGlow);
                // The tail lens glows dimly (0.35) in daylight while driven, so it reads as lit.
                Glow(m_tailLenses, driven ? braked ? 1.6f : dark ? 1f : 0.35f : 0f, m_tailGlow);
                return;
            }
            foreach (Light l in m_headLights) if (l != null) l.enabled = head;
            foreach (Light l in m_tailLights) if (l != null) { l.enabled = tail; l.intensity = braked ? 1.6f : 0.5f; }
            Glow(m_headLenses, head ? 1f : 0f, m_headGlow);
            Glow(m_tailLenses, driven ? braked ? 3f : dark ? 1f : 0.35f : 0f, m_tailGlow);
        }
        private void Glow(Renderer[] lenses, float strength, Color colour)
        {
            if (lenses == null) return;
            foreach (Renderer lens in lenses)
            {
                if (lens == null) continue;
                lens.GetPropertyBlock(m_block);
                m_block.SetColor(EmissionId, colour * strength);
                // GetPropertyBlock first keeps any other per-renderer values already set.
                lens.SetPropertyBlock(m_block); // per-instance only, the shared material stays untouched
            }
        }

        private void LateUpdate()
        {
            if (!m_nview.IsValid()) return;
            // carry anyone sitting in either seat, and keep their colliders from hitting the car
            HashSet<Collider> seatedNow = null;
            for (int seat = 0; seat < SeatKeys.Length; seat++)
            {
                long userId = SeatUser(seat);
                if (userId == 0) continue;
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player == null || UserOf(player) != userId || Vector3.Distance(player.transform.position, m_seats[seat].position) > 8f) continue;
                    // A local player who is not attached is left alone, so the Update check can
                    // detect him having left the seat.
                    if (player != Player.m_localPlayer || player.IsAttached()) player.transform.SetPositionAndRotation(m_seats[seat].position, m_seats[seat].rotation);
                    Collider body = player.GetCollider();
                    // The set is made only when someone is seated, so an empty car does no work
                    // per frame.
                    if (body != null) (seatedNow ?? (seatedNow = new HashSet<Collider>())).Add(body);
                }
            }
            // Collision ignoring is set only once per collider newly seen, and is tracked in
            // m_ignoring.
            if (seatedNow != null) foreach (Collider body in seatedNow) if (m_ignoring.Add(body)) Ignore(body, true);
            UpdateDriverArms();     // his hands on the wheel, while he's there
            // Colliders no longer seated collide with the car again. A destroyed collider is
            // dropped without the call.
            if (m_ignoring.Count > (seatedNow?.Count ?? 0)) // anyone no longer seated collides with the car again
                m_ignoring.RemoveWhere(body => { if (seatedNow != null && seatedNow.Contains(body)) return false; if (body != null) Ignore(body, false); return true; });
        }
        private void SnapSeated()
        {
            for (int seat = 0; seat < SeatKeys.Length; seat++)
            {
                long userId = SeatUser(seat);
                if (userId == 0) continue;
                foreach (Player player in Player.GetAllPlayers())
                    if (player != null && UserOf(player) == userId && (player != Player.m_localPlayer || player.IsAttached()))
                        if (Vector3.Distance(player.transform.position, m_seats[seat].position) < 8f) player.transform.SetPositionAndRotation(m_seats[seat].position, m_seats[seat].rotation);
            }
        }

        private DriverArms m_arms;
        private void UpdateDriverArms()
        {
            if (m_arms == null) return;
            Player driver = null;
            long userId = SeatUser(DriverSeat);
            if (userId != 0)
                foreach (Player player in Player.GetAllPlayers())
                    if (player != null && UserOf(player) == userId && (player != Player.m_localPlayer || player.IsAttached()) && Vector3.Distance(player.transform.position, m_seats[0].position) < 3f)
                    {
                        driver = player;
                        break;
                    }
            m_arms.Tick(driver, m_seats[0]);
        }

        /// <summary>
        /// Applied against every collider of the car, including inactive ones.
        /// </summary>
        private void Ignore(Collider body, bool ignore) { foreach (Collider c in m_colliders) if (c != null) Physics.IgnoreCollision(body, c, ignore); }
    }
}
