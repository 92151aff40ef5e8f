/*
 * Registers three buildable spires with the game, each made by cloning a wooden chest prefab into
 * a storage container with its own collision, timber and baked-mesh visuals. Awake installs
 * Harmony patches and waits for vanilla prefabs; Register then builds the palette and all pieces,
 * removing registered pieces again if any step fails. Update drives the background mesh loader
 * each frame, and OnDestroy tears down patches, config and the shared meshes and materials.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValdeLin.BoneSpire
{
    /// <summary>
    /// Every client must run the mod, with versions matched down to the patch number.
    /// </summary>
    [BepInPlugin(Guid, "Bone Spire", Version)]
    [BepInDependency("com.jotunn.jotunn", "2.30.2")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class BoneSpirePlugin : BaseUnityPlugin
    {
        public const string Guid = "valdelin.bonespire";
        public const string Version = "0.1.9";
        public const string GreaterName = "gp_bonespire_greater";
        public const string LesserName = "gp_bonespire_lesser";
        public const string TrophyName = "gp_bonespire_lesser_trophy";
        internal static ManualLogSource Log;
        internal static string AssetDirectory;
        internal static Material[] Palette;
        private Harmony _harmony;
        private SpireConfig _config;

        private void Awake()
        {
            Log = Logger;
            // Baked mesh files are read from an Assets folder beside the plugin assembly.
            AssetDirectory = Path.Combine(Path.GetDirectoryName(Info.Location), "Assets");
            try
            {
                _config = new SpireConfig(Config);
                SpawnProtection.ValidateApi();
                // PatchAll applies every Harmony patch in this assembly; if a later step throws,
                // the catch removes them again so no half-installed hooks remain.
                _harmony = new Harmony(Guid);
                _harmony.PatchAll(typeof(BoneSpirePlugin).Assembly);
                PrefabManager.OnVanillaPrefabsAvailable += Register;
                Log.LogInfo("Bone Spire " + Version + ": hooks installed; waiting for vanilla prefabs");
            }
            catch (Exception exception)
            {
                _harmony?.UnpatchSelf();
                Log.LogError("Bone Spire initialization failed. No spires registered. " + exception);
            }
        }

        /// <summary>
        /// Runs each frame so queued detail meshes finish loading a few milliseconds at a time.
        /// </summary>
        private void Update() { BoneMesh.AdvanceLoading(); }

        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            _harmony?.UnpatchSelf();
            _config?.Dispose();
            SpireAtmosphere.Reset();
            MountVisual.Dispose();
            SpireThumbnail.Dispose();
            BoneMesh.Dispose();
            if (Palette != null)
            {
                foreach (var material in Palette)
                {
                    if (material != null) { UnityEngine.Object.Destroy(material); }
                }
            }
            SpawnProtection.Reset();
        }

        private void Register()
        {
            // Unsubscribes first so registration runs at most once.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
            var pieces = new List<CustomPiece>();
            try
            {
                // The palette must exist before CreatePiece, because BoneMesh.Create assigns
                // renderer materials from it.
                Palette = BoneMesh.BuildPalette();
                var custom = new[] { CreatePiece(true), CreatePiece(false), CreatePiece(false, true) };
                foreach (var piece in custom)
                {
                    // Stops at the first invalid or rejected piece; the catch then removes those
                    // already added, so the pieces register together or not at all.
                    if (!piece.IsValid() || !PieceManager.Instance.AddPiece(piece))
                    {
                        throw new InvalidOperationException("Failed to register " + piece.PiecePrefab.name);
                    }
                    pieces.Add(piece);
                }
                gameObject.AddComponent<SpireCoverage>();
                Log.LogInfo("Registered all three Bone Spires.");
            }
            catch (Exception exception)
            {
                foreach (var piece in pieces) { PieceManager.Instance.RemovePiece(piece); }
                Log.LogError("Bone Spire registration failed. " + exception);
            }
        }

        private static CustomPiece CreatePiece(bool greater, bool trophy = false)
        {
            string prefab = greater ? GreaterName : trophy ? TrophyName : LesserName;
            string title = greater ? "Greater Bone Spire" : trophy ? "Lesser Trophy Spire" : "Lesser Bone Spire";
            var config = new PieceConfig();
            config.Name = title;
            config.Description = greater
                ? "Store Bone Fragments to expand protection against hostile spawns."
                : trophy
                    ? "Mount a trophy and extend the protection of nearby Greater Spires."
                    : "Store Bone Fragments to extend the protection of nearby Greater Spires.";
            config.PieceTable = "Hammer";
            config.Category = "Misc";
            config.Usage = new[] { "Misc", "Storage" };
            // Greater spires cost 28 round logs, the others 3; the true flag marks them as
            // recoverable.
            config.AddRequirement("RoundLog", greater ? 28 : 3, true);

            var piece = new CustomPiece(prefab, "piece_chest_wood", config);
            GameObject clone = piece.PiecePrefab;
            if (clone == null) { throw new InvalidOperationException("Failed to clone chest for " + prefab); }
            var container = clone.GetComponent<Container>();
            var wear = clone.GetComponent<WearNTear>();
            var zNetView = clone.GetComponent<ZNetView>();
            if (container == null || wear == null || zNetView == null)
            {
                throw new InvalidOperationException("Chest components missing");
            }
            container.m_name = title;
            container.m_width = SpireRules.Width(greater);
            container.m_height = SpireRules.Rows(greater);
            container.m_privacy = Container.PrivacySetting.Public;
            container.m_autoDestroyEmpty = false;
            container.m_open = null;
            container.m_closed = null;
            container.m_defaultItems = new DropTable();
            container.m_destroyedLootPrefab = null;
            zNetView.m_persistent = true;

            // The chest's first collider gives the layer before all colliders are destroyed, so
            // the new collision keeps that gameplay layer; the root layer is the fallback.
            Collider sourceCollider = clone.GetComponentInChildren<Collider>(true);
            int gameplayLayer = sourceCollider != null ? sourceCollider.gameObject.layer : clone.layer;
            // DestroyImmediate removes colliders and effect areas from the prefab at once, where
            // Destroy would leave them until the end of the frame.
            foreach (var renderer in clone.GetComponentsInChildren<Renderer>(true)) { renderer.enabled = false; }
            foreach (var collider in clone.GetComponentsInChildren<Collider>(true)) { UnityEngine.Object.DestroyImmediate(collider); }
            foreach (var area in clone.GetComponentsInChildren<EffectArea>(true)) { UnityEngine.Object.DestroyImmediate(area); }
            foreach (var animator in clone.GetComponentsInChildren<Animator>(true)) { animator.enabled = false; }
            foreach (var group in clone.GetComponentsInChildren<LODGroup>(true)) { group.enabled = false; }
            wear.m_new = null;
            wear.m_worn = null;
            wear.m_broken = null;
            wear.m_wet = null;
            // With no roof or support wear and no fragments, the piece does not decay from weather
            // or missing support and leaves no debris.
            wear.m_noRoofWear = true;
            wear.m_noSupportWear = true;
            wear.m_autoCreateFragments = false;
            wear.m_fragmentRoots = Array.Empty<GameObject>();
            piece.Piece.m_groundOnly = true;
            piece.Piece.m_clipGround = true;

            var collision = new GameObject("BS_Collision") { layer = gameplayLayer };
            collision.transform.SetParent(clone.transform, false);
            BoxCollider coreCollider = null;
            if (greater)
            {
                // Five stacked 4 m boxes narrowing by 0.8 per step, from 4.7 wide at the base to
                // 1.5 at 16 to 20 m, give a tapering 20 m body.
                AddBox(collision, 0f, 4f, 4.7f);
                AddBox(collision, 4f, 8f, 3.9f);
                AddBox(collision, 8f, 12f, 3.1f);
                AddBox(collision, 12f, 16f, 2.3f);
                AddBox(collision, 16f, 20f, 1.5f);
            }
            else
            {
                // One thin box, twice as tall for the trophy variant; it is handed to
                // SpireBehaviour as GrowingBody.
                coreCollider = AddBox(collision, 0f, trophy ? 8f : 4f, 0.68f);
            }

            var core = new GameObject("BS_CoreWood").transform;
            core.SetParent(clone.transform, false);
            Transform[] lesserPosts = null;
            Transform[] greaterSockets = null;
            if (greater) { greaterSockets = NativeTimber.BuildGreater(core); }
            else
            {
                lesserPosts = NativeTimber.BuildLesser(core);
                if (trophy) { NativeTimber.Show(lesserPosts[0], true); }
            }

            Transform visual = BoneMesh.Create(greater ? "greater.bsm" : "lesser.bsm", clone.transform);
            // Starts with only tier 0 parts of the base detail level visible.
            BoneMesh.SetModel(visual, greater, 0, 0);
            var behaviour = clone.AddComponent<SpireBehaviour>();
            behaviour.IsGreater = greater;
            behaviour.IsTrophy = trophy;
            behaviour.VisualRoot = visual;
            behaviour.GrowingBody = coreCollider;
            behaviour.UpperPost = lesserPosts != null ? lesserPosts[0] : null;
            behaviour.TopPost = lesserPosts != null ? lesserPosts[1] : null;
            if (greater || trophy)
            {
                // Trophy spires take their sockets from the halo rather than from the timber;
                // plain lesser spires get no SpireMounts.
                if (trophy) { greaterSockets = TrophyHalo.Build(behaviour); }
                var mounts = clone.AddComponent<SpireMounts>();
                mounts.Trophy = trophy;
                mounts.Sockets = greaterSockets;
                // The empty skull visual is built only when a graphics device exists, so runs
                // without graphics skip it.
                if (trophy && SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
                {
                    var skull = PrefabManager.Instance.GetPrefab("TrophySkeleton");
                    if (skull != null)
                    {
                        mounts.EmptySkull = MountVisual.Trophy(skull, skull.GetComponent<ItemDrop>().m_itemData, greaterSockets[0]);
                    }
                }
            }
            SpireThumbnail.Apply(clone, greater ? "greater" : trophy ? "trophy" : "lesser");
            return piece;
        }

        private static BoxCollider AddBox(GameObject obj, float bottom, float top, float width)
        {
            var box = obj.AddComponent<BoxCollider>();
            // Example: bottom 4, top 8, width 3.9 gives centre height 6 and size 3.9 by 4 by 3.9,
            // so the box spans exactly 4 to 8.
            box.center = new Vector3(0f, (bottom + top) * 0.5f, 0f);
            box.size = new Vector3(width, top - bottom, width);
            return box;
        }
    }
}
