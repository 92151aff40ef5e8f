// Stand-in only, the host's part: starts the world the plug-in expects. It makes the ZDOMan,
// ZNetScene and ObjectDB with plain donor prefabs, the environments, the inventory screen, the
// game camera and the local player.
using System;
using UnityEngine;

public static class World
{
    private static readonly Shader PieceShader = new Shader("Custom/Piece", "_MainTex", "_BumpMap", "_Color", "_BumpScale",
        "_Cutoff", "_Metallic", "_Glossiness", "_Cull", "_TwoSidedNormals", "_MoveableObject", "_AddSnow", "_ValueNoise", "_EmissionColor");
    private static Transform prefabs;

    public static void Start()
    {
        new ZDOMan(1);
        prefabs = new GameObject("Prefabs").transform;
        prefabs.gameObject.SetActive(false);
        var scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
        var db = new GameObject("_ObjectDB").AddComponent<ObjectDB>();

        var chest = Make("piece_chest_wood", null, typeof(ZNetView), typeof(Piece), typeof(Container), typeof(WearNTear));
        chest.GetComponent<WearNTear>().m_new = Visual(chest, "New", Box(new Vector3(1.6f, 0.9f, 0.8f), 0.45f), Surface("woodchest"));
        Make("collider", chest.transform, typeof(BoxCollider)).layer = 10;
        scene.m_prefabs.Add(chest);
        scene.m_prefabs.Add(Pole("wood_pole_log", 2f));
        scene.m_prefabs.Add(Pole("wood_pole_log_4", 4f));

        db.m_items.Add(Item("BoneFragments", "$item_bonefragments", 50, ItemDrop.ItemData.ItemType.Material, "bonefragments"));
        db.m_items.Add(Item("LinenThread", "$item_linenthread", 50, ItemDrop.ItemData.ItemType.Material, "thread"));
        db.m_items.Add(Item("RoundLog", "$item_roundlog", 50, ItemDrop.ItemData.ItemType.Material, "roundlog"));
        db.m_items.Add(Item("Wood", "$item_wood", 50, ItemDrop.ItemData.ItemType.Material, "wood"));
        db.m_items.Add(Item("Chain", "$item_chain", 50, ItemDrop.ItemData.ItemType.Material, "iron"));
        var trophy = Item("TrophySkeleton", "$item_trophy_skeleton", 20, ItemDrop.ItemData.ItemType.Trophy, "skeleton", "attach");
        trophy.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemStandOffsets = new[]
        {
            new ItemStand.OrientationSettings { m_orientations = ItemStand.Orientation.Upright, m_position = Vector3.up },
            new ItemStand.OrientationSettings { m_orientations = ItemStand.Orientation.HangWall, m_position = new Vector3(0f, -0.1f, 0.05f), m_rotation = new Vector3(0f, 180f, 0f) },
        };
        db.m_items.Add(trophy);
        db.m_items.Add(Item("Lantern", "$item_lantern", 1, ItemDrop.ItemData.ItemType.Utility, "DvergrTownLanternItem_off", "visual"));

        var stand = Make("itemstand", null, typeof(ItemStand));
        var attach = Make("attach_wall", stand.transform);
        attach.transform.localPosition = new Vector3(0f, 0f, 0.1f);
        attach.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
        stand.GetComponent<ItemStand>().m_attachOther = attach.transform;
        scene.m_prefabs.Add(stand);

        var bench = Make("piece_workbench", null, typeof(CraftingStation));
        var marker = Make("AreaMarker", bench.transform, typeof(CircleProjector));
        marker.SetActive(false);
        var segment = Make("segment", null);
        Visual(segment, "quad", Box(new Vector3(0.5f, 0.05f, 0.1f), 0f), Surface("areamarker"));
        marker.GetComponent<CircleProjector>().m_prefab = segment;
        marker.GetComponent<CircleProjector>().m_radius = 20f;
        bench.GetComponent<CraftingStation>().m_areaMarker = marker;
        scene.m_prefabs.Add(bench);

        scene.m_prefabs.Add(Lamp("dvergrprops_lantern"));
        scene.m_prefabs.Add(Lamp("piece_dvergr_lantern"));
        scene.m_prefabs.Add(Creature("Greyling", Character.Faction.ForestMonsters));
        scene.m_prefabs.Add(Creature("Deer", Character.Faction.AnimalsVeg));

        var env = new GameObject("_EnvMan").AddComponent<EnvMan>();
        env.m_environments.Add(new EnvSetup { m_name = "Clear", m_fogDensity = 0.01f });
        env.m_environments.Add(new EnvSetup { m_name = "Darklands_dark", m_fogDensity = 0.2f });

        var gui = new GameObject("_InventoryGui");
        gui.AddComponent<InventoryGui>().m_containerGrid = gui.AddComponent<InventoryGrid>();
        var camera = new GameObject("_GameMain");
        camera.AddComponent<GameCamera>();
        camera.AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 1.6f, 0f);
        new GameObject("Player").AddComponent<Player>().m_faction = Character.Faction.Players;
    }

    private static GameObject Make(string name, Transform parent, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent ?? prefabs, false);
        foreach (var type in components) go.AddComponent(type);
        return go;
    }

    private static Material Surface(string name)
    {
        var material = new Material(PieceShader) { name = name };
        material.SetTexture("_MainTex", new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = name + "_d" });
        material.SetTexture("_BumpMap", new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = name + "_n" });
        return material;
    }

    private static GameObject Visual(GameObject parent, string name, Mesh mesh, params Material[] materials)
    {
        var visual = Make(name, parent.transform, typeof(MeshFilter), typeof(MeshRenderer));
        visual.GetComponent<MeshFilter>().sharedMesh = mesh;
        visual.GetComponent<MeshRenderer>().sharedMaterials = materials;
        return visual;
    }

    // A readable box mesh standing on y = 0.
    private static Mesh Box(Vector3 size, float centerY)
    {
        var mesh = new Mesh { name = "box" };
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
            corners[i] = new Vector3(((i & 1) - 0.5f) * size.x, centerY + ((i >> 1 & 1) - 0.5f) * size.y, ((i >> 2 & 1) - 0.5f) * size.z);
        mesh.vertices = corners;
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    private static GameObject Pole(string name, float length)
    {
        var pole = Make(name, null, typeof(WearNTear), typeof(LODGroup));
        var log = Visual(pole, "new", Box(new Vector3(0.28f, length, 0.28f), length / 2f), Surface("logwall"));
        pole.GetComponent<WearNTear>().m_new = log;
        pole.GetComponent<LODGroup>().SetLODs(new[] { new LOD(0.1f, new Renderer[] { log.GetComponent<MeshRenderer>() }) });
        return pole;
    }

    private static GameObject Item(string name, string token, int stack, ItemDrop.ItemData.ItemType type, string material, string child = "model")
    {
        var item = Make(name, null, typeof(ItemDrop));
        var data = item.GetComponent<ItemDrop>().m_itemData;
        data.m_dropPrefab = item;
        data.m_shared = new ItemDrop.SharedData { m_name = token, m_maxStackSize = stack, m_itemType = type, m_scaleByQuality = 0.1f };
        Visual(Make(child, item.transform), "mesh", Box(new Vector3(0.3f, 0.3f, 0.3f), 0.15f), Surface(material));
        return item;
    }

    private static GameObject Lamp(string name)
    {
        var lamp = Make(name, null, typeof(ZNetView), typeof(Piece));
        Visual(lamp, "lantern", Box(new Vector3(0.3f, 0.5f, 0.3f), -0.25f), Surface("DvergrTownLantern_mat"));
        var light = Make("Point light", lamp.transform, typeof(Light), typeof(LightFlicker), typeof(LightLod));
        light.transform.localPosition = Vector3.up * -0.25f;
        return lamp;
    }

    private static GameObject Creature(string name, Character.Faction faction)
    {
        var creature = Make(name, null, typeof(Character));
        creature.GetComponent<Character>().m_faction = faction;
        return creature;
    }
}
