/*
 * Builds display-only copies of mounted items under a socket transform. Trophy poses an item the
 * way the native wall item stand would hold it, and Lantern hangs a lantern model from a generated
 * chain with a single active point light. Both methods create an inactive group and copy donor art
 * into it via CopyArt, which strips most scripts and all physics. They then position the art and
 * activate the group last. The static fields cache the wall rotation, chain mesh, iron material
 * and a one-time warning flag across calls, and Dispose clears them so the next call rebuilds
 * them.
 */
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;

namespace ValdeLin.BoneSpire
{
    // Client-side replica of native item-stand mounting. ItemStand exposes only
    // these shared hooks (no override point), so BoneSpire reuses their rules.
    internal static class MountVisual {
        /// <summary>
        /// Built once by MakeChain and shared by every chain object it creates; destroyed and
        /// nulled in Dispose.
        /// </summary>
        static Mesh chain;
        /// <summary>
        /// First non-null shared material found on the native "Chain" prefab; while null, chains
        /// fall back to palette entry 3.
        /// </summary>
        static Material iron;
        /// <summary>
        /// Stays identity, and hasWallFrame stays false, until the native item stand is found, so
        /// the lookup is retried on every Trophy call until it succeeds.
        /// </summary>
        static Quaternion wallRotation = Quaternion.identity;
        static bool hasWallFrame, lightWarning;

        /// <summary>
        /// The group starts inactive so that children added under it do not wake up until the
        /// caller has finished configuring them. Passing false to SetParent leaves it at the
        /// parent's origin with identity rotation.
        /// </summary>
        static GameObject Group(Transform parent, string name) {
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            return go;
        }

