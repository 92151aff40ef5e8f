// Stand-in for the Jotunn modding library (Jotunn, Jotunn.Configs, Jotunn.Entities,
// Jotunn.Managers, Jotunn.Utils, Jotunn.Extensions): Jotunn's own plug-in, which raises
// OnVanillaPrefabsAvailable once the game's prefabs exist; custom pieces cloned from a base
// prefab and registered with ZNetScene; the network compatibility attribute and BindConfig.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.30.2")]
    public sealed class Main : BaseUnityPlugin
    {
        private static bool prefabsAvailable;

        // Raised once, on the first frame in which the game's prefabs exist.
        private void Update()
        {
            if (prefabsAvailable || ZNetScene.instance == null || ObjectDB.instance == null) return;
            prefabsAvailable = true;
            PrefabManager.RaiseVanillaPrefabsAvailable();
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        // Checked by the game's peers when they connect; this one-process world has no others.
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Configs
{
    public sealed class PieceConfig
    {
        internal readonly List<(string Item, int Amount)> Requirements = new List<(string, int)>();

        public string Name { get; set; }
        public string Description { set { } }
        public string PieceTable { set { } }
        public string Category { set { } }
        public string[] Usage { set { } }

        public void AddRequirement(string item, int amount, bool recover) => Requirements.Add((item, amount));
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomPiece
    {
        private static GameObject holder;

        // The base prefab is cloned under an inactive holder, so the clone never wakes.
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            var source = PrefabManager.Instance.GetPrefab(baseName);
            if (source == null) return;
            if (!holder)
            {
                holder = new GameObject("JotunnPrefabs");
                holder.SetActive(false);
            }
            PiecePrefab = UnityEngine.Object.Instantiate(source, holder.transform);
            PiecePrefab.name = name;
            Piece = PiecePrefab.GetComponent<Piece>();
            if (Piece == null) return;
            Piece.m_name = pieceConfig.Name;
            Piece.m_resources = pieceConfig.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = PrefabManager.Instance.GetPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount,
            }).ToArray();
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }

        public bool IsValid() => PiecePrefab != null && Piece != null && Piece.m_resources.All(r => r.m_resItem != null);
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public GameObject GetPrefab(string name) =>
            (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null) ??
            (ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null);
    }

    public sealed class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        // A piece is placeable once ZNetScene knows its prefab; a name already taken is refused.
        public bool AddPiece(CustomPiece customPiece)
        {
            if (ZNetScene.instance.GetPrefab(customPiece.PiecePrefab.name) != null) return false;
            ZNetScene.instance.m_prefabs.Add(customPiece.PiecePrefab);
            return true;
        }

        public void RemovePiece(CustomPiece customPiece)
        {
            ZNetScene.instance.m_prefabs.Remove(customPiece.PiecePrefab);
            UnityEngine.Object.Destroy(customPiece.PiecePrefab);
        }
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue, string description,
            AcceptableValueBase acceptableValues = null) =>
            config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues));
    }
}
