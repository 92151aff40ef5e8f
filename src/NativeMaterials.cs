/*
 * Builds nine opaque, two-sided materials for rigid settlement pieces. All of them use the native
 * wood material's shader, and each takes its albedo and normal map from one of three native
 * surfaces found on game prefabs. Build locates the wood, bone and fibre surfaces through
 * FindSurface with fallback prefab names and throws if any is missing. It then assembles one
 * material per tint with snow, wind, emission and other effect settings cleared. If assembly fails
 * partway, the materials already created are destroyed before the exception is rethrown, so
 * callers receive either the full array or nothing.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValdeLin.BoneSpire
{
    // Rigid settlement materials cloned from native surfaces.
    internal static class NativeMaterials {
        // Tints by palette index: 0-2 and 8 use the wood surface,
        // 3 the fibre surface, 4-7 the bone surface.
        static readonly Color[] Tints = {
            new Color(.75f,.70f,.62f), new Color(.95f,.90f,.80f), new Color(1f,.98f,.88f),
            new Color(.48f,.37f,.23f), new Color(.90f,.86f,.76f), new Color(1f,1f,.95f),
            new Color(.70f,.66f,.56f), new Color(.16f,.14f,.11f), new Color(.72f,.72f,.65f)
        };

        internal static Material[] Build() {
            // Wood PBR and bone come from independent donor prefabs
            // through separate expectations, so a future reordering of native
            // item prefabs cannot swap textures onto a constructed material.
            Material wood = FindSurface("wood_pole_log", "logwall") ?? FindSurface("wood_pole", null);
            // Both bone donors must carry a material named "bonefragments" (ignoring case), while
            // the wood fallback passes no name and accepts any material that passes the other
            // checks.
            Material bone = FindSurface("bone_stack", "bonefragments")
                         ?? FindSurface("BoneFragments", "bonefragments");
            Material fibre = FindSurface("LinenThread", "thread")
                          ?? FindSurface("LeatherScraps", "leatherscraps");
            if (wood == null || bone == null || fibre == null)
                throw new InvalidOperationException("Textured native wood, bone or thread surface unavailable. Refusing to substitute a snow/effect material.");

            // The wood shader is used for all nine materials, including the bone and fibre slots.
            Shader nativePieceShader = wood.shader;
            if (nativePieceShader == null) throw new InvalidOperationException("Native wood surface has no shader reference.");

            var materials = new Material[Tints.Length];
            try {
                for (int i = 0; i < materials.Length; i++) {
                Material source = i == 3 ? fibre : (i <= 2 || i == 8 ? wood : bone);
                // A render queue of 2000 is Unity's opaque geometry queue.
                var m = new Material(nativePieceShader) { name = "BS_Rigid_" + i, renderQueue = 2000 };
                materials[i] = m;
                // Keep the native texture tiling.
                m.SetTexture("_MainTex", source.GetTexture("_MainTex"));
                m.SetTextureScale("_MainTex", Vector2.one); m.SetTextureOffset("_MainTex", Vector2.zero);
                // _MainTex_ST packs the tiling scale into xy and the offset into zw, so it is also
                // set directly for shaders that expose it.
                if (m.HasProperty("_MainTex_ST")) m.SetVector("_MainTex_ST", new Vector4(1f, 1f, 0f, 0f));
                m.SetColor("_Color", Tints[i]);
                // The normal map and its keyword are added only when the source has one; otherwise
                // the slot stays empty.
                if (source.HasProperty("_BumpMap") && source.GetTexture("_BumpMap") != null) {
                    m.SetTexture("_BumpMap", source.GetTexture("_BumpMap")); Set(m, "_BumpScale", .65f); m.EnableKeyword("_NORMALMAP");
                }
                // Disabling a keyword that is not enabled has no effect, so the same list is
                // applied to every material.
                foreach (string keyword in new[]{"_ALPHATEST_ON","_ALPHABLEND_ON","_ALPHAPREMULTIPLY_ON","_EMISSION",
                    "_ADDSNOW_ON","_VALUENOISEVERTEX_ON","_TRIPLANARMAP_ON","_WIND_ON"}) m.DisableKeyword(keyword);
                // Set writes only properties the shader exposes, so names the shader lacks are
                // skipped without error.
                foreach (string property in new[]{"_Cutoff","_Metallic","_MetallicAlphaGloss","_AddSnow","_ValueNoise","_ValueNoiseVertex",
                    "_RippleDistance","_RippleFreq","_TriplanarMap","_Wind","_WindStrength"}) Set(m, property, 0f);
                // Culling off together with two-sided normals renders and lights both faces of
                // thin geometry.
                Set(m, "_Glossiness", .06f); Set(m, "_Cull", (float)CullMode.Off); Set(m, "_TwoSidedNormals", 1f);
                Set(m, "_MoveableObject", 1f); m.EnableKeyword("_MOVEABLEOBJECT_ON"); m.EnableKeyword("_TWOSIDEDNORMALS_ON");
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                m.SetOverrideTag("RenderType", "Opaque");
                if (m.GetTexture("_MainTex") == null) throw new InvalidOperationException("Missing albedo after material assembly");
                }
                // Writes one log line for each of the three source surfaces per Build call.
                // FindSurface has already ensured that each one has an albedo texture.
                foreach (KeyValuePair<string, Material> expectation in new[]{
                    new KeyValuePair<string, Material>("wood", wood), new KeyValuePair<string, Material>("bone", bone),
                    new KeyValuePair<string, Material>("lashings", fibre)})
                    BoneSpirePlugin.Log.LogInfo("Native surface " + expectation.Key + ": " + expectation.Value.name +
                        ", albedo=" + expectation.Value.GetTexture("_MainTex").name + "; shader=" + nativePieceShader.name +
                        " (native reference); displacement=off; opaque");
                return materials;
            } catch {
                // Slots not reached before the failure are still null and are skipped.
                foreach (Material partial in materials) if (partial != null) UnityEngine.Object.Destroy(partial);
                throw;
            }
        }
        private static void Set(Material m, string property, float value){ if (m.HasProperty(property)) m.SetFloat(property, value); }

        // Candidates must match the expected material name, use an allowed
        // shader and carry a loadable, non-trivial albedo texture.
        static Material FindSurface(string prefabName, string expectedName) {
            // Jotunn's prefab registry is checked first, then the item prefabs in ObjectDB when
            // ObjectDB exists.
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName)
                             ?? (ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null);
            if (prefab == null) return null;
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) {
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                foreach (Material candidate in renderer.sharedMaterials) {
                    if (candidate == null || candidate.shader == null || !candidate.HasProperty("_MainTex")) continue;
                    // Removing the " (Instance)" suffix lets instanced copies match the expected
                    // name.
                    string name = candidate.name.Replace(" (Instance)", "");
                    if (expectedName != null && !name.Equals(expectedName, StringComparison.OrdinalIgnoreCase)) continue;
                    string shaderName = candidate.shader.name;
                    if (shaderName != "Custom/Piece" && shaderName != "Standard" && shaderName != "Custom/Creature") continue;
                    Texture main = candidate.GetTexture("_MainTex");
                    // The albedo must be larger than 4 pixels in both dimensions, and names
                    // containing "worn" or "broken" are rejected. The first candidate passing
                    // every check, in renderer order, is returned.
                    if (main == null || main.width <= 4 || main.height <= 4 ||
                        name.IndexOf("worn", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        name.IndexOf("broken", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    return candidate;
                }
            }
            // Returning null lets Build's fallback chain try the next donor.
            return null;
        }
    }
}
