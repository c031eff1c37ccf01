/*
 * Lets the local player pick up a car they are looking at, aim a copy of it at the ground, turn it
 * with the mouse wheel and set it down somewhere else. Tick runs once a frame. When nothing is
 * being moved, a press of the move key checks the hovered car with CanPickUp and then calls Start.
 * Start records the car's heading and position, builds a mesh-only ghost and builds the guide
 * lines. While a car is held, Moving turns the ghost with the wheel, places it with Aim, tests the
 * spot with Fits, and updates the tint and the lines. A place press calls MoveTo on the car; a
 * cancel press, or a car or player that can no longer move it, ends the move through Stop. All
 * state is static and shared, and a non-null s_car is what makes the mover Active.
 */
using System;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using YabbaDabbaDoo.Patches;

namespace YabbaDabbaDoo.Vehicles;

internal static class CarMover
{
    /// <summary>
    /// Horizontal distance in metres between the player and the car for a pickup. PlaceRange is the
    /// same flat limit, applied in Fits to the aimed spot.
    /// </summary>
    private const float GrabRange = 8f;
    private const float PlaceRange = 12f;
    /// <summary>
    /// Length of the camera ray that finds the ground the ghost is aimed at.
    /// </summary>
    private const float AimRange = 40f;
    /// <summary>
    /// Degrees turned per wheel notch, so 16 notches make a full turn.
    /// </summary>
    private const float TurnStep = 22.5f;
    /// <summary>
    /// Largest angle, in degrees, between the placed car's up and world up.
    /// </summary>
    private const float SteepestPlace = 30f;
    /// <summary>
    /// Extra height added along the ground's up direction so the wheels do not start inside the
    /// surface.
    /// </summary>
    private const float Lift = 0.12f;
    private const float LineWidth = 0.06f;
    private const float RingRadius = 0.7f;
    private const int RingPoints = 32;

    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
    private static readonly Color Blocked = new(0.95f, 0.25f, 0.2f);
    /// <summary>
    /// The car being moved. It is cleared in Stop, and Active is based on whether it is set.
    /// </summary>
    private static FlintstoneCar? s_car;
    private static GameObject? s_ghost;
    /// <summary>
    /// Ghost heading in degrees. It starts from the car's own heading and changes only through the
    /// wheel.
    /// </summary>
    private static float s_yaw;
    /// <summary>
    /// Result of the last Fits check. ShowLines reads it to colour the target ring.
    /// </summary>
    private static bool s_valid;
    private static Vector3 s_origin;          // where it stood before we picked it up

    // While moving, the wheel turns the car and nothing else reads it.
    private static float s_scroll;
    private static bool s_readingScroll;
    /// <summary>
    /// This is false while Moving reads the wheel itself, so a check of this flag during that read
    /// does not block the read.
    /// </summary>
    internal static bool ScrollTaken => Active && !s_readingScroll;

    // So one press does not also fire whatever the press would have done a frame later.
    private static float s_quietUntil;
    /// <summary>
    /// Stays true for half a second after Stop, because Stop sets s_quietUntil.
    /// </summary>
    internal static bool QuietCombat => Active || Time.time < s_quietUntil;

    internal static bool Active => s_car is not null;

    /// <summary>
    /// Returns an empty string when moving is disabled, no key is bound, there is no local player,
    /// a move is already running, or CanPickUp refuses. Otherwise it returns the key prompt.
    /// </summary>
    internal static string HoverLine(FlintstoneCar car)
    {
        var me = Player.m_localPlayer;
        if (!car.GetSettings().AllowMoving.Value || MainConfig.moveKey.Value.MainKey == KeyCode.None || me == null || Active
            || !CanPickUp(me, car, out _))
        {
            return "";
        }
        return "\n[<color=yellow><b>" + MainConfig.moveKey.Value + "</b></color>] $ydd_move";
    }
    private static LineRenderer? s_line;
    private static LineRenderer? s_fromRing;
    private static LineRenderer? s_toRing;
    private static Texture2D? s_dash;

    /// <summary>
    /// Preallocated buffers for the NonAlloc queries. Any hits or overlaps beyond their sizes are
    /// dropped.
    /// </summary>
    private static readonly RaycastHit[] s_hits = new RaycastHit[32];
    private static readonly Collider[] s_overlaps = new Collider[64];
    /// <summary>
    /// -1 means the mask has not been resolved yet; Masks fills it the first time it is needed.
    /// </summary>
    private static int s_groundMask = -1;
    private static int s_blockMask = -1;
    /// <summary>
    /// Holds 1 for valid and 0 for blocked. The -1 set in Start forces the first Tint after a
    /// pickup.
    /// </summary>
    private static int s_tinted = -1;   // last Valid state the tint was set for

