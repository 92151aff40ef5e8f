/*
 * Keeps a cached index of spire positions and uses it to decide whether a spawn point is
 * protected. It reads ZDOMan's private object dictionary by reflection, rebuilding at most every
 * two seconds unless invalidated. Greater spires become zones; lesser and trophy spires become
 * contributors whose bonuses add to any zone within LinkRadius. Each query method refreshes first,
 * and a change of ZDOMan instance wipes the cache. Reject combines IsHostile and IsProtected and
 * leaves the final call to SpireRules.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
namespace ValdeLin.BoneSpire
{
    internal static class SpawnProtection
    {
        private static readonly FieldInfo ObjectsField = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        private static readonly int GreaterHash = StringExtensionMethods.GetStableHashCode(BoneSpirePlugin.GreaterName);
        private static readonly int TrophyHash = StringExtensionMethods.GetStableHashCode(BoneSpirePlugin.TrophyName);
        private static readonly int LesserHash = StringExtensionMethods.GetStableHashCode(BoneSpirePlugin.LesserName);

        /// <summary>
        /// The ZDOMan instance the cache was built from; comparing against it detects a new or
        /// closed world.
        /// </summary>
        private static ZDOMan _world;
        private static float _nextRefresh;
        private static bool _warned;
        internal sealed class Zone { public ZDO Id; public Vector3 Position; public float Radius; }
        private sealed class Contributor { public Vector3 Position; public float Bonus; }
        private static readonly List<Zone> Zones = new List<Zone>();
        private static readonly List<Contributor> Lesser = new List<Contributor>();

        /// <summary>
        /// Throws unless the reflected field is exactly Dictionary&lt;ZDOID, ZDO&gt; and
        /// SpawnSystem has IsSpawnPointGood(SpawnData, ref Vector3) and Spawn(SpawnData, Vector3,
        /// bool).
        /// </summary>
        internal static void ValidateApi()
        {
            if (ObjectsField == null || ObjectsField.FieldType != typeof(Dictionary<ZDOID, ZDO>))
                throw new MissingFieldException("ZDOMan.m_objectsByID contract changed; update Bone Spire for this game version.");
            if (AccessTools.Method(typeof(SpawnSystem), "IsSpawnPointGood",
                    new[] { typeof(SpawnSystem.SpawnData), typeof(Vector3).MakeByRefType() }) == null ||
                AccessTools.Method(typeof(SpawnSystem), "Spawn",
                    new[] { typeof(SpawnSystem.SpawnData), typeof(Vector3), typeof(bool) }) == null)
                throw new MissingMethodException("SpawnSystem hook signatures changed.");
        }

        internal static void Reset() { _world = null; Zones.Clear(); Lesser.Clear(); _nextRefresh = 0; _warned = false; }
        /// <summary>
        /// Zeroing the timer makes the next query rebuild, whatever time remains.
        /// </summary>
        internal static void Invalidate() => _nextRefresh = 0;

        private static void Refresh()
        {
            var world = ZDOMan.instance;
            // A different instance, including null, clears everything, so zones from one world
            // never leak into another.
            if (!ReferenceEquals(world, _world)) { Reset(); _world = world; }
            if (world == null || Time.time < _nextRefresh) return;
            _nextRefresh = Time.time + 2;
            // The lists are rebuilt from scratch each time, so removed spires drop out.
            Zones.Clear(); Lesser.Clear();
            try
            {
                var objects = (Dictionary<ZDOID, ZDO>)ObjectsField.GetValue(world);
                foreach (var zdo in objects.Values)
                {
                    if (zdo == null) continue;
                    int prefab = zdo.GetPrefab();
                    if (prefab == GreaterHash)
                        Zones.Add(new Zone { Id = zdo, Position = zdo.GetPosition() });
                    else if (prefab == LesserHash || prefab == TrophyHash)
                    {
                        // Trophy spires count as lesser ones, with the lesser capacity. Only
                        // positive bonuses are kept.
                        var bonus = SpireRules.LesserBonus(zdo.GetInt(SpireBehaviour.CountKey),
                            SpireRules.Capacity(false, StorageRules.BoneStackSize()));
                        if (bonus > 0) Lesser.Add(new Contributor { Position = zdo.GetPosition(), Bonus = bonus });
                    }
                }
                // Radii are computed only after every contributor is collected, because SumBonuses
                // reads the full Lesser list.
                foreach (var zone in Zones)
                    zone.Radius = SpireRules.Radius(zone.Id.GetInt(SpireBehaviour.CountKey),
                        SpireRules.Capacity(true, StorageRules.BoneStackSize()), SumBonuses(zone.Position));
            }
            catch (Exception ex)
            {
                // On failure nothing is protected until a later refresh succeeds. The error is
                // logged once per world, since Reset clears _warned.
                Zones.Clear(); Lesser.Clear();
                if (!_warned) { _warned = true; BoneSpirePlugin.Log.LogError("Spawn protection index failed: " + ex); }
            }
        }

        /// <summary>
        /// A contributor within LinkRadius of two greater spires adds to both. The double sum is
        /// capped at float.MaxValue instead of overflowing to infinity.
        /// </summary>
        private static float SumBonuses(Vector3 center)
        {
            double sum = 0;
            foreach (var lesser in Lesser)
                if (SpireRules.Within(center.x, center.z, lesser.Position.x, lesser.Position.z, SpireRules.LinkRadius))
                    sum += lesser.Bonus;
            return (float)Math.Min(float.MaxValue, sum);
        }
        internal static float BonusAt(Vector3 center) { Refresh(); return SumBonuses(center); }
        internal static IReadOnlyList<Zone> CurrentZones() { Refresh(); return Zones; }
        /// <summary>
        /// Uses LinkRadius rather than a zone's protection radius, so it answers whether a lesser
        /// spire here links to a greater one.
        /// </summary>
        internal static bool HasGreaterAt(Vector3 position)
        {
            Refresh();
            foreach (var zone in Zones)
                if (SpireRules.Within(zone.Position.x, zone.Position.z, position.x, position.z, SpireRules.LinkRadius))
                    return true;
            return false;
        }

        internal static bool IsProtected(Vector3 position)
        {
            Refresh();
            foreach (var zone in Zones)
                if (zone.Radius > 0 &&
                    SpireRules.Within(zone.Position.x, zone.Position.z, position.x, position.z, zone.Radius))
                    return true;
            return false;
        }

        internal static bool IsHostile(GameObject prefab)
        {
            var character = prefab != null ? prefab.GetComponent<Character>() : null;
            if (character == null) return false;
            // Exact prefab names; a renamed clone of these would fall through to the faction
            // check.
            switch (prefab.name)
            {
                case "Boar": case "Deer": case "Neck": case "Hare":
                    return false;
            }
            // The listed factions count as peaceful; every other faction counts as hostile.
            switch (character.m_faction)
            {
                case Character.Faction.Players:
                case Character.Faction.AnimalsVeg:
                case Character.Faction.Dverger:
                case Character.Faction.PlayerSpawned:
                case Character.Faction.TrainingDummy:
                    return false;
                default:
                    return true;
            }
        }

        internal static bool Reject(SpawnSystem.SpawnData spawn, Vector3 position, bool raid = false)
        {
            // A null spawn is never rejected. Non-hostile spawns outside raids pass without a zone
            // lookup.
            if (spawn == null) return false;
            bool hostile = IsHostile(spawn.m_prefab);
            if (!hostile && !raid) return false;
            return SpireRules.ShouldSuppressSpawn(IsProtected(position), hostile, raid);
        }
    }
}
