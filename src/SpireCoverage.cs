/*
 * Draws ground rings for spawn-protection zones while the local player is in build mode, plus a
 * preview ring under the placement ghost of a Greater spire. Update throttles itself to four
 * passes a second. It keeps one Marker per zone ZDO within a horizontal range and destroys markers
 * whose zones dropped out. Ring visuals are borrowed from the workbench's area-marker
 * CircleProjector, with an orange-tinted copy of its segment for the link range. Markers and
 * templates are torn down when the ZDOMan instance changes or this component is destroyed.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace ValdeLin.BoneSpire
{
    public sealed class SpireCoverage : MonoBehaviour
    {
        /// <summary>
        /// The ghost field is private, so it is read by reflection; if the field is not found,
        /// Ghost is null and no preview is drawn.
        /// </summary>
        private static readonly FieldInfo Ghost = AccessTools.Field(typeof(Player), "m_placementGhost");
        private readonly Dictionary<ZDO, Marker> _markers = new Dictionary<ZDO, Marker>();
        private readonly HashSet<ZDO> _visible = new HashSet<ZDO>();
        private readonly List<ZDO> _retired = new List<ZDO>();
        private readonly List<Material> _materials = new List<Material>();
        private ZDOMan _world;
        private CircleProjector _native;
        private GameObject _templates, _linkSegment;
        private Marker _preview;
        /// <summary>
        /// Both are unscaled-time deadlines, so throttling keeps running while the game's time
        /// scale is paused or slowed.
        /// </summary>
        private float _nextRefresh, _nextTemplateLookup;

        private bool EnsureTemplates()
        {
            // Unity's null checks also catch destroyed objects, so a template that was destroyed
            // falls through to a rebuild.
            if (_native != null && _native.m_prefab != null && _templates != null && _linkSegment != null) return true;
            // Existing markers reference the old segment prefabs, so they are dropped before the
            // templates are replaced.
            ClearMarkers();
            if (Time.unscaledTime < _nextTemplateLookup) return false;
            // A failed lookup is retried at most every two seconds instead of on every pass.
            _nextTemplateLookup = Time.unscaledTime + 2f;
            ClearTemplates();
            GameObject bench = PrefabManager.Instance.GetPrefab("piece_workbench");
            CraftingStation station = bench != null ? bench.GetComponent<CraftingStation>() : null;
            if (station == null || station.m_areaMarker == null) return false;
            _native = station.m_areaMarker.GetComponentInChildren<CircleProjector>(true);
            if (_native == null || _native.m_prefab == null) return false;

            _templates = new GameObject("BS_CoverageTemplates");
            // The inactive parent keeps the template segment from being drawn, while the segment
            // itself stays active so copies made from it start active.
            _templates.SetActive(false);
            _templates.transform.SetParent(transform, false);
            _linkSegment = Instantiate(_native.m_prefab, _templates.transform);
            _linkSegment.SetActive(true);

            Color outer = new Color(1f, 0.62f, 0.12f, 0.8f);
            foreach (Renderer renderer in _linkSegment.GetComponentsInChildren<Renderer>(true))
            {
                Material[] shared = renderer.sharedMaterials;
                for (int i = 0; i < shared.Length; i++)
                {
                    if (shared[i] == null) continue;
                    // Each shared material is cloned before tinting so the workbench's own ring
                    // keeps its colour; the clones are tracked so ClearTemplates can destroy them.
                    Material clone = new Material(shared[i]);
                    if (clone.HasProperty("_Color")) clone.SetColor("_Color", outer);
                    if (clone.HasProperty("_TintColor")) clone.SetColor("_TintColor", outer);
                    shared[i] = clone;
                    _materials.Add(clone);
                }

                renderer.sharedMaterials = shared;
            }

            return true;
        }

        private CircleProjector Projector(Transform parent, GameObject segment, string name)
        {
            var obj = new GameObject(name);
            obj.SetActive(false);
            obj.transform.SetParent(parent, false);
            var projector = obj.AddComponent<CircleProjector>();
            // Copies the workbench projector's mask; the object stays inactive until Show turns it
            // on.
            projector.m_prefab = segment;
            projector.m_mask = _native.m_mask;
            projector.m_speed = 0f;
            projector.m_turns = 1f;
            projector.m_start = 0f;
            projector.m_sliceLines = false;
            return projector;
        }

        private Marker EnsureMarker(Marker marker)
        {
            // IsAlive fails when any part was destroyed, in which case the leftovers are removed
            // and a fresh root with both rings is built.
            if (marker != null && marker.IsAlive) return marker;
            DestroyMarker(marker);
            var root = new GameObject("BS_Coverage");
            root.transform.SetParent(transform, false);
            return new Marker
            {
                Root = root,
                Protection = Projector(root.transform, _native.m_prefab, "Protection"),
                Link = Projector(root.transform, _linkSegment, "LinkRange")
            };
        }

        private static void SetVisible(GameObject obj, bool active)
        {
            if (obj != null && obj.activeSelf != active) obj.SetActive(active);
        }

        private static void Show(Marker marker, Vector3 position, float radius, bool linking)
        {
            marker.Root.transform.position = position;
            marker.Protection.m_radius = radius;
            // The segment count scales with the radius and is held to 24..128. Radius 10 gives 12,
            // which is raised to 24; radius 40 gives 48; any radius from 106 up gives 128.
            marker.Protection.m_nrOfSegments = Mathf.Clamp(Mathf.CeilToInt(Mathf.Min(radius, 128f) * 1.2f), 24, 128);
            marker.Link.m_radius = SpireRules.LinkRadius;
            marker.Link.m_nrOfSegments = Mathf.Clamp(Mathf.CeilToInt(Mathf.Min(SpireRules.LinkRadius, 128f)), 24, 128);
            SetVisible(marker.Protection.gameObject, radius > 0f);
            // The link ring appears only while a spire piece is selected. It is skipped when it
            // would draw on top of the protection ring at the same radius.
            SetVisible(marker.Link.gameObject, linking && SpireRules.LinkRadius > 0f && radius != SpireRules.LinkRadius);
            SetVisible(marker.Root, true);
        }

        private void Update()
        {
            if (Time.unscaledTime < _nextRefresh) return;
            _nextRefresh = Time.unscaledTime + 0.25f;
            ZDOMan world = ZDOMan.instance;
            // ZDOs from a previous ZDOMan no longer match, so markers are discarded and the
            // template lookup is allowed to run at once.
            if (!ReferenceEquals(_world, world))
            {
                ClearMarkers();
                ClearTemplates();
                _nextTemplateLookup = 0f;
                _world = world;
            }

            Player player = Player.m_localPlayer;
            if (player == null || world == null) { ClearMarkers(); return; }
            if (!player.InPlaceMode())
            {
                // Outside build mode, markers are hidden rather than destroyed, so they come back
                // without being rebuilt.
                foreach (Marker marker in _markers.Values) SetVisible(marker.Root, false);
                if (_preview != null) SetVisible(_preview.Root, false);
                return;
            }

            if (!EnsureTemplates()) return;
            Piece selected = player.GetSelectedPiece();
            var selectedSpire = selected != null ? selected.GetComponent<SpireBehaviour>() : null;
            Vector3 origin = player.transform.position;
            _visible.Clear();
            foreach (SpawnProtection.Zone zone in SpawnProtection.CurrentZones())
            {
                // A zone is kept when SpireRules.Within accepts the player's horizontal x/z offset
                // against the larger of the link and zone radii plus 20 m. For example, a zone of
                // 30 with a link radius of 100 gives 120.
                float maximum = Mathf.Max(SpireRules.LinkRadius, zone.Radius) + 20f;
                if (!SpireRules.Within(zone.Position.x, zone.Position.z, origin.x, origin.z, maximum)) continue;
                _visible.Add(zone.Id);
                _markers.TryGetValue(zone.Id, out Marker marker);
                marker = EnsureMarker(marker);
                _markers[zone.Id] = marker;
                Show(marker, zone.Position, zone.Radius, selectedSpire != null);
            }

            _retired.Clear();
            // Removal is deferred to a second loop because the dictionary cannot change while it
            // is being enumerated.
            foreach (KeyValuePair<ZDO, Marker> pair in _markers)
                if (!_visible.Contains(pair.Key)) _retired.Add(pair.Key);
            foreach (ZDO id in _retired)
            {
                Marker retired = _markers[id];
                _markers.Remove(id);
                DestroyMarker(retired);
            }

            // Only a selected Greater spire gets a preview; otherwise any earlier preview is
            // hidden below.
            GameObject ghost = selectedSpire != null && selectedSpire.IsGreater ? Ghost?.GetValue(player) as GameObject : null;
            if (ghost != null && ghost.activeInHierarchy)
            {
                _preview = EnsureMarker(_preview);
                Vector3 previewPosition = ghost.transform.position;
                // The preview radius comes from SpireRules.Radius with the protection bonus
                // measured at the ghost's position, and its link ring is always requested.
                Show(_preview, previewPosition, SpireRules.Radius(0, 1, SpawnProtection.BonusAt(previewPosition)), true);
            }
            else if (_preview != null)
            {
                SetVisible(_preview.Root, false);
            }
        }

        private static void DestroyMarker(Marker marker)
        {
            if (marker != null && marker.Root != null) Destroy(marker.Root);
        }

        private void ClearMarkers()
        {
            foreach (Marker marker in _markers.Values) DestroyMarker(marker);
            _markers.Clear();
            _visible.Clear();
            _retired.Clear();
            DestroyMarker(_preview);
            _preview = null;
        }

        private void ClearTemplates()
        {
            if (_templates != null) Destroy(_templates);
            foreach (Material material in _materials) if (material != null) Destroy(material);
            _materials.Clear();
            _templates = null;
            _linkSegment = null;
            // _native is only forgotten, not destroyed, because it belongs to the workbench
            // prefab.
            _native = null;
        }

        /// <summary>
        /// Runs both cleanups so the cloned materials are destroyed along with the marker objects.
        /// </summary>
        private void OnDestroy() { ClearMarkers(); ClearTemplates(); }

        private sealed class Marker
        {
            internal GameObject Root;
            internal CircleProjector Protection, Link;
            /// <summary>
            /// Relies on Unity's overloaded null test, so a destroyed root or projector marks the
            /// whole marker as dead.
            /// </summary>
            internal bool IsAlive => Root != null && Protection != null && Link != null;
        }
    }
}
