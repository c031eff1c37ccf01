/*
 * Builds the drivable car piece from a prefab in the asset bundle and registers it as a hammer
 * piece through Jotunn. Register clones the prefab and hands the clone to Prepare, which measures
 * the model's parts and then rebuilds it: mesh colliders give way to a box hull and capsule
 * rollers, the wheels and steering wheel move under new pivots, the Chairs give way to CarSeat
 * components, and a Rigidbody, network sync and a FlintstoneCar component are added and filled
 * with the measured sizes. ApplyCost can later rebuild the piece's requirements and crafting
 * station from the config once ObjectDB exists. Every measurement goes through LocalBounds, which
 * expresses a part's mesh box in the car root's coordinates, and Part, which finds children by
 * exact name.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using CollisionDetectionMode = UnityEngine.CollisionDetectionMode;

namespace YabbaDabbaDoo.Car;

internal static class CarPrefab
{
  /// <summary>
  /// Serves as the bundle asset name, the cloned prefab's name, the key ApplyCost looks the piece
  /// up by, and the base of the piece's localisation tokens.
  /// </summary>
  internal const string PrefabName = "mm_flintstone_car";

  /// <summary>
  /// When the asset is missing or Prepare rejects the model, no piece is added, and ApplyCost then
  /// finds nothing and returns.
  /// </summary>
  internal static void Register()
  {
    GameObject prefab = YabbaDabbaDooMod.ydd.LoadAsset<GameObject>(PrefabName);
    if (prefab == null)
    {
      Jotunn.Logger.LogError($"[YabbaDabbaDoo] {PrefabName} is not in the asset bundle.");

      return;
    }

    GameObject car = PrefabManager.Instance.CreateClonedPrefab(PrefabName, prefab);
    // Prepare works on the clone, so the bundle's own prefab is left as it was.
    if (!Prepare(car))
    {
      return;
    }

    CustomPiece piece = new(car, false, new PieceConfig { Name = "$piece_" + PrefabName, Description = "$piece_" + PrefabName + "_desc", PieceTable = "_HammerPieceTable", CraftingStation = StationName(), Requirements = MainConfig.ParseCost(MainConfig.buildCost.Value) });
    // Runs before chestOpen and chestClose are read, so the chest gets its sound and visual
    // effects.
    PieceAssets.Init();
    // Passing true also finds a chest whose object is inactive in the prefab.
    Container chest = car.GetComponentInChildren<Container>(true);
    if (chest != null)
    {
      chest.m_openEffects = PieceAssets.chestOpen;
      chest.m_closeEffects = PieceAssets.chestClose;
    }

    PieceManager.Instance.AddPiece(piece);
  }

  // Applies the configured cost and crafting station to the registered piece.
  internal static void ApplyCost()
  {
    // Item lookups below need ObjectDB.instance, so nothing changes until it exists and the piece
    // has been registered.
    Piece? piece = PieceManager.Instance.GetPiece(PrefabName)?.Piece;
    if (piece == null || ObjectDB.instance == null)
    {
      return;
    }

    List<Piece.Requirement> requirements = new();
    foreach (RequirementConfig config in MainConfig.ParseCost(MainConfig.buildCost.Value))
    {
      // A cost entry whose name matches no prefab, or a prefab without an ItemDrop, is logged and
      // skipped, and the remaining entries still count.
      GameObject? item = ObjectDB.instance.GetItemPrefab(config.Item);
      ItemDrop? drop = item != null ? item.GetComponent<ItemDrop>() : null;
      if (drop == null)
      {
        Jotunn.Logger.LogWarning($"[YabbaDabbaDoo] Unknown item in the car's cost: {config.Item}");

        continue;
      }

      requirements.Add(new Piece.Requirement { m_resItem = drop, m_amount = config.Amount, m_amountPerLevel = config.AmountPerLevel, m_recover = config.Recover });
    }

    // An empty cost, or one where every entry is unknown, keeps the piece's existing requirements.
    // With two entries of which one is unknown, the piece ends up with the single valid
    // requirement.
    if (requirements.Count > 0)
    {
      piece.m_resources = requirements.ToArray();
    }

    string station = StationName();
    // An empty station name removes any crafting-station requirement.
    if (station.Length == 0)
    {
      piece.m_craftingStation = null;

      return;
    }

    // An unknown station keeps the piece's previous station, which the warning names.
    CraftingStation? prefab = PrefabManager.Instance.GetPrefab(station)?.GetComponent<CraftingStation>();
    if (prefab == null)
    {
      Jotunn.Logger.LogWarning($"[YabbaDabbaDoo] Unknown crafting station for the car: {MainConfig.craftingStation.Value} (it keeps {(piece.m_craftingStation != null ? piece.m_craftingStation.name : "none")}).");

      return;
    }

    piece.m_craftingStation = prefab;
  }

  // A custom station defined in the config is not one of Jotunn's, so its prefab name is the value itself.
  private static string StationName()
  {
    // A null setting is treated as empty, and surrounding spaces are dropped. A match on either
    // the key or the prefab name, ignoring case, returns the prefab name. An entry with an empty
    // prefab name can only match by key, and then it yields the empty string, meaning no station.
    string wanted = (MainConfig.craftingStation.Value ?? "").Trim();
    foreach (KeyValuePair<string, string> entry in CraftingStations.GetNames())
    {
      if (entry.Key.Equals(wanted, System.StringComparison.OrdinalIgnoreCase) || (entry.Value.Length > 0 && entry.Value.Equals(wanted, System.StringComparison.OrdinalIgnoreCase)))
      {
        return entry.Value;
      }
    }

    return wanted;
  }

  /// <summary>
  /// Bounds are measured first because later steps re-parent the wheels and the steering wheel.
  /// Returning false stops registration after the clone has already been partly changed.
  /// </summary>
  private static bool Prepare(GameObject car)
  {
    Transform root = car.transform;
    Transform frame = Part(root, "car_frame");
    Transform front = Part(root, "wheel_front");
    Transform back = Part(root, "wheel_back");
    if (frame == null || front == null || back == null)
    {
      Jotunn.Logger.LogError($"[YabbaDabbaDoo] {PrefabName} needs children named car_frame, wheel_front and wheel_back.");

      return false;
    }

    Bounds body = LocalBounds(root, frame);
    Bounds frontRoller = LocalBounds(root, front);
    Bounds backRoller = LocalBounds(root, back);

    foreach (MeshCollider mesh in car.GetComponentsInChildren<MeshCollider>(true))
    {
      Object.DestroyImmediate(mesh);
    }

    // Only the root's direct children are checked. ToList copies them first, so destroying objects
    // does not disturb the loop over the root's children.
    foreach (Transform stray in root.Cast<Transform>().Where((Transform t) => t.name.StartsWith("meshcollider")).ToList())
    {
      Object.DestroyImmediate(stray.gameObject);
    }

    // Falls back to the "piece" layer when there is no "vehicle" layer.
    int layer = LayerMask.NameToLayer("vehicle");
    if (layer < 0)
    {
      layer = LayerMask.NameToLayer("piece");
    }

    // The hull is a slab 0.5 high spanning the frame's width and length. Its centre at min.y +
    // 0.25 puts its bottom at the frame's lowest point.
    AddBox(root, "hull", new Vector3(body.center.x, body.min.y + 0.25f, body.center.z), new Vector3(body.size.x, 0.5f, body.size.z), layer);
    AddRoller(root, "roller_front", frontRoller, layer);
    AddRoller(root, "roller_back", backRoller, layer);

    // The chest's bounds take in its lid and its lock hinge as well.
    Transform chest = Part(root, "car_chest");
    // When there is no chest, the default box is never read, because every later use checks chest
    // first.
    Bounds chestBody = chest != null ? LocalBounds(root, chest) : default;
    if (chest != null)
    {
      foreach (string detail in new[] { "car_chest_lid_closed", "car_chest_lockhinge" })
      {
        Transform? part = Part(root, detail);
        if (part != null)
        {
          chestBody.Encapsulate(LocalBounds(root, part));
        }
      }

      Container? found = car.GetComponentInChildren<Container>(true);
      // A collider that already exists on the Container is left alone. Otherwise the box is built
      // on the Container's own object, with root-space centre and size converted into that
      // object's space. Abs undoes any sign flips that rotation or mirroring cause in the
      // converted size.
      if (found != null && found.GetComponent<Collider>() == null)
      {
        Transform stowage = found.transform;
        stowage.gameObject.layer = layer;
        BoxCollider box = stowage.gameObject.AddComponent<BoxCollider>();
        box.center = stowage.InverseTransformPoint(root.TransformPoint(chestBody.center));
        box.size = stowage.InverseTransformVector(root.TransformVector(chestBody.size));
        box.size = new Vector3(Mathf.Abs(box.size.x), Mathf.Abs(box.size.y), Mathf.Abs(box.size.z));
      }
      else if (found == null)
      {
        AddBox(root, "chest_box", chestBody.center, chestBody.size, layer);
      }
    }

    // Each axle sits at its roller's centre, so turning the axle spins the wheel about its middle.
    Transform frontAxle = MakeAxle(root, "axle_front", front, frontRoller.center);
    Transform backAxle = MakeAxle(root, "axle_back", back, backRoller.center);

    Chair[] chairs = car.GetComponentsInChildren<Chair>(true);
    if (chairs.Length < 2)
    {
      Jotunn.Logger.LogError($"[YabbaDabbaDoo] {PrefabName} needs two seats (SitPoints with a Chair).");

      return false;
    }

    // The model's own steering wheel is what the player turns, on its own pivot.
    Transform? wheel = Part(root, "steering_wheel");
    float steeringX = wheel != null ? LocalBounds(root, wheel).center.x : 0f;
    Vector3 axis = Vector3.up;
    float rim = 0.25f;
    Transform? pivot = wheel != null ? MakeSteeringPivot(root, wheel, out axis, out rim) : null;

    // The driver's seat is the Chair whose local x lies closest to the steering wheel's x, which
    // is 0 without a wheel. For example, with the wheel at x -0.4 and Chairs at -0.45 and 0.45,
    // the distances are 0.05 and 0.85, so the first Chair drives. With more than two Chairs, only
    // the first other one becomes the second seat.
    Chair driverChair = chairs.OrderBy((Chair c) => Mathf.Abs(root.InverseTransformPoint(c.transform.position).x - steeringX)).First();
    Chair carChair = chairs.First((Chair c) => c != driverChair);
    Transform driverSeat = driverChair.m_attachPoint != null ? driverChair.m_attachPoint : driverChair.transform;
    Transform carSeat = carChair.m_attachPoint != null ? carChair.m_attachPoint : carChair.transform;
    GameObject driverObject = driverChair.gameObject;
    GameObject carObject = carChair.gameObject;
    // Every Chair is removed, including any extras. CarSeat is added to the first two Chair
    // objects at the end of this method.
    foreach (Chair chair in chairs)
    {
      Object.DestroyImmediate(chair);
    }

    Rigidbody rigidbody = car.AddComponent<Rigidbody>();
    rigidbody.mass = FlintstoneCar.Mass;
    rigidbody.useGravity = true;
    rigidbody.isKinematic = false;
    rigidbody.collisionDetectionMode = CollisionDetectionMode.Discrete;
    rigidbody.interpolation = RigidbodyInterpolation.Interpolate;

    ZSyncTransform sync = car.AddComponent<ZSyncTransform>();
    sync.m_syncPosition = sync.m_syncRotation = sync.m_syncBodyVelocity = true;

    // These flags turn off structural support and the wear from lacking support or a roof, which
    // would otherwise apply to a static building piece.
    WearNTear? wear = car.GetComponent<WearNTear>();
    if (wear != null)
    {
      wear.m_supports = false;
      wear.m_staticPosition = false;
      wear.m_noSupportWear = false;
      wear.m_noRoofWear = false;
    }

    Piece? piece = car.GetComponent<Piece>();
    if (piece != null)
    {
      piece.m_canBeRemoved = true;
      piece.m_noInWater = true;
      piece.m_waterPiece = false;
    }

    FlintstoneCar driving = car.AddComponent<FlintstoneCar>();
    driving.m_seats = new[] { driverSeat, carSeat };
    driving.m_frontAxle = frontAxle;
    driving.m_backAxle = backAxle;
    // The radius averages the y and z half-sizes of both rollers. For example, front 0.4 and 0.4
    // with back 0.5 and 0.5 give (0.4+0.4+0.5+0.5)×0.25 = 0.45. The half track is 0.8 of the
    // narrower roller's half width: half widths of 0.9 and 1.0 give 0.72.
    driving.m_wheelRadius = (frontRoller.extents.y + frontRoller.extents.z + backRoller.extents.y + backRoller.extents.z) * 0.25f;
    driving.m_halfTrack = Mathf.Min(frontRoller.extents.x, backRoller.extents.x) * 0.8f;
    // Bounds is a struct, so widening this copy leaves body at the frame alone, and AddLights
    // still receives just the frame.
    Bounds frameBody = body;
    frameBody.Encapsulate(frontRoller);
    frameBody.Encapsulate(backRoller);
    if (chest != null)
    {
      frameBody.Encapsulate(chestBody);
    }

    driving.m_bodyMin = frameBody.min;
    driving.m_bodyMax = frameBody.max;

    // Without a steering wheel in the model, FlintstoneCar keeps its own defaults for these
    // fields.
    if (pivot != null)
    {
      driving.m_steeringWheel = pivot;
      driving.m_steeringAxis = axis;
      driving.m_steeringRim = rim;
    }

    AddLights(root, driving, body);

    // Solid colliders still on the default layer take the car's layer.
    foreach (Collider collider in car.GetComponentsInChildren<Collider>(true))
    {
      if (!collider.isTrigger && collider.gameObject.layer == 0)
      {
        collider.gameObject.layer = layer;
      }
    }

    // The seat indices match the order of m_seats: 0 for the driver and 1 for the passenger.
    AddSeat(driverObject, driving, 0);
    AddSeat(carObject, driving, 1);

    return true;
  }

  private static void AddSeat(GameObject go, FlintstoneCar car, int seat)
  {
    CarSeat seatComponent = go.AddComponent<CarSeat>();
    seatComponent.m_car = car;
    seatComponent.m_seat = seat;
  }

  // The model may carry its own lights: an "enabled" child under front_lights and under rear_lights, which is switched
  // on and off. Returns false when the model has none.
  private static bool AddModelLights(Transform root, FlintstoneCar car)
  {
    // Both "enabled" children must exist, or the fallback lamps are built instead. The lens
    // renderers are taken from the front_lights and rear_lights objects themselves, not from their
    // children. Lights are gathered only under the rear switch, and the head light array is left
    // empty.
    Transform? frontLights = Part(root, "front_lights");
    Transform? rearLights = Part(root, "rear_lights");
    Transform? frontSwitch = frontLights != null ? frontLights.Find("enabled") : null;
    Transform? rearSwitch = rearLights != null ? rearLights.Find("enabled") : null;
    if (frontSwitch == null || rearSwitch == null)
    {
      return false;
    }

    frontSwitch.gameObject.SetActive(false);
    rearSwitch.gameObject.SetActive(false);
    car.m_headSwitch = frontSwitch.gameObject;
    car.m_tailSwitch = rearSwitch.gameObject;

    car.m_headLights = new Light[0];
    car.m_tailLights = rearSwitch.GetComponentsInChildren<Light>(true);

    car.m_headLenses = frontLights.GetComponents<Renderer>();
    car.m_tailLenses = rearLights.GetComponents<Renderer>();
    car.m_headGlow = Emission(car.m_headLenses, new Color(2f, 1.76f, 1.41f));
    car.m_tailGlow = Emission(car.m_tailLenses, new Color(1.96f, 0.6f, 0.66f));

    return true;
  }

  // The emission colour of the first lantern whose material glows, or the given colour otherwise.
  private static Color Emission(Renderer[] lanterns, Color otherwise)
  {
    // A material counts only when it has the property and the _EMISSION keyword is on. An empty
    // array returns the given colour.
    foreach (Renderer lantern in lanterns)
    {
      Material material = lantern.sharedMaterial;
      if (material != null && material.HasProperty("_EmissionColor") && material.IsKeywordEnabled("_EMISSION"))
      {
        return material.GetColor("_EmissionColor");
      }
    }

    return otherwise;
  }

  private static void AddLights(Transform root, FlintstoneCar car, Bounds frame)
  {
    if (AddModelLights(root, car))
    {
      return;
    }

    // The fallback builds one lens and one lamp on each side at each end, from holder bounds where
    // the holders exist.
    Transform? frontHolder = Part(root, "front_light_holder");
    Transform? backHolder = Part(root, "rear_light_holder");
    Transform? dashboard = Part(root, "dashboard");
    // Without a dashboard, the frame's bounds stand in for it.
    Bounds panel = dashboard != null ? LocalBounds(root, dashboard) : frame;

    Material headLens = LensMaterial(new Color(0.95f, 0.92f, 0.8f));
    Material tailLens = LensMaterial(new Color(0.6f, 0.05f, 0.04f));
    Color headColour = new(1f, 0.95f, 0.8f);
    Color tailColour = new(1f, 0.1f, 0.05f);

    car.m_headLenses = new Renderer[2];
    car.m_tailLenses = new Renderer[2];
    car.m_headLights = new Light[2];
    car.m_tailLights = new Light[2];
    // Side 0 is the left, with sign -1. For example, a holder centred at x 0 with a half width of
    // 0.5 puts the lenses at x -0.4 and 0.4, just beyond its front face at max z, which assumes +z
    // is forwards.
    for (int side = 0; side < 2; side++)
    {
      float sign = side == 0 ? -1f : 1f;
      string sd = side == 0 ? "_L" : "_R";

      // Head lenses sit on the front holder, on the car's left and right, facing forwards. As a fallback they are
      // let into the face of the dashboard.
      Vector3 headLenseAt;
      if (frontHolder != null)
      {
        Bounds holder = LocalBounds(root, frontHolder);
        headLenseAt = new(holder.center.x + sign * holder.extents.x * 0.8f, holder.center.y, holder.max.z + 0.02f);
      }
      else
      {
        headLenseAt = new(panel.center.x + sign * panel.extents.x * 0.75f, panel.max.y - 0.25f, panel.max.z + 0.03f);
      }

      car.m_headLenses[side] = Lens(root, PrimitiveType.Cube, "lens_head" + sd, headLenseAt, new Vector3(0.2f, 0.15f, 0.07f), headLens);
      // The spot lamp sits 0.06 ahead of the lens. It aims forwards, tilted down by 0.12 and out
      // towards its own side by 0.04.
      car.m_headLights[side] = Lamp(root, "headlight" + sd, headLenseAt + Vector3.forward * 0.06f, new Vector3(sign * 0.04f, -0.12f, 1f), LightType.Spot, 34f, 62f, 2.3f, headColour);

      // Tail lenses stand on the rear holder, on the left and right, facing back.
      Vector3 tailLenseAt;
      if (backHolder != null)
      {
        Bounds holder = LocalBounds(root, backHolder);
        tailLenseAt = new(holder.center.x + sign * holder.extents.x * 0.8f, holder.center.y, holder.min.z - 0.02f);
      }
      else
      {
        tailLenseAt = new(frame.center.x + sign * frame.extents.x * 0.8f, frame.min.y + 0.15f, frame.min.z - 0.01f);
      }

      car.m_tailLenses[side] = Lens(root, PrimitiveType.Sphere, "lens_tail" + sd, tailLenseAt, new Vector3(0.14f, 0.06f, 0.035f), tailLens);
      // A point lamp 0.06 behind the lens. Unity ignores the spot angle for point lights, so the 0
      // has no effect.
      car.m_tailLights[side] = Lamp(root, "taillight" + sd, tailLenseAt - Vector3.forward * 0.06f, Vector3.back, LightType.Point, 3.5f, 0f, 0.5f, tailColour);
    }
  }

  /// <summary>
  /// Removing the primitive's collider keeps the lens from taking part in physics. Shadow casting
  /// is off.
  /// </summary>
  private static Renderer Lens(Transform root, PrimitiveType shape, string name, Vector3 at, Vector3 size, Material material)
  {
    GameObject go = GameObject.CreatePrimitive(shape);
    go.name = name;
    Object.DestroyImmediate(go.GetComponent<Collider>());
    go.transform.SetParent(root, false);
    go.transform.localPosition = at;
    go.transform.localScale = size;
    Renderer renderer = go.GetComponent<Renderer>();
    renderer.sharedMaterial = material;
    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

    return renderer;
  }

  /// <summary>
  /// aim is a direction in the root's space, because it sets the local rotation. The light is
  /// created switched off.
  /// </summary>
  private static Light Lamp(Transform root, string name, Vector3 at, Vector3 aim, LightType type, float range, float angle, float intensity, Color colour)
  {
    GameObject go = new(name);
    go.transform.SetParent(root, false);
    go.transform.localPosition = at;
    go.transform.localRotation = Quaternion.LookRotation(aim);
    Light light = go.AddComponent<Light>();
    light.type = type;
    light.range = range;
    light.spotAngle = angle;
    light.intensity = intensity;
    light.color = colour;
    light.shadows = LightShadows.None;
    light.enabled = false;

    return light;
  }

  // A copy of the cauldron's chain material, or else of the car's own, with its textures removed and set to glow in
  // the given colour.
  private static Material LensMaterial(Color colour)
  {
    Material? source = null;
    GameObject? cauldron = PrefabManager.Cache.GetPrefab<GameObject>("piece_cauldron");
    if (cauldron != null)
    {
      foreach (Renderer renderer in cauldron.GetComponentsInChildren<Renderer>(true))
      {
        foreach (Material material in renderer.sharedMaterials)
        {
          if (source == null && material != null && material.name == "cauldron_chain")
          {
            source = material;
          }
        }
      }
    }

    source ??= YabbaDabbaDooMod.ydd.LoadAsset<Material>("flintstone_car");
    Material lens = source != null ? new Material(source) : new Material(Shader.Find("Standard"));
    lens.name = "ydd_lens";
    lens.color = colour;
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
    lens.EnableKeyword("_EMISSION");

    return lens;
  }

  // Re-parent a wheel under its own axle object, at the axle's position, keeping its world pose.
  private static Transform MakeAxle(Transform root, string name, Transform wheel, Vector3 centre)
  {
    Transform axle = new GameObject(name).transform;
    axle.SetParent(root, false);
    axle.localPosition = centre;
    wheel.SetParent(axle, true);

    return axle;
  }

  // Puts the model's own steering wheel on a pivot of its own, in the model's coordinates, and finds the axis it turns
  // about and the radius of its rim. Falls back to the bounds for a mesh that is not readable. Returns the pivot.
  private static Transform MakeSteeringPivot(Transform root, Transform steering, out Vector3 axis, out float rim)
  {
    axis = new Vector3(0f, 0.52f, -0.85f).normalized;
    Bounds extent = LocalBounds(root, steering);
    Vector3 centre = extent.center;
    rim = Mathf.Max(0.1f, Mathf.Min(extent.extents.x, Mathf.Max(extent.extents.y, extent.extents.z)) * 0.9f);
    Mesh? mesh = steering.GetComponent<MeshFilter>()?.sharedMesh;
    // Vertices can only be read from a readable mesh. Because the centre is the mean of the
    // vertices, areas with more vertices pull it their way.
    if (mesh != null && mesh.isReadable && mesh.vertexCount > 3)
    {
      // Where every vertex is, in the model's coordinates, before the wheel is re-parented.
      Vector3[] points = mesh.vertices;
      for (int i = 0; i < points.Length; i++)
      {
        points[i] = root.InverseTransformPoint(steering.TransformPoint(points[i]));
      }

      // The pivot is the middle of those, not of the bounds box.
      centre = Vector3.zero;
      foreach (Vector3 point in points)
      {
        centre += point;
      }
      centre /= points.Length;

      // The axis it turns about is the direction the points spread out the least.
      axis = LeastSpreadDirection(points, centre, axis);

      // The rim is the farthest any point stands off that axis.
      float reach = 0f;
      foreach (Vector3 point in points)
      {
        reach = Mathf.Max(reach, Vector3.ProjectOnPlane(point - centre, axis).magnitude);
      }
      // A reach of 0.05 or less keeps the bounds-based rim.
      if (reach > 0.05f)
      {
        rim = reach * 0.92f;
      }
    }

    // An axis and its negation describe the same turning line, so it is made to point upwards,
    // which keeps the sign of the steering consistent.
    if (axis.y < 0f)
    {
      axis = -axis;
    }

    Transform pivot = new GameObject("steering_pivot").transform;
    pivot.SetParent(root, false);
    pivot.localPosition = centre;
    steering.SetParent(pivot, true);

    return pivot;
  }

  // The direction a set of points spread out the least in - the weakest axis of their spread, found by power
  // iteration. When the iteration collapses to nothing, the guess is returned instead.
  private static Vector3 LeastSpreadDirection(Vector3[] points, Vector3 centre, Vector3 guess)
  {
    float xx = 0f;
    float xy = 0f;
    float xz = 0f;
    float yy = 0f;
    float yz = 0f;
    float zz = 0f;
    foreach (Vector3 point in points)
    {
      Vector3 d = point - centre;
      xx += d.x * d.x;
      xy += d.x * d.y;
      xz += d.x * d.z;
      yy += d.y * d.y;
      yz += d.y * d.z;
      zz += d.z * d.z;
    }

    float trace = xx + yy + zz;
    Vector3 direction = guess;
    // For a flat wheel lying in the xz plane, with xx = zz = t/2 and yy = 0, each sweep scales y
    // by t and x and z by t/2. Starting from the default axis, y soon dominates. The loop always
    // runs 64 sweeps with no early stop.
    for (int sweep = 0; sweep < 64; sweep++)
    {
      // The matrix is shifted by its own size, so the direction found is the one with the least spread.
      Vector3 next = new((trace - xx) * direction.x - xy * direction.y - xz * direction.z, -xy * direction.x + (trace - yy) * direction.y - yz * direction.z, -xz * direction.x - yz * direction.y + (trace - zz) * direction.z);
      // This happens, for instance, when every point sits at the centre and trace is 0.
      if (next.sqrMagnitude < 1e-12f)
      {
        return guess;
      }
      direction = next.normalized;
    }

    return direction;
  }

  private static void AddRoller(Transform root, string name, Bounds roller, int layer)
  {
    // A little smaller than the mesh, resting on its bottom.
    float radius = Mathf.Max(0.1f, (Mathf.Min(roller.size.y, roller.size.z) - 0.15f) * 0.5f);
    GameObject go = new(name) { layer = layer };
    go.transform.SetParent(root, false);
    CapsuleCollider tube = go.AddComponent<CapsuleCollider>();
    // Direction 0 lays the capsule along the x axis, across the car.
    tube.direction = 0;
    tube.radius = radius;
    // Keeping the height at least the diameter keeps the capsule from being shorter than its own
    // end caps.
    tube.height = Mathf.Max(roller.size.x, radius * 2f);
    // The centre at min.y + 0.15 + radius puts the capsule's lowest point 0.15 above the mesh's
    // lowest point.
    tube.center = new Vector3(roller.center.x, roller.min.y + 0.15f + radius, roller.center.z);
  }

  private static GameObject AddBox(Transform root, string name, Vector3 centre, Vector3 size, int layer)
  {
    GameObject go = new(name) { layer = layer };
    go.transform.SetParent(root, false);
    BoxCollider box = go.AddComponent<BoxCollider>();
    box.center = centre;
    box.size = size;

    return go;
  }

  /// <summary>
  /// Direct children are checked before any deeper level, and then each child's subtree is searched
  /// in turn. Names must match exactly. Returns null when nothing matches.
  /// </summary>
  private static Transform? Part(Transform root, string name)
  {
    foreach (Transform child in root)
    {
      if (child.name == name)
      {
        return child;
      }
    }

    foreach (Transform child in root)
    {
      Transform? found = Part(child, name);
      if (found != null)
      {
        return found;
      }
    }

    return null;
  }

  // The bounds of a mesh that is a child of the root, in the root's own local coordinates, built from its corners so
  // any rotation between the two still comes out as a box.
  private static Bounds LocalBounds(Transform root, Transform part)
  {
    Mesh? mesh = part.GetComponent<MeshFilter>()?.sharedMesh;
    if (mesh == null)
    {
      // A part without a mesh gives a zero-sized box at its pivot.
      return new Bounds(root.InverseTransformPoint(part.position), Vector3.zero);
    }

    Bounds local = mesh.bounds;
    Bounds result = new(root.InverseTransformPoint(part.TransformPoint(local.center)), Vector3.zero);
    for (int i = 0; i < 8; i++)
    {
      // Bits 0, 1 and 2 of i pick the x, y and z sign of each corner. For example, i = 5 gives +x,
      // −y, +z. The box starts at the transformed centre and grows to hold all 8 transformed
      // corners, so any scale and rotation are included.
      Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3(i % 2 == 0 ? -1f : 1f, (i / 2) % 2 == 0 ? -1f : 1f, (i / 4) % 2 == 0 ? -1f : 1f));
      result.Encapsulate(root.InverseTransformPoint(part.TransformPoint(corner)));
    }

    return result;
  }
}
