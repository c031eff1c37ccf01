/*
 * Builds the drivable car pieces for the hammer from prefabs in the mod's asset bundle, and keeps
 * their build cost and crafting station in step with the settings. Register clones the bundled
 * prefab under a hidden, inactive holder and hands it to Prepare. Prepare finds parts by name with
 * Part and measures them in the root's space with LocalBounds. It then swaps mesh colliders for
 * boxes and capsules, inserts axle and steering pivots, and adds a rigidbody, sync, the
 * FlintstoneCar script, CarSeat components and lights. Only a clone that Prepare accepts is
 * wrapped in a CustomPiece and added to PieceManager. ApplyCost later rewrites requirements and
 * station on pieces that are already registered. It needs ObjectDB, and every clone shares the one
 * lazily created holder in s_holder.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using Logger = Jotunn.Logger;

namespace YabbaDabbaDoo.Vehicles
{
    /// <summary>
    /// The drivable stone car and its one-seat variant, built as hammer pieces from the
    /// bundled models: the imported mesh colliders are replaced by simple boxes and capsules,
    /// the frame gets a rigidbody, the wheels turn under axle pivots, the steering wheel gets
    /// its own pivot, the chairs become car seats and the car gets lights.
    /// </summary>
    internal static class CarPrefab
    {
        /// <summary>
        /// The one parent shared by every cloned prefab. It is created on first use by Holder and
        /// survives scene loads.
        /// </summary>
        private static Transform s_holder;

        /// <summary>
        /// Child-part names that Prepare looks up in one bundled prefab, with the seat count and
        /// the settings that supply name text, cost and station.
        /// </summary>
        private sealed class Model
        {
            internal string PrefabName;
            internal string Frame;
            internal string WheelFront;
            internal string WheelBack;
            internal string Steering;
            internal string FrontLights;
            internal string RearLights;
            /// <summary>
            /// The minimum number of Chair components Prepare requires; a value above 1 also makes
            /// the second chair the passenger seat.
            /// </summary>
            internal int Seats;
            /// <summary>
            /// Copied unchanged onto FlintstoneCar.m_single.
            /// </summary>
            internal bool Single;
            internal VehicleSettings Settings;
        }

        /// <summary>
        /// Expression-bodied, so every read builds a fresh Model and no caller sees another's
        /// changes.
        /// </summary>
        private static Model TwoSeater => new Model
        {
            PrefabName = PrefabName, Frame = "car_frame", WheelFront = "wheel_front", WheelBack = "wheel_back",
            Steering = "steering_wheel", FrontLights = "front_lights", RearLights = "rear_lights", Seats = 2,
            Settings = MainConfig.Car
        };

        private static Model OneSeater => new Model
        {
            PrefabName = SinglePrefabName, Frame = "car_body", WheelFront = "car_wheel_front",
            WheelBack = "car_wheel_back", Steering = "car_steering_wheel",
            FrontLights = "car_front_lights", RearLights = "car_rear_lights", Seats = 1, Single = true,
            Settings = MainConfig.Single
        };

        internal const string PrefabName = "mm_flintstone_car";
        internal const string SinglePrefabName = "mm_flintstone_car_single";

        /// <summary>
        /// The driving car. A model missing from the asset bundle is logged as an error.
        /// </summary>
        internal static void Register()
        {
            Register(TwoSeater, required: true);
        }

        /// <summary>
        /// The same car for one person. Missing from an old bundle, it just isn't added.
        /// </summary>
        internal static void RegisterSingle()
        {
            Register(OneSeater, required: false);
        }

        /// <summary>
        /// A missing prefab stops registration before anything is cloned; required only decides
        /// whether that is logged as an error or as a warning.
        /// </summary>
        private static void Register(Model model, bool required)
        {
            string prefab = model.PrefabName;

            GameObject source = YabbaDabbaDooMod.ydd.LoadAsset<GameObject>(prefab);
            if (source == null)
            {
                if (required)
                {
                    Logger.LogError("[YabbaDabbaDoo] " + prefab + " is not in the asset bundle.");
                }
                else
                {
                    // Settings.What names the vehicle in the warning, so the log says which
                    // vehicle will be absent.
                    Logger.LogWarning("[YabbaDabbaDoo] " + prefab + " is not in the asset bundle: no " + model.Settings.What + ".");
                }
                return;
            }
            // A piece already known by this name is left alone, so calling Register again adds no
            // duplicate.
            if (PieceManager.Instance.GetPiece(prefab) != null)
            {
                return;
            }

            // The clone sits under the inactive holder, so its components stay dormant. A null
            // clone, or a failed Prepare, means no piece is added.
            GameObject car = AssetManager.Instance.ClonePrefab(source, prefab, Holder());
            if (car == null || !Prepare(car, model))
            {
                return;
            }

            // The station name goes through StationName. The requirements come from
            // MainConfig.ParseCost of the configured cost string, with the settings' default cost.
            CustomPiece piece = new CustomPiece(car, fixReference: false, new PieceConfig
            {
                Name = "$piece_" + prefab,
                Description = "$piece_" + prefab + "_desc",
                PieceTable = "_HammerPieceTable",
                CraftingStation = StationName(model.Settings.Station.Value),
                Requirements = MainConfig.ParseCost(model.Settings.Cost.Value, model.Settings.DefaultCost)
            });

            // PieceAssets.Init is called before its chestOpen and chestClose effects are read just
            // below.
            PieceAssets.Init();
            // Inactive children count too. Only the first Container found gets the chest sounds.
            Container container = car.GetComponentInChildren<Container>(true);
            if (container != null)
            {
                container.m_openEffects = PieceAssets.chestOpen;
                container.m_closeEffects = PieceAssets.chestClose;
            }

            PieceManager.Instance.AddPiece(piece);
        }

        /// <summary>
        /// Applies the cost and station from the options to a car piece already in the game.
        /// </summary>
        internal static void ApplyCost()
        {
            // The bike runs through the same path as both cars. Any vehicle that is not registered
            // is simply skipped.
            ApplyCost(PrefabName, MainConfig.Car);
            ApplyCost(SinglePrefabName, MainConfig.Single);
            ApplyCost(BikePrefab.PrefabName, MainConfig.Bike);
        }

        private static void ApplyCost(string prefabName, VehicleSettings settings)
        {
            string what = settings.What;
            string station = settings.Station.Value;

            Piece piece = PieceManager.Instance.GetPiece(prefabName)?.Piece;
            // Returns quietly until the piece exists and ObjectDB is loaded, because item prefabs
            // are resolved through ObjectDB.
            if (piece == null || ObjectDB.instance == null)
            {
                return;
            }

            List<Piece.Requirement> reqs = new List<Piece.Requirement>();
            // Each parsed entry must resolve to an item prefab carrying an ItemDrop. An unresolved
            // entry is warned about and dropped, and the others are kept.
            foreach (RequirementConfig cfg in MainConfig.ParseCost(settings.Cost.Value, settings.DefaultCost))
            {
                GameObject itemPrefab = ObjectDB.instance.GetItemPrefab(cfg.Item);
                ItemDrop drop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    Logger.LogWarning("[YabbaDabbaDoo] Unknown item in the " + what + "'s cost: " + cfg.Item);
                    continue;
                }
                reqs.Add(new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = cfg.Amount,
                    m_amountPerLevel = cfg.AmountPerLevel,
                    m_recover = cfg.Recover
                });
            }
            // When no entry resolves, the piece keeps its current m_resources instead of ending up
            // with an empty cost.
            if (reqs.Count > 0)
            {
                piece.m_resources = reqs.ToArray();
            }

            string stationName = StationName(station);
            // A blank setting clears the station requirement.
            if (stationName.Length == 0)
            {
                piece.m_craftingStation = null;
            }
            else
            {
                // The name is looked up as a prefab that carries a CraftingStation. If none
                // matches, the warning names the station kept and the method returns with the
                // previous station unchanged. The resources above have already been applied.
                CraftingStation cs = PrefabManager.Instance.GetPrefab(stationName)?.GetComponent<CraftingStation>();
                if (cs == null)
                {
                    Logger.LogWarning("[YabbaDabbaDoo] Unknown crafting station for the " + what + ": " + station + " (it keeps " + (piece.m_craftingStation != null ? piece.m_craftingStation.name : "none") + ").");
                    return;
                }
                piece.m_craftingStation = cs;
            }
        }

        /// <summary>
        /// A crafting-station prefab name from either a Jotunn station key or the prefab's own
        /// name: an unmatched name is used as is, and an empty one means no station.
        /// </summary>
        internal static string StationName(string setting)
        {
            // A null setting becomes empty and surrounding spaces are dropped. The first pair
            // whose key, or non-empty value, equals the text ignoring case supplies the prefab
            // name. For example, a setting that matches a key in different case returns that
            // pair's value. Text that matches nothing is returned trimmed.
            string s = (setting ?? "").Trim();
            foreach (KeyValuePair<string, string> pair in CraftingStations.GetNames())
            {
                if (pair.Key.Equals(s, System.StringComparison.OrdinalIgnoreCase)
                    || (pair.Value.Length > 0 && pair.Value.Equals(s, System.StringComparison.OrdinalIgnoreCase)))
                {
                    return pair.Value;
                }
            }
            return s;
        }

        /// <summary>
        /// The hidden parent that keeps the cloned prefabs from spawning or syncing anything.
        /// </summary>
        internal static Transform Holder()
        {
            // Unity's null comparison is also true for a destroyed object, so a destroyed holder
            // would be rebuilt here.
            if (s_holder == null)
            {
                GameObject holder = new GameObject("YabbaDabbaDoo_Prefabs");
                // The holder is deactivated before anything is parented to it, so cloned prefabs
                // stay inactive in the hierarchy and their components do not start.
                holder.SetActive(false);
                Object.DontDestroyOnLoad(holder);
                s_holder = holder.transform;
            }
            return s_holder;
        }

        /// <summary>
        /// Returns false, after logging an error, when the frame, either wheel or enough chairs are
        /// missing. By the chair check the clone has already lost its mesh colliders and gained
        /// boxes and axles. All measuring happens first, in root space, so the later reparenting
        /// does not disturb it.
        /// </summary>
        private static bool Prepare(GameObject car, Model model)
        {
            Transform root = car.transform;
            Transform frame = Part(root, model.Frame);
            Transform wheelFront = Part(root, model.WheelFront);
            Transform wheelBack = Part(root, model.WheelBack);
            if (frame == null || wheelFront == null || wheelBack == null)
            {
                Logger.LogError("[YabbaDabbaDoo] " + model.PrefabName + " needs children named " + model.Frame + ", " + model.WheelFront + " and " + model.WheelBack + ".");
                return false;
            }

            // Measured once, before any part is moved. These bounds are reused for colliders,
            // wheel radius, the body box and the light positions.
            Bounds frameLocal = LocalBounds(root, frame);
            Bounds frontLocal = LocalBounds(root, wheelFront);
            Bounds backLocal = LocalBounds(root, wheelBack);

            // The imported mesh colliders go; simple boxes and capsules replace them.
            foreach (MeshCollider collider in car.GetComponentsInChildren<MeshCollider>(true))
            {
                Object.DestroyImmediate(collider);
            }
            // Only direct children of the root whose names start with "meshcollider" are removed.
            // ToList copies them first, so destroying them does not disturb the enumeration.
            foreach (Transform leftover in root.Cast<Transform>().Where(t => t.name.StartsWith("meshcollider")).ToList())
            {
                Object.DestroyImmediate(leftover.gameObject);
            }

            // The vehicle layer, or the piece layer where there is none.
            int layer = LayerMask.NameToLayer("vehicle");
            // NameToLayer returns -1 when a layer name does not exist.
            if (layer < 0)
            {
                layer = LayerMask.NameToLayer("piece");
            }

            // The hull: an invisible collider-only box along the bottom of the frame.
            AddBox(root, "hull", new Vector3(frameLocal.center.x, frameLocal.min.y + 0.25f, frameLocal.center.z), new Vector3(frameLocal.size.x, 0.5f, frameLocal.size.z), layer);

            // A capsule lying on its side stands in for each wheel.
            AddRoller(root, "roller_front", frontLocal, layer);
            AddRoller(root, "roller_back", backLocal, layer);

            // The chest, its lid and its hinge are boxed together, on the container where
            // there is one.
            Transform chest = Part(root, "car_chest");
            // With no chest this default is never read, because every later use checks for the
            // chest first.
            Bounds chestLocal = chest != null ? LocalBounds(root, chest) : default(Bounds);
            if (chest != null)
            {
                foreach (string extra in new[] { "car_chest_lid_closed", "car_chest_lockhinge" })
                {
                    Transform part = Part(root, extra);
                    if (part != null)
                    {
                        // The box grows to take in the lid and hinge when they exist, so one
                        // collider covers the whole chest.
                        chestLocal.Encapsulate(LocalBounds(root, part));
                    }
                }
                Container cont = car.GetComponentInChildren<Container>(true);
                // A collider is added only when the container has none of its own. A container
                // that already has a collider gets nothing, and only a model with no container
                // gets a separate box on the root.
                if (cont != null && cont.GetComponent<Collider>() == null)
                {
                    Transform cs = cont.transform;
                    cs.gameObject.layer = layer;
                    BoxCollider cbox = cs.gameObject.AddComponent<BoxCollider>();
                    // The root-space box goes through world space into the container's local
                    // space, so it lands correctly whatever transform the container has. For
                    // example, an x scale of -1 gives a negative size.x, which the next step makes
                    // positive.
                    cbox.center = cs.InverseTransformPoint(root.TransformPoint(chestLocal.center));
                    cbox.size = cs.InverseTransformVector(root.TransformVector(chestLocal.size));
                    // A mirrored parent gives a negative size.
                    cbox.size = new Vector3(System.Math.Abs(cbox.size.x), System.Math.Abs(cbox.size.y), System.Math.Abs(cbox.size.z));
                }
                else if (cont == null)
                {
                    AddBox(root, "chest_box", chestLocal.center, chestLocal.size, layer);
                }
            }

            // Each wheel turns under an axle pivot at its centre.
            Transform axleFront = MakeAxle(root, root, "axle_front", wheelFront, frontLocal.center);
            Transform axleBack = MakeAxle(root, root, "axle_back", wheelBack, backLocal.center);

            Chair[] chairs = car.GetComponentsInChildren<Chair>(true);
            // Extra chairs are allowed; fewer than Seats fails the whole car.
            if (chairs.Length < model.Seats)
            {
                Logger.LogError("[YabbaDabbaDoo] " + model.PrefabName + " needs " + (model.Seats > 1 ? model.Seats + " seats" : "a seat") + " (SitPoints with a Chair).");
                return false;
            }

            Transform steeringImported = Part(root, model.Steering);
            // The root-space x of the steering wheel's centre, or 0 without a steering wheel, in
            // which case the chair nearest the root's x = 0 becomes the driver.
            float steeringX = steeringImported != null ? LocalBounds(root, steeringImported).center.x : 0f;

            Vector3 steeringAxis = Vector3.up;
            float steeringRim = 0.25f;
            // Without a steering wheel, the defaults of Vector3.up and 0.25 stay, but they are
            // never assigned because steering is null.
            Transform steering = steeringImported != null ? MakeSteeringPivot(root, steeringImported, out steeringAxis, out steeringRim) : null;

            // The seat nearest the steering wheel is the driver's.
            Chair driverChair = chairs.OrderBy(c => Mathf.Abs(root.InverseTransformPoint(c.transform.position).x - steeringX)).First();
            // The passenger is the first chair that is not the driver's; any further chairs get no
            // seat.
            Chair passengerChair = model.Seats > 1 ? chairs.First(c => c != driverChair) : null;
            // A chair's attach point is used when set, otherwise the chair's own transform.
            Transform driverSeat = driverChair.m_attachPoint != null ? driverChair.m_attachPoint : driverChair.transform;
            Transform passengerSeat = passengerChair == null ? null : (passengerChair.m_attachPoint != null ? passengerChair.m_attachPoint : passengerChair.transform);
            // The GameObjects are kept because the Chair components are destroyed next, and the
            // CarSeat components are added to these same objects at the end.
            GameObject driverChairGo = driverChair.gameObject;
            GameObject passengerChairGo = passengerChair != null ? passengerChair.gameObject : null;

            // The model's chairs are replaced by car seats below.
            foreach (Chair chair in chairs)
            {
                // Destroyed at once, so no Chair remains on the prefab alongside the CarSeat added
                // later.
                Object.DestroyImmediate(chair);
            }

            // A non-kinematic, gravity-driven body whose mass is FlintstoneCar.Mass, interpolated
            // between physics steps.
            Rigidbody rigidbody = car.AddComponent<Rigidbody>();
            rigidbody.mass = FlintstoneCar.Mass;
            rigidbody.useGravity = true;
            rigidbody.isKinematic = false;
            rigidbody.collisionDetectionMode = CollisionDetectionMode.Discrete;
            rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
            // Position, rotation and body velocity are synced.
            ZSyncTransform sync = car.AddComponent<ZSyncTransform>();
            sync.m_syncPosition = true;
            sync.m_syncRotation = true;
            sync.m_syncBodyVelocity = true;

            // A moving piece needs no support and takes no wear from lacking it.
            WearNTear wear = car.GetComponent<WearNTear>();
            if (wear != null)
            {
                wear.m_supports = false;
                wear.m_staticPosition = false;
                wear.m_noSupportWear = false;
                wear.m_noRoofWear = false;
            }
            Piece carPiece = car.GetComponent<Piece>();
            if (carPiece != null)
            {
                carPiece.m_canBeRemoved = true;
                carPiece.m_noInWater = true;
                carPiece.m_waterPiece = false;
            }

            FlintstoneCar script = car.AddComponent<FlintstoneCar>();
            // Index 0 is always the driver and index 1 the passenger; AddSeat below is given the
            // same indices.
            script.m_seats = passengerSeat != null ? new[] { driverSeat, passengerSeat } : new[] { driverSeat };
            script.m_single = model.Single;
            script.m_frontAxle = axleFront;
            script.m_backAxle = axleBack;
            // The average of the y and z half-extents of both wheels. For example, front halves of
            // 0.4 and 0.4 and back halves of 0.5 and 0.5 give (0.4 + 0.4 + 0.5 + 0.5) × 0.25 =
            // 0.45.
            script.m_wheelRadius = (frontLocal.extents.y + frontLocal.extents.z + backLocal.extents.y + backLocal.extents.z) * 0.25f;
            // 80% of the narrower wheel's half-width along x. For example, half-widths of 0.6 and
            // 0.5 give 0.5 × 0.8 = 0.4.
            script.m_halfTrack = Mathf.Min(frontLocal.extents.x, backLocal.extents.x) * 0.8f;
            // A root-space box around the frame, both wheels and, when there is one, the chest.
            Bounds body = frameLocal;
            body.Encapsulate(frontLocal);
            body.Encapsulate(backLocal);
            if (chest != null)
            {
                body.Encapsulate(chestLocal);
            }
            script.m_bodyMin = body.min;
            script.m_bodyMax = body.max;
            if (steering != null)
            {
                script.m_steeringWheel = steering;
                script.m_steeringAxis = steeringAxis;
                script.m_steeringRim = steeringRim;
            }

            // The light objects are added before the layer pass, but their lenses have had their
            // colliders removed, so the pass does not touch them.
            AddLights(root, script, frameLocal, model);

            // Solid colliders left on the default layer move to the car's layer.
            foreach (Collider c in car.GetComponentsInChildren<Collider>(true))
            {
                if (c.isTrigger)
                {
                    continue;
                }
                if (c.gameObject.layer == 0)
                {
                    c.gameObject.layer = layer;
                }
            }

            AddSeat(driverChairGo, script, 0);
            if (passengerChairGo != null)
            {
                AddSeat(passengerChairGo, script, 1);
            }

            return true;
        }

        /// <summary>
        /// Links a former chair object to the car. The seat index selects the matching entry in
        /// m_seats.
        /// </summary>
        internal static void AddSeat(GameObject go, FlintstoneCar car, int seat)
        {
            CarSeat cs = go.AddComponent<CarSeat>();
            cs.m_car = car;
            cs.m_seat = seat;
        }


        /// <summary>
        /// The lights from the model's own *_lights children, each with an "enabled" child
        /// that is switched on while the lights are on. Returns false when the model has
        /// neither, so placeholder lamps are built instead.
        /// </summary>
        internal static bool AddModelLights(Transform root, FlintstoneCar car, string frontName = "front_lights", string rearName = "rear_lights")
        {
            Transform front = Part(root, frontName);
            Transform rear = Part(root, rearName);
            Transform headLenses = front != null ? front.Find("enabled") : null;
            Transform tailLenses = rear != null ? rear.Find("enabled") : null;
            // Both lamp groups need an "enabled" child. Otherwise nothing is assigned and the
            // caller builds its own lamps.
            if (headLenses == null || tailLenses == null)
            {
                return false;
            }
            // Both switches start off, so the lights are dark until the car turns them on.
            headLenses.gameObject.SetActive(false);
            tailLenses.gameObject.SetActive(false);
            car.m_headSwitch = headLenses.gameObject;
            car.m_tailSwitch = tailLenses.gameObject;
            // The headlamps get an empty Light array. The taillamps get every Light under their
            // enabled child, inactive ones included.
            car.m_headLights = new Light[0];
            car.m_tailLights = tailLenses.GetComponentsInChildren<Light>(true);
            // Only renderers on the lamp objects themselves are taken, not those on their
            // children.
            car.m_headLenses = front.GetComponents<Renderer>();
            car.m_tailLenses = rear.GetComponents<Renderer>();
            car.m_headGlow = Emission(car.m_headLenses, new Color(2f, 1.76f, 1.41f));
            car.m_tailGlow = Emission(car.m_tailLenses, new Color(1.96f, 0.6f, 0.66f));
            return true;
        }

        /// <summary>
        /// The lens's own emission colour, so the glow keeps the model's look; without an
        /// enabled emission the given colour is used.
        /// </summary>
        private static Color Emission(Renderer[] lanterns, Color otherwise)
        {
            // The first renderer whose shared material has emission enabled decides the colour. An
            // empty array, or one with no such material, returns the fallback.
            foreach (Renderer r in lanterns)
            {
                // The SHARED material: touching .material on a live renderer instances it.
                Material m = r.sharedMaterial;
                if (m != null && m.HasProperty("_EmissionColor") && m.IsKeywordEnabled("_EMISSION"))
                {
                    return m.GetColor("_EmissionColor");
                }
            }
            return otherwise;
        }

        private static void AddLights(Transform root, FlintstoneCar car, Bounds frame, Model model)
        {
            // The model's own lamp-group names are passed. On success, none of the placeholder
            // lamps below are built.
            if (AddModelLights(root, car, model.FrontLights, model.RearLights))
            {
                return;
            }

            Transform frontHolders = Part(root, "front_light_holder");
            Transform rearHolders = Part(root, "rear_light_holder");
            Transform dashboard = Part(root, "dashboard");
            // The dashboard's bounds, or the frame's when there is no dashboard. These bounds are
            // used only when there are no front holders.
            Bounds face = dashboard != null ? LocalBounds(root, dashboard) : frame;

            Material headGlass = LensMaterial(new Color(0.95f, 0.92f, 0.8f));
            Material tailGlass = LensMaterial(new Color(0.6f, 0.05f, 0.04f));
            Color glow = new Color(1f, 0.95f, 0.8f);
            Color tailGlow = new Color(1f, 0.1f, 0.05f);

            car.m_headLenses = new Renderer[2];
            car.m_tailLenses = new Renderer[2];
            car.m_headLights = new Light[2];
            car.m_tailLights = new Light[2];
            // Side 0 is left (sign -1, suffix _L) and side 1 is right (sign +1, suffix _R). Every
            // array filled here has exactly these two slots.
            for (int side = 0; side < 2; side++)
            {
                float sideSign = side == 0 ? -1f : 1f;
                string suffix = side == 0 ? "_L" : "_R";

                Vector3 head;
                if (frontHolders != null)
                {
                    Bounds holder = LocalBounds(root, frontHolders);
                    // Example: holder bounds centred at x 0 with an x half-extent of 0.5 place the
                    // lamps at x -0.4 and 0.4, 0.02 ahead of the holder's front face.
                    head = new Vector3(holder.center.x + sideSign * holder.extents.x * 0.8f, holder.center.y, holder.max.z + 0.02f);
                }
                else
                {
                    head = new Vector3(face.center.x + sideSign * face.extents.x * 0.75f, face.max.y - 0.25f, face.max.z + 0.03f);
                }
                car.m_headLenses[side] = Lens(root, PrimitiveType.Sphere, "lens_head" + suffix, head, new Vector3(0.2f, 0.15f, 0.07f), headGlass);
                // Aimed down the nose and slightly down at the ground ahead.
                car.m_headLights[side] = Lamp(root, "headlight" + suffix, head + Vector3.forward * 0.06f, new Vector3(sideSign * 0.04f, -0.12f, 1f), LightType.Spot, range: 34f, angle: 62f, intensity: 2.3f, glow);

                Vector3 taillight;
                if (rearHolders != null)
                {
                    Bounds holder = LocalBounds(root, rearHolders);
                    taillight = new Vector3(holder.center.x + sideSign * holder.extents.x * 0.8f, holder.center.y, holder.min.z - 0.02f);
                }
                else
                {
                    // Without rear holders, the taillamps sit low on the frame's back face, at 80%
                    // of its half-width out from the centre.
                    taillight = new Vector3(frame.center.x + sideSign * frame.extents.x * 0.8f, frame.min.y + 0.15f, frame.min.z - 0.01f);
                }
                car.m_tailLenses[side] = Lens(root, PrimitiveType.Cube, "lens_tail" + suffix, taillight, new Vector3(0.14f, 0.06f, 0.035f), tailGlass);
                // The point light sits 0.06 behind the lens. A point light shines in all
                // directions, so its aim has no effect.
                car.m_tailLights[side] = Lamp(root, "taillight" + suffix, taillight - Vector3.forward * 0.06f, Vector3.back, LightType.Point, range: 3.5f, angle: 0f, intensity: 0.5f, tailGlow);
            }
        }

        private static Renderer Lens(Transform root, PrimitiveType shape, string name, Vector3 at, Vector3 size, Material material)
        {
            GameObject go = GameObject.CreatePrimitive(shape);
            go.name = name;
            // The primitive's collider is removed, so lenses are purely visual and do not collide.
            Object.DestroyImmediate(go.GetComponent<Collider>());
            go.transform.SetParent(root, false);
            go.transform.localPosition = at;
            go.transform.localScale = size;
            Renderer renderer = go.GetComponent<Renderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            return renderer;
        }

        private static Light Lamp(Transform root, string name, Vector3 at, Vector3 aim, LightType type, float range, float angle, float intensity, Color colour)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(root, false);
            // The light shines along +z of its own transform.
            go.transform.localPosition = at;
            go.transform.localRotation = Quaternion.LookRotation(aim);
            Light light = go.AddComponent<Light>();
            light.type = type;
            light.range = range;
            light.spotAngle = angle;
            light.intensity = intensity;
            light.color = colour;
            light.shadows = LightShadows.None;
            // Created disabled, so the car starts with its lights off; shadows are off on every
            // lamp.
            light.enabled = false;
            return light;
        }

        /// <summary>
        /// A plain coloured lens material, copied from the cauldron's chain material (or the
        /// bundle's car material, or Standard) with its textures cleared and emission on.
        /// </summary>
        private static Material LensMaterial(Color colour)
        {
            Material source = null;
            // The first material named cauldron_chain on any of the cauldron's renderers is the
            // preferred template.
            GameObject cauldron = PrefabManager.Cache.GetPrefab<GameObject>("piece_cauldron");
            if (cauldron != null)
            {
                foreach (Renderer renderer in cauldron.GetComponentsInChildren<Renderer>(true))
                {
                    foreach (Material m in renderer.sharedMaterials)
                    {
                        // The source == null test keeps the first match when several renderers
                        // share the name.
                        if (source == null && m != null && m.name == "cauldron_chain")
                        {
                            source = m;
                        }
                    }
                }
            }
            if (source == null)
            {
                source = YabbaDabbaDooMod.ydd.LoadAsset<Material>("flintstone_car");
            }
            // new Material copies the template, so the shared source material is not changed by
            // the edits below.
            Material lens = source != null ? new Material(source) : new Material(Shader.Find("Standard"));
            lens.name = "ydd_lens";
            lens.color = colour;
            // Each texture slot is cleared only where the shader has that property, so a template
            // lacking one is still accepted.
            if (lens.HasProperty("_MainTex"))
            {
                lens.mainTexture = null;
            }
            foreach (string map in new[] { "_BumpMap", "_MetallicGlossMap", "_EmissionMap", "_DetailAlbedoMap", "_DetailNormalMap", "_OcclusionMap" })
            {
                if (lens.HasProperty(map))
                {
                    lens.SetTexture(map, null);
                }
            }
            if (lens.HasProperty("_Glossiness"))
            {
                lens.SetFloat("_Glossiness", 0.7f);
            }
            if (lens.HasProperty("_ValueNoise"))
            {
                lens.SetFloat("_ValueNoise", 0f);
            }
            // The keyword is set whatever the template, so a lens can glow in the given colour.
            lens.EnableKeyword("_EMISSION");
            return lens;
        }

        /// <summary>
        /// A new empty child of <paramref name="parent"/> at the wheel's centre, with the root's
        /// rotation; the wheel is moved under it keeping its world placement.
        /// </summary>
        internal static Transform MakeAxle(Transform root, Transform parent, string name, Transform wheel, Vector3 centre)
        {
            Transform axle = new GameObject(name).transform;
            // The axle is parented without keeping world position, then placed at the wheel centre
            // with the root's rotation, so its axes line up with the car's.
            axle.SetParent(parent, false);
            axle.SetPositionAndRotation(root.TransformPoint(centre), root.rotation);
            // Keeping world placement stops the wheel from jumping while it is moved under the
            // axle.
            wheel.SetParent(axle, true);
            return axle;
        }


        /// <summary>
        /// A pivot for the steering wheel at the centre of its vertices, with the axis the
        /// rim spreads least along and the rim's radius; without a readable mesh, its bounds.
        /// </summary>
        private static Transform MakeSteeringPivot(Transform root, Transform steering, out Vector3 axis, out float rim)
        {
            // A fixed, tilted default axis. It is kept when there is no usable mesh, and it also
            // seeds the search below.
            axis = new Vector3(0f, 0.52f, -0.85f).normalized;
            Bounds sl = LocalBounds(root, steering);
            Vector3 pivotLocal = sl.center;
            // The fallback rim is the smaller of the x extent and the larger of the y and z
            // extents, times 0.9, with 0.1 as the floor. For example, extents of (0.3, 0.2, 0.25)
            // give min(0.3, 0.25) × 0.9 = 0.225.
            rim = Mathf.Max(0.1f, Mathf.Min(sl.extents.x, Mathf.Max(sl.extents.y, sl.extents.z)) * 0.9f);

            Mesh mesh = steering.GetComponent<MeshFilter>()?.sharedMesh;
            // The vertices can only be read from a readable mesh, and fewer than four are not
            // used.
            if (mesh != null && mesh.isReadable && mesh.vertexCount > 3)
            {
                Vector3[] p = mesh.vertices;
                for (int i = 0; i < p.Length; i++)
                {
                    // Vertices go from the mesh's space into the root's space, so the pivot and
                    // axis are in the same space as the root's other bounds.
                    p[i] = root.InverseTransformPoint(steering.TransformPoint(p[i]));
                }
                pivotLocal = Vector3.zero;
                foreach (Vector3 v in p)
                {
                    pivotLocal += v;
                }
                pivotLocal /= p.Length;
                // The direction in which the vertices spread least is the wheel's spin axis,
                // because the rim lies flat around it.
                axis = LeastSpreadDirection(p, pivotLocal, axis);
                float radius = 0f;
                foreach (Vector3 v in p)
                {
                    // The rim radius is the farthest vertex from the pivot, measured in the plane
                    // that is square to the axis.
                    radius = Mathf.Max(radius, Vector3.ProjectOnPlane(v - pivotLocal, axis).magnitude);
                }
                // A radius of 0.05 or less is ignored, and the bounds-based rim stays.
                if (radius > 0.05f)
                {
                    rim = radius * 0.92f;
                }
            }
            // The axis points upward.
            if (axis.y < 0f)
            {
                axis = -axis;
            }
            Transform pivot = new GameObject("steering_pivot").transform;
            pivot.SetParent(root, false);
            pivot.localPosition = pivotLocal;
            // World placement is kept, so the steering wheel stays where it was modelled while it
            // turns about the pivot.
            steering.SetParent(pivot, true);
            return pivot;
        }

        /// <summary>
        /// The direction along which the points spread the least, by power iteration from
        /// <paramref name="guess"/>.
        /// </summary>
        private static Vector3 LeastSpreadDirection(Vector3[] points, Vector3 centre, Vector3 guess)
        {
            // Unnormalised covariance sums of the points about the centre; only their ratios
            // matter below.
            float xx = 0f, xy = 0f, xz = 0f, yy = 0f, yz = 0f, zz = 0f;
            foreach (Vector3 raw in points)
            {
                Vector3 d = raw - centre;
                xx += d.x * d.x;
                xy += d.x * d.y;
                xz += d.x * d.z;
                yy += d.y * d.y;
                yz += d.y * d.z;
                zz += d.z * d.z;
            }
            float trace = xx + yy + zz;
            Vector3 v = guess;
            // Runs a fixed 64 steps with no convergence test.
            for (int i = 0; i < 64; i++)
            {
                // Multiplies by (trace × I − C). Its largest eigenvalue belongs to the
                // covariance's smallest, so repeated steps turn v toward the least-spread
                // direction. Example: points flat in the xz plane give yy = 0. The step then
                // scales y by xx + zz, larger than x's zz or z's xx, so v turns toward the y axis.
                Vector3 next = new Vector3(
                    (trace - xx) * v.x - xy * v.y - xz * v.z,
                    -xy * v.x + (trace - yy) * v.y - yz * v.z,
                    -xz * v.x - yz * v.y + (trace - zz) * v.z);
                // A near-zero step, such as when all points coincide, falls back to the guess.
                if (next.sqrMagnitude < 1e-12f)
                {
                    return guess;
                }
                v = next.normalized;
            }
            return v;
        }

        /// <summary>
        /// A capsule lying along the wheel's axle, as a child of the root.
        /// </summary>
        internal static void AddRoller(Transform root, string name, Bounds roller, int layer)
        {
            // The capsule sits 0.15 above the bottom of the wheel's bounds.
            float radius = Mathf.Max(0.1f, (Mathf.Min(roller.size.y, roller.size.z) - 0.15f) * 0.5f);
            GameObject go = new GameObject(name) { layer = layer };
            go.transform.SetParent(root, false);
            CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
            // Direction 0 lays the capsule along the root's x axis. Its height is never less than
            // its diameter, so it never gets shorter than its end caps.
            capsule.direction = 0;
            capsule.radius = radius;
            capsule.height = Mathf.Max(roller.size.x, radius * 2f);
            capsule.center = new Vector3(roller.center.x, roller.min.y + 0.15f + radius, roller.center.z);
        }

        /// <summary>
        /// An empty child of the root with a single box collider.
        /// </summary>
        internal static GameObject AddBox(Transform root, string name, Vector3 centre, Vector3 size, int layer)
        {
            GameObject go = new GameObject(name) { layer = layer };
            go.transform.SetParent(root, false);
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.center = centre;
            box.size = size;
            return go;
        }

        internal static Transform Part(Transform root, string name)
        {
            // Direct children are checked first, then each child's subtree in turn, depth first.
            // The first match wins, and the root itself is never matched.
            foreach (Transform child in root)
            {
                if (child.name == name)
                {
                    return child;
                }
            }
            foreach (Transform child in root)
            {
                Transform found = Part(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Bounds of a part's own mesh (its local-space box), expressed in the root's space -- correct
        /// whatever transform the modeller left baked into the mesh.
        /// </summary>
        internal static Bounds LocalBounds(Transform root, Transform part)
        {
            Mesh mesh = part.GetComponent<MeshFilter>()?.sharedMesh;
            // A part without a mesh gives a zero-size box at its pivot.
            if (mesh == null)
            {
                return new Bounds(root.InverseTransformPoint(part.position), Vector3.zero);
            }
            Bounds b = mesh.bounds;
            Bounds result = new Bounds(root.InverseTransformPoint(part.TransformPoint(b.center)), Vector3.zero);
            // The bits of i pick the sign on each axis, giving all eight corners. Each corner goes
            // through the part's transform into the root's space, so rotation and scale are
            // included. A rotated part therefore yields a box that can be larger than its mesh.
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                result.Encapsulate(root.InverseTransformPoint(part.TransformPoint(corner)));
            }
            return result;
        }
    }
}
