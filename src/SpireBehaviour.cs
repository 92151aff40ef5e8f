/*
 * Drives a spire piece from the bone count in its Container inventory. Start derives a
 * position-based variant, registers greater spires with SpireAtmosphere, and hooks inventory
 * changes. The network owner writes the count to the ZDO under CountKey, and other clients and
 * SpawnProtection read it from there. Refresh maps the count to a growth stage that swaps the
 * model, posts and collider, while Update picks a detail level from camera distance. Harmony
 * patches add Status to the hover text, block interaction when SpireAccess.CanAimAt fails, and on
 * owner destruction run Container.Load and drop mounts.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValdeLin.BoneSpire
{
    public sealed class SpireBehaviour : MonoBehaviour
    {
        /// <summary>
        /// ZDO int key for the stored bone count, shared with SpawnProtection.
        /// </summary>
        internal const string CountKey = "gp_bs_bones_v1";
        public bool IsGreater, IsTrophy;
        public TrophyHalo Halo;
        SpireMounts mounts;
        public Transform VisualRoot;
        public BoxCollider GrowingBody;
        public Transform UpperPost, TopPost;
        Collider[] _bodyColliders;
        /// <summary>
        /// Resolved once from the BS_Collision child, or an empty array if that child is missing;
        /// later changes to the children are not picked up.
        /// </summary>
        internal Collider[] BodyColliders => _bodyColliders ??= transform.Find("BS_Collision") is { } t ? t.GetComponentsInChildren<Collider>(true) : Array.Empty<Collider>();
        int _variant;
        /// <summary>
        /// -1 means no detail level or stage has been applied yet.
        /// </summary>
        int _detail = -1, _stage = -1;
        float _nextDetail;
        Container _container;
        ZNetView _view;
        Inventory _inventory;
        public int Capacity => SpireRules.Capacity(IsGreater, StorageRules.BoneStackSize());
        public int Stored { get; private set; }
        bool _hadBones;
        float _nextRefresh;
        bool _visualError;

        void Start()
        {
            mounts = GetComponent<SpireMounts>();
            _view = GetComponent<ZNetView>();
            _container = GetComponent<Container>();
            // Without a valid view and a container, nothing is registered or hooked.
            if (_view == null || !_view.IsValid() || _container == null) return;
            if (IsGreater) SpireAtmosphere.Register(this);
            if (Halo != null) Halo.Placed();

            Vector3 p = transform.position;
            // Hashes the position rounded to 0.1 m, so every client derives the same look for the
            // same spot. Lesser spires take variant h mod 3 and yaw h mod 360°; greater spires
            // keep variant 0 and no rotation.
            int h = (Mathf.RoundToInt(p.x * 10f) * 73856093) ^ (Mathf.RoundToInt(p.z * 10f) * 19349663);
            _variant = IsGreater ? 0 : (int)((uint)h % 3);
            if (!IsGreater) VisualRoot.localRotation = Quaternion.Euler(0f, (uint)h % 360, 0f);

            _inventory = _container.GetInventory();
            if (_inventory != null)
            {
                StorageRules.Track(_inventory, this);
                _inventory.m_onChanged += InventoryChanged;
                SpawnProtection.Invalidate();
                Refresh();
            }
        }

        void OnDestroy()
        {
            if (IsGreater) SpireAtmosphere.Unregister(this);
            if (_inventory != null)
            {
                _inventory.m_onChanged -= InventoryChanged;
                StorageRules.Untrack(_inventory);
            }
            SpawnProtection.Invalidate();
        }

        void InventoryChanged()
        {
            // Ignores changes raised while the inventory is loading.
            if (StorageRules.IsLoading(_inventory)) return;
            StorageRules.Repack(_inventory, true);
            // Only the owner writes the ZDO, and only when the value differs.
            if (_view != null && _view.IsValid() && _view.IsOwner())
            {
                int stored = StorageRules.Count(_inventory);
                ZDO zdo = _view.GetZDO();
                if (zdo.GetInt(CountKey, -1) != stored) zdo.Set(CountKey, stored);
            }
            _nextRefresh = 0f;
            SpawnProtection.Invalidate();
            Refresh();
        }

        void Update()
        {
            if (Time.time >= _nextDetail)
            {
                _nextDetail = Time.time + 0.35f;
                Camera cam = Camera.main;
                float distance = cam != null ? Vector3.Distance(cam.transform.position, transform.position + Vector3.up * (IsGreater ? 10f : 6f)) : 0f;
                // Over 200 m gives level 3, over 70 m gives 2, over 25 m gives 1, otherwise 0. For
                // example, 100 m gives 2, and no camera means distance 0 and level 0.
                int desired = distance > 200f ? 3 : distance > 70f ? 2 : distance > 25f ? 1 : 0;
                if (desired != _detail)
                {
                    bool ready = BoneMesh.Ready(IsGreater, desired, _variant);
                    // Switches only once the wanted mesh is ready. From level 3 it falls back to
                    // level 0 instead, so an approached spire never stays at the coarsest model.
                    if (ready || _detail == 3)
                    {
                        _detail = ready ? desired : 0;
                        if (Halo != null) Halo.SetDetail(_detail);
                        BoneMesh.SetModel(VisualRoot, IsGreater, Math.Max(0, _stage), _detail, _variant);
                    }
                }
            }
            if (_inventory != null && Time.time >= _nextRefresh) { _nextRefresh = Time.time + 0.5f; Refresh(); }
        }

        void Refresh()
        {
            if (_view == null || !_view.IsValid()) return;
            int stored = StorageRules.Count(_inventory);
            if (_view.IsOwner())
            {
                if (_view.GetZDO().GetInt(CountKey, -1) != stored) _view.GetZDO().Set(CountKey, stored);
            }
            else stored = _view.GetZDO().GetInt(CountKey, stored);
            if (Stored != stored) SpawnProtection.Invalidate();
            Stored = stored;
            int stage = SpireRules.Stage(stored, IsGreater, Capacity);
            bool hasBones = stored > 0;
            // Skips when the stage is unchanged and, for lesser spires, empty-versus-filled is
            // unchanged. After one visual exception it stops updating for good.
            if (_visualError || (stage == _stage && (IsGreater || hasBones == _hadBones))) return;
            try
            {
                BoneMesh.SetModel(VisualRoot, IsGreater, stage, Math.Max(0, _detail), _variant);
                if (!IsGreater)
                {
                    // Height is at least 4 m, or 8 m for trophies. The upper post shows above 4 m
                    // and the top post above 8 m, so a trophy always shows its upper post.
                    float totalHeight = Math.Max(IsTrophy ? 8f : 4f, SpireRules.LesserHeight(stage));
                    if (Halo != null) Halo.Grow(BoneMesh.CoveringTop(_variant, stage));
                    NativeTimber.Show(UpperPost, totalHeight > 4f);
                    NativeTimber.Show(TopPost, totalHeight > 8f);
                    if (GrowingBody != null)
                    {
                        // The collider rises from the base to the current total height.
                        GrowingBody.center = new Vector3(0f, totalHeight * .5f, 0f);
                        GrowingBody.size = new Vector3(GrowingBody.size.x, totalHeight, GrowingBody.size.z);
                    }
                }
                _stage = stage;
                _hadBones = hasBones;
            }
            catch (Exception exception)
            {
                _visualError = true;
                BoneSpirePlugin.Log.LogError("Spire visual update failed; retaining last model. " + exception);
            }
        }

        public string Status()
        {
            // Greater spires report their radius including linked bonuses. Lesser ones report
            // their own contribution only when a greater spire is within LinkRadius.
            string coverage = IsGreater
                ? "\nProtection radius: " + SpireRules.Radius(Stored, Capacity, SpawnProtection.BonusAt(transform.position)).ToString("0.###") + " m"
                : (SpawnProtection.HasGreaterAt(transform.position)
                    ? "\nGreater Spire in range\nContribution: " + SpireRules.LesserBonus(Stored, Capacity).ToString("0.###") + " m"
                    : "\nNo Greater Spire in range\nContribution: 0 m");
            if (mounts != null) coverage += mounts.Hover();
            if (StorageRules.IsRecovering(_inventory)) coverage += "\nLegacy contents preserved. Withdraw items to finish resizing.";
            return coverage;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    internal static class SpireHoverPatch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            var spire = __instance.GetComponent<SpireBehaviour>();
            // Clears the whole hover text when the local player can't aim at the spire.
            if (spire != null) __result = SpireAccess.CanAimAt(spire, Player.m_localPlayer) ? __result + spire.Status() : string.Empty;
        }
    }

    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    internal static class SpireInteractRangePatch
    {
        private static bool Prefix(Container __instance, Humanoid __0, ref bool __result)
        {
            var spire = __instance.GetComponent<SpireBehaviour>();
            // Skips the original Interact and reports failure when the interactor can't aim at the
            // spire.
            if (spire == null || SpireAccess.CanAimAt(spire, __0)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), "OnDestroyed")]
    internal static class SpireDestructionPatch
    {
        /// <summary>
        /// Delegate to Container's private Load method.
        /// </summary>
        private static readonly Func<Container, bool> Load = AccessTools.MethodDelegate<Func<Container, bool>>(AccessTools.Method(typeof(Container), "Load"));

        private static void Prefix(Container __instance)
        {
            if (!__instance.TryGetComponent<SpireBehaviour>(out _)) return;
            var view = __instance.GetComponent<ZNetView>();
            // Only the valid owner runs Load and then drops mounted items; other clients leave the
            // container alone.
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            Load(__instance);
            __instance.GetComponent<SpireMounts>()?.DropAll();
        }
    }
}