    /// <summary>Picks the hovered car up on the move key, and steers its ghost while it is moved.</summary>
    internal static void Tick()
    {
        var me = Player.m_localPlayer;
        if (Active)
        {
            // A destroyed car compares equal to null in Unity, so this also ends a move whose car
            // vanished.
            if (me == null || s_car == null || me.IsDead() || me.IsAttached() || me.InPlaceMode()
                || !s_car!.GetSettings().AllowMoving.Value || !s_car.enabled || !s_car.CanBeMoved())
            {
                Stop("$ydd_move_cancelled");
            }
            else
            {
                Moving(me);
            }
            return;
        }

        // Pickup needs a fresh key press and no open text input or menu.
        if (me == null || Typing() || !Pressed() || EasyRelocateCompat.Busy)
        {
            return;
        }
        GameObject hover = me.GetHoverObject();
        // The car is found from a parent, so hovering any of its child colliders selects it.
        var car = hover != null ? hover.GetComponentInParent<FlintstoneCar>() : null;
        if (car == null || !car.enabled || !car.GetSettings().AllowMoving.Value)
        {
            return;
        }
        if (!CanPickUp(me, car, out string? why))
        {
            // why stays null when the refusal comes from the player's own state, so no message is
            // shown then.
            if (why != null)
            {
                me.Message(MessageHud.MessageType.Center, why);
            }
            return;
        }
        Start(me, car);
    }

    // Same tests up front as later, so a car we would refuse never lifts and drops.
    private static bool CanPickUp(Player me, FlintstoneCar car, out string? why)
    {
        why = null;
        if (me.IsAttached() || me.InPlaceMode() || me.IsDead())
        {
            return false;
        }
        if (!car.CanBeMoved())
        {
            why = "$msg_inuse";
            return false;
        }
        // Measured flat.
        if (Flat(me.transform.position - car.transform.position).magnitude > GrabRange)
        {
            why = "$piece_toofar";
            return false;
        }
        if (!PrivateArea.CheckAccess(car.transform.position, 0f, false, false))
        {
            why = "$msg_privatezone";
            return false;
        }
        return true;
    }

