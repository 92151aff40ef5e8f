/*
 * Builds wooden pole frames by copying the game's native log pole prefabs. Each pole takes the
 * undamaged mesh renderers of a 2 m or 4 m log and places them under a new transform, scaled so
 * the log covers a given span and radius along a given direction. BuildLesser stacks three 4 m
 * poles and returns the upper two for later toggling. BuildGreater lays out a tapering eight-sided
 * frame around a four-post core and returns its lantern sockets. Show swaps each copied part's
 * mesh between its stored geometry and BoneMesh.Empty, so visibility changes without destroying
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
namespace ValdeLin.BoneSpire
{
    internal static class NativeTimber
    {
        /// <summary>
        /// Radius in metres of each lesser-spire pole; the copied log is scaled so its widest
        /// horizontal reach matches this.
        /// </summary>
        internal const float PoleRadius = 0.143f;

        /// <summary>
        /// Uses the 2 m log for spans up to 2.05 m and the 4 m log above that, so a log is never
        /// stretched much. For example, span 1.6 uses the 2 m log at Y scale 0.8, and span 4.1 uses
        /// the 4 m log at 1.025.
        /// </summary>
        private static Transform Pole(Transform parent, Vector3 bottom, Vector3 direction, float span, float radius)
        {
            int length = span <= 2.05f ? 2 : 4;
            return NativePole(parent, bottom, direction, length, span, radius);
        }

        private static Transform NativePole(Transform parent, Vector3 bottom, Vector3 direction, int length, float span, float radius)
        {
            var source = PrefabManager.Instance.GetPrefab(length == 4 ? "wood_pole_log_4" : "wood_pole_log");
            if (source == null) throw new InvalidOperationException("Native Core Wood pole unavailable: " + length + "m");
            var wear = source.GetComponent<WearNTear>();
            // Takes renderers from the WearNTear intact-state child when there is one, otherwise
            // from the whole prefab. It drops renderers without a mesh and any with a worn, broken
            // or damaged name on their path to the prefab root.
            var renderers = (wear != null && wear.m_new != null ? wear.m_new : source)
                .GetComponentsInChildren<MeshRenderer>(true)
                .Where(r => r.GetComponent<MeshFilter>()?.sharedMesh != null && !Damaged(r.transform, source.transform))
                .ToArray();
            if (renderers.Length == 0) throw new InvalidOperationException("Native Core Wood visual missing.");
            var bounds = new Bounds();
            // Stays true until the first corner seeds the box, because encapsulating into a
            // default Bounds would pull in the origin.
            bool hasBounds = true;
            foreach (var renderer in renderers)
            {
                var localBounds = renderer.GetComponent<MeshFilter>().sharedMesh.bounds;
                // Bits 0, 1 and 2 of i pick the sign of the x, y and z extent, which walks all
                // eight corners. For example, i = 5 (binary 101) gives +x, -y, +z.
                for (int i = 0; i < 8; i++)
                {
                    var corner = localBounds.center + Vector3.Scale(localBounds.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Sends each corner through the renderer's world transform and back into
                    // prefab-root space, so every renderer shares one frame.
                    corner = source.transform.InverseTransformPoint(renderer.transform.TransformPoint(corner));
                    if (hasBounds) { bounds = new Bounds(corner, Vector3.zero); hasBounds = false; }
                    else bounds.Encapsulate(corner);
                }
            }
            // Bottom-centre of the log, assuming its mesh is `length` tall. A 4 m log centred at y
            // = 2 gives y = 0, and subtracting this from part positions puts the log's foot at the
            // pole origin.
            var visualCenter = bounds.center - Vector3.up * (length * 0.5f);
            // Fallback radius is the box's horizontal half-diagonal, which overstates a round log.
            // Extents of 0.1 by 0.1 give 0.141.
            float baseRadius = (float)Math.Sqrt(bounds.extents.x * bounds.extents.x + bounds.extents.z * bounds.extents.z);
            // When every mesh is CPU-readable, the radius becomes the farthest vertex's XZ
            // distance from the box centre. The loop keeps squared distances and takes one square
            // root at the end.
            if (renderers.All(r => r.GetComponent<MeshFilter>().sharedMesh.isReadable))
            {
                float maxRadius = 0;
                foreach (var renderer in renderers)
                    foreach (var vertex in renderer.GetComponent<MeshFilter>().sharedMesh.vertices)
                    {
                        var point = source.transform.InverseTransformPoint(renderer.transform.TransformPoint(vertex)) - bounds.center;
                        maxRadius = Mathf.Max(maxRadius, point.x * point.x + point.z * point.z);
                    }
                baseRadius = (float)Math.Sqrt(maxRadius);
            }
            if (baseRadius <= 0.001f) throw new InvalidOperationException("Invalid native Core Wood bounds.");
            var pole = new GameObject("CoreWood_" + length + "m").transform;
            pole.SetParent(parent, false);
            pole.localPosition = bottom;
            pole.localRotation = Quaternion.FromToRotation(Vector3.up, direction.normalized);
            // XZ scale maps the measured radius to the requested one, and Y maps nominal length to
            // span. With radius 0.143 and baseRadius 0.1, XZ is 1.43; span 4 on the 4 m log gives
            // Y = 1.
            pole.localScale = new Vector3(radius / baseRadius, span / length, radius / baseRadius);
            // Links each source renderer to its copy so the LOD levels can be rebuilt against the
            // copies.
            var map = new Dictionary<Renderer, Renderer>();
            foreach (var renderer in renderers)
            {
                var visual = new GameObject(renderer.name) { layer = parent.gameObject.layer };
                visual.transform.SetParent(pole, false);
                // Position, rotation and lossy-scale ratio are taken relative to the prefab root.
                // This reproduces each part's placement inside the prefab without the prefab's own
                // transform.
                visual.transform.localPosition = source.transform.InverseTransformPoint(renderer.transform.position) - visualCenter;
                visual.transform.localRotation = Quaternion.Inverse(source.transform.rotation) * renderer.transform.rotation;
                var sourceScale = source.transform.lossyScale;
                var rendererScale = renderer.transform.lossyScale;
                visual.transform.localScale = new Vector3(
                    rendererScale.x / sourceScale.x, rendererScale.y / sourceScale.y, rendererScale.z / sourceScale.z);
                var mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
                visual.AddComponent<MeshFilter>().sharedMesh = mesh;
                // Stores the real mesh so Show can restore it after swapping in BoneMesh.Empty.
                visual.AddComponent<NativeTimberPart>().Geometry = mesh;
                var copy = visual.AddComponent<MeshRenderer>();
                copy.sharedMaterials = renderer.sharedMaterials;
                copy.shadowCastingMode = renderer.shadowCastingMode;
                copy.receiveShadows = renderer.receiveShadows;
                map.Add(renderer, copy);
            }
            // Rebuilds only the first source LODGroup whose levels keep at least one copied
            // renderer. Transition heights are kept, renderers are remapped to the copies, and
            // `break` leaves the pole with at most one group.
            foreach (var sourceLod in source.GetComponentsInChildren<LODGroup>(true))
            {
                var levels = sourceLod.GetLODs().Select(level => new LOD(level.screenRelativeTransitionHeight,
                    level.renderers.Where(r => r != null && map.ContainsKey(r)).Select(r => map[r]).ToArray())).ToArray();
                if (levels.Any(level => level.renderers.Length > 0))
                {
                    var lod = pole.gameObject.AddComponent<LODGroup>();
                    lod.fadeMode = sourceLod.fadeMode;
                    lod.animateCrossFading = sourceLod.animateCrossFading;
                    lod.SetLODs(levels);
                    lod.RecalculateBounds();
                    break;
                }
            }
            return pole;
        }
        /// <summary>
        /// Walks from node up to, but not including, stop, checking names case-insensitively. It
        /// returns false if the walk ends at null without a match.
        /// </summary>
        private static bool Damaged(Transform node, Transform stop)
        {
            while (node != null && node != stop)
            {
                var name = node.name.ToLowerInvariant();
                if (name.Contains("worn") || name.Contains("broken") || name.Contains("damaged")) return true;
                node = node.parent;
            }
            return false;
        }

        /// <summary>
        /// Three 4 m poles at heights 0, 4 and 8 stack to 12 m. The bottom one stays shown; the
        /// upper two start swapped to BoneMesh.Empty and are returned for callers to toggle with
        /// Show.
        /// </summary>
        internal static Transform[] BuildLesser(Transform parent)
        {
            Pole(parent, Vector3.zero, Vector3.up, 4, PoleRadius);
            var lower = Pole(parent, Vector3.up * 4, Vector3.up, 4, PoleRadius);
            var upper = Pole(parent, Vector3.up * 8, Vector3.up, 4, PoleRadius);
            Show(lower, false); Show(upper, false);
            return new[] { lower, upper };
        }

        internal static void Show(Transform root, bool visible)
        {
            // A null root does nothing, so callers can pass optional posts.
            if (root == null) return;
            foreach (var part in root.GetComponentsInChildren<NativeTimberPart>(true))
                part.GetComponent<MeshFilter>().sharedMesh = visible ? part.Geometry : BoneMesh.Empty;
        }

        /// <summary>
        /// Surface radius at height y tapers from 2.55 m at y ≤ 0 to 2.55 × 0.21 = 0.5355 m at y ≥
        /// 20. The 0.982 exponent slightly bends the taper; at y = 10, t ≈ 0.506 and the radius is
        /// ≈ 1.53 m.
        /// </summary>
        internal static float GreaterRadius(float y)
        {
            float t = Mathf.Pow(Mathf.Clamp01(y / 20), 0.982f);
            return 2.55f * (1 - 0.79f * t);
        }

        private static Vector3 At(float angle, float y, float inset = 0.1f)
        {
            // Angle is measured from +Z toward +X. The point is pulled in by inset from the
            // surface, with its radius floored at 0.1 m.
            return new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * Mathf.Max(0.1f, GreaterRadius(y) - inset) + Vector3.up * y;
        }
        private static void Beam(Transform parent, Vector3 a, Vector3 b, float radius)
        {
            var delta = b - a;
            Pole(parent, a, delta, delta.magnitude, radius);
        }

        internal static Transform[] BuildGreater(Transform parent)
        {
            var lights = new List<Transform>();
            // Eight ribs spaced 45° apart, all turned by 0.130 rad.
            for (int panel = 0; panel < 8; panel++)
            {
                float theta = panel * Mathf.PI / 4 + 0.130f;
                // Five 4 m segments per rib, thinning from radius 0.150 to 0.095. The top segment
                // ends at 20, 19.72 or 19.44 m depending on panel % 3, so the rib tips are
                // staggered.
                for (int segment = 0; segment < 5; segment++)
                    Beam(parent, At(theta, segment * 4), At(theta, segment == 4 ? 20 - 0.28f * (panel % 3) : (segment + 1) * 4), Mathf.Lerp(0.150f, 0.095f, segment / 4f));
                // A ring beam joins this rib to the next at five heights. Even panels also get a
                // diagonal brace rising 1.6 m across the bay.
                foreach (float y in new[] { 1.8f, 5.8f, 9.8f, 13.8f, 17.8f })
                {
                    Beam(parent, At(theta, y), At(theta + Mathf.PI / 4, y), 0.055f);
                    if (panel % 2 == 0) Beam(parent, At(theta, y), At(theta + Mathf.PI / 4, y + 1.6f), 0.065f);
                }
                // Panels 0, 2, 4 and 6 get a lantern arm at heights 4.2, 7.8, 11.4 and 15.0 m. The
                // arm runs from 0.25 m inside the rib to 1.1 m outside, rising 0.35 m. Its socket
                // sits 0.94 m out and 0.24 m up, with its forward axis facing outward.
                if (panel % 2 == 0)
                {
                    float y = 4.2f + panel * 1.8f;
                    var outward = new Vector3(Mathf.Sin(theta), 0, Mathf.Cos(theta));
                    var rail = At(theta, y);
                    Beam(parent, rail - outward * 0.250f, rail + outward * 1.1f + Vector3.up * 0.35f, 0.075f);
                    var socket = new GameObject("gp_bs_lantern_post_" + panel).transform;
                    socket.SetParent(parent, false);
                    socket.localPosition = rail + outward * 0.94f + Vector3.up * 0.24f;
                    socket.localRotation = Quaternion.LookRotation(outward);
                    lights.Add(socket);
                }
            }
            // Four core posts stand on the diagonals, each stepping in from 1.05 m to 0.2 m over
            // five segments. Their tops stagger from 19.45 m down by 0.12 m per quadrant.
            for (int quadrant = 0; quadrant < 4; quadrant++)
            {
                float theta = quadrant * Mathf.PI / 2 + Mathf.PI / 4;
                for (int level = 0; level < 5; level++)
                {
                    var direction = new Vector3(Mathf.Sin(theta), 0, Mathf.Cos(theta));
                    var start = direction * Mathf.Lerp(1.05f, 0.200f, level / 5f) + Vector3.up * (level * 4);
                    var end = direction * Mathf.Lerp(1.05f, 0.200f, (level + 1) / 5f) + Vector3.up * (level == 4 ? 19.45f - 0.120f * quadrant : (level + 1) * 4);
                    Beam(parent, start, end, 0.085f);
                }
            }
            return lights.ToArray();
        }
    }
    /// <summary>
    /// Holds the intact mesh of a copied pole part so Show can put it back after swapping it out.
    /// </summary>
    public sealed class NativeTimberPart : MonoBehaviour { public Mesh Geometry; }
}
