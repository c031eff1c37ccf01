// Stand-in for the running game world: the host's one entry point to make the world, its players, prefabs and conditions.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class World
{
    // Raised at the end of Create, once the game's prefabs exist.
    public static event Action PrefabsReady;

    public static Camera MainCamera { get; private set; }
    public static PlayerProfile Profile { get; private set; }
    public static GameObject Ground { get; private set; }

    private static GameObject s_prefabRoot;
    private static readonly Dictionary<string, PieceTable> s_tables = new Dictionary<string, PieceTable>();
    private static Vector3? s_aim;

    private const float EyeHeight = 1.6f;

    // Items the add-on names in its defaults, with their English names and stack sizes.
    private static readonly string[][] Items =
    {
        new[] { "Wood", "Wood", "50" }, new[] { "Stone", "Stone", "50" }, new[] { "LeatherScraps", "Leather scraps", "50" },
        new[] { "Iron", "Iron", "30" }, new[] { "Resin", "Resin", "50" }, new[] { "SurtlingCore", "Surtling core", "20" },
        new[] { "BlackCore", "Black core", "10" }, new[] { "Coal", "Coal", "50" }, new[] { "Bronze", "Bronze", "30" },
        new[] { "FineWood", "Fine wood", "50" }, new[] { "Copper", "Copper", "30" }, new[] { "Tin", "Tin", "30" },
    };

    // Crafting stations by prefab name, with their English names.
    private static readonly string[][] Stations =
    {
        new[] { "piece_workbench", "Workbench" }, new[] { "forge", "Forge" },
        new[] { "piece_stonecutter", "Stonecutter" }, new[] { "piece_artisanstation", "Artisan table" },
        new[] { "blackforge", "Black forge" }, new[] { "piece_magetable", "Galdr table" },
        new[] { "piece_cauldron", "Cauldron" },
    };

    // The game's own words the add-on's texts use.
    private static readonly string[][] Words =
    {
        new[] { "KEY_Use", "E" }, new[] { "KEY_AltPlace", "Shift" },
        new[] { "piece_toofar", "Too far" }, new[] { "msg_inuse", "In use" },
        new[] { "msg_wontwork", "That won't work" }, new[] { "msg_itsfull", "It's full" },
        new[] { "msg_outof", "Out of" }, new[] { "msg_added", "Added" },
        new[] { "msg_privatezone", "Private zone" }, new[] { "msg_invalidplacement", "Invalid placement" },
        new[] { "piece_smelter_add", "Add" }, new[] { "piece_fire_fuel", "Fuel" },
    };

    // Clears the game's statics (the engine's own Reset destroys the objects).
    public static void Reset()
    {
        Player.ResetStatics();
        PrivateArea.ResetStatics();
        Localization.instance = null;
        MessageHud.instance = null;
        Hud.instance = null;
        Hud.s_userHidden = false;
        Menu.s_visible = false;
        InventoryGui.s_visible = false;
        EnvMan.s_daylight = true;
        Floating.s_waterLevel = -10000f;
        Location.s_noBuild.Clear();
        MaterialMan.instance = null;
        MainCamera = null;
        Profile = null;
        Ground = null;
        s_prefabRoot = null;
        s_tables.Clear();
        s_aim = null;
        ZNet.Reset();
        ObjectDB.Reset();
    }

    // Makes the game: network, prefabs, items, stations, the hammer's table, UI, ground, camera and (unless told not to) the local player.
    public static void Create(bool addLocalPlayer = true)
    {
        Localization.instance = new Localization();
        foreach (string[] word in Words)
        {
            Localization.instance.AddWord(word[0], word[1]);
        }
        MaterialMan.instance = new MaterialMan();
        Profile = new PlayerProfile();

        // Prefabs live under an inactive root so they never wake.
        s_prefabRoot = new GameObject("_GamePrefabs");
        s_prefabRoot.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(s_prefabRoot);

        GameObject net = new GameObject("_ZNet");
        net.AddComponent<ZNet>();
        ZNetScene scene = net.AddComponent<ZNetScene>();
        ObjectDB db = net.AddComponent<ObjectDB>();

        foreach (string[] item in Items)
        {
            string key = "item_" + item[0].ToLowerInvariant();
            GameObject prefab = db.AddItem(item[0], "$" + key, int.Parse(item[2]));
            Localization.instance.AddWord(key, item[1]);
            scene.AddPrefab(prefab);
        }

        foreach (string[] station in Stations)
        {
            GameObject prefab = Prefab(station[0]);
            prefab.AddComponent<ZNetView>();
            Piece piece = prefab.AddComponent<Piece>();
            string key = "piece_" + station[0].Replace("piece_", "");
            piece.m_name = "$" + key;
            CraftingStation crafting = prefab.AddComponent<CraftingStation>();
            crafting.m_name = "$" + key;
            Localization.instance.AddWord(key, station[1]);
            scene.AddPrefab(prefab);
        }

        // The cauldron's chain material, which the add-on copies for its lamp lenses.
        GameObject chain = new GameObject("chain");
        chain.transform.SetParent(scene.GetPrefab("piece_cauldron").transform, false);
        chain.AddComponent<MeshFilter>();
        chain.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = "cauldron_chain" } };

        // Water splashes: particle effects, not networked.
        foreach (string name in new[] { "vfx_WaterImpact_Raft", "vfx_WaterImpact_Karve", "vfx_water_surface" })
        {
            GameObject prefab = Prefab(name);
            GameObject particles = new GameObject("particles");
            particles.transform.SetParent(prefab.transform, false);
            particles.AddComponent<ParticleSystem>();
            scene.AddPrefab(prefab);
        }

        // Sounds.
        foreach (string name in new[] { "sfx_chest_open", "sfx_chest_close", "sfx_build_hammer_wood", "sfx_wood_break", "sfx_wood_hit" })
        {
            GameObject prefab = Prefab(name);
            prefab.AddComponent<AudioSource>();
            ZSFX sfx = prefab.AddComponent<ZSFX>();
            sfx.m_audioClips = new[] { AudioClip.Create(name, 441, 1, 44100, false) };
            scene.AddPrefab(prefab);
        }

        // The hammer's piece table.
        GameObject hammer = Prefab("_HammerPieceTable");
        s_tables["_HammerPieceTable"] = hammer.AddComponent<PieceTable>();

        GameObject hud = new GameObject("Hud");
        hud.AddComponent<MessageHud>();
        hud.AddComponent<Hud>();

        Ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        Ground.AddComponent<TerrainCollider>();
        Ground.AddComponent<Heightmap>();

        GameObject camera = new GameObject("Main Camera");
        MainCamera = camera.AddComponent<Camera>();

        if (addLocalPlayer)
        {
            AddPlayer("Player", Vector3.zero, true);
        }

        PrefabsReady?.Invoke();
    }

    private static GameObject Prefab(string name)
    {
        GameObject prefab = new GameObject(name);
        prefab.transform.SetParent(s_prefabRoot.transform, false);
        return prefab;
    }

    // A player standing at pos: a capsule body on the character layer and a humanoid skeleton.
    public static Player AddPlayer(string name, Vector3 pos, bool local)
    {
        GameObject go = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
        go.transform.position = pos;
        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        body.direction = 1;
        body.radius = 0.4f;
        body.height = 1.85f;
        body.center = new Vector3(0f, 0.925f, 0f);

        // The skeleton the driver's arms are posed on: shoulders, elbows and hands hanging at the sides.
        GameObject visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        Animator animator = visual.AddComponent<Animator>();
        Transform hips = Bone("Hips", visual.transform, new Vector3(0f, 1.0f, 0f));
        Transform chest = Bone("Spine", hips, new Vector3(0f, 0.45f, 0f));
        Transform[] left = Arm(chest, -1f, "Left");
        Transform[] right = Arm(chest, 1f, "Right");
        animator.SetBones(new Dictionary<HumanBodyBones, Transform>
        {
            [HumanBodyBones.LeftUpperArm] = left[0], [HumanBodyBones.LeftLowerArm] = left[1], [HumanBodyBones.LeftHand] = left[2],
            [HumanBodyBones.RightUpperArm] = right[0], [HumanBodyBones.RightLowerArm] = right[1], [HumanBodyBones.RightHand] = right[2],
        });

        // Each player's client is its own network session: the local one this machine's, others a new peer.
        Player player = null;
        ZNet.As(local ? ZNet.LocalUID : ZNet.NewPeer(), () =>
        {
            go.AddComponent<ZNetView>();
            player = go.AddComponent<Player>();
        });
        if (local)
        {
            Player.m_localPlayer = player;
            FollowCamera(player);
        }
        return player;
    }

    private static Transform Bone(string name, Transform parent, Vector3 local)
    {
        GameObject bone = new GameObject(name);
        bone.transform.SetParent(parent, false);
        bone.transform.localPosition = local;
        return bone.transform;
    }

    private static Transform[] Arm(Transform chest, float side, string prefix)
    {
        Transform upper = Bone(prefix + "Arm", chest, new Vector3(side * 0.2f, 0f, 0f));
        Transform lower = Bone(prefix + "ForeArm", upper, new Vector3(0f, -0.3f, 0f));
        Transform hand = Bone(prefix + "Hand", lower, new Vector3(0f, -0.3f, 0f));
        return new[] { upper, lower, hand };
    }

    // A creature on the character layer: a capsule of the given height and radius.
    public static Character AddCreature(string name, Vector3 pos, float health, float height = 1f, float radius = 0.3f)
    {
        GameObject go = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
        go.transform.position = pos;
        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        body.direction = 1;
        body.radius = radius;
        body.height = height;
        body.center = new Vector3(0f, height * 0.5f, 0f);
        Character creature = go.AddComponent<Character>();
        creature.m_health = health;
        creature.m_currentHealth = health;
        return creature;
    }

    public static PieceTable PieceTable(string name) => s_tables.TryGetValue(name, out PieceTable table) ? table : null;

    // The player placing a piece from the hammer's table (by prefab name or piece name).
    public static GameObject Build(string pieceName, Vector3 pos, Quaternion rot)
    {
        PieceTable table = PieceTable("_HammerPieceTable");
        if (table == null)
        {
            return null;
        }
        foreach (GameObject prefab in table.m_pieces)
        {
            if (prefab == null)
            {
                continue;
            }
            Piece piece = prefab.GetComponent<Piece>();
            if (prefab.name == pieceName || (piece != null && piece.m_name == pieceName))
            {
                return UnityEngine.Object.Instantiate(prefab, pos, rot);
            }
        }
        return null;
    }

    // What the player points at (the local player when none is given).
    public static void Look(GameObject target, Player player = null)
    {
        (player ?? Player.m_localPlayer)?.SetHover(target);
    }

    // The hovered object's text as the player sees it.
    public static string HoverText(Player player = null)
    {
        return AsClient(player ?? Player.m_localPlayer, p =>
        {
            GameObject hover = p.GetHoverObject();
            Hoverable target = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
            string text = target != null ? target.GetHoverText() : "";
            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }) ?? "";
    }

    // The player pressing the use key (another player's client: the call runs as if that player were local).
    public static bool Interact(Player player, bool alt = false, bool hold = false)
    {
        return AsClient(player, p => p.Use(hold, alt));
    }

    // The player using an item from the hotbar on what they point at.
    public static bool UseItem(Player player, string itemName)
    {
        return AsClient(player, p =>
        {
            ItemDrop.ItemData item = FindItem(p.GetInventory(), itemName);
            GameObject hover = p.GetHoverObject();
            Interactable target = hover != null ? hover.GetComponentInParent<Interactable>() : null;
            return item != null && target != null && target.UseItem(p, item);
        });
    }

    private static ItemDrop.ItemData FindItem(Inventory inventory, string itemName)
    {
        foreach (ItemDrop.ItemData item in inventory.GetAllItems())
        {
            if (item.m_shared.m_name == itemName || (item.m_dropPrefab != null && item.m_dropPrefab.name == itemName))
            {
                return item;
            }
        }
        return null;
    }

    // Runs a call on the given player's "client": that player is the local one meanwhile.
    private static T AsClient<T>(Player player, Func<Player, T> call)
    {
        if (player == null)
        {
            return default;
        }
        Player local = Player.m_localPlayer;
        Player.m_localPlayer = player;
        try
        {
            T result = default;
            ZNet.As(player.m_peer, () => result = call(player));
            return result;
        }
        finally
        {
            Player.m_localPlayer = local;
        }
    }

    // Turns the camera toward a point (kept on it each frame), or frees it with null.
    public static void Aim(Vector3? point)
    {
        s_aim = point;
        if (Player.m_localPlayer != null)
        {
            FollowCamera(Player.m_localPlayer);
        }
        else if (point.HasValue && MainCamera != null)
        {
            MainCamera.transform.rotation = Quaternion.LookRotation(point.Value - MainCamera.transform.position);
        }
    }

    // The camera at the player's eye, looking at the aim point if there is one.
    internal static void FollowCamera(Player player)
    {
        if (MainCamera == null)
        {
            return;
        }
        Transform camera = MainCamera.transform;
        camera.position = player.transform.position + Vector3.up * EyeHeight;
        if (s_aim.HasValue && (s_aim.Value - camera.position).sqrMagnitude > 1e-6f)
        {
            camera.rotation = Quaternion.LookRotation(s_aim.Value - camera.position);
        }
        else if (!s_aim.HasValue)
        {
            camera.rotation = player.transform.rotation;
        }
    }

    public static void SetDaylight(bool day) => EnvMan.s_daylight = day;

    public static void SetWaterLevel(float level) => Floating.s_waterLevel = level;

    // A ward at pos; access says whether the local player is permitted in it.
    public static PrivateArea SetWard(Vector3 pos, float radius, bool access)
    {
        GameObject go = new GameObject("guard_stone");
        go.transform.position = pos;
        PrivateArea area = go.AddComponent<PrivateArea>();
        area.m_radius = radius;
        area.m_access = access;
        return area;
    }

    public static void SetNoBuild(Vector3 pos, float radius) => Location.s_noBuild.Add((pos, radius));

    public static void SetLanguage(string language)
    {
        if (Localization.instance != null)
        {
            Localization.instance.m_language = language;
        }
    }

    // Opens or closes a UI by name: Menu, InventoryGui, HudHidden.
    public static void SetUi(string name, bool open)
    {
        switch (name)
        {
            case "Menu": Menu.s_visible = open; break;
            case "InventoryGui": InventoryGui.s_visible = open; break;
            case "HudHidden": Hud.s_userHidden = open; break;
            default: throw new ArgumentException("Unknown UI: " + name);
        }
    }

    // The game's logout: the profile takes the local player's logout point.
    public static void Logout()
    {
        Profile?.SaveLogoutPoint();
    }
}
