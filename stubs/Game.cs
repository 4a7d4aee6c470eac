// Stand-in for the game (it cannot be had here): the types the plug-in calls, with plain working
// bodies written from the plug-in's calls. Networking is one machine: an RPC reaches its handler
// at once when it is sent to everybody, to this peer or to an object this peer owns.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class StringExtensionMethods
{
    // A hash that stays the same between runs (FNV-1a over the UTF-16 code units).
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            // This hash differs from the game's own GetStableHashCode, so the numbers it gives,
            // and the ZDOVars built from them, do not match what the game stores.
            uint hash = 2166136261;
            foreach (char c in s) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }
}

public static class ZDOVars
{
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_bakeTimer = "bakeTimer".GetStableHashCode();
    public static readonly int s_accTime = "accTime".GetStableHashCode();
    public static readonly int s_startTime = "startTime".GetStableHashCode();
    public static readonly int s_spawnOre = "spawnOre".GetStableHashCode();
    public static readonly int s_spawnAmount = "spawnAmount".GetStableHashCode();
    public static readonly int s_content = "content".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_cheatedQueued = "cheatedQueued".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
}

public struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

// Synced object data: whole numbers (int and long share one store), floats, strings and vectors.
public class ZDO
{
    public ZDOID m_uid;
    public long m_owner;
    private int _prefab;
    private Vector3 _position;
    /// <summary>
    /// The game keeps ints and longs apart, so there GetInt on a key that was set as a long gives
    /// the default; in this stub it gives the long cut to 32 bits.
    /// </summary>
    private readonly Dictionary<int, long> _longs = new();
    private readonly Dictionary<int, float> _floats = new();
    private readonly Dictionary<int, string> _strings = new();
    private readonly Dictionary<int, Vector3> _vecs = new();

    public ZDO(ZDOID uid, Vector3 position, int prefab) { m_uid = uid; _position = position; _prefab = prefab; }
    public uint DataRevision { get; private set; }
    public int GetPrefab() => _prefab;
    public Vector3 GetPosition() => _position;

    public void Set(int key, int value) => Put(_longs, key, value);
    public void Set(int key, long value) => Put(_longs, key, value);
    public void Set(int key, bool value) => Put(_longs, key, value ? 1 : 0);
    public void Set(int key, float value) => Put(_floats, key, value);
    public void Set(int key, string value) => Put(_strings, key, value);
    public void Set(int key, Vector3 value) => Put(_vecs, key, value);
    public void Set(string key, string value) => Set(key.GetStableHashCode(), value);
    public void Set(string key, int value) => Set(key.GetStableHashCode(), value);

    public int GetInt(int key, int d = 0) => _longs.TryGetValue(key, out var v) ? (int)v : d;
    public long GetLong(int key, long d = 0) => _longs.TryGetValue(key, out var v) ? v : d;
    public bool GetBool(int key, bool d = false) => _longs.TryGetValue(key, out var v) ? v != 0 : d;
    public float GetFloat(int key, float d = 0f) => _floats.TryGetValue(key, out var v) ? v : d;
    public string GetString(int key, string d = "") => _strings.TryGetValue(key, out var v) ? v : d;
    public string GetString(string key, string d = "") => GetString(key.GetStableHashCode(), d);
    public bool GetVec3(int key, out Vector3 value) => _vecs.TryGetValue(key, out value);
    public bool RemoveVec3(int key) { DataRevision++; return _vecs.Remove(key); }

    private void Put<T>(Dictionary<int, T> store, int key, T value)
    {
        store[key] = value;
        DataRevision++;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private readonly List<ZDO> _zdos = new();
    private uint _next;

    public ZDOMan() { instance = this; }

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(ZNet.GetUID(), ++_next), position, prefab) { m_owner = ZNet.GetUID() };
        _zdos.Add(zdo);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => _zdos.Remove(zdo);