        // Strip logic from a donor (it stays coded to its own ItemStand or wall
        // piece) and any physics, keeping only the art and its own IEquipmentVisual.
        static GameObject CopyArt(GameObject source, Transform parent) {
            var art = UnityEngine.Object.Instantiate(source, parent, false);
            // Passing true includes inactive children, so scripts on disabled parts of the donor
            // are stripped as well.
            foreach (MonoBehaviour script in art.GetComponentsInChildren<MonoBehaviour>(true)) {
                if (script == null) continue;
                string name = script.GetType().Name;
                if (script is IEquipmentVisual || script is LightFlicker || script is LightLod ||
                    name == "LightScaler" || name == "Billboard") continue;
                // DestroyImmediate removes the script before the copy is activated below; a
                // deferred Destroy would still let it wake up on activation.
                UnityEngine.Object.DestroyImmediate(script);
            }
            // Joints go before rigidbodies because a joint depends on the rigidbody on its object,
            // which cannot be removed while the joint remains.
            foreach (Joint joint in art.GetComponentsInChildren<Joint>(true)) UnityEngine.Object.DestroyImmediate(joint);
            foreach (Collider collider in art.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(collider);
            foreach (Rigidbody body in art.GetComponentsInChildren<Rigidbody>(true)) UnityEngine.Object.DestroyImmediate(body);
            // The copy is now active itself but stays hidden until its inactive parent group is
            // activated.
            art.SetActive(true);
            return art;
        }

        internal static GameObject Trophy(GameObject prefab, ItemDrop.ItemData item, Transform socket) {
            var group = Group(socket, "Mounted " + prefab.name);
            var stand = ItemStand.GetAttachPrefab(prefab);
            // Items with an attach prefab contribute only its attach object; other items are
            // copied whole.
            var art = CopyArt(stand != null ? ItemStand.GetAttachGameObject(stand) : prefab, group.transform);

            // The wall frame is derived once from the native item stand's attach
            // point relative to the stand itself.
            if (!hasWallFrame)
            {
                ItemStand itemStand = PrefabManager.Instance.GetPrefab("itemstand")?.GetComponent<ItemStand>();
                if (itemStand != null && itemStand.m_attachOther != null) {
                    // Expresses the attach point's rotation in the stand's own frame. For example,
                    // a stand at identity with its attach point yawed 90 degrees gives a 90-degree
                    // yaw here.
                    wallRotation = Quaternion.Inverse(itemStand.transform.rotation) * itemStand.m_attachOther.rotation;
                    hasWallFrame = true;
                }
            }
            // Every art transform set below is therefore relative to the wall-facing frame.
            group.transform.localRotation = wallRotation;

            art.transform.localPosition = stand != null ? stand.transform.localPosition : Vector3.zero;
            art.transform.localRotation = stand != null ? stand.transform.localRotation : Quaternion.identity;

            // Scale is multiplied per axis, so a stand scale of (1,1,1) and a quality scale of
            // (1.2,1.2,1.2) give 1.2 on each axis.
            art.transform.localScale = Vector3.Scale((stand ?? prefab).transform.localScale,
                item.GetScale(item.m_quality));
            var offsets = item.m_shared.m_itemStandOffsets;
            if (offsets != null)
                foreach (ItemStand.OrientationSettings offset in offsets) {
                    // Only the first offset entry that includes HangWall is applied: it adds to
                    // the position, composes with the rotation and multiplies the scale. Later
                    // entries are ignored.
                    if ((offset.m_orientations & ItemStand.Orientation.HangWall) == 0) continue;
                    art.transform.localPosition += offset.m_position;
                    art.transform.localRotation *= Quaternion.Euler(offset.m_rotation);
                    art.transform.localScale = Vector3.Scale(art.transform.localScale, offset.m_scale);
                    break;
                }
            // The IEquipmentVisual kept by CopyArt receives the item's variant so that the copy
            // matches the item's appearance.
            art.GetComponentInChildren<IEquipmentVisual>(true)?.Setup(item.m_variant);
            group.SetActive(true);
            return group;
        }

        internal static GameObject Lantern(GameObject item, Transform socket) {
            var group = Group(socket, "Hanging Dvergr lantern");
            var stand = ItemStand.GetAttachPrefab(item);
            var itemLights = PrefabManager.Instance.GetPrefab("dvergrprops_lantern");
            var pieceLights = PrefabManager.Instance.GetPrefab("piece_dvergr_lantern");
            // Source preference is the attach object, then the item's "visual" child, then the
            // native lantern prop, then the item itself.
            var source = stand != null ? ItemStand.GetAttachGameObject(stand)
                       : item.transform.Find("visual")?.gameObject ?? itemLights ?? item;
            var model = CopyArt(source, group.transform);
            // The model is reset to the group origin so that its bounds are measured in a known
            // pose.
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            Bounds bounds = BoundsIn(model, group.transform);
            // Centres the model horizontally on the group axis and puts its top 0.2 below the
            // origin. Bounds centred at (0.1, 0.3, 0) with max.y 0.5 shift it by (-0.1, -0.7, 0).
            model.transform.localPosition -= new Vector3(bounds.center.x, bounds.max.y + 0.2f, bounds.center.z);

            MakeChain(group.transform);
            LightMaterials(model, itemLights, pieceLights);
            Light light = PointLight(model);

            // Copy a donor lamp only if the copied model lacks one.
            if (light == null) {
                // Donor lights are tried in order: the lantern prop, the lantern piece, then the
                // item.
                Light donor = PointLight(itemLights) ?? PointLight(pieceLights) ?? PointLight(item);
                if (donor != null) {
                    var copy = CopyArt(donor.gameObject, group.transform);
                    // Places the copied light at the model's vertical middle. The model spans from
                    // -0.2 down to -0.2 minus its height, so a height of 0.4 puts the light at
                    // -0.4.
                    copy.transform.localPosition = Vector3.up * (-0.2f - bounds.size.y * 0.5f);
                    light = copy.GetComponent<Light>();
                }
            }
            if (light != null) {
                // Activates the light's object and every ancestor up to the group, because the
                // light may sit under children that were inactive in the donor.
                for (Transform active = light.transform; active != group.transform && active != null; active = active.parent)
                    active.gameObject.SetActive(true);
                light.enabled = true;
                if (light.GetComponent<LightLod>() == null) light.gameObject.AddComponent<LightLod>();
                // Every other light in the group is disabled along with its LightLod and
                // LightFlicker scripts, leaving the chosen light as the only enabled one.
                foreach (Light other in group.GetComponentsInChildren<Light>(true)) {
                    if (other == light) continue;
                    foreach (MonoBehaviour script in other.GetComponents<MonoBehaviour>())
                        if (script is LightLod || script is LightFlicker) script.enabled = false;
                    other.enabled = false;
                }
            } else if (!lightWarning) {
                // The flag keeps the warning to one log line until Dispose resets it.
                lightWarning = true;
                BoneSpirePlugin.Log.LogWarning("The loaded Dvergr Lantern prefabs contain no point light.");
            }
            group.SetActive(true);
            return group;
        }

        /// <summary>
        /// Returns the first point light anywhere in the hierarchy, including inactive children, or
        /// null for a null prefab or when no light is found.
        /// </summary>
        static Light PointLight(GameObject prefab) {
            if (prefab != null)
                foreach (Light light in prefab.GetComponentsInChildren<Light>(true))
                    if (light.type == LightType.Point) return light;
            return null;
        }

        // Donor models may share one material object; only the lamp's emissive
        // ON material is replaced, leaving wood and iron untouched.
        static void LightMaterials(GameObject model, params GameObject[] donors) {
            Material onMaterial = null;
            // The donor search stops at the first donor that holds the named ON material; within
            // that donor, the last matching renderer wins.
            foreach (GameObject donor in donors) {
                if (donor == null) continue;
                foreach (MeshRenderer renderer in donor.GetComponentsInChildren<MeshRenderer>(true))
                    foreach (Material material in renderer.sharedMaterials)
                        if (material != null && material.name == "DvergrTownLantern_mat") onMaterial = material;
                if (onMaterial != null) break;
            }
            if (onMaterial == null) return;
            foreach (MeshRenderer renderer in model.GetComponentsInChildren<MeshRenderer>(true)) {
                // sharedMaterials returns a copy of the array, so edits only take effect when the
                // array is assigned back. Using shared materials avoids creating a material
                // instance for each renderer.
                Material[] materials = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                    if (materials[i] != null && materials[i].name == "DvergrTownLanternItem_off") {
                        materials[i] = onMaterial;
                        changed = true;
                    }
                if (changed) renderer.sharedMaterials = materials;
            }
        }

        /// <summary>
        /// Transforms the eight corners of each mesh's local bounds into root space and grows the
        /// box around them. The first corner seeds it, and with no meshes the result is an empty
        /// box at zero.
        /// </summary>
        static Bounds BoundsIn(GameObject model, Transform root) {
            Bounds bounds = new Bounds();
            bool any = false;
            foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>(true)) {
                if (filter.sharedMesh == null) continue;
                Bounds source = filter.sharedMesh.bounds;
                for (int i = 0; i < 8; i++) {
                    // Bits 0 to 2 of i pick the sign on x, y and z, so i = 5 (binary 101) gives
                    // (+1, -1, +1).
                    var sign = new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1);
                    Vector3 point = root.InverseTransformPoint(filter.transform.TransformPoint(
                        source.center + Vector3.Scale(source.extents, sign)));
                    if (any) bounds.Encapsulate(point);
                    else { bounds = new Bounds(point, Vector3.zero); any = true; }
                }
            }
            return bounds;
        }

