// Stand-in for the game, Valheim, whose classes live in the global namespace: only the members that
// the plugin and the example host use, doing the small part of the game's work that the plugin
// relies on (teleports, the player list, boats and their network objects, input and the camera).
// The example host builds the world from these classes.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same in every run, as the game names prefabs by.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in str) { hash = hash * 33 ^ c; }
            return hash;
        }
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static bool isModded;
    public PlayerProfile m_playerProfile;

    private void Awake() => instance = this;

    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class PlayerProfile
{
    private readonly long m_playerID;
    private Vector3 m_homePoint;
    private Vector3? m_customSpawnPoint;
    private Vector3? m_deathPoint;

    public PlayerProfile(long playerID) => m_playerID = playerID;

    public long GetPlayerID() => m_playerID;

    public Vector3 GetHomePoint() => m_homePoint;

    public void SetHomePoint(Vector3 point) => m_homePoint = point;

    public bool HaveCustomSpawnPoint() => m_customSpawnPoint.HasValue;

    public Vector3 GetCustomSpawnPoint() => m_customSpawnPoint.GetValueOrDefault();

    public void SetCustomSpawnPoint(Vector3 point) => m_customSpawnPoint = point;

    public bool HaveDeathPoint() => m_deathPoint.HasValue;

    public Vector3 GetDeathPoint() => m_deathPoint.GetValueOrDefault();

    public void SetDeathPoint(Vector3 point) => m_deathPoint = point;
}

public class Player : MonoBehaviour
{
    private const float NearTeleportSeconds = 0.5f;
    private const float DistantTeleportSeconds = 2f;
    private const float TeleportCooldownSeconds = 1f;

    public static Player m_localPlayer;
    public ZDOID m_characterID;
    private bool m_teleporting;
    private float m_teleportEnd;
    private float m_teleportCooldownEnd;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;

    public ZDOID GetZDOID() => m_characterID;

    public bool IsDead() => false;

    public bool InCutscene() => false;

    public object GetDoodadController() => null;

    public void StopDoodadControl() { }

    public bool IsAttached() => false;

    public void AttachStop() { }

    public bool IsTeleporting() => m_teleporting;

    /// <summary>
    /// Refused while a teleport is under way or within a second after one. The player arrives when
    /// the teleport ends: half a second later, or two when it is distant.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting || Time.unscaledTime < m_teleportCooldownEnd) { return false; }
        m_teleporting = true;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        m_teleportEnd = Time.unscaledTime + (distantTeleport ? DistantTeleportSeconds : NearTeleportSeconds);
        return true;
    }

    private void Update()
    {
        if (!m_teleporting || Time.unscaledTime < m_teleportEnd) { return; }
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        m_teleporting = false;
        m_teleportCooldownEnd = Time.unscaledTime + TeleportCooldownSeconds;
    }
}

public struct UserInfo
{
    public string m_displayName;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_worldUID;
    public readonly List<PlayerInfo> m_players = new List<PlayerInfo>();

    public struct PlayerInfo
    {
        public string m_name;
        public UserInfo m_userInfo;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    private void Awake() => instance = this;

    public long GetWorldUID() => m_worldUID;

    public List<PlayerInfo> GetPlayerList() => m_players;
}

public struct ZDOID
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0U;

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;

    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);

    public override bool Equals(object obj) => obj is ZDOID other && this == other;

    public override int GetHashCode() => HashCode.Combine(UserID, ID);

    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation;
    private readonly Dictionary<string, string> m_strings = new Dictionary<string, string>();

    public ZDO(ZDOID uid, int prefab, Vector3 position, Quaternion rotation)
    {
        m_uid = uid;
        m_prefab = prefab;
        m_position = position;
        m_rotation = rotation;
    }

    public int GetPrefab() => m_prefab;

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 position) => m_position = position;

    public Quaternion GetRotation() => m_rotation;

    public void SetRotation(Quaternion rotation) => m_rotation = rotation;

    public string GetString(string name, string defaultValue = "") => m_strings.TryGetValue(name, out string value) ? value : defaultValue;

    public void Set(string name, string value) => m_strings[name] = value;
}

public class ZDOMan
{
    /// <summary>How many objects one step of an iterative search visits.</summary>
    private const int SearchBatchSize = 2;

    public static ZDOMan instance;
    private readonly List<ZDO> m_objects = new List<ZDO>();

    public ZDOMan() => instance = this;