    // The ZDOs of one zone; a zone already listed in sectors is skipped.
    public void FindObjects(Vector2i zone, List<ZDO> objects, HashSet<ZoneSystem.SectorIndex> sectors)
    {
        if (!sectors.Add(new ZoneSystem.SectorIndex(zone))) return;
        objects.AddRange(_zdos.Where(z => ZoneSystem.GetZone(z.GetPosition()).Equals(zone)));
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public const float c_ZoneSize = 64f;
    public struct SectorIndex
    {
        public readonly Vector2i Zone;
        public SectorIndex(Vector2i zone) { Zone = zone; }
    }

    private void Awake() => instance = this;
    public static Vector2i GetZone(Vector3 p) =>
        new Vector2i(Mathf.FloorToInt((p.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((p.z + c_ZoneSize / 2f) / c_ZoneSize));
}

public struct Vector2i { public int x, y; public Vector2i(int x, int y) { this.x = x; this.y = y; } }

public class ZNet
{
    public static ZNet instance;
    public static long s_uid = 1;
    public struct PlayerInfo { public string m_name; public ZDOID m_characterID; }
    public readonly List<PlayerInfo> m_players = new();

    public ZNet() { instance = this; }
    public static long GetUID() => s_uid;
    public List<PlayerInfo> GetPlayerList() => m_players;
}

public class ZRoutedRpc
{
    public const long Everybody = 0;
}

// Holds an object's ZDO and its RPC handlers.
public class ZNetView : MonoBehaviour
{
    public const long Everybody = ZRoutedRpc.Everybody;
    // Set while prefabs are built, so they get no ZDO.
    public static bool m_forceDisableInit;
    public readonly Dictionary<int, Action<long, object[]>> m_functions = new();
    private ZDO _zdo;

    private void Awake()
    {
        // With the flag set, the game's ZNetView destroys itself; in this stub the component stays
        // with no ZDO, so IsValid and IsOwner are false and InvokeRPC does nothing.
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_functions.Clear();
        _zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.GetStableHashCode());
        ZNetScene.instance?.m_instances.Add(_zdo, this);
    }

    private void OnDestroy()
    {
        if (_zdo == null) return;
        ZNetScene.instance?.m_instances.Remove(_zdo);
        ZDOMan.instance?.DestroyZDO(_zdo);
        _zdo = null;
    }

    public ZDO GetZDO() => _zdo;
    public bool IsValid() => _zdo != null;
    public bool IsOwner() => _zdo != null && _zdo.m_owner == ZNet.GetUID();
    public void ClaimOwnership() { if (_zdo != null) _zdo.m_owner = ZNet.GetUID(); }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1]);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]);

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    // To the owner.
    public void InvokeRPC(string method, params object[] args) => InvokeRPC(_zdo != null ? _zdo.m_owner : 0, method, args);

    // Delivered at once on this machine; a call meant for another peer goes nowhere.
    public void InvokeRPC(long target, string method, params object[] args)
    {
        if (_zdo == null || (target != Everybody && target != ZNet.GetUID())) return;
        if (m_functions.TryGetValue(method.GetStableHashCode(), out var f)) f(ZNet.GetUID(), args);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new();

    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
    public bool HaveInstance(ZDO zdo) => zdo != null && m_instances.ContainsKey(zdo);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();

    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(p => p.name.GetStableHashCode() == hash);
    public GameObject GetItemPrefab(ItemDrop.ItemData.SharedData shared) =>
        m_items.FirstOrDefault(p => p.GetComponent<ItemDrop>()?.m_itemData.m_shared == shared);
}

// The translation table: "$token" words are replaced from it.
public class Localization
{
    public static Localization instance = new Localization();
    public string m_language = "English";
    public readonly Dictionary<string, string> m_words = new();

    public string GetSelectedLanguage() => m_language;
    /// <summary>
    /// An unknown $token is left as it stands in this stub, while the game's Localization shows the
    /// word in brackets instead.
    /// </summary>
    public string Localize(string text) =>
        string.IsNullOrEmpty(text) ? text : System.Text.RegularExpressions.Regex.Replace(text, @"\$[A-Za-z0-9_]+",
            m => m_words.TryGetValue(m.Value.Substring(1), out var w) ? w : m.Value);
}

public static class CheatUtils
{
    public static bool IsCheated(ZDO zdo) => zdo != null && zdo.GetBool(ZDOVars.s_cheated);
}

public static class PlayerProfile
{
    public static bool s_bypassCheatChecks;
}

public static class ZInput
{
    public static readonly HashSet<string> Held = new();
    public static bool GetButton(string name) => Held.Contains(name);
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;
}

public class Game : MonoBehaviour
{
    public static int m_worldLevel;

