// Stand-in for the game's items, inventories, containers, building pieces and their effect lists.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;

// An item prefab's component: what the item is.
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;

        // What every item of a kind shares: its display key and stack size.
        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
        }
    }
}

// The game's item database: item prefabs by name.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    private static GameObject s_holder;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
            if (item != null && item.name == name) return item;
        return null;
    }

    // Host-facing: makes an item prefab (kept under an inactive holder) and lists it.
    public GameObject AddItem(string prefabName, string displayName, int maxStack)
    {
        if (s_holder == null)
        {
            s_holder = new GameObject("_ItemPrefabs");
            s_holder.SetActive(false);
        }

        GameObject prefab = new GameObject(prefabName);
        prefab.transform.SetParent(s_holder.transform, false);
        ItemDrop drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = displayName;
        drop.m_itemData.m_shared.m_maxStackSize = Math.Max(1, maxStack);
        drop.m_itemData.m_dropPrefab = prefab;
        m_items.Add(prefab);
        return prefab;
    }

    // Clears the item database's statics (World.Reset calls it).
    internal static void Reset()
    {
        instance = null;
        s_holder = null;
    }
}

// A grid of item stacks: w*h slots, each holding one stack.
public class Inventory
{
    private readonly string m_name;
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();

    // Called after any change (the container saves itself through it).
    internal Action m_onChanged;

    public Inventory(string name, object bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;

    public int GetHeight() => m_height;

    // Host-facing: the stacks held.
    public List<ItemDrop.ItemData> GetAllItems() => m_items;

    // How many items have this display name ($item_...).
    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_items)
            if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_items.Contains(item)) return;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_items.Remove(item);
        Changed();
    }

    public void RemoveItem(string name, int amount)
    {
        for (int i = m_items.Count - 1; i >= 0 && amount > 0; i--)
        {
            ItemDrop.ItemData item = m_items[i];
            if (item.m_shared.m_name != name) continue;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_items.RemoveAt(i);
        }
        Changed();
    }

    // Host-facing: adds amount of the ObjectDB item prefabName; false when not all of it fit.
    public bool AddItem(string prefabName, int amount) =>
        AddItem(ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null, amount);

    // Host-facing: adds amount of an item prefab, topping up stacks first, then filling free slots.
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        amount = Put(drop, amount);
        Changed();
        return amount == 0;
    }

    // Writes the stacks as drop prefab name and count.
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_items.Count);
        foreach (ItemDrop.ItemData item in m_items)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
        }
    }

    // Replaces the stacks with those saved, resolving their prefabs from ObjectDB (unknown ones are dropped).
    public void Load(ZPackage pkg)
    {
        m_items.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop != null) m_items.Add(NewStack(drop, stack));
        }
        Changed();
    }

    // Puts amount into stacks with room, then new slots; returns what did not fit.
    private int Put(ItemDrop drop, int amount)
    {
        int max = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        foreach (ItemDrop.ItemData item in m_items)
        {
            if (amount == 0) break;
            if (item.m_dropPrefab != drop.gameObject || item.m_stack >= max) continue;
            int add = Math.Min(amount, max - item.m_stack);
            item.m_stack += add;
            amount -= add;
        }
        while (amount > 0 && m_items.Count < m_width * m_height)
        {
            int add = Math.Min(amount, max);
            m_items.Add(NewStack(drop, add));
            amount -= add;
        }
        return amount;
    }

    private static ItemDrop.ItemData NewStack(ItemDrop drop, int stack) => new ItemDrop.ItemData
    {
        m_shared = drop.m_itemData.m_shared,
        m_dropPrefab = drop.gameObject,
        m_stack = stack
    };

    private void Changed() => m_onChanged?.Invoke();

    public override string ToString() => m_name;
}

// A chest: an inventory kept in its ZDO, open to one character at a time.
public class Container : MonoBehaviour, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public GameObject m_open;
    public GameObject m_closed;
    public ZNetView m_rootObjectOverride;
    public EffectList m_openEffects = new EffectList();
    public EffectList m_closeEffects = new EffectList();

    private Inventory m_inventory;
    private ZNetView m_nview;
    private byte[] m_loaded;
    private bool m_loading;

    // Host-facing: who has the chest open (null when closed).
    public Humanoid OpenedBy { get; private set; }

    private void Awake()
    {
        // The items live in the override's ZDO when one is set, else in the nearest view up the hierarchy.
        m_nview = m_rootObjectOverride != null ? m_rootObjectOverride : GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = Save;
        Load();
    }

    private void Update()
    {
        Load();
        // An opener that is gone closes the chest; a chest closed elsewhere forgets its opener.
        if (OpenedBy is not null && OpenedBy == null) Close();
        else if (OpenedBy != null && !IsInUse()) OpenedBy = null;
    }

    public Inventory GetInventory()
    {
        Load();
        return m_inventory;
    }

    public bool IsInUse() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;

    // The game's use key on the chest: opens it for the character, or closes it for its opener.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        if (OpenedBy == character && IsInUse())
        {
            Close();
            return true;
        }
        if (IsInUse())
        {
            character.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return true;
        }
        Load();
        OpenedBy = character;
        m_nview.GetZDO().Set(ZDOVars.s_inUse, 1);
        return true;
    }

    // Items are put in through the open chest, not used on it.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // Host-facing: the opener closes the chest.
    public void Close()
    {
        OpenedBy = null;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, 0);
    }

    // Reloads the inventory when the ZDO holds items other than those last loaded or saved.
    private void Load()
    {
        if (m_inventory == null || m_nview == null || !m_nview.IsValid()) return;
        byte[] raw = m_nview.GetZDO().GetByteArray(ZDOVars.s_items);
        if (raw == null || ReferenceEquals(raw, m_loaded)) return;
        m_loaded = raw;
        m_loading = true;
        try
        {
            m_inventory.Load(new ZPackage(raw));
        }
        finally
        {
            m_loading = false;
        }
    }

    private void Save()
    {
        if (m_loading || m_nview == null || !m_nview.IsValid()) return;
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_loaded = pkg.GetArray();
        m_nview.GetZDO().Set(ZDOVars.s_items, m_loaded);
    }
}

// A buildable piece.
public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Requirement[] m_resources = new Requirement[0];
    public CraftingStation m_craftingStation;
    public EffectList m_placeEffect = new EffectList();
    public bool m_canBeRemoved = true;
    public bool m_noInWater;
    public bool m_waterPiece;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => m_canBeRemoved;

    // Host-facing: the hammer's removal: asks CanBeRemoved and destroys the piece when allowed.
    public bool TryRemove()
    {
        if (!CanBeRemoved()) return false;
        Object.Destroy(gameObject);
        return true;
    }
}

// A build tool's list of pieces.
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

// A piece's wear, support and effects settings.
public class WearNTear : MonoBehaviour
{
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();
    public bool m_supports = true;
    public bool m_staticPosition = true;
    public bool m_noSupportWear = true;
    public bool m_noRoofWear = true;
}

// A crafting station (workbench, forge...).
public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

// A list of effect prefabs to spawn.
[Serializable]
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
    }
}

// A seat in the game's furniture.
public class Chair : MonoBehaviour
{
    public Transform m_attachPoint;
}

// The game's sound effect component: clips to pick from.
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
}
