/*
 * Decides whether the local player aims at and can reach a spire's solid body colliders, and
 * blends the environment toward a configured night preset while the player stands within a radius
 * of a registered greater spire. The blending is a Harmony prefix on EnvMan.SetEnv that swaps the
 * environment argument. It keeps its state in static fields across calls: the radius check result,
 * the resolved preset and the blend's start and progress. Register, Unregister and Invalidate
 * force a fresh radius check, and Reset drops everything.
 */
using System;
using UnityEngine;

namespace ValdeLin.BoneSpire
{
    internal static class SpireAccess
    {
        /// <summary>
        /// True only for the local player with a camera present, when the nearest solid collider
        /// hit by the camera's forward ray lies within reach of the eye point.
        /// </summary>
        internal static bool CanAimAt(SpireBehaviour spire, Humanoid user)
        {
            var player = user as Player;
            if (player == null || player != Player.m_localPlayer || GameCamera.instance == null) return false;
            var aim = GameCamera.instance.transform;
            var eye = player.GetEyePoint();
            float interaction = InventoryGui.instance != null
                ? InventoryGui.instance.m_autoCloseDistance : 4f;
            // The reach is the smaller of the two limits, e.g. 5 and 4 give 4.
            float distance = Mathf.Min(player.m_maxInteractDistance, interaction);
            if (distance <= 0) return false;
            var ray = new Ray(aim.position, aim.forward);
            // The search covers the offset from camera to eye plus the reach, e.g. 3 + 4 + 0.01 =
            // 7.01.
            float searchDistance = Vector3.Distance(aim.position, eye) + distance + 0.01f;
            bool aimed = false;
            foreach (var collider in spire.BodyColliders)
            {
                RaycastHit hit;
                if (!IsSolid(collider) || !collider.Raycast(ray, out hit, searchDistance)) continue;
                // Shrinking the search to each hit lets a later collider count only if it is hit
                // nearer, so aimed reflects the nearest hit.
                searchDistance = hit.distance;
                aimed = (hit.point - eye).sqrMagnitude <= distance * distance;
            }
            return aimed;
        }

        /// <summary>
        /// A container without a spire keeps its own distance. A spire gives the eye's distance to
        /// its nearest solid collider, or infinity when that exceeds the player's reach, when there
        /// is no solid collider, or when there is no player.
        /// </summary>
        internal static float OpenContainerDistance(float originalDistance, Container container, Player player)
        {
            SpireBehaviour spire;
            if (container == null || !container.TryGetComponent<SpireBehaviour>(out spire)) return originalDistance;
            if (player == null) return float.PositiveInfinity;
            var eye = player.GetEyePoint();
            float nearestSq = float.PositiveInfinity;
            foreach (var collider in spire.BodyColliders)
                if (IsSolid(collider))
                    nearestSq = Mathf.Min(nearestSq, (collider.ClosestPoint(eye) - eye).sqrMagnitude);
            float distance = Mathf.Sqrt(nearestSq);
            return distance <= player.m_maxInteractDistance ? distance : float.PositiveInfinity;
        }

        /// <summary>
        /// Disabled, trigger and inactive colliders are ignored by both checks.
        /// </summary>
        private static bool IsSolid(Collider surface)
        {
            return surface != null && surface.enabled && !surface.isTrigger && surface.gameObject.activeInHierarchy;
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(EnvMan), "SetEnv",
        new[] { typeof(EnvSetup), typeof(float), typeof(float), typeof(float), typeof(float), typeof(float) })]
    internal static class SpireAtmosphere
    {
        // Only spires flagged IsGreater are held; null is ignored.
        private static readonly System.Collections.Generic.HashSet<SpireBehaviour> Greaters = new System.Collections.Generic.HashSet<SpireBehaviour>();
        private static readonly Func<EnvMan, string, EnvSetup> Lookup =
            HarmonyLib.AccessTools.MethodDelegate<Func<EnvMan, string, EnvSetup>>(
                HarmonyLib.AccessTools.Method(typeof(EnvMan), "GetEnv", new[] { typeof(string) }));
        private static readonly Func<EnvMan, EnvSetup, EnvSetup, float, EnvSetup> Transition =
            HarmonyLib.AccessTools.MethodDelegate<Func<EnvMan, EnvSetup, EnvSetup, float, EnvSetup>>(
                HarmonyLib.AccessTools.Method(typeof(EnvMan), "InterpolateEnvironment", new[] { typeof(EnvSetup), typeof(EnvSetup), typeof(float) }));