    // One frame of the world: time moves on, then every station runs its own update.
    public static void Frame(float seconds)
    {
        Time.Advance(seconds);
        foreach (var s in FindObjectsByType<Smelter>(FindObjectsSortMode.None)) s.UpdateSmelter();
        foreach (var c in FindObjectsByType<CookingStation>(FindObjectsSortMode.None)) c.UpdateCooking();
        foreach (var f in FindObjectsByType<Fermenter>(FindObjectsSortMode.None)) f.SlowUpdate();
        Player.m_localPlayer?.UpdatePlacementGhost();
        EndOfFrame();
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

// Effects are drawn by the renderer, which is not here; the list counts what it was asked to show.
public class EffectList
{
    public int m_created;
    public GameObject[] Create(Vector3 position, Quaternion rotation) { m_created++; return new GameObject[0]; }
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();
    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_name = "";
    public string m_hoverText = "";
    public float m_hoverOffset;

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, user, null);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
    public string GetHoverText() => m_onHover != null ? m_onHover() : Localization.instance.Localize(m_hoverText);
    public string GetHoverName() => m_name;
    public float GetHoverOffset() => m_hoverOffset;
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel;
            public Sprite[] m_icons = new Sprite[0];
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public byte m_worldLevel;
        public bool m_cheated;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        public float GetMaxDurability() => m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
    }

    private void Awake()
    {
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(gameObject.name);
    }

    public static void OnCreateNew(ItemDrop item) => item.m_itemData.m_worldLevel = (byte)Game.m_worldLevel;
    public void SetStack(int stack) => m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize);
}

// A grid of item stacks.
public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new();
    private readonly string m_name;
    private readonly int m_width, m_height;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public int NrOfItems() => m_inventory.Count;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public List<ItemDrop.ItemData> GetAllItemsInGridOrder() =>
        m_inventory.OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public bool ContainsItem(ItemDrop.ItemData item) => item != null && m_inventory.Contains(item);
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Mathf.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            if (amount <= 0) return;
            int taken = Mathf.Min(amount, item.m_stack);
            RemoveItem(item, taken);
            amount -= taken;
        }
    }
    public void RemoveAll() => m_inventory.Clear();

    private int Room(ItemDrop.ItemData item) =>
        m_inventory.Where(i => Stacks(i, item)).Sum(i => i.m_shared.m_maxStackSize - i.m_stack) +
        (m_width * m_height - m_inventory.Count) * item.m_shared.m_maxStackSize;
    private static bool Stacks(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_shared.m_maxStackSize > 1;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => Room(item) >= (stack < 0 ? item.m_stack : stack);
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && CanAddItem(drop.m_itemData, stack < 0 ? 1 : stack);
    }

    // Fills stacks of the same item first, then free cells in grid order.
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (var i in m_inventory.Where(i => Stacks(i, item)))
        {
            int moved = Mathf.Min(left, i.m_shared.m_maxStackSize - i.m_stack);
            i.m_stack += moved;
            left -= moved;
        }
        while (left > 0)
        {
            var copy = item.Clone();
            copy.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize);
            copy.m_gridPos = FreeCell();
            m_inventory.Add(copy);
            left -= copy.m_stack;
        }
        return true;
    }

    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return false;
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item);
    }

    // Into one cell: onto a stack of the same item there, or into it when it is empty.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool allowSwap)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height) return false;
        var there = GetItemAt(x, y);
        if (there != null)
        {
            if (!Stacks(there, item) || there.m_stack + amount > there.m_shared.m_maxStackSize) return false;
            there.m_stack += amount;
            return true;
        }
        var copy = item.Clone();
        copy.m_stack = amount;
        copy.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(copy);
        return true;
    }

    private Vector2i FreeCell()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
}

public class Container : MonoBehaviour
{
    public string m_name = "Chest";
    public int m_width = 4, m_height = 2;
    public bool m_inUse;
    public ZNetView m_nview;
    private Inventory m_inventory;
    public uint m_lastRevision;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    // The inventory lives on this one machine; loading notes the data revision it was read at.
    public void Load() => m_lastRevision = m_nview.GetZDO().DataRevision;
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public bool IsDead() => m_health <= 0f;
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public Inventory GetInventory() => m_inventory;

