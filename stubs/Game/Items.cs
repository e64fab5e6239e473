// Stand-in for the game's own assembly: items, the item database and the player's inventory.
// Plain code so the plugin can run without the game.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { Material, Consumable, OneHandedWeapon, Helmet, Chest, Legs, Torch }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public float m_maxDurability = 100f;
        }

        // The shared part is the item kind's own description, so copies keep pointing at it.
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_worldLevel;
        public long m_crafterID;
        public string m_crafterName = "";
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public float GetMaxDurability() => m_shared.m_maxDurability;

        public float GetWeight(int stackOverride = -1) => m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack);

        /// <summary>The item's prefab name where it has one, for the output lines.</summary>
        public string Label => m_dropPrefab != null ? m_dropPrefab.name : m_shared.m_name;
    }

    public ItemData m_itemData = new ItemData();

    /// <summary>Puts a stack of the item on the ground, as a copy of its prefab.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = Object.Instantiate(item.m_dropPrefab, position, rotation);
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        System.Console.WriteLine($"[drop] {item.Label} x{amount} at {position}");
        return drop;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        // Each item knows the prefab it drops as, as the game's own item list sets it up.
        foreach (var prefab in m_items) prefab.GetComponent<ItemDrop>().m_itemData.m_dropPrefab = prefab;
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i.name == name);
}

/// <summary>A grid of slots; stacks of the same item fill up before a new slot is taken.</summary>
public class Inventory
{
    private const int Slots = 32;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    public bool RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            int take = Mathf.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        return amount <= 0;
    }

    /// <summary>Adds the whole stack, or nothing when it doesn't fit.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        var partial = m_inventory.Where(i => i.m_shared == item.m_shared && i.m_quality == item.m_quality && i.m_stack < i.m_shared.m_maxStackSize).ToList();
        int max = Mathf.Max(1, item.m_shared.m_maxStackSize);
        int room = partial.Sum(i => max - i.m_stack) + GetEmptySlots() * max;
        if (room < item.m_stack) return false;

        int left = item.m_stack;
        foreach (var stack in partial)
        {
            int put = Mathf.Min(left, max - stack.m_stack);
            stack.m_stack += put;
            left -= put;
        }
        while (left > 0)
        {
            var copy = item.Clone();
            copy.m_stack = Mathf.Min(left, max);
            left -= copy.m_stack;
            m_inventory.Add(copy);
        }
        System.Console.WriteLine($"[inventory] added {item.Label} x{item.m_stack}");
        return true;
    }

    public int GetEmptySlots() => Slots - m_inventory.Count;

    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());

    public override string ToString() =>
        (m_inventory.Count == 0 ? "empty" : string.Join(", ", m_inventory.Select(i => $"{i.Label} x{i.m_stack}")))
        + $" ({m_inventory.Count} of {Slots} slots used, weight {GetTotalWeight():0.0})";
}
