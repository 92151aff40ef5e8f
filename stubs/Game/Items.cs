// Stand-in for the game's items (global namespace): item data and drops, the item database,
// inventories with the grid rules the plug-in's patches guard, and the inventory grid a drag
// drops onto.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    // Items lying in the world.
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    public ItemData m_itemData = new ItemData();

    private void Awake() => s_instances.Add(this);
    private void OnDestroy() => s_instances.Remove(this);

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public enum ItemType { Material, Trophy, Utility }

        public int m_stack = 1, m_quality = 1, m_variant;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public Vector3 GetScale(float quality) => Vector3.one * (1f + (quality - 1f) * m_shared.m_scaleByQuality);
    }

    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public float m_scaleByQuality;
        public ItemData.ItemType m_itemType;
        public ItemStand.OrientationSettings[] m_itemStandOffsets;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item && item.name == name);
}

public class Inventory
{
    private int m_width, m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    /// <summary>
    /// The name and background sprite are ignored in this stub, unlike the game's Inventory, which
    /// keeps both with the grid size.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    private void Changed() => m_onChanged?.Invoke();
    private ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_shared.m_maxStackSize > 1;

    private Vector2i? FindEmptySlot()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int empty = m_width * m_height - m_inventory.Count(i => i.m_gridPos.x < m_width && i.m_gridPos.y < m_height);
        long room = (long)empty * item.m_shared.m_maxStackSize +
            m_inventory.Where(i => Stacks(i, item) && i != item).Sum(i => Math.Max(0, i.m_shared.m_maxStackSize - i.m_stack));
        return room >= stack;
    }

    // Tops up stacks of the same item first; what is left takes an empty slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        foreach (var stack in m_inventory.Where(i => Stacks(i, item) && i != item).ToArray())
        {
            int moved = Math.Min(item.m_stack, stack.m_shared.m_maxStackSize - stack.m_stack);
            if (moved <= 0) continue;
            stack.m_stack += moved;
            item.m_stack -= moved;
            if (item.m_stack == 0) break;
        }
        while (item.m_stack > 0)
        {
            var part = item.m_stack > item.m_shared.m_maxStackSize ? item.Clone() : item;
            part.m_stack = Math.Min(item.m_stack, item.m_shared.m_maxStackSize);
            part.m_gridPos = FindEmptySlot().Value;
            m_inventory.Add(part);
            if (part == item) break;
            item.m_stack -= part.m_stack;
        }
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!AddItem(item)) return false;
        if (fromInventory != this && fromInventory.m_inventory.Remove(item)) fromInventory.Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        amount = Math.Min(amount, item.m_stack);
        if (amount <= 0 || x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var target = GetItemAt(x, y);
        if (target == item) return true;
        if (target != null && (!Stacks(target, item) || target.m_stack + amount > target.m_shared.m_maxStackSize)) return false;
        bool whole = amount == item.m_stack;
        if (target != null) target.m_stack += amount;
        else
        {
            var moved = whole ? item : item.Clone();
            moved.m_stack = amount;
            moved.m_gridPos = new Vector2i(x, y);
            if (!m_inventory.Contains(moved)) m_inventory.Add(moved);
        }
        if (!whole) item.m_stack -= amount;
        else if (target != null || fromInventory != this) fromInventory.m_inventory.Remove(item);
        if (fromInventory != this) fromInventory.Changed();
        Changed();
        return true;
    }

    public bool RemoveOneItem(ItemDrop.ItemData item)
    {
        if (!m_inventory.Contains(item)) return false;
        if (--item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    internal void RemoveAll()
    {
        m_inventory.Clear();
        Changed();
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab.name);
            pkg.Write(item.m_stack);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
        }
    }

    // Each item returns to its saved cell when that lies in the grid and is free, else to the
    // first free cell; an item with no room or no prefab is lost, as in the game.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            int stack = pkg.ReadInt(), quality = pkg.ReadInt(), variant = pkg.ReadInt();
            var position = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            if (prefab == null) continue;
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_quality = quality;
            item.m_variant = variant;
            bool free = position.x >= 0 && position.y >= 0 && position.x < m_width && position.y < m_height && GetItemAt(position.x, position.y) == null;
            var slot = free ? position : FindEmptySlot();
            if (slot == null) continue;
            item.m_gridPos = slot.Value;
            m_inventory.Add(item);
        }
        Changed();
    }
}

public class InventoryGrid : MonoBehaviour
{
    private Inventory m_inventory;

    public Inventory GetInventory() => m_inventory;
    public void UpdateInventory(Inventory inventory) => m_inventory = inventory;

    // A dragged item dropped onto a cell of this grid.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos) =>
        m_inventory != null && m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
}
