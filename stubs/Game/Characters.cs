// Stand-in for the game's characters and their interface (global namespace): factions, the
// local player with inventory, build mode and messages, the game camera, the inventory screen
// that closes a container left behind, localization and the spawn system.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Dverger, PlayerSpawned, TrainingDummy }

    public Faction m_faction = Faction.AnimalsVeg;
}

public class Humanoid : Character
{
    private readonly Inventory m_inventory = new Inventory("Inventory", null, 8, 4);

    public Inventory GetInventory() => m_inventory;
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) { }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_maxInteractDistance = 5f;
    private Piece m_selectedPiece;
    private GameObject m_placementGhost;

    // Stand-in only: the last message shown to the player, for the host to read.
    public string LastMessage { get; private set; }

    private void Awake() => m_localPlayer = this;
    public void Message(MessageHud.MessageType type, string msg) => LastMessage = msg;
    public Vector3 GetEyePoint() => transform.position + Vector3.up * 1.6f;
    public bool InPlaceMode() => m_selectedPiece != null;
    public Piece GetSelectedPiece() => m_selectedPiece;

    // Stand-in only, the host's part: builds with a piece selected and its ghost at a point, or
    // leaves build mode when the piece is null.
    public void SetPlaceMode(Piece piece, Vector3 ghostPosition)
    {
        if (m_placementGhost != null) Destroy(m_placementGhost);
        m_selectedPiece = piece;
        m_placementGhost = piece != null ? new GameObject(piece.name + " ghost") : null;
        if (m_placementGhost != null) m_placementGhost.transform.position = ghostPosition;
    }
}

public class MessageHud
{
    public enum MessageType { Center = 2 }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }

    private void Awake() => instance = this;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }
    public float m_autoCloseDistance = 4f;
    public InventoryGrid m_containerGrid;
    private Container m_currentContainer;

    private void Awake() => instance = this;
    private void Update() { if (Player.m_localPlayer != null) UpdateContainer(Player.m_localPlayer); }
    public bool IsContainerOpen() => m_currentContainer != null;

    public void Show(Container container)
    {
        CloseContainer();
        m_currentContainer = container;
        container.m_inUse = true;
        m_containerGrid.UpdateInventory(container.GetInventory());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        if (m_currentContainer == null) return;
        if (Vector3.Distance(m_currentContainer.transform.position, player.transform.position) > m_autoCloseDistance) CloseContainer();
    }

    public void CloseContainer()
    {
        if (m_currentContainer != null) m_currentContainer.m_inUse = false;
        m_currentContainer = null;
        m_containerGrid.UpdateInventory(null);
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>
    {
        ["item_trophy_skeleton"] = "Skeleton trophy",
        ["piece_container_open"] = "Open", ["piece_container_empty"] = "Empty", ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Shift",
    };

    // Known $tokens are replaced; unknown ones stay as they are.
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", match => m_translations.TryGetValue(match.Groups[1].Value, out var word) ? word : match.Value);
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public bool m_enabled = true;
        public GameObject m_prefab;
    }

    // The world is flat: a point is set on the ground, and is good for any creature enabled to spawn.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsSpawnPointGood(SpawnData spawn, ref Vector3 spawnPoint)
    {
        spawnPoint.y = 0f;
        return spawn.m_enabled && spawn.m_prefab != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject Spawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner) =>
        Instantiate(critter.m_prefab, spawnPoint, Quaternion.identity);

    // Stand-in only, the host's part: one try of the spawn loop at a point, checked and then
    // spawned as the game's loop does; the new creature, or null.
    public GameObject TrySpawn(SpawnData critter, Vector3 spawnPoint, bool eventSpawner) =>
        IsSpawnPointGood(critter, ref spawnPoint) ? Spawn(critter, spawnPoint, eventSpawner) : null;
}