        private static EnvMan world;
        private static Player viewer;
        // last is the environment handed on by the previous call, and from is the start of the
        // current blend.
        private static EnvSetup dark, last, from;
        private static string presetName;
        // checkAt is the unscaled time of the next radius check. progress runs from 0 to 1, and 1
        // means no blend is running.
        private static float checkAt, progress;
        private static bool inside, showingDark;

        internal static void Register(SpireBehaviour spire)
        { if (spire != null && spire.IsGreater) { Greaters.Add(spire); Invalidate(); } }

        internal static void Unregister(SpireBehaviour spire) { Greaters.Remove(spire); Invalidate(); }
        // Zero makes the next call redo the radius check at once.
        internal static void Invalidate() => checkAt = 0;

        internal static void Reset() { Greaters.Clear(); ResetView(null, null); }

        private static void ResetView(EnvMan manager, Player player)
        {
            world = manager; viewer = player;
            from = last = dark = null; presetName = null;
            checkAt = 0; progress = 1; inside = showingDark = false;
        }

        // Runs after other prefixes, so it replaces whatever environment they left.
        [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
        private static void Prefix(EnvMan __instance, ref EnvSetup __0, float __5, string ___m_forceEnv)
        {
            var player = Player.m_localPlayer;
            if (world != __instance || viewer != player) ResetView(__instance, player);
            // With no player, no environment or a forced one, the argument passes through and any
            // blend is dropped.
            if (player == null || __0 == null || !string.IsNullOrEmpty(___m_forceEnv))
            {
                if (last != null || showingDark) ResetView(__instance, player);
                return;
            }
            bool wantDark = SpireConfig.NightEnabled && SpireConfig.NightRadius > 0 && EnvMan.IsNight();
            // The radius test runs at most every 0.2 s. In between, inside keeps its last result.
            if (wantDark && Time.unscaledTime >= checkAt)
            {
                checkAt = Time.unscaledTime + 0.2f;
                inside = false;
                var position = player.transform.position;
                foreach (var spire in Greaters)
                {
                    if (spire == null || !spire.isActiveAndEnabled) continue;
                    var center = spire.transform.position;
                    if (SpireRules.Within(position.x, position.z, center.x, center.z, SpireConfig.NightRadius))
                    { inside = true; break; }
                }
            }
            if (!wantDark) { inside = false; checkAt = 0; }
            // The preset is looked up again only when its configured name changes. A missing one
            // is warned about once and leaves dark null.
            bool changed = inside && presetName != SpireConfig.NightPreset;
            if (changed)
            {
                presetName = SpireConfig.NightPreset;
                dark = Lookup(__instance, presetName);
                if (dark == null) BoneSpirePlugin.Log.LogWarning("Night environment unavailable: " + presetName);
            }
            bool wantTransition = wantDark && inside && dark != null;
            if (wantTransition != showingDark || (wantTransition && changed))
            { from = last ?? __0; progress = 0; showingDark = wantTransition; }
            if (!wantTransition && progress >= 1) { from = null; last = null; return; }
            var to = wantTransition ? dark : __0;
            // A full blend takes 3 seconds of summed dt, e.g. 0.02 adds about 0.0067 per call. A
            // negative dt counts as zero.
            progress = Mathf.Min(1, progress + Mathf.Max(0, __5) / 3f);
            last = progress < 1 ? Transition(__instance, from, to, progress) : to;
            __0 = last;
            if (progress >= 1) from = null;
        }
    }
}
