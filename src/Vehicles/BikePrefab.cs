/*
 * Builds and registers the bike as a hammer-built piece. Register loads the model from the asset
 * bundle, clones it, and hands the clone to Prepare. Prepare rebuilds the model into a drivable
 * FlintstoneCar: it replaces the mesh colliders with a hull box and two rollers, wraps the model
 * in a lean pivot, makes axle and handlebar pivots, and fills the car's fields from the measured
 * bounds of the frame, wheels and handlebars. Register adds the piece only if Prepare succeeds,
 * and then attaches the shared wood effects from PieceAssets.
 */
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace YabbaDabbaDoo.Vehicles
{
    internal static class BikePrefab
    {
        internal const string PrefabName = "mm_flintstone_bike";

        /// <summary>
        /// Used both as the Rigidbody mass and as the car's m_mass.
        /// </summary>
        private const float Mass = 250f;
        private const float HandlebarTurn = 35f;
        private const float LeanMax = 30f;
        private const float WheelieMax = 35f;
        private const float Travel = 0.5f;
        private const float Damping = 0.5f;
        private const float SpringRise = 2.5f;
        private const float FeelRadius = 0.55f;
        private const float HornPitch = 1.5f;

        internal static void Register()
        {
            GameObject source = YabbaDabbaDooMod.ydd.LoadAsset<GameObject>(PrefabName);
            if (source == null)
            {
                Logger.LogWarning("[YabbaDabbaDoo] " + PrefabName + " is not in the asset bundle: no bike.");
                return;
            }
            // An existing piece under this name ends the call, so repeated calls register the bike
            // only once.
            if (PieceManager.Instance.GetPiece(PrefabName) != null)
                return;
            GameObject prefab = AssetManager.Instance.ClonePrefab(source, PrefabName, CarPrefab.Holder());
            // A failed clone or a failed Prepare leaves the bike unregistered. The reason for a
            // Prepare failure is logged inside Prepare.
            if (prefab == null || !Prepare(prefab))
                return;

            CustomPiece piece = new CustomPiece(prefab, false, new PieceConfig
            {
                Name = "$piece_mm_flintstone_bike",
                Description = "$piece_mm_flintstone_bike_desc",
                PieceTable = "_HammerPieceTable",
                CraftingStation = CarPrefab.StationName(MainConfig.Bike.Station.Value),
                Requirements = MainConfig.ParseCost(MainConfig.Bike.Cost.Value, MainConfig.Bike.DefaultCost)
            });
            // Init must run before the effect fields are read. It is a no-op after the first call.
            PieceAssets.Init();
            Piece bikePiece = prefab.GetComponent<Piece>();
            if (bikePiece != null && PieceAssets.buildWood != null)
                bikePiece.m_placeEffect = PieceAssets.buildWood;
            WearNTear wear = prefab.GetComponent<WearNTear>();
            if (wear != null)
            {
                if (PieceAssets.hitWood != null)
                    wear.m_hitEffect = PieceAssets.hitWood;
                if (PieceAssets.breakWood != null)
                    wear.m_destroyedEffect = PieceAssets.breakWood;
            }
            PieceManager.Instance.AddPiece(piece);
        }

        private static bool Prepare(GameObject bike)
        {
            Transform root = bike.transform;
            // Every MeshCollider goes, and so does every direct child whose name starts with
            // "meshcollider". ToList copies the children first, so the hierarchy is not changed
            // while it is being enumerated.
            foreach (MeshCollider collider in bike.GetComponentsInChildren<MeshCollider>(true))
                UnityEngine.Object.DestroyImmediate(collider);
            foreach (Transform leftover in root.Cast<Transform>().Where(t => t.name.StartsWith("meshcollider")).ToList())
                UnityEngine.Object.DestroyImmediate(leftover.gameObject);

            Transform lean = new GameObject("lean").transform;
            lean.SetParent(root, false);
            // Every child except the new pivot moves under "lean", keeping its world placement.
            // Rotating the lean pivot then tilts the whole model, while the colliders added later
            // to root stay upright.
            foreach (Transform part in root.Cast<Transform>().Where(c => c != lean).ToList())
                part.SetParent(lean, true);

            Transform frame = CarPrefab.Part(root, "bike_frame");
            Transform wheelFront = CarPrefab.Part(root, "bike_wheel_front");
            Transform wheelBack = CarPrefab.Part(root, "bike_wheel_back");
            Transform handlebars = CarPrefab.Part(root, "bike_handlebars");
            if (frame == null || wheelFront == null || wheelBack == null || handlebars == null)
            {
                Logger.LogError("[YabbaDabbaDoo] " + PrefabName + " needs children named bike_frame, bike_wheel_front, bike_wheel_back and bike_handlebars.");
                return false;
            }
            // If the front wheel sits behind the back wheel on local z, the model is turned 180
            // degrees about Y so that its front faces +z.
            if (CarPrefab.LocalBounds(root, wheelFront).center.z < CarPrefab.LocalBounds(root, wheelBack).center.z)
                lean.localRotation = Quaternion.Euler(0f, 180f, 0f);

            // The bounds are measured again after the possible flip, so every value below matches
            // the turned model.
            Bounds body = CarPrefab.LocalBounds(root, frame);
            Bounds front = CarPrefab.LocalBounds(root, wheelFront);
            Bounds rear = CarPrefab.LocalBounds(root, wheelBack);
            Bounds bars = CarPrefab.LocalBounds(root, handlebars);
            int layer = LayerMask.NameToLayer("vehicle");
            // NameToLayer returns -1 for an unknown name, so the "piece" layer is used when no
            // "vehicle" layer exists.
            if (layer < 0)
                layer = LayerMask.NameToLayer("piece");
            // The hull box has height Travel and its center sits Travel/2 above the frame's lowest
            // point. For example, a frame bottom at y 0.3 gives a center y of 0.55 and a size y of
            // 0.5.
            CarPrefab.AddBox(root, "hull", new Vector3(body.center.x, body.min.y + Travel / 2f, body.center.z), new Vector3(body.size.x, Travel, body.size.z), layer);
            CarPrefab.AddRoller(root, "wheel_front_collider", front, layer);
            CarPrefab.AddRoller(root, "wheel_back_collider", rear, layer);

            Transform axleFront = CarPrefab.MakeAxle(root, lean, "axle_front", wheelFront, front.center);
            Transform axleBack = CarPrefab.MakeAxle(root, lean, "axle_back", wheelBack, rear.center);
            Transform steering = new GameObject("handlebar_pivot").transform;
            steering.SetParent(lean, false);
            steering.SetPositionAndRotation(root.TransformPoint(bars.center), root.rotation);
            handlebars.SetParent(steering, true);
            // The grips sit inset from both ends of the bars by at most 0.06. Half-widths of 0.4
            // and 0.2 give insets of min(0.06, 0.08) = 0.06 and min(0.06, 0.04) = 0.04.
            float gripInset = Mathf.Min(0.06f, bars.extents.x * 0.2f);
            // The grip points are turned from root space into handlebar-pivot space, so they
            // follow the bars when the pivot rotates.
            Vector3[] grips =
            {
                steering.InverseTransformPoint(root.TransformPoint(new Vector3(bars.min.x + gripInset, bars.center.y, bars.center.z))),
                steering.InverseTransformPoint(root.TransformPoint(new Vector3(bars.max.x - gripInset, bars.center.y, bars.center.z)))
            };

            Chair[] chairs = bike.GetComponentsInChildren<Chair>(true);
            if (chairs.Length < 1)
            {
                Logger.LogError("[YabbaDabbaDoo] " + PrefabName + " needs a seat (a SitPoint with a Chair).");
                return false;
            }
            // The first Chair becomes the only seat. Its attach point and GameObject are saved
            // before the loop removes every Chair component, this one included, and are later
            // handed to AddSeat.
            Chair seat = chairs[0];
            Transform seatPoint = seat.m_attachPoint != null ? seat.m_attachPoint : seat.transform;
            GameObject seatHolder = seat.gameObject;
            foreach (Chair spare in chairs)
                UnityEngine.Object.DestroyImmediate(spare);

            // Mass 250, gravity on, non-kinematic, and interpolated, so the bike is moved by
            // physics and drawn smoothly between physics steps.
            Rigidbody rigidbody = bike.AddComponent<Rigidbody>();
            rigidbody.mass = Mass;
            rigidbody.useGravity = true;
            rigidbody.isKinematic = false;
            rigidbody.collisionDetectionMode = CollisionDetectionMode.Discrete;
            rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
            // Position, rotation and body velocity are all synced, so other clients see the moving
            // bike.
            ZSyncTransform sync = bike.AddComponent<ZSyncTransform>();
            sync.m_syncPosition = true;
            sync.m_syncRotation = true;
            sync.m_syncBodyVelocity = true;

            WearNTear wear = bike.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_supports = false;
                wear.m_staticPosition = false;
                wear.m_noSupportWear = false;
                wear.m_noRoofWear = false;
            }
            Piece bikePiece = bike.GetComponent<Piece>();
            if (bikePiece != null)
            {
                bikePiece.m_canBeRemoved = true;
                bikePiece.m_noInWater = true;
                bikePiece.m_waterPiece = false;
            }

            FlintstoneCar car = bike.AddComponent<FlintstoneCar>();
            // There is a single seat, and index 0 here matches the index given to AddSeat at the
            // end.
            car.m_seats = new Transform[] { seatPoint };
            car.m_frontAxle = axleFront;
            car.m_backAxle = axleBack;
            // The wheel radius is the mean of the y and z half-extents of both wheels. For
            // example, front 0.35 and 0.35 with rear 0.4 and 0.4 gives (0.35+0.35+0.4+0.4)/4 =
            // 0.375.
            car.m_wheelRadius = (front.extents.y + front.extents.z + rear.extents.y + rear.extents.z) / 4f;
            // The half track is 0.8 times the narrower wheel's x half-extent, but never below 0.2.
            // A wheel 0.1 wide has a half-extent of 0.05, which gives 0.04 and is raised to 0.2.
            car.m_halfTrack = Mathf.Max(0.2f, Mathf.Min(front.extents.x, rear.extents.x) * 0.8f);
            // The body extent is the union of the frame, both wheels and the bars.
            Bounds extent = body;
            extent.Encapsulate(front);
            extent.Encapsulate(rear);
            extent.Encapsulate(bars);
            car.m_bodyMin = extent.min;
            car.m_bodyMax = extent.max;
            car.m_steeringWheel = steering;
            car.m_steeringAxis = Vector3.up;
            // The steering rim radius is half the width of the bars.
            car.m_steeringRim = bars.extents.x;
            car.m_steeringTurn = HandlebarTurn;
            car.m_grips = grips;
            car.m_leanPivot = lean;
            car.m_leanMax = LeanMax;
            car.m_singleTrack = true;
            car.m_driveText = "$ydd_ride_bike";
            car.m_mass = Mass;
            car.m_hornPitch = HornPitch;
            car.m_travel = Travel;
            car.m_damping = Damping;
            car.m_springRise = SpringRise;
            car.m_feelRadius = FeelRadius;
            car.m_bike = true;
            car.m_wheelie = true;
            car.m_wheelieMax = WheelieMax;

            if (!CarPrefab.AddModelLights(root, car, "bike_front_light", "bike_rear_light"))
            {
                // Without both light parts, the light arrays are set to empty arrays rather than
                // left unset.
                car.m_headLights = car.m_tailLights = new Light[0];
                Logger.LogWarning("[YabbaDabbaDoo] " + PrefabName + " has no bike_front_light and bike_rear_light with an \"enabled\" child: no lights.");
            }
            foreach (Collider c in bike.GetComponentsInChildren<Collider>(true))
            {
                // Non-trigger colliders still on layer 0 move to the vehicle layer chosen above.
                // Triggers and colliders already on another layer keep their layer.
                if (!c.isTrigger && c.gameObject.layer == 0)
                    c.gameObject.layer = layer;
            }
            CarPrefab.AddSeat(seatHolder, car, 0);
            // Returning true lets Register go on to build and add the piece.
            return true;
        }
    }
}