    private static void Start(Player me, FlintstoneCar car)
    {
        s_car = car;
        // The ghost starts facing the way the car already faces.
        s_yaw = car.transform.eulerAngles.y;
        s_origin = car.transform.position;
        s_scroll = 0f;
        s_valid = false;
        s_tinted = -1;
        s_ghost = MakeGhost(car);
        MakeLines();
        Hud.HidePieceSelection();       // the radial would open over what the player is doing
        me.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$ydd_move_help")
            .Replace("{key}", MainConfig.moveKey.Value.ToString()));
    }

    private static void Moving(Player me)
    {
        // Each notch of the wheel turns the car a step; what is left over carries on.
        s_readingScroll = true;
        // Worked example: a wheel reading of 0.25 passes the first loop twice (0.25 to 0.15 to
        // 0.05) and adds 45 degrees. The 0.05 left over is kept for the next frame.
        s_scroll += ZInput.GetMouseScrollWheel();
        s_readingScroll = false;
        while (s_scroll > 0.05f)
        {
            s_scroll -= 0.1f;
            s_yaw += TurnStep;
        }
        while (s_scroll < -0.05f)
        {
            s_scroll += 0.1f;
            s_yaw -= TurnStep;
        }

        s_scroll = Mathf.Clamp(s_scroll, -0.05f, 0.05f);
        // When the aim finds no spot, the ghost is hidden and Fits is skipped.
        bool onIt = Aim(me, out Vector3 at, out Quaternion rotation);
        if (onIt)
        {
            s_ghost!.transform.SetPositionAndRotation(at, rotation);
        }
        s_ghost!.SetActive(onIt);
        s_valid = onIt && Fits(me, at, rotation);

        // The tint is changed only when the valid state flips, not every frame.
        if ((s_valid ? 1 : 0) != s_tinted)
        {
            s_tinted = s_valid ? 1 : 0;
            Tint(s_valid);
        }
        ShowLines(onIt, at);

        // While chat, a menu or the radial is open, neither placing nor cancelling reacts.
        bool busy = Typing() || Hud.InRadial();
        if (!busy && (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyPlace")))
        {
            if (!s_valid)
            {
                me.Message(MessageHud.MessageType.Center, "$msg_invalidplacement");
                // An invalid spot only shows a message, and the move stays active.
                return;
            }
            // Uses the position and rotation computed by Aim in this same frame.
            s_car!.MoveTo(at, rotation);
            Stop("$ydd_moved");
        }
        else if (!busy && (ZInput.GetButtonDown("Block") || Pressed()))
        {
            Stop("$ydd_move_cancelled");
        }
    }

    private static void Stop(string message)
    {
        s_car = null;
        s_quietUntil = Time.time + 0.5f;
        if (s_ghost != null)
        {
            UnityEngine.Object.Destroy(s_ghost);
            s_ghost = null;
        }
        // Hides the lines but keeps them, and MakeLines reuses them on the next pickup.
        ShowLines(false, Vector3.zero);
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, message);
    }

    // The ground in front of the player becomes where the car would be.
    private static bool Aim(Player me, out Vector3 at, out Quaternion rotation)
    {
        at = Vector3.zero;
        rotation = Quaternion.identity;
        Camera? camera = Utils.GetMainCamera();
        if (camera == null)
        {
            return false;
        }
        Masks();
        var ray = new Ray(camera.transform.position, camera.transform.forward);
        if (!Cast(ray.origin, ray.direction, AimRange, out Vector3 hit))
        {
            return false;
        }

        // Where the ray meets the water surface rather than under it.
        float liquid = Floating.GetLiquidLevel(hit, 1f, LiquidType.All);
        // Only applies when the liquid is above the hit and the ray points down. through is the
        // distance along the ray to the liquid height. For example, origin y 10, liquid 2 and
        // direction y -0.5 give 16.
        if (liquid > hit.y && ray.direction.y < -0.01f)
        {
            float through = (liquid - ray.origin.y) / ray.direction.y;
            if (through > 0f)
            {
                hit = ray.origin + ray.direction * through;
            }
        }

        FlintstoneCar car = s_car!;
        var heading = Quaternion.Euler(0f, s_yaw, 0f);
        float scale = car.transform.lossyScale.y;
        // Hub offsets are scaled by the car's height scale. middle recentres the wheelbase on the
        // hit: ahead 1.5 and behind -1 give middle 0.25 and corner offsets of 1.25 and -1.25.
        float ahead = car.FrontHub.z * scale;
        float behind = car.BackHub.z * scale;
        float half = car.m_halfTrack * scale;
        float middle = (ahead + behind) * 0.5f;

        // The four wheel corners, each dropped onto the ground on its own.
        var points = new Vector3[4];
        float[] forward = [ahead, ahead, behind, behind];
        float[] across = [half, -half, half, -half];
        for (int i = 0; i < 4; i++)
        {
            // Each corner casts from 4 m above down 10 m. If any corner finds no ground, the aim
            // fails.
            Vector3 top = hit + heading * new Vector3(across[i], 0f, forward[i] - middle) + Vector3.up * 4f;
            if (!Cast(top, Vector3.down, 10f, out Vector3 spot))
            {
                return false;
            }
            // On water, the wheels rest on the liquid surface instead of the bed below it.
            spot.y = Mathf.Max(spot.y, Floating.GetLiquidLevel(spot, 1f, LiquidType.All));
            points[i] = spot;
        }

        var front = (points[0] + points[1]) * 0.5f;
        var back = (points[2] + points[3]) * 0.5f;
        var left = (points[0] + points[2]) * 0.5f;
        var right = (points[1] + points[3]) * 0.5f;
        Vector3 facing = (front - back).normalized;
        // up is perpendicular to both the front-to-back and the side-to-side directions. A y of
        // zero or less means flipped or collapsed corners, so the aim fails.
        Vector3 up = Vector3.Cross(facing, (left - right).normalized).normalized;
        if (up.y <= 0f)
        {
            return false;
        }
        rotation = Quaternion.LookRotation(facing, up);
        // Height of the wheel bottom above the car's origin. Subtracting it, along with the middle
        // offset, turns the midpoint between the wheel contacts back into the car's origin.
        float pivot = (car.m_frontAxle.localPosition.y - car.m_wheelRadius) * scale;
        Vector3 midpoint = (front + back) * 0.5f;
        at = midpoint - rotation * new Vector3(0f, pivot, middle) + up * Lift;
        return true;
    }

    // Only the moved car and small colliders are ignored; the rest counts as in the way.
    private static bool Fits(Player me, Vector3 at, Quaternion rotation)
    {
        if (Flat(me.transform.position - at).magnitude > PlaceRange)
        {
            return false;
        }
        // Fails when the ground tilts the car more than SteepestPlace.
        if (Vector3.Angle(rotation * Vector3.up, Vector3.up) > SteepestPlace)
        {
            return false;
        }
        if (!PrivateArea.CheckAccess(at, 0f, false, false) || Location.IsInsideNoBuildLocation(at))
        {
            return false;
        }

        FlintstoneCar car = s_car!;
        Vector3 scale = car.transform.lossyScale;
        Vector3 min = car.m_bodyMin;
        Vector3 max = car.m_bodyMax;
        // The box bottom is raised 0.35 above the wheel bottoms so the ground under the wheels
        // does not count as blocking.
        min.y = Mathf.Max(min.y, car.m_frontAxle.localPosition.y - car.m_wheelRadius + 0.35f);
        // When the body has no height left, the overlap test is skipped and the spot passes.
        if (max.y <= min.y)
        {
            return true;
        }
        // Half extents are shrunk by 10 percent, so surfaces that only just touch the body are not
        // counted.
        Vector3 half = Vector3.Scale((max - min) * 0.5f, scale) * 0.9f;
        int count = Physics.OverlapBoxNonAlloc(at + rotation * Vector3.Scale((min + max) * 0.5f, scale),
            half, s_overlaps, rotation, s_blockMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Collider hit = s_overlaps[i];
            // Skips the car's own colliders and any collider its IsSmall check lets through.
            if (hit == null || hit.GetComponentInParent<FlintstoneCar>() == car || car.IsSmall(hit))
            {
                continue;
            }
            return false;
        }
        return true;
    }

    private static bool Cast(Vector3 from, Vector3 direction, float range, out Vector3 point)
    {
        point = Vector3.zero;
        // NonAlloc results come in no set order, so the loop keeps the nearest hit. It skips the
        // moved car and any character.
        int count = Physics.RaycastNonAlloc(from, direction, s_hits, range, s_groundMask, QueryTriggerInteraction.Ignore);
        float nearest = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            RaycastHit hit = s_hits[i];
            if (hit.distance >= nearest || hit.collider.GetComponentInParent<FlintstoneCar>() == s_car
                || hit.collider.GetComponentInParent<Character>() != null)
            {
                continue;
            }
            nearest = hit.distance;
            point = hit.point;
        }
        return nearest < float.MaxValue;
    }

    private static void Masks()
    {
        if (s_groundMask < 0)
        {
            // The ground mask leaves out character layers, while the block mask includes them, so
            // players and creatures block a placement but are never aimed onto.
            s_groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            s_blockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle",
                "character", "character_net", "character_ghost");
        }
    }

    // A copy of the car that follows the aim, so what moves reads as the same car.
    private static GameObject MakeGhost(FlintstoneCar car)
    {
        // Only mesh filters and renderers are copied, with no colliders, so the ghost is never hit
        // by the casts.
        var ghost = new GameObject("ydd_car_ghost");
        Transform real = car.transform;
        // Each part's transform is expressed relative to the car, so under a ghost with the car's
        // scale it lands where it does on the car.
        ghost.transform.localScale = real.lossyScale;

        foreach (MeshRenderer renderer in car.GetComponentsInChildren<MeshRenderer>())
        {
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            if (!renderer.enabled || filter == null || filter.sharedMesh == null)
            {
                continue;
            }
            var part = new GameObject(renderer.name);
            part.transform.SetParent(ghost.transform, false);
            Transform original = renderer.transform;
            part.transform.localPosition = real.InverseTransformPoint(original.position);
            part.transform.localRotation = Quaternion.Inverse(real.rotation) * original.rotation;
            // The 1e-4 floor keeps a zero scale from dividing by zero.
            part.transform.localScale = Divide(original.lossyScale, real.lossyScale);
            part.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            MeshRenderer copy = part.AddComponent<MeshRenderer>();
            copy.sharedMaterials = renderer.sharedMaterials;
            copy.shadowCastingMode = renderer.shadowCastingMode;
        }
        // Stays hidden until Aim first finds a spot.
        ghost.SetActive(false);
        return ghost;
    }

    private static Vector3 Divide(Vector3 a, Vector3 b) =>
        new(a.x / Mathf.Max(1e-4f, b.x), a.y / Mathf.Max(1e-4f, b.y), a.z / Mathf.Max(1e-4f, b.z));

    private static void Tint(bool valid)
    {
        if (s_ghost == null || MaterialMan.instance == null)
        {
            return;
        }
        if (valid)
        {
            // A valid spot returns the ghost to its materials' own colours.
            MaterialMan.instance.ResetValue(s_ghost, ColorId);
            MaterialMan.instance.ResetValue(s_ghost, EmissionId);
        }
        else
        {
            MaterialMan.instance.SetValue(s_ghost, ColorId, Blocked, false);
            MaterialMan.instance.SetValue(s_ghost, EmissionId, Blocked * 0.7f, false);
        }
    }

    // Two rings on the ground and a dashed line between them, from where the car stood
    // to where it would go.
    private static void MakeLines()
    {
        // The lines are built once and reused for every later move.
        if (s_line != null)
        {
            return;
        }
        Shader shader = Shader.Find("Sprites/Default");
        // With no shader there are no lines, and ShowLines then returns early.
        if (shader == null)
        {
            return;
        }
        // An 8-pixel strip with 5 opaque and 3 clear pixels. Repeated along the line, it draws
        // dashes.
        s_dash = new Texture2D(8, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
        for (int i = 0; i < 8; i++)
        {
            s_dash.SetPixel(i, 0, i < 5 ? Color.white : Color.clear);
        }
        s_dash.Apply();

        var holder = new GameObject("ydd_move_lines");
        // Kept across scene loads, matching how the lines are reused.
        UnityEngine.Object.DontDestroyOnLoad(holder);
        s_line = Line(holder, shader, loop: false);
        s_line.textureMode = LineTextureMode.Tile;
        s_line.material.mainTexture = s_dash;
        s_fromRing = Line(holder, shader, loop: true);
        s_toRing = Line(holder, shader, loop: true);
    }

    private static LineRenderer Line(GameObject holder, Shader shader, bool loop)
    {
        var go = new GameObject(loop ? "ring" : "line");
        go.transform.SetParent(holder.transform, false);
        var line = go.AddComponent<LineRenderer>();
        line.useWorldSpace = true;
        line.loop = loop;
        line.widthMultiplier = LineWidth;
        line.numCapVertices = 2;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        // Drawn after the transparent queue so the lines show over transparent surfaces.
        line.material = new Material(shader) { renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent + 100 };
        Color solid = new(1f, 1f, 1f, 0.85f);
        line.startColor = line.endColor = solid;
        line.enabled = false;
        return line;
    }

    private static void ShowLines(bool show, Vector3 to)
    {
        if (s_line == null)
        {
            return;
        }
        s_fromRing!.enabled = s_toRing!.enabled = s_line.enabled = show;
        if (!show)
        {
            return;
        }
        // Both ends are dropped onto the ground or liquid. A 3 m span then gets a texture scale of
        // 6 tiles.
        Vector3 from = OnGround(s_origin);
        Vector3 target = OnGround(to);
        s_line.positionCount = 2;
        s_line.SetPosition(0, from);
        s_line.SetPosition(1, target);
        // One dash tile is half a metre.
        s_line.material!.mainTextureScale = new Vector2(
            Mathf.Max(0.01f, Vector3.Distance(from, target) / 0.5f), 1f);
        Ring(s_fromRing!, from);
        Ring(s_toRing!, target);
        // Only the target ring turns red when the spot is blocked. The start ring keeps its white
        // colour.
        Color rings = s_valid ? new Color(1f, 1f, 1f, 0.85f) : new Color(Blocked.r, Blocked.g, Blocked.b, 0.85f);
        s_toRing!.startColor = s_toRing.endColor = rings;
    }

    private static void Ring(LineRenderer ring, Vector3 centre)
    {
        ring.positionCount = RingPoints;
        for (int i = 0; i < RingPoints; i++)
        {
            // Steps of 2π/32 around a flat circle of RingRadius.
            float angle = i * Mathf.PI * 2f / RingPoints;
            ring.SetPosition(i, centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * RingRadius);
        }
    }

    // The ground or the liquid surface below a point, raised a hair above it.
    private static Vector3 OnGround(Vector3 point)
    {
        Masks();
        // Casts from 2 m above down 8 m. When nothing is hit, it falls back to the point itself.
        Vector3 origin = Cast(point + Vector3.up * 2f, Vector3.down, 8f, out Vector3 hit) ? hit : point;
        origin.y = Mathf.Max(origin.y, Floating.GetLiquidLevel(origin, 1f, LiquidType.All)) + 0.05f;
        return origin;
    }

    private static bool Pressed()
    {
        return MainConfig.Pressed(MainConfig.moveKey.Value);
    }

    private static bool Typing()
    {
        // True while any text input, menu, inventory, map or store is open, so key presses are not
        // read then.
        return (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible()
            || Menu.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible();
    }

    private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);
}