    // Drops the amount of the item on the ground in front of the character.
    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || !inventory.ContainsItem(item) || item.m_dropPrefab == null) return false;
        amount = Mathf.Min(amount, item.m_stack);
        inventory.RemoveItem(item, amount);
        var drop = Instantiate(item.m_dropPrefab, transform.position + transform.forward, Quaternion.identity).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public enum PlacementStatus { Valid, Invalid, BlockedbyPlayer, NoBuildZone, MoreSpace, NoRayHits }
    public string m_playerName = "Player";
    public Piece m_buildPiece;
    public GameObject m_placementGhost;
    public PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public Vector3 m_aim;
    public readonly List<string> m_messages = new();

    private void Awake() => m_localPlayer = this;
    public string GetPlayerName() => m_playerName;
    public Piece GetSelectedPiece() => m_buildPiece;
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        m_messages.Add(amount > 0 ? msg + " x" + amount : msg);
    public void SetPlacementGhostValid(bool valid) => m_placementStatus = valid ? PlacementStatus.Valid : PlacementStatus.Invalid;

    // The ghost of the selected piece stands at the aim point; valid unless a collider is in the way.
    public void UpdatePlacementGhost()
    {
        if (m_buildPiece == null)
        {
            if (m_placementGhost != null) { Destroy(m_placementGhost); m_placementGhost = null; }
            return;
        }
        if (m_placementGhost == null || m_placementGhost.name != m_buildPiece.gameObject.name)
        {
            if (m_placementGhost != null) Destroy(m_placementGhost);
            ZNetView.m_forceDisableInit = true;
            m_placementGhost = Instantiate(m_buildPiece.gameObject, m_aim, Quaternion.identity);
            ZNetView.m_forceDisableInit = false;
        }
        m_placementGhost.transform.position = m_aim;
        var hits = new Collider[8];
        int n = Physics.OverlapSphereNonAlloc(m_aim + Vector3.up * 0.5f, 0.3f, hits);
        SetPlacementGhostValid(!hits.Take(n).Any(c => !c.transform.IsChildOf(m_placementGhost.transform)));
    }

    public GameObject PlacePiece(Piece piece, Vector3 position, Quaternion rotation)
    {
        if (m_placementStatus != PlacementStatus.Valid) return null;
        return Instantiate(piece.gameObject, position, rotation);
    }
}

public class Animator : MonoBehaviour
{
    private readonly Dictionary<string, bool> _bools = new();
    public bool GetBool(string name) => _bools.TryGetValue(name, out var v) && v;
    public void SetBool(string name, bool value) => _bools[name] = value;
}

public class UITooltip : MonoBehaviour
{
    public string m_topic = "", m_text = "";
    public void Set(string topic, string text) { m_topic = topic; m_text = text; }
}

public class UIGamePad : MonoBehaviour { public GameObject m_hint; }
public class UIInputHint : MonoBehaviour { }
public class Localize : MonoBehaviour { }

public class UIInputHandler : MonoBehaviour
{
    public Action<UIInputHandler> m_onLeftDown, m_onRightDown, m_onPointerEnter;
}

public class GuiBar : MonoBehaviour { }

public class InventoryElement : MonoBehaviour
{
    public Image m_icon, m_equiped, m_queued, m_noteleport, m_food, m_dropFocus;
    public TMP_Text m_amount, m_quality;
    public GuiBar m_durability;
    public GameObject m_selected;
    public UITooltip m_tooltip;
    public Vector2i m_pos;
    public void Initialize(int x, int y) => m_pos = new Vector2i(x, y);
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public Inventory m_inventory;
    public Inventory GetInventory() => m_inventory;
}

// The inventory window: the player's grid, an open container and the stack carried by the mouse.
public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public Animator m_animator;
    public RectTransform m_container;
    public TMP_Text m_containerName;
    public Button m_takeAllButton;
    public InventoryGrid m_playerGrid;
    public Container m_currentContainer;
    public float m_autoCloseDistance = 4f;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;

    private void Awake() => instance = this;
    public static bool IsVisible() => instance != null && instance.m_animator != null && instance.m_animator.GetBool("visible");

    public void Show(Container container, int activeGroup = 1)
    {
        m_currentContainer = container;
        m_animator.SetBool("visible", true);
    }

    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    // A click on a grid cell: put the carried stack there, move a stack across, or pick one up.
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var target = grid.GetInventory();
        if (m_dragItem != null)
        {
            if (m_dragInventory.ContainsItem(m_dragItem) && target.AddItem(m_dragItem, m_dragAmount, pos.x, pos.y, false))
                m_dragInventory.RemoveItem(m_dragItem, m_dragAmount);
            SetupDragItem(null, null, 1);
        }
        else if (item != null && mod == InventoryGrid.Modifier.Move && m_currentContainer != null)
        {
            if (m_currentContainer.GetInventory().AddItem(item.Clone())) target.RemoveItem(item);
        }
        else if (item != null)
        {
            SetupDragItem(item, target, item.m_stack);
        }
    }

    // The carried stack let go outside the window falls to the ground.
    public void OnDropOutside()
    {
        if (m_dragItem != null && Player.m_localPlayer != null)
            Player.m_localPlayer.DropItem(m_dragInventory, m_dragItem, m_dragAmount);
        SetupDragItem(null, null, 1);
    }
}