    public void AddZDO(ZDO zdo) => m_objects.Add(zdo);

    public void DestroyZDO(ZDO zdo) => m_objects.Remove(zdo);

    public ZDO GetZDO(ZDOID id) => m_objects.Find(zdo => zdo.m_uid == id);

    /// <summary>
    /// Visits the next few objects from index on, adds those of the prefab to zdos, and is true
    /// once every object has been visited.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        for (int end = Math.Min(index + SearchBatchSize, m_objects.Count); index < end; index++)
        {
            if (m_objects[index].GetPrefab() == hash) { zdos.Add(m_objects[index]); }
        }
        return index >= m_objects.Count;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;

    public void AddPrefab(GameObject prefab) => m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    /// <summary>The loaded object of that network ID, or null when it isn't loaded.</summary>
    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    public void SetZDO(ZDO zdo)
    {
        m_zdo = zdo;
        ZNetScene.instance.m_instances[zdo] = this;
    }

    public bool IsValid() => m_zdo != null && ZDOMan.instance?.GetZDO(m_zdo.m_uid) == m_zdo;

    public ZDO GetZDO() => m_zdo;

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) { ZNetScene.instance.m_instances.Remove(m_zdo); }
    }
}

public class Ship : MonoBehaviour
{
    private static readonly List<Ship> s_ships = new List<Ship>();

    private void Awake() => s_ships.Add(this);

    private void OnDestroy() => s_ships.Remove(this);

    /// <summary>The loaded boat whose trigger area, the space over its deck, holds the local player.</summary>
    public static Ship GetLocalShip()
    {
        Player player = Player.m_localPlayer;
        if (player == null) { return null; }
        foreach (Ship ship in s_ships)
        {
            foreach (Collider collider in ship.GetComponentsInChildren<Collider>(false))
            {
                if (collider.enabled && collider.isTrigger && collider.bounds.Contains(player.transform.position)) { return ship; }
            }
        }
        return null;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;

    private void Awake() => instance = this;
}

public class Minimap : MonoBehaviour
{
    public static Minimap instance;
    public GameObject m_smallRoot;
    public bool m_largeMapOpen;

    private void Awake() => instance = this;

    public static bool IsOpen() => instance != null && instance.m_largeMapOpen;
}

/// <summary>A game panel; while it is shown, the plugin's hotkey is refused.</summary>
public abstract class GamePanel<T> : MonoBehaviour where T : GamePanel<T>
{
    public static T instance;
    public bool m_visible;

    private void Awake() => instance = (T)this;

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class InventoryGui : GamePanel<InventoryGui>
{
    public RectTransform m_inventoryRoot;
    public RectTransform m_crafting;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public TMP_Text m_craftingStationName;
    public Toggle m_pvp;
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_text = string.Empty;
    public string m_topic = string.Empty;
}

public class Console : GamePanel<Console>
{
}

public class TextInput : GamePanel<TextInput>
{
}

public class StoreGui : GamePanel<StoreGui>
{
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    private void Awake() => instance = this;

    public bool HasFocus() => m_focused;
}

public class Menu : GamePanel<Menu>
{
    // The game opens its menu when Escape goes down, after the behaviours' Update.
    private void LateUpdate()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape)) { m_visible = true; }
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }

    public static bool Visible { get; set; }

    public static void Show() => Visible = true;
}

/// <summary>
/// The game's input. Harmony patches these methods, so none may be inlined into a caller.
/// </summary>
public static class ZInput
{
    private static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        ["Attack"] = KeyCode.Mouse0,
        ["Block"] = KeyCode.Mouse1,
        ["SecondaryAttack"] = KeyCode.Mouse2,
        ["BuildMenu"] = KeyCode.Mouse3,
        ["Remove"] = KeyCode.Mouse4,
        ["Jump"] = KeyCode.Space
    };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKey(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => s_buttons.TryGetValue(name, out KeyCode key) && Input.GetKeyUp(key);
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public int m_lastTurnFrame = -1;

    private void Awake() => instance = this;

    private void LateUpdate()
    {
        UpdateMouseCapture();
        UpdateCamera();
    }

    /// <summary>In play the game holds the cursor: locked and hidden.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        ZCursor.LockState = CursorLockMode.Locked;
        ZCursor.Visible = false;
    }

    /// <summary>Turns the view with the mouse; the frame it last did so is kept.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera() => m_lastTurnFrame = Time.frameCount;
}