        // A generated three-link chain in the native iron material, since native donors
        // offer no hanging chain mesh. Same link shape, each turned a further 90 degrees.
        static void MakeChain(Transform parent) {
            if (iron == null) {
                var chainPrefab = PrefabManager.Instance.GetPrefab("Chain");
                if (chainPrefab != null)
                    foreach (MeshRenderer renderer in chainPrefab.GetComponentsInChildren<MeshRenderer>(true))
                        if (renderer.sharedMaterial != null) { iron = renderer.sharedMaterial; break; }
            }
            if (chain == null) {
                var vertices = new List<Vector3>(); var triangles = new List<int>();
                const int segments = 14, sides = 5;
                // Each link is a tube of 5 sides swept round an ellipse with 14 segments. The
                // ellipse measures 0.035 by 0.054 and the tube radius is 0.009. Link centres drop
                // by 0.075 per link, to -0.012, -0.087 and -0.162, and each link is 0.126 tall, so
                // neighbouring links overlap.
                for (int r = 0; r < 3; r++) {
                    int offset = vertices.Count;
                    Quaternion rot = Quaternion.Euler(0f, 90f * r, 0f);
                    for (int i = 0; i < segments; i++) {
                        float a = i * 2 * Mathf.PI / segments;
                        Vector3 centre = new Vector3(0.035f * Mathf.Cos(a), 0.054f * Mathf.Sin(a), 0f);
                        // Dividing by the radii gives the ellipse's outward normal, not the radial
                        // direction, so the tube keeps an even thickness.
                        Vector3 away = new Vector3(Mathf.Cos(a) / 0.035f, Mathf.Sin(a) / 0.054f, 0f).normalized;
                        for (int j = 0; j < sides; j++) {
                            float b = j * 2 * Mathf.PI / sides;
                            vertices.Add(rot * (centre + (away * Mathf.Cos(b) + Vector3.forward * Mathf.Sin(b)) * 0.009f)
                                - Vector3.up * (r * 0.075f + 0.012f));
                            // The modulo wraps both indices so that each tube closes round the
                            // ring and round its own cross-section. Each quad becomes two
                            // triangles, for 210 vertices across all three links.
                            int a0 = offset + i * sides + j, a1 = offset + ((i + 1) % segments) * sides + j;
                            int b0 = offset + i * sides + (j + 1) % sides, b1 = offset + ((i + 1) % segments) * sides + (j + 1) % sides;
                            triangles.AddRange(new[] { a0, a1, b1, a0, b1, b0 });
                        }
                    }
                }
                chain = new Mesh { name = "Hanging chain" };
                chain.SetVertices(vertices); chain.SetTriangles(triangles, 0);
                chain.RecalculateNormals(); chain.RecalculateBounds();
            }
            var go = new GameObject("Chain");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = chain;
            go.AddComponent<MeshRenderer>().sharedMaterial = iron != null ? iron : BoneSpirePlugin.Palette[3];
        }

        // Frees the generated mesh and resets the cached lookups.
        internal static void Dispose() {
            if (chain != null) UnityEngine.Object.Destroy(chain);
            // Resetting the flags makes the next calls rediscover the wall frame and iron material
            // and allows the light warning to be logged again.
            chain = null; iron = null; hasWallFrame = lightWarning = false;
            wallRotation = Quaternion.identity;
        }
    }
}
