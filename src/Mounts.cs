/*
 * Lets the local player mount an item on one of the object's sockets and take it back off; in
 * Trophy mode any trophy is accepted, otherwise only lanterns. Each socket keeps a packed item
 * string and a revision counter in the networked ZDO, and only the ZDO owner writes them. A
 * non-owner records a pending request and asks the owner by RPC to hand over ownership if the
 * revision is unchanged; Update then commits once ownership arrives, or gives up after three
 * seconds. Update also polls the ZDO and rebuilds socket visuals when stored strings change. Two
 * Harmony prefixes route container use and alternate interaction to Offer and Take.
 */
using HarmonyLib;
using UnityEngine;

namespace ValdeLin.BoneSpire;

public sealed class SpireMounts : MonoBehaviour
{
    /// <summary>
    /// RPC name registered in Initialize; a non-owner sends it with a socket index and the revision
    /// it saw.
    /// </summary>
    private const string Request = "GP_BS_MountOwner_v1";
    public bool Trophy;
    public Transform[] Sockets;
    public GameObject? EmptySkull;
    private ZNetView? view;
    private Container? container;
    private SpireBehaviour? spire;
    /// <summary>
    /// Per-socket ZDO keys are hashed from socket names, so clients whose sockets have the same
    /// names read and write the same entries.
    /// </summary>
    private int[]? itemKeys, versions;
    private string[]? shown;
    private GameObject?[]? visuals;
    /// <summary>
    /// Last DataRevision rendered; together with current it lets Update skip the socket scan when
    /// nothing changed.
    /// </summary>
    private uint lastData;
    /// <summary>
    /// changing blocks RequestOwnership, Commit and DropAll while a commit or a bulk drop is
    /// writing.
    /// </summary>
    private bool current, changing;
    /// <summary>
    /// pending is the socket of an in-flight request, or -1 when there is none; expectedVersion is
    /// that socket's revision when the request began.
    /// </summary>
    private int pending = -1, expectedVersion;
    private float nextRefresh, expires;
    private string previousName;
    private ItemDrop.ItemData? offered;
    private Player? actor;
    private void Start() { Initialize(); }
    /// <summary>
    /// Can be called repeatedly: the arrays and the RPC are set up once, and later calls only
    /// recheck view validity. Returns false while the view is invalid or no sockets are assigned.
    /// </summary>
    private bool Initialize()
    {
        if (view != null && itemKeys != null)
            return view.IsValid();
        view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid() || Sockets == null || Sockets.Length == 0) return false;
        spire = GetComponent<SpireBehaviour>(); container = GetComponent<Container>();
        itemKeys = new int[Sockets.Length]; versions = new int[Sockets.Length]; shown = new string[Sockets.Length]; visuals = new GameObject[Sockets.Length];
        for (int i=0;i<Sockets.Length;i++) { itemKeys[i] = (Sockets[i].name + "_item_v1").GetStableHashCode(); versions[i] = (Sockets[i].name + "_rev_v1").GetStableHashCode(); }
        view!.Register<int,int>(Request, RequestOwnership);
        return true;
    }
    private string StateAt(int slot) { return view!.GetZDO().GetString(itemKeys![slot], ""); }
    private string NameAt(int slot) { return MountedItem.Name(StateAt(slot)); }
    private int VersionAt(int slot) { return view!.GetZDO().GetInt(versions![slot], 0); }
    /// <summary>
    /// Picks the socket on the player's side. Both positions go to local space with height dropped,
    /// and each socket scores the dot product of the player offset with the socket's direction.
    /// Example: a player at local (3,0,0) and sockets at (1,0,0) and (0,0,1) give scores 3 and 0,
    /// so socket 0 wins. Trophy mode uses only socket 0.
    /// </summary>
    private int Nearest(Player player) {
        if (Trophy) return 0;
        Vector3 flat = transform.InverseTransformPoint(player.transform.position); flat.y = 0;
        int best = 0; float bestScore = float.NegativeInfinity;
        for (int i=0;i<Sockets.Length;i++) { Vector3 c = transform.InverseTransformPoint(Sockets[i].position); c.y = 0;
            float score = Vector3.Dot(flat, c.normalized); if (score > bestScore) { bestScore = score; best = i; } }
        return best;
    }
    private bool Accepts(ItemDrop.ItemData? item) {
        return item?.m_dropPrefab != null && item.m_shared != null && (Trophy
            ? item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy
            : Utils.GetPrefabName(item.m_dropPrefab) == "Lantern");
    }
    /// <summary>
    /// Returns true for any acceptable item even if Begin then returns early, so the patched
    /// UseItem is skipped for that item.
    /// </summary>
    internal bool Offer(Humanoid user, ItemDrop.ItemData item) {
        if (!Accepts(item)) return false;
        Begin(user, item); return true;
    }
    internal bool Take(Humanoid user) {
        if (!Initialize() || !(user is Player player) || player != Player.m_localPlayer || NameAt(Nearest(player)).Length == 0) return false;
        Begin(player, null); return true;
    }
    /// <summary>
    /// Shared start for mounting and removing. It validates access, snapshots the socket's occupant
    /// and revision, then commits at once if this client owns the ZDO, or else asks the owner for
    /// it. A second request is refused while one is pending.
    /// </summary>
    private void Begin(Humanoid user, ItemDrop.ItemData? item) {
        if (!Initialize() || !(user is Player player) || player != Player.m_localPlayer || pending >= 0 ||
            !SpireAccess.CanAimAt(spire!, user) || !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return;
        int slot = Nearest(player); string occupant = NameAt(slot);
        if (item != null && occupant.Length != 0) { player.Message(MessageHud.MessageType.Center, "This mount is occupied."); return; }
        // Removing from an empty socket does nothing and shows no message.
        if (item == null && occupant.Length == 0) return;
        if (container!.IsInUse()) { player.Message(MessageHud.MessageType.Center, "$msg_inuse"); return; }
        actor = player; pending = slot; offered = item; previousName = occupant; expectedVersion = VersionAt(slot); expires = Time.unscaledTime + 3f;
        if (view!.IsOwner()) Commit(); else view.InvokeRPC(Request, slot, expectedVersion);
    }
    /// <summary>
    /// Runs on the current owner. It refuses while its own change or request is open, for an index
    /// out of range, or when the socket revision differs from the requester's; otherwise it pushes
    /// the ZDO to the sender and makes the sender owner.
    /// </summary>
    private void RequestOwnership(long sender, int slot, int version) {
        if (!view!.IsValid() || !view.IsOwner() || changing || pending >= 0 || container!.IsInUse() || slot < 0 || slot >= Sockets!.Length || VersionAt(slot) != version) return;
        ZDO zdo = view.GetZDO(); ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid); zdo.SetOwner(sender);
    }
    private void Commit() {
        // Request fields are cleared before the checks, so a request that fails them is dropped
        // rather than retried by Update every frame.
        int slot = pending; ItemDrop.ItemData? item = offered; Player? player = actor; pending = -1; offered = null; actor = null;
        // Everything is rechecked because the socket, the player's position or access may have
        // changed while ownership was moving. The revision and occupant must still match the
        // snapshot taken in Begin.
        if (slot < 0 || changing || !view!.IsValid() || !view.IsOwner() || player == null || player != Player.m_localPlayer ||
            container!.IsInUse() || VersionAt(slot) != expectedVersion || NameAt(slot) != previousName || Nearest(player) != slot ||
            !SpireAccess.CanAimAt(spire!, player) || !PrivateArea.CheckAccess(transform.position, 0f, true, false)) return;
        changing = true;
        try {
            if (item == null) { Drop(slot, player.transform.position + Vector3.up * 0.5f); return; }
            Inventory inventory = player.GetInventory();
            // The offered item must still be in the inventory and the socket still empty. It is
            // packed before removal, and only one item of a stack is taken.
            if (!Accepts(item) || item.m_stack <= 0 || !inventory.ContainsItem(item) || NameAt(slot).Length != 0) return;
            string mounted = MountedItem.Pack(item);
            player.UnequipItem(item);
            inventory.RemoveOneItem(item);
            SetState(slot, mounted);
        } finally { changing = false; }
    }
    /// <summary>
    /// Bumping the revision makes requests snapshotted before this write fail their version check.
    /// Resetting current and nextRefresh makes the next Update redraw.
    /// </summary>
    private void SetState(int slot, string payload) {
        ZDO z = view!.GetZDO(); z.Set(itemKeys![slot], payload); z.Set(versions![slot], VersionAt(slot) + 1);
        current = false; nextRefresh = 0;
    }
    /// <summary>
    /// The socket is cleared only when DropItem returns an object; a string that cannot be unpacked
    /// is logged and left in place.
    /// </summary>
    private void Drop(int slot, Vector3 location) {
        string state = StateAt(slot); if (state.Length == 0) return;
        ItemDrop.ItemData? item = MountedItem.Unpack(state);
        if (item == null) { BoneSpirePlugin.Log.LogWarning("Unavailable mounted item: " + MountedItem.Name(state)); return; }
        if (ItemDrop.DropItem(item, 1, location, Quaternion.identity) != null) SetState(slot, "");
    }
    internal void DropAll() {
        if (!Initialize() || !view!.IsOwner() || changing) return;
        changing = true;
        // Each item lands outward from the centre along its socket's horizontal offset, 0.6 away
        // for trophies or 2.7 for lanterns, plus 0.6 up. For example, a lantern socket offset
        // (1,0,0) from the centre drops at centre + (2.7, 0.6, 0). The inner try keeps one failure
        // from stopping the rest.
        try { for (int i=0;i<Sockets!.Length;i++) { Vector3 outward = Sockets[i].position - transform.position; outward.y = 0; try { Drop(i, transform.position + outward.normalized * (Trophy ? .6f : 2.7f) + Vector3.up * .6f); } catch (System.Exception e) { BoneSpirePlugin.Log.LogWarning("Could not recover mounted item at " + Sockets[i].name + ": " + e.Message); } } }
        finally { changing = false; }
    }
    private void Update() {
        if (itemKeys == null || view == null || !view.IsValid()) return;
        if (pending >= 0) {
            // A request expires after three seconds, or if the local player changed, and is then
            // discarded with a message.
            if (Time.unscaledTime >= expires || actor != Player.m_localPlayer) { if (actor != null) actor.Message(MessageHud.MessageType.Center, "Mount unavailable. Try again."); pending = -1; offered = null; actor = null; }
            else if (view.IsOwner()) Commit();
        }
        // The visual refresh runs at most every 0.35 seconds, and not at all without a graphics
        // device.
        if (Time.unscaledTime < nextRefresh || SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        nextRefresh = Time.unscaledTime + 0.35f; ZDO z = view.GetZDO(); if (current && lastData == z.DataRevision) return;
        current = true; lastData = z.DataRevision;
        // Only sockets whose stored string changed since it was last shown are rebuilt.
        for (int i=0;i<Sockets!.Length;i++) { string state = StateAt(i); if (shown![i] == state) continue; shown[i] = state;
            if (visuals![i] != null) Object.Destroy(visuals[i]!); visuals[i] = null; string name = MountedItem.Name(state);
            // The placeholder skull shows only while the trophy socket is empty.
            if (Trophy && EmptySkull != null) EmptySkull.SetActive(name.Length == 0);
            if (name.Length != 0) { var item = MountedItem.Unpack(state); if (item != null) visuals[i] = Trophy ? MountVisual.Trophy(item.m_dropPrefab, item, Sockets[i]) : MountVisual.Lantern(item.m_dropPrefab, Sockets[i]); } }
    }
    /// <summary>
    /// Builds hover text for the socket nearest the local player. Lantern mode first shows the
    /// occupied count, e.g. "Lanterns: 2/4 posts occupied"; players without ward access see only
    /// that line.
    /// </summary>
    internal string Hover() {
        Player? player = Player.m_localPlayer; if (player == null || !Initialize()) return "";
        int slot = Nearest(player); string item = NameAt(slot); string shared = "";
        if (!Trophy) { int occupied = 0; for (int i=0;i<Sockets!.Length;i++) if (NameAt(i).Length != 0) occupied++; shared = "\nLanterns: " + occupied + "/" + Sockets.Length + " posts occupied"; }
        if (!PrivateArea.CheckAccess(transform.position, 0f, false, false)) return shared;
        if (Trophy && item.Length != 0) { var metadata = ObjectDB.instance.GetItemPrefab(item)?.GetComponent<ItemDrop>(); if (metadata != null) shared += "\n" + Localization.instance.Localize(metadata.m_itemData.m_shared.m_name); }
        string action = item.Length != 0 ? "[$KEY_AltPlace + $KEY_Use] " + (Trophy ? "Remove trophy" : "Remove lantern") : (Trophy ? "Use a trophy from your hotbar" : "Use a Dvergr lantern from your hotbar");
        return shared + "\n" + Localization.instance.Localize((Trophy ? "" : "Post " + (slot + 1) + " · ") + action);
    }
}

[HarmonyPatch(typeof(Container), "UseItem")]
internal static class SpireMountOfferPatch {
    private static bool Prefix(Container __instance, Humanoid __0, ItemDrop.ItemData? __1, ref bool __result) {
        // Returning true lets the original UseItem run; otherwise the result is reported as
        // handled and the original is skipped.
        if (!__instance.TryGetComponent(out SpireMounts mounts) || !mounts.Offer(__0, __1!)) return true;
        __result = true; return false;
    }
}

[HarmonyPatch(typeof(Container), "Interact")]
internal static class SpireMountTakePatch {
    private static bool Prefix(Container __instance, Humanoid __0, bool __1, bool __2, ref bool __result) {
        // Only a call with the first flag false and the second true, the alternate use named in
        // the hover hint, is diverted to Take; any other call goes on to the normal container
        // interaction.
        if (__1 || !__2 || !__instance.TryGetComponent(out SpireMounts mounts) || !mounts.Take(__0)) return true;
        __result = true; return false;
    }
}
