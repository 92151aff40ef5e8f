// Stand-in for the game's build pieces (global namespace): the chest Container with its
// inventory saved in the ZDO, Piece, WearNTear and its removal, crafting stations and their
// area marker, item stands and the light scripts the plug-in keeps.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Public }

    public string m_name = "Chest";
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Private;
    public bool m_autoDestroyEmpty;
    public GameObject m_open, m_closed, m_destroyedLootPrefab;
    public DropTable m_defaultItems = new DropTable();
    private Inventory m_inventory;
    private ZNetView m_nview;
    private uint m_lastRevision = uint.MaxValue;
    private bool m_loading;
    internal bool m_inUse;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        var wear = GetComponent<WearNTear>();
        if (wear != null) wear.m_onDestroyed += OnDestroyed;
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(
        m_name + (m_inventory.NrOfItems() == 0 ? " ( $piece_container_empty )" : "") + "\n[$KEY_Use] $piece_container_open");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player) || !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return false;
        InventoryGui.instance.Show(this);
        return true;
    }

    // A chest has no use for an item handed to it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsValid()) return;
        var package = new ZPackage();
        m_inventory.Save(package);
        m_nview.GetZDO().Set("items", package.GetBase64());
        m_lastRevision = m_nview.GetZDO().DataRevision;
    }

    // Reloads the contents when the ZDO has changed since the last save or load.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Load()
    {
        ZDO zdo = m_nview.GetZDO();
        if (zdo.DataRevision == m_lastRevision) return false;
        m_lastRevision = zdo.DataRevision;
        string items = zdo.GetString("items");
        if (items.Length == 0) return false;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(items)); }
        finally { m_loading = false; }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroyed()
    {
        foreach (var item in m_inventory.GetAllItems())
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        m_inventory.RemoveAll();
    }
}

[Serializable]
public class DropTable { }

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }

    public string m_name = "";
    public Sprite m_icon;
    public bool m_groundOnly, m_clipGround;
    public Requirement[] m_resources = Array.Empty<Requirement>();
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new, m_worn, m_broken, m_wet;
    public bool m_noRoofWear, m_noSupportWear, m_autoCreateFragments = true;
    public GameObject[] m_fragmentRoots;
    public Action m_onDestroyed;

    // Removes the piece as the hammer does: the destroyed callbacks run, then the ZDO and the
    // object go.
    public void Remove()
    {
        m_onDestroyed?.Invoke();
        var view = GetComponent<ZNetView>();
        if (view != null && view.IsValid()) ZDOMan.instance.DestroyZDO(view.GetZDO());
        Destroy(gameObject);
    }
}

public class EffectArea : MonoBehaviour { }

public class CraftingStation : MonoBehaviour
{
    public GameObject m_areaMarker;
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f, m_speed = 0.1f, m_turns = 1f, m_start;
    public int m_nrOfSegments = 20, m_mask;
    public bool m_sliceLines;
    public GameObject m_prefab;
}

public class ItemStand : MonoBehaviour
{
    [Flags]
    public enum Orientation { Upright = 1, HangWall = 4 }

    [Serializable]
    public class OrientationSettings
    {
        public Orientation m_orientations;
        public Vector3 m_position, m_rotation, m_scale = Vector3.one;
    }

    public Transform m_attachOther;

    // The part of an item that a stand shows: its "attach" child, where it has one.
    public static GameObject GetAttachPrefab(GameObject item) => item.transform.Find("attach")?.gameObject;
    public static GameObject GetAttachGameObject(GameObject attachPrefab) => attachPrefab;
}

public interface IEquipmentVisual
{
    void Setup(int style);
}

public class LightFlicker : MonoBehaviour { }
public class LightLod : MonoBehaviour { }

public static class PrivateArea
{
    // This world has no wards, so every point is open to the player.
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}
