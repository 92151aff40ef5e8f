using UnityEngine;

namespace ValdeLin.BoneSpire;

// Ornament on top of the wall that carries the trophy anchor. Its mesh stage follows the
// tower's height (SpireRules.OrnamentStage).
public sealed class TrophyHalo : MonoBehaviour
{
    private int stage = -1;
    public Transform Ornament;         // the ornament mesh
    public GameObject PreviewArrow;    // shows the facing while building

    // Height of the ornament above the wall's origin.
    internal const float MountHeight = 5.65f;

    // Called on a fresh wall: adds the ornament and returns its trophy anchors.
    internal static Transform[] Build(SpireBehaviour spire)
    {
        var halo = spire.gameObject.AddComponent<TrophyHalo>();
        // The halo is stored on the spire so later Placed, SetDetail and Grow calls can reach it.
        spire.Halo = halo;
        halo.Ornament = BoneMesh.Create("trophy-halo.bsm", spire.transform);
        halo.Ornament.name = "BS_TrophyHalo";
        halo.Ornament.localPosition = Vector3.up * MountHeight;
        // the trophy anchor sits slightly in front of the ornament
        Transform front = new GameObject("gp_bs_trophy_front").transform;
        front.SetParent(halo.Ornament, false);
        front.localPosition = Vector3.forward * 0.265f;
        // arrow previewing the trophy facing
        halo.PreviewArrow = DirectionArrow(spire.transform);
        // Grow(0) gives a fresh wall the stage for zero covered height before any growth is known.
        halo.Grow(0f);
        return new[] { front };
    }

    // Once placed, the facing arrow is hidden.
    internal void Placed() => PreviewArrow.SetActive(false);

    // The ornament is shown only at detail levels below 3.
    internal void SetDetail(int detail)
    {
        Ornament.gameObject.SetActive(detail < 3);
    }

    // Swaps the ornament mesh only when its stage changes.
    internal void Grow(float coveredHeight)
    {
        int next = SpireRules.OrnamentStage(coveredHeight, MountHeight);
        // The stage starts at -1, so the first call in Build always sets a mesh.
        if (next == stage) return;
        BoneMesh.SetOrnament(Ornament, next);
        stage = next;
    }

    internal static Mesh ArrowMesh;
    private static GameObject DirectionArrow(Transform parent)
    {
        // The arrow mesh is built once and shared by every wall, so changing it changes all
        // arrows.
        if (ArrowMesh == null)
        {
            ArrowMesh = new Mesh { name = "Trophy facing arrow" };
            ArrowMesh.vertices = new[]
            {
                new Vector3(-0.055f, 0f, 0.37f), new Vector3(0.055f, 0f, 0.37f),
                new Vector3(-0.055f, 0f, 0.86f), new Vector3(0.055f, 0f, 0.86f),
                new Vector3(-0.22f, 0f, 0.86f), new Vector3(0.22f, 0f, 0.86f),
                new Vector3(0f, 0f, 1.30f),
            };
            // Two quads form the shaft from z 0.37 to 0.86, and one triangle forms the head from
            // 0.86 to 1.30, so the arrow points along local +Z, the same way as the trophy anchor.
            ArrowMesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 6, 5 };
            ArrowMesh.RecalculateNormals();
            ArrowMesh.RecalculateBounds();
        }
        var go = new GameObject("TrophyFacingPreview");
        go.transform.SetParent(parent, false);
        // The arrow is lifted 0.13 above the wall's origin, a small offset near the base.
        go.transform.localPosition = Vector3.up * 0.13f;
        go.AddComponent<MeshFilter>().sharedMesh = ArrowMesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterial = BoneSpirePlugin.Palette[5];
        // Shadows are off so the flat arrow leaves no shadow on the ground.
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return go;
    }

}
