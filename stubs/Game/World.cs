// Stand-in for the game's own classes (global namespace, as in the game): the zone system with its
// world keys and locations, the player and its input, the Obliterator (Incinerator) with its lever,
// container and items, and the chat, console, centre messages, menu, inventory screen, input and
// localization that the plugin reads or prints through.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public struct Vector2s : IEquatable<Vector2s>
{
    public int x, y;
    public Vector2s(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2s o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2s v && Equals(v);
    public override int GetHashCode() => HashCode.Combine(x, y);
}

/// World modifiers a server sets; values from 41 on are not modifiers a user sets.
public enum GlobalKeys
{
    PlayerDamage, EnemyDamage, EnemySpeedSize, EnemyLevelUpRate, SkillGainRate, SkillReductionRate,
    ResourceRate, CarryWeightRate, FoodRate, TeleportAll, DeathKeepEquip, PassiveMobs,
    NonServerOption = 41,
}

/// A reference to an asset that is loaded on demand.
public class SoftReference<T> where T : class
{
    private readonly T m_source;
    public string Name { get; }
    public T Asset { get; private set; }
    public SoftReference(string name, T source) { Name = name; m_source = source; }
    public void Load() => Asset = m_source;
    public void Release() => Asset = null;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;
    public int m_activeArea = 2;

    public enum SpawnMode { Full, Client, Ghost }

    public class ZoneLocation
    {
        public SoftReference<GameObject> m_prefab;
        public string m_prefabName = "";
        public float m_exteriorRadius, m_interiorRadius;
        public int Hash => m_prefab.Name.GetStableHashCode();
    }

    public struct LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    /// Lower-case "name" for an on/off key, "name value" for a modifier.
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public GameObject m_locationProxyPrefab;

    private void Awake() => instance = this;

    public static Vector2s GetZone(Vector3 p) =>
        new Vector2s((int)Math.Floor((p.x + c_ZoneSize / 2f) / c_ZoneSize), (int)Math.Floor((p.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * c_ZoneSize, 0f, zone.y * c_ZoneSize);

    public ZoneLocation GetLocation(int hash) => m_locations.FirstOrDefault(l => l.Hash == hash);

    /// A zone is loaded while a player is within the active area around it.
    public bool IsZoneLoaded(Vector2s zone)
    {
        var players = new List<Vector3>();
        if (Player.m_localPlayer != null) players.Add(Player.m_localPlayer.transform.position);
        foreach (var peer in ZNet.instance.GetPeers())
            if (ZDOMan.instance.GetZDO(peer.m_characterID) is ZDO z) players.Add(z.GetPosition());
        return players.Any(p => InActiveArea(zone, p));
    }

    /// Whether a zone lies in the active area of a player standing at the point.
    public bool InActiveArea(Vector2s zone, Vector3 point)
    {
        var p = GetZone(point);
        return Math.Abs(p.x - zone.x) <= m_activeArea && Math.Abs(p.y - zone.y) <= m_activeArea;
    }

    /// Places a location: its proxy and one new object for each network view of its prefab. In
    /// ghost mode the objects are not kept live; their stand-ins go into the given list.
    public GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode,
        List<GameObject> spawnedGhostObjects, bool clearArea)
    {
        location.m_prefab.Load();
        var proxy = ZDOMan.instance.CreateNewZDO(pos, m_locationProxyPrefab.name.GetStableHashCode());
        proxy.Set(ZDOVars.s_location, location.Hash);
        proxy.Set(ZDOVars.s_seed, seed);
        foreach (var view in location.m_prefab.Asset.GetComponentsInChildren<ZNetView>(true))
        {
            ZDOMan.instance.CreateNewZDO(pos + view.transform.position, view.name.GetStableHashCode());
            if (mode == SpawnMode.Ghost) spawnedGhostObjects.Add(new GameObject(view.name));
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateLocationsIfNeeded() { }

    private static string KeyName(string key) => key.Trim().Split(' ')[0].ToLowerInvariant();

    public bool GetGlobalKey(string name) => m_globalKeys.Any(k => KeyName(k) == KeyName(name));

    public bool GetGlobalKey(GlobalKeys key, out string value)
    {
        string line = m_globalKeys.FirstOrDefault(k => KeyName(k) == KeyName(key.ToString()));
        value = line == null ? null : line.Contains(' ') ? line.Substring(line.IndexOf(' ') + 1) : "";
        return line != null;
    }

    /// A key replaces any key of the same name.
    public void GlobalKeyAdd(string keyStr, bool canSaveToServerOptionKeys = true)
    {
        GlobalKeyRemove(keyStr, canSaveToServerOptionKeys);
        m_globalKeys.Add(keyStr.Trim().ToLowerInvariant());
    }

    public bool GlobalKeyRemove(string keyStr, bool canSaveToServerOptionKeys = true) =>
        m_globalKeys.RemoveWhere(k => KeyName(k) == KeyName(keyStr)) > 0;

    public void SendGlobalKeys(long peer)
    {
        var pkg = new ZPackage();
        pkg.Write(m_globalKeys.Count);
        foreach (var k in m_globalKeys) pkg.Write(k);
        ZRoutedRpc.instance.InvokeRoutedRPC(peer, "GlobalKeys", pkg);
    }

    /// The server's handler for a key set by a command.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetGlobalKey(long sender, string name)
    {
        GlobalKeyAdd(name);
        SendGlobalKeys(0L);
    }

    public void RPC_RemoveGlobalKey(long sender, string name)
    {
        GlobalKeyRemove(name);
        SendGlobalKeys(0L);
    }
}

public class PlayerProfile
{
    private readonly string m_playerName;
    public PlayerProfile(string name) { m_playerName = name; }
    public string GetName() => m_playerName;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile;
    private void Awake() => instance = this;
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public class Character : MonoBehaviour { }
public class Humanoid : Character { }

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID;

    public long GetPlayerID() => m_playerID;
    public ZDOID GetZDOID() => GetComponent<ZNetView>().GetZDO().m_uid;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && type == MessageHud.MessageType.Center) StandIn.Print("[centre] " + msg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Menu.IsVisible() && !GUIManager.InputBlocked;
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !Menu.IsVisible() && !GUIManager.InputBlocked;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData { public string m_name = ""; }
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_cheated;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);
    public void RemoveAll() => m_inventory.Clear();
}

public class Container : MonoBehaviour
{
    private readonly Inventory m_inventory = new Inventory();
    /// True while a player has the container open.
    public bool m_inUse;
    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
}

public class Switch : MonoBehaviour
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public Callback m_onUse;
    public Func<string> m_onHover;

    public string GetHoverText() => m_onHover != null ? m_onHover() : "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, user, null);
}

/// The Obliterator: its lever starts the burn, run by the owner of its network view.
public class Incinerator : MonoBehaviour
{
    public Switch m_incinerateSwitch;
    public Container m_container;
    public ZNetView m_nview;
    public float m_effectDelay = 0.5f;

    /// Called once its parts are in place.
    public void Setup()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
        m_incinerateSwitch = GetComponentInChildren<Switch>();
        m_incinerateSwitch.m_onUse = OnIncinerate;
        m_incinerateSwitch.m_onHover = GetLeverHoverText;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetLeverHoverText() => Localization.instance.Localize("$piece_incinerator\n[<color=yellow><b>$KEY_Use</b></color>] $piece_incinerator_use");

    /// The burn runs under the uid of whoever pulled: the owner of that player's character. The
    /// owner of the Obliterator runs it: this process, or a remote player's client.
    private bool OnIncinerate(Switch sw, Humanoid user, ItemDrop.ItemData item)
    {
        long owner = m_nview.GetZDO().GetOwner();
        if (!m_nview.IsOwner() && ZNet.instance.GetPeer(owner) == null) return false;
        var burn = Incinerate(user.GetComponent<ZNetView>().GetZDO().GetOwner());
        StartCoroutine(m_nview.IsOwner() ? burn : ZNet.AsClient(owner, burn));
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator Incinerate(long uid)
    {
        yield return new WaitForSeconds(m_effectDelay);
        Inventory inventory = m_container.GetInventory();
        inventory.RemoveAll();
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    private void Awake() => instance = this;
    public void AddString(string text) => StandIn.Print("[chat] " + text);
}

public class Console : MonoBehaviour
{
    public static Console instance;
    private void Awake() => instance = this;
    public void AddString(string text) => StandIn.Print("[console] " + text);
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Menu : MonoBehaviour
{
    private static Menu s_instance;
    private bool m_visible;
    private void Awake() => s_instance = this;
    public static bool IsVisible() => s_instance != null && s_instance.m_visible;

    /// Escape opens the game's menu, or closes it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!ZInput.GetKeyDown(KeyCode.Escape)) return;
        m_visible = !m_visible;
        StandIn.Print(m_visible ? "[menu] The game's menu opens." : "[menu] The game's menu closes.");
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_container, m_player;
    public TMP_Text m_containerName, m_recipeDecription, m_weight;
    public Button m_takeAllButton;
    private void Awake() => instance = this;
}

public class UIGamePad : MonoBehaviour { }

public static class ZInput
{
    private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

    /// Holds the key down until Release.
    public static void Press(KeyCode key) => s_down.Add(key);
    public static void Release() => s_down.Clear();

    public static bool GetKey(KeyCode key, bool logWarning = true) => s_down.Contains(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => s_down.Contains(key);
    public static bool IsNonClassicFunctionality() => false;
    public static bool IsGamepadActive() => false;
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    private static readonly Dictionary<string, string> s_words = new Dictionary<string, string>
    {
        ["piece_incinerator"] = "Obliterator", ["piece_incinerator_use"] = "Obliterate",
        ["KEY_Use"] = "E", ["KEY_AltPlace"] = "Left Shift", ["KEY_AltKeys"] = "Left Ctrl",
    };

    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", m => s_words.TryGetValue(m.Groups[1].Value, out var w) ? w : m.Value);
}
