/*
 * Holds the spire's storage and protection arithmetic and enforces it through Harmony patches.
 * SpireRules and ProtectionValues are pure calculations: grid sizes, capacity, fill fraction,
 * stages, and a protection radius interpolated between sanitized bounds. StorageRules attaches
 * state to each Inventory it is told about, linking it to its SpireBehaviour with a load nesting
 * count and a repack guard. The add, move and drop patches ask Allows, so a tracked inventory
 * accepts only bone fragments up to capacity, except while an Inventory.Load is running.
 * Container.Load is bracketed: the grid is enlarged beforehand so saved items fit, then repacked
 * into the spire's grid afterwards. The spawn patches veto spawns that SpawnProtection.Reject
 * refuses, and SpireThumbnail loads and caches piece icons.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace ValdeLin.BoneSpire;

public static class SpireRules {
    /// <summary>
    /// The two capacities are what Stage uses when no capacity is passed. They equal the grid sizes
    /// times a stack of 50, e.g. 6 × 3 × 50 = 900 and 2 × 2 × 50 = 200.
    /// </summary>
    public const int GreaterWidth = 6, GreaterRows = 3, LesserWidth = 2, LesserRows = 2, GreaterCapacity = 900, LesserCapacity = 200;
    /// <summary>
    /// Arguments in order: greater minimum and maximum radius, lesser minimum and maximum bonus,
    /// link radius.
    /// </summary>
    internal static ProtectionValues Protection = new(10, 100, 0, 5, 100);
    public static float MinimumRadius => Protection.GreaterMin;
    public static float MaximumRadius => Protection.GreaterMax;
    public static float LinkRadius => Protection.Link;
    public static float SatelliteBonus => Protection.LesserMax;
    /// <summary>
    /// Measures how far the covered height rises above a point 0.1 below the mount and adds one
    /// stage per half unit, capped at 5. Example: covered 1.2 with mount 1.0 gives 0.3, doubled to
    /// 0.6, ceiling 1; covered 3.0 gives 2.1, then 4.2, capped to 5.
    /// </summary>
    internal static int OrnamentStage(float coveredHeight, float mountHeight) {
        double bones = coveredHeight - (mountHeight - .1f);
        return bones <= 0 ? 0 : (int)Math.Min(5, Math.Ceiling(bones * 2));
    }
    public static int Width(bool greater) => greater ? GreaterWidth : LesserWidth;
    public static int Rows(bool greater) => greater ? GreaterRows : LesserRows;
    /// <summary>
    /// Multiplies in long and clamps to int.MaxValue; stack sizes below 1 count as 1.
    /// </summary>
    public static int Capacity(bool greater, int stackSize) => (int)Math.Min(int.MaxValue, (long)Width(greater) * Rows(greater) * Math.Max(1, stackSize));
    /// <summary>
    /// Rows needed to hold itemCount stacks at this width, by ceiling division, and never fewer
    /// than the normal rows. Example: lesser width 2 with 120 stacks needs 60 rows.
    /// </summary>
    public static int RecoveryRows(bool greater, int itemCount) { int width = Width(greater); return (int)Math.Max(Rows(greater), (Math.Max(0, itemCount) + (long)width - 1) / width); }
    /// <summary>
    /// Maps stored, clamped to 0..capacity, onto 0..20 by integer division, e.g. 450 of 900 gives
    /// 10. A lesser spire holding any bones reports at least 1, so 5 of 200 gives 1 instead of 0.
    /// </summary>
    public static int Stage(int stored, bool greater, int capacity = 0) { if (capacity <= 0) capacity = greater ? GreaterCapacity : LesserCapacity; int value = (int)(Math.Max(0, Math.Min(capacity, stored)) * 20L / capacity); return greater || stored <= 0 ? value : Math.Max(1, value); }
    /// <summary>
    /// Stages 0 to 3 give 4, stages 4 to 10 give 8, and 11 and above give 12.
    /// </summary>
    public static float LesserHeight(int stage) => stage >= 11 ? 12 : stage >= 4 ? 8 : 4;
    public static bool Full(int stored, int capacity) => capacity > 0 && stored >= capacity;
    public static float Fill(int stored, int capacity) => capacity <= 0 ? 0 : (float)Math.Max(0, Math.Min(1, (double)stored / capacity));
    public static float LesserBonus(int stored, int capacity) => Protection.Lerp(Protection.LesserMin, SatelliteBonus, Fill(stored, capacity));
    /// <summary>
    /// Interpolates the greater radius by fill and adds a non-negative lesser bonus. With the
    /// defaults, 450 of 900 gives 10 + 90 × 0.5 = 55, and a bonus of 5 makes it 60.
    /// </summary>
    public static float Radius(int stored, int capacity, float lesserBonus) => (float)Math.Min(float.MaxValue, (double)Protection.Lerp(MinimumRadius, MaximumRadius, Fill(stored, capacity)) + Math.Max(0, lesserBonus));
    /// <summary>
    /// Horizontal distance test done in double and without a square root; the boundary counts as
    /// inside.
    /// </summary>
    public static bool Within(float ax, float az, float bx, float bz, float radius) { double dx = (double)ax - bx, dz = (double)az - bz; return dx * dx + dz * dz <= (double)radius * radius; }
    /// <summary>
    /// The sum is taken in long, so a huge amount cannot wrap around below capacity.
    /// </summary>
    public static bool CanDeposit(bool bone, int stored, int amount, int capacity) => bone && amount > 0 && stored >= 0 && stored + (long)amount <= capacity;
    public static bool ShouldSuppressSpawn(bool protectedPosition, bool hostileFaction, bool raid) => protectedPosition && (hostileFaction || raid);
}

internal sealed class ProtectionValues {
    internal readonly float GreaterMin, GreaterMax, LesserMin, LesserMax, Link;
    /// <summary>
    /// Each value is sanitized, and each maximum is raised to its minimum if lower; e.g. greater
    /// bounds of 50 and 20 become 50 and 50.
    /// </summary>
    internal ProtectionValues(float greaterMin, float greaterMax, float lesserMin, float lesserMax, float link) { GreaterMin = Distance(greaterMin, 10); GreaterMax = Math.Max(GreaterMin, Distance(greaterMax, 100)); LesserMin = Distance(lesserMin, 0); LesserMax = Math.Max(LesserMin, Distance(lesserMax, 5)); Link = Distance(link, 100); }
    /// <summary>
    /// NaN or infinity falls back to the default; negative values become 0.
    /// </summary>
    internal static float Distance(float value, float fallback) => float.IsInfinity(value) || float.IsNaN(value) ? fallback : Math.Max(0, value);
    internal float Lerp(float min, float max, float fill) => (float)(min + ((double)max - min) * fill);
}

[HarmonyPatch(typeof(SpawnSystem), "Spawn", new Type[] { typeof(SpawnSystem.SpawnData), typeof(Vector3), typeof(bool) })]
internal static class SpireSpawnPatch {
    // Returning false skips the original Spawn.
    private static bool Prefix(SpawnSystem.SpawnData __0, Vector3 __1, bool __2) => !SpawnProtection.Reject(__0, __1, __2);
}

[HarmonyPatch(typeof(SpawnSystem), "IsSpawnPointGood", new Type[] { typeof(SpawnSystem.SpawnData), typeof(Vector3) }, new[] { ArgumentType.Normal, ArgumentType.Ref })]
internal static class SpireSpawnPointPatch {
    private static void Postfix(SpawnSystem.SpawnData __0, ref Vector3 __1, ref bool __result) {
        // Can only turn an accepted point into a rejected one; here the third Reject argument is
        // passed as false.
        if (__result && SpawnProtection.Reject(__0, __1, false)) __result = false;
    }
}

internal static class SpireThumbnail {
    /// <summary>
    /// Does nothing without a graphics device. Each name's PNG is loaded once and its sprite
    /// cached; if reading or decoding fails, the texture is destroyed and the exception rethrown,
    /// leaving nothing cached.
    /// </summary>
    internal static void Apply(GameObject prefab, string name) {
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;
        if (!Icons.TryGetValue(name, out Sprite icon)) {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try {
                string iconPath = Path.Combine(BoneSpirePlugin.AssetDirectory, name + "-icon.png");
                if (!ImageConversion.LoadImage(texture, File.ReadAllBytes(iconPath), true)) throw new InvalidDataException(iconPath);
                icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
                Icons.Add(name, icon);
            } catch {
                UnityEngine.Object.Destroy(texture);
                throw;
            }
        }
        prefab.GetComponent<Piece>().m_icon = icon;
    }
    /// <summary>
    /// Destroys each cached sprite and its texture; a later Apply reloads from disk.
    /// </summary>
    internal static void Dispose() {
        foreach (var icon in Icons.Values) { UnityEngine.Object.Destroy(icon.texture); UnityEngine.Object.Destroy(icon); }
        Icons.Clear();
    }
    private static readonly System.Collections.Generic.Dictionary<string, Sprite> Icons = new(StringComparer.Ordinal);
}

internal static class StorageRules {
    /// <summary>
    /// Weakly keyed, so an entry is kept no longer than its Inventory is reachable.
    /// </summary>
    private static readonly ConditionalWeakTable<Inventory, State> States = new();
    private static readonly FieldInfo WidthField = AccessTools.Field(typeof(Inventory), "m_width");
    private static readonly FieldInfo HeightField = AccessTools.Field(typeof(Inventory), "m_height");
    /// <summary>
    /// Loading counts nested Load calls; Repacking stops Repack from re-entering itself.
    /// </summary>
    private sealed class State { public SpireBehaviour? Spire; public int Loading; public bool Repacking; }
    internal static int BoneStackSize() {
        var bone = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("BoneFragments") : null;
        // Falls back to 50 when the object database or the bone prefab is unavailable, and never
        // returns less than 1.
        return bone == null ? 50 : Math.Max(1, bone.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
    }
    /// <summary>
    /// True when a tracked inventory holds more stacks than the spire's normal grid, e.g. 19 stacks
    /// against a 6 × 3 greater grid. New deposits are refused while this holds.
    /// </summary>
    internal static bool IsRecovering(Inventory inv) =>
        inv != null && States.TryGetValue(inv, out State st) && st.Spire != null && inv.GetAllItems().Count > SpireRules.Width(st.Spire.IsGreater) * SpireRules.Rows(st.Spire.IsGreater);
    /// <summary>
    /// Must run before Container.Load. It tracks the inventory and grows it to at least 8 wide and
    /// 60 rows (RecoveryRows for 120 lesser stacks), so saved items outside the spire grid can
    /// load.
    /// </summary>
    internal static void PrepareLoad(Container container) {
        SpireBehaviour? spire = container.GetComponent<SpireBehaviour>(); Inventory? inv = container.GetInventory();
        if (spire == null || inv == null) return; Track(inv, spire); WidthField.SetValue(inv, Math.Max(8, inv.GetWidth())); HeightField.SetValue(inv, Math.Max(SpireRules.RecoveryRows(false, 120), inv.GetHeight()));
    }
    /// <summary>
    /// Skipped for untracked inventories, during a load, or when already repacking. Items are
    /// ordered row by row, then the grid is set to the spire width and just enough rows.
    /// </summary>
    internal static void Repack(Inventory inv, bool notify) {
        if (inv == null || !States.TryGetValue(inv, out State st) || st.Spire == null || st.Loading > 0 || st.Repacking) return;
        st.Repacking = true;
        try {
            int width = SpireRules.Width(st.Spire.IsGreater);
            ItemDrop.ItemData[] items = inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToArray();
            int neededRows = SpireRules.RecoveryRows(st.Spire.IsGreater, items.Length);
            WidthField.SetValue(inv, width); HeightField.SetValue(inv, neededRows);
            var occupied = new System.Collections.Generic.HashSet<long>();
            // When every item is inside the new grid and no two share a cell, positions are left
            // alone.
            if (!items.Any(i => i.m_gridPos.x < 0 || i.m_gridPos.x >= width || i.m_gridPos.y < 0 || i.m_gridPos.y >= neededRows || !occupied.Add((long)i.m_gridPos.y * width + i.m_gridPos.x))) return;
            // Otherwise items are laid out in their sorted order, item i going to column i % width
            // and row i / width; at width 2, item 3 goes to (1, 1).
            bool moved = false; for (int i = 0; i < items.Length; i++) { Vector2i position = new(i % width, i / width); if (items[i].m_gridPos.x != position.x || items[i].m_gridPos.y != position.y) { items[i].m_gridPos = position; moved = true; } }
            if (moved && notify) inv.m_onChanged?.Invoke();
        } finally { st.Repacking = false; }
    }
    internal static void Track(Inventory inv, SpireBehaviour spire) => States.GetOrCreateValue(inv).Spire = spire;
    /// <summary>
    /// Keeps the entry but clears the spire, which lifts every restriction in Allows.
    /// </summary>
    internal static void Untrack(Inventory inv) { if (States.TryGetValue(inv, out State st)) st.Spire = null; }
    internal static bool IsLoading(Inventory inv) => inv != null && States.TryGetValue(inv, out State st) && st.Loading > 0;
    internal static void BeginLoad(Inventory inv) => States.GetOrCreateValue(inv).Loading++;
    /// <summary>
    /// Clamped at zero, so an extra EndLoad cannot make the count negative.
    /// </summary>
    internal static void EndLoad(Inventory inv) { if (States.TryGetValue(inv, out State st)) st.Loading = Math.Max(0, st.Loading - 1); }
    /// <summary>
    /// Identified by drop prefab name when there is one, otherwise by the shared item name.
    /// </summary>
    internal static bool IsBone(ItemDrop.ItemData item) => item != null && (item.m_dropPrefab != null ? Utils.GetPrefabName(item.m_dropPrefab) == "BoneFragments" : item.m_shared != null && item.m_shared.m_name == "$item_bonefragments");
    /// <summary>
    /// Sums only bone stacks, in long, clamped to int.MaxValue.
    /// </summary>
    internal static int Count(Inventory inv) { long count = 0; if (inv != null) foreach (var item in inv.GetAllItems()) if (IsBone(item)) count += Math.Max(0, item.m_stack); return (int)Math.Min(int.MaxValue, count); }
    /// <summary>
    /// Untracked or loading inventories accept anything, and an item already inside is allowed so
    /// rearranging passes. Otherwise the spire must not be recovering, and the item must be bone
    /// and must fit; a negative amount means the whole stack. Example: with capacity 200 and 180
    /// stored, a stack of 30 is rejected but 20 is accepted.
    /// </summary>
    internal static bool Allows(Inventory inv, ItemDrop.ItemData item, int amount) {
        if (inv == null || !States.TryGetValue(inv, out State st) || st.Spire == null || st.Loading > 0) return true;
        if (item != null && inv.ContainsItem(item)) return true;
        return !IsRecovering(inv) && SpireRules.CanDeposit(IsBone(item), Count(inv), amount < 0 ? item != null ? item.m_stack : 0 : amount, st.Spire.Capacity);
    }
    internal static bool CheckArgs(Inventory inv, object[] args) {
        // The first argument may be item data or a prefab GameObject, in which case its ItemDrop
        // data is used. The amount is the second argument if that is an int, else -1 for the whole
        // stack.
        ItemDrop.ItemData? item = args[0] as ItemDrop.ItemData; if (args[0] is UnityEngine.GameObject prefab) item = prefab.GetComponent<ItemDrop>()?.m_itemData;
        int amount = args.Length > 1 && args[1] is int value ? value : -1; return Allows(inv, item, amount);
    }
}

[HarmonyPatch(typeof(Container), "Load")]
internal static class BoneContainerResizePatch {
    private static void Prefix(Container __instance) => StorageRules.PrepareLoad(__instance);
    /// <summary>
    /// Repack runs wherever the load runs, but only the ZDO owner asks it to raise the change
    /// notification.
    /// </summary>
    private static void Postfix(Container __instance) { if (__instance.GetComponent<SpireBehaviour>() == null) return; var view = __instance.GetComponent<ZNetView>(); StorageRules.Repack(__instance.GetInventory(), view != null && view.IsValid() && view.IsOwner()); }
}

[HarmonyPatch]
internal static class BoneInventoryAddPatch {
    /// <summary>
    /// Targets every AddItem and CanAddItem overload that returns bool and whose first parameter is
    /// item data or a GameObject.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods() => typeof(Inventory).GetMethods(AccessTools.all)
        .Where(m => (m.Name == "AddItem" || m.Name == "CanAddItem") && m.ReturnType == typeof(bool) && m.GetParameters().Length > 0 && (m.GetParameters()[0].ParameterType == typeof(ItemDrop.ItemData) || m.GetParameters()[0].ParameterType == typeof(UnityEngine.GameObject)));
    /// <summary>
    /// A refusal reports false and skips the original method.
    /// </summary>
    private static bool Prefix(Inventory __instance, object[] __args, ref bool __result) { if (StorageRules.CheckArgs(__instance, __args)) return true; __result = false; return false; }
}

[HarmonyPatch(typeof(Inventory), "MoveItemToThis", new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
internal static class BoneInventoryMovePatch {
    // Moves within the same inventory pass; returning false skips the original.
    private static bool Prefix(Inventory __instance, Inventory __0, ItemDrop.ItemData __1) => __instance == __0 || StorageRules.Allows(__instance, __1, -1);
}

[HarmonyPatch(typeof(Inventory), "MoveItemToThis", new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
internal static class BoneInventoryMoveAtPatch {
    private static bool Prefix(Inventory __instance, Inventory __0, ItemDrop.ItemData __1, int __2, ref bool __result) { if (__instance == __0 || StorageRules.Allows(__instance, __1, __2)) return true; __result = false; return false; }
}

[HarmonyPatch(typeof(InventoryGrid), "DropItem")]
internal static class BoneInventoryDropPatch {
    private static bool Prefix(InventoryGrid __instance, Inventory __0, ItemDrop.ItemData __1, int __2, ref bool __result) {
        Inventory target = __instance.GetInventory();
        // The message tells a full bone store apart from a wrong item type.
        if (target == __0 || StorageRules.Allows(target, __1, __2)) return true;
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center, StorageRules.IsBone(__1) ? "Bone storage is full. Split the stack to fit the remaining capacity." : "Bone Spires only accept Bone Fragments.");
        __result = false;
        return false;
    }
}

[HarmonyPatch]
internal static class BoneInventoryLoadPatch {
    private static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods() => typeof(Inventory).GetMethods(AccessTools.all).Where(m => m.Name == "Load");
    private static void Prefix(Inventory __instance) => StorageRules.BeginLoad(__instance);
    /// <summary>
    /// Harmony runs the finalizer even when Load throws, so the load count is released either way.
    /// </summary>
    private static void Finalizer(Inventory __instance) => StorageRules.EndLoad(__instance);
}
