/*
 * Turns baked mesh files into shared Unity meshes and swaps them into named renderer slots of a
 * spire's visual hierarchy. Built parts are cached per filename: Get loads a file synchronously,
 * while Ready queues files for AdvanceLoading, which decodes on a worker task and builds meshes on
 * the main thread a few milliseconds per call. Create builds one slot per part; SetModel and
 * SetOrnament then give each slot its part's mesh or the blank Empty mesh by tier.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValdeLin.BoneSpire
{
    public static class BoneMesh
    {
        private sealed class Part
        {
            public int Tier;
            public int Material;
            public int Kind;
            public Mesh Mesh;
        }

        private static readonly Dictionary<string, List<Part>> Cache = new Dictionary<string, List<Part>>();
        private static readonly Queue<string> Pending = new Queue<string>();
        /// <summary>
        /// Scheduled stops a file from being queued twice and is cleared only by Dispose, so a file
        /// whose load failed is not queued again and Ready keeps returning false for it.
        /// </summary>
        private static readonly HashSet<string> Scheduled = new HashSet<string>();
        /// <summary>
        /// Parts built so far for the file in progress; they move to Cache only once the whole file
        /// is done.
        /// </summary>
        private static readonly List<Part> Preparing = new List<Part>();
        private static readonly Stopwatch Clock = new Stopwatch();

        private static Mesh _empty;
        internal static Mesh Empty
        {
            get
            {
                if (_empty != null) { return _empty; }
                _empty = new Mesh();
                _empty.name = "BS_EmptyStage";
                return _empty;
            }
        }

        public static Material[] BuildPalette() { return NativeMaterials.Build(); }

        private static string Filename(bool greater, int detail, int variant)
        {
            // Examples: lesser, variant 0, detail 0 gives lesser.bsm; lesser, variant 5, detail 1
            // gives lesser_v2_lod1.bsm as variants clamp to 2; any detail other than 0 or 1 gets
            // _lod2.
            string prefix = !greater ? (variant <= 0 ? "lesser" : "lesser_v" + Math.Min(variant, 2)) : "greater";
            return prefix + (detail == 1 ? "_lod1" : detail == 0 ? "" : "_lod2") + ".bsm";
        }

        internal static float CoveringTop(int variant, int stage)
        {
            float top = 0f;
            foreach (var part in Get(Filename(false, 0, variant)))
            {
                // Highest top among Kind 2 parts grown in by this stage, or 0 when none qualify;
                // bounds stay readable because they were computed before upload.
                if (part.Kind == 2 && part.Tier <= stage) { top = Mathf.Max(top, part.Mesh.bounds.max.y); }
            }
            return top;
        }

        internal static void SetOrnament(Transform root, int stage)
        {
            foreach (var part in Get("trophy-halo.bsm"))
            {
                // Kind 1 parts with a tier above zero appear only at their own stage; every other
                // part stays once its tier is reached. Root needs a child named by PartName for
                // each part.
                bool exact = part.Kind == 1 && part.Tier > 0;
                bool show = exact ? part.Tier == stage : part.Tier <= stage;
                root.Find(PartName(part)).GetComponent<MeshFilter>().sharedMesh = show ? part.Mesh : Empty;
            }
        }

        internal static bool Ready(bool greater, int detail, int variant)
        {
            // Detail 0 is the base file Create loads synchronously and 3 shows nothing, so neither
            // needs background loading.
            if (detail == 0 || detail == 3) { return true; }
            string name = Filename(greater, detail, variant);
            if (Cache.ContainsKey(name)) { return true; }
            if (Scheduled.Add(name)) { Pending.Enqueue(name); }
            return false;
        }

        private static string loading;
        private static Task<List<BakedMeshData>> decode;
        private static int nextPart;

        // Decode off-thread and upload a bounded mesh batch in each frame.
        internal static void AdvanceLoading()
        {
            if (loading == null)
            {
                if (Pending.Count == 0) { return; }
                loading = Pending.Dequeue();
                string path = Path.Combine(BoneSpirePlugin.AssetDirectory, loading);
                decode = Task.Run(() => BakedMeshData.Read(path));
            }
            if (!decode.IsCompleted) { return; }
            try
            {
                // Rethrows any exception from Read, which the catch below logs.
                var data = decode.GetAwaiter().GetResult();
                Clock.Restart();
                // The do-while builds at least one part per call, so progress is made even when
                // one build alone exceeds the 2 ms budget.
                do
                {
                    Preparing.Add(BuildPart(loading, data[nextPart]));
                    data[nextPart++] = null;
                    if (nextPart >= data.Count) { break; }
                }
                while (Clock.Elapsed.TotalMilliseconds < 2.0);
                if (nextPart < data.Count) { return; }
                // Copy then clear, so ClearPending, which destroys whatever is left in Preparing,
                // spares meshes that now live in Cache.
                Cache.Add(loading, new List<Part>(Preparing));
                Preparing.Clear();
            }
            catch (Exception exception) { BoneSpirePlugin.Log.LogWarning("Could not load " + loading + ". " + exception.Message); }
            // Runs on success and failure; after a failure it destroys the partly built meshes and
            // frees the loader for the next queued file.
            ClearPending();
        }

        private static void ClearPending()
        {
            foreach (var part in Preparing) { UnityEngine.Object.Destroy(part.Mesh); }
            Preparing.Clear();
            loading = null;
            decode = null;
            nextPart = 0;
        }

        private static List<Part> Get(string name)
        {
            List<Part> cached;
            // Reads and builds the whole file on the calling thread; if a step throws, meshes
            // already built are destroyed, nothing is cached and the exception propagates.
            if (Cache.TryGetValue(name, out cached)) { return cached; }
            var parts = new List<Part>();
            try
            {
                foreach (var item in BakedMeshData.Read(Path.Combine(BoneSpirePlugin.AssetDirectory, name)))
                {
                    parts.Add(BuildPart(name, item));
                }
                Cache.Add(name, parts);
                return parts;
            }
            catch
            {
                foreach (var part in parts) { UnityEngine.Object.Destroy(part.Mesh); }
                throw;
            }
        }

        private static Part BuildPart(string filename, BakedMeshData item)
        {
            int count = item.VertexCount;
            var vertices = new Vector3[count];
            var normals = new Vector3[count];
            var uv = new Vector2[count];
            var colors = new Color32[count];
            var indices = new int[count];
            // Each triangle is flat shaded with its first corner's normalized normal, and UVs are
            // a planar projection onto the plane facing that normal's main axis.
            for (int i = 0; i < count; i += 3)
            {
                int source = i * 6;
                var normal = new Vector3(
                    item.Vertices[source + 3], item.Vertices[source + 4], item.Vertices[source + 5]).normalized;
                // Example: normal (0.2, 0.9, 0.1) has |y| above 0.7, so axis 1 projects onto x and
                // z; (0.6, 0.3, -0.8) has |x| below |z|, so axis 2 projects onto x and y.
                int axis = Mathf.Abs(normal.y) > 0.7f ? 1 : Mathf.Abs(normal.x) > Mathf.Abs(normal.z) ? 0 : 2;
                float scale = item.Kind == 1 ? 3f : item.Kind >= 2 ? 1.6f : 0.6f;
                for (int corner = 0; corner < 3; corner++)
                {
                    int pair = (i + corner) * 6;
                    var position = new Vector3(
                        item.Vertices[pair], item.Vertices[pair + 1], item.Vertices[pair + 2]);
                    vertices[i + corner] = position;
                    normals[i + corner] = normal;
                    uv[i + corner] = (axis == 0 ? new Vector2(position.z, position.y)
                        : axis == 1 ? new Vector2(position.x, position.z)
                        : new Vector2(position.x, position.y)) * scale;
                    colors[i + corner] = new Color32(255, 255, 255, 255);
                    indices[i + corner] = i + corner;
                }
            }
            var mesh = new Mesh();
            mesh.name = filename + " tier " + item.Tier + " material " + item.Material + " kind " + item.Kind;
            // 32-bit indices, since a record may hold up to four million vertices, far past the
            // 16-bit limit of 65,535.
            mesh.indexFormat = IndexFormat.UInt32;
            var part = new Part { Tier = item.Tier, Material = item.Material, Kind = item.Kind, Mesh = mesh };
            try
            {
                mesh.vertices = vertices;
                mesh.normals = normals;
                mesh.uv = uv;
                mesh.colors32 = colors;
                mesh.triangles = indices;
                mesh.RecalculateBounds();
                // Bounds and tangents are computed before UploadMeshData(true), which drops the
                // CPU-side copy and leaves the mesh unreadable from script.
                mesh.RecalculateTangents();
                mesh.UploadMeshData(true);
                return part;
            }
            catch { UnityEngine.Object.Destroy(mesh); throw; }
        }

        public static Transform Create(string filename, Transform parent)
        {
            var parts = new List<Part>(Get(filename));
            // The base lesser visual also gets slots for parts found only in variants 1 and 2, so
            // variant models find their slot; a part whose slot name already exists is skipped.
            if (filename == "lesser.bsm")
            {
                for (int variant = 1; variant < 3; variant++)
                {
                    foreach (var part in Get("lesser_v" + variant + ".bsm"))
                    {
                        if (!parts.Exists(p => PartName(p) == PartName(part))) { parts.Add(part); }
                    }
                }
            }
            var root = new GameObject("BS_Visual");
            root.transform.SetParent(parent, false);
            foreach (var item in parts)
            {
                var child = new GameObject(PartName(item)) { layer = parent.gameObject.layer };
                child.transform.SetParent(root.transform, false);
                child.AddComponent<MeshFilter>().sharedMesh = item.Mesh;
                var slot = child.AddComponent<SpireMeshPart>();
                slot.Geometry = item.Mesh;
                slot.Tier = item.Tier;
                var renderer = child.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = BoneSpirePlugin.Palette[item.Material];
                renderer.shadowCastingMode = ShadowCastingMode.TwoSided;
            }
            return root.transform;
        }

        private static string PartName(Part p)
        {
            return "Tier_" + p.Tier + "_Material_" + p.Material + "_Kind_" + p.Kind;
        }

        public static void SetModel(Transform root, bool greater, int maxTier, int detail, int variant = 0)
        {
            if (root == null) { return; }
            string file = Filename(greater, detail, variant);
            // Detail 3 gives no file and leaves every slot blank; a detail 1 or 2 file not yet
            // cached is read here synchronously.
            var visible = detail == 3 ? null : Get(file);
            foreach (var slot in root.GetComponentsInChildren<SpireMeshPart>(true))
            {
                // Every slot is blanked first, inactive ones included, so parts absent from the
                // chosen file stay hidden.
                slot.GetComponent<MeshFilter>().sharedMesh = Empty;
            }
            if (visible == null) { return; }
            foreach (var item in visible)
            {
                var slot = root.Find(PartName(item));
                if (slot == null) { throw new InvalidDataException("Growth/LOD has an unknown renderer slot: " + PartName(item)); }
                slot.GetComponent<MeshFilter>().sharedMesh = item.Tier <= maxTier ? item.Mesh : Empty;
            }
        }

        public static void Dispose()
        {
            Pending.Clear();
            Scheduled.Clear();
            if (decode != null)
            {
                // Observes the exception of a decode still running, so a later failure is not left
                // unobserved; its result is discarded.
                decode.ContinueWith(task => { var error = task.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
            }
            ClearPending();
            if (TrophyHalo.ArrowMesh != null) { UnityEngine.Object.Destroy(TrophyHalo.ArrowMesh); }
            TrophyHalo.ArrowMesh = null;
            foreach (var item in Cache.Values)
            {
                foreach (var part in item) { UnityEngine.Object.Destroy(part.Mesh); }
            }
            Cache.Clear();
            if (_empty != null) { UnityEngine.Object.Destroy(_empty); }
            _empty = null;
        }
    }
}
