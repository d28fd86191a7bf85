// Stand-in for the game's own classes (global namespace): one-process networking, characters,
// players, pieces, items and popups, with plain vanilla content and blank art. Not the real game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable { string GetHoverText(); string GetHoverName(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }

public readonly record struct ZDOID(long Id);

/// <summary>Network object data; one process, so every peer reads the same instance.</summary>
public class ZDO
{
    private static long count;
    public readonly ZDOID m_uid = new ZDOID(++count);
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();
    private long owner;
    public ZDO(long owner) { this.owner = owner; }
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public void Set(string name, object value) => values[name] = value;
    private T Get<T>(string name, T fallback) => values.TryGetValue(name, out object v) && v is T t ? t : fallback;
    public bool GetBool(string name, bool fallback) => Get(name, fallback);
    public int GetInt(string name, int fallback) => Get(name, fallback);
    public long GetLong(string name, long fallback) => Get(name, fallback);
    public float GetFloat(string name, float fallback) => Get(name, fallback);
    public string GetString(string name, string fallback) => Get(name, fallback);
}

public class ZDOMan
{
    public static ZDOMan instance = new ZDOMan();
    /// <summary>All peers share the ZDO here, so there is nothing to send.</summary>
    public void ForceSendZDO(long peerID, ZDOID id) { }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>The peer acting now; the host switches it so a second peer can act.</summary>
    public static long ActingPeer = 1;
    public static long GetUID() => ActingPeer;
    public DateTime GetTime() => new DateTime((long)(Time.realtimeSinceStartupAsDouble * 1e7));
}

public class ZNetView : MonoBehaviour
{
    internal ZDO zdo;
    private readonly Dictionary<string, Delegate> handlers = new Dictionary<string, Delegate>();
    private void Awake() => zdo = new ZDO(ZNet.GetUID());
    public bool IsValid() => zdo != null;
    public bool IsOwner() => IsValid() && zdo.GetOwner() == ZNet.GetUID();
    public ZDO GetZDO() => zdo;
    public void Register<T1, T2>(string name, Action<long, T1, T2> handler) => handlers[name] = handler;
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(zdo.GetOwner(), method, parameters);
    /// <summary>Runs the handler at once, as the target peer, with the caller's id as sender.</summary>
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        long caller = ZNet.GetUID();
        ZNet.ActingPeer = target;
        // The handler runs before InvokeRPC returns, whatever the target; in Valheim a call aimed
        // at another peer goes over the network and runs there later.
        try { handlers[method].DynamicInvoke(parameters.Prepend(caller).ToArray()); }
        finally { ZNet.ActingPeer = caller; }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view) view.zdo = null;
        UnityEngine.Object.Destroy(go);
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public GameObject GetItemPrefab(string name) => m_items.Find(p => p.name == name);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = -1;
}

public class Localization
{
    public static Localization instance = new Localization();
    private static readonly Dictionary<string, string> words = new Dictionary<string, string> { ["$KEY_Use"] = "E", ["$KEY_AltPlace"] = "Shift" };
    /// <summary>
    /// Only these two key tokens are replaced here; the game also translates every $-token from its
    /// language files.
    /// </summary>
    public string Localize(string text) => words.Aggregate(text, (t, w) => t.Replace(w.Key, w.Value));
}

public static class MessageHud { public enum MessageType { Center } }

public static class Utils
{
    public static string GetPrefabName(GameObject go)
    {
        // Only the part from "(Clone)" on is cut; Valheim's Utils.GetPrefabName cuts at the first
        // '(' or space, so a name such as "Wolf (1)" comes out differently.
        int clone = go.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? go.name : go.name.Substring(0, clone);
    }
}

public class YesNoPopup
{
    public readonly string Header, Text;
    public readonly Action Yes, No;
    public YesNoPopup(string header, string text, Action yesCallback, Action noCallback, bool localizeText, bool shouldAnimate)
    { Header = header; Text = text; Yes = yesCallback; No = noCallback; }
}

public static class UnifiedPopup
{
    /// <summary>The popup on screen, for the host to answer.</summary>
    public static YesNoPopup Current;
    public static void Push(YesNoPopup popup) => Current = popup;
    public static void Pop() => Current = null;
    public static bool IsVisible() => Current != null;
}

public class Character : MonoBehaviour
{
    public float m_health = 10;
    private int m_level = 1;
    private float maxHealth, health;
    private void Awake() { maxHealth = GetMaxHealthBase(); health = maxHealth; }
    public static List<Character> GetAllCharacters() => FindObjectsByType<Character>(FindObjectsSortMode.None).ToList();
    public bool IsTamed() => GetComponent<ZNetView>().GetZDO().GetBool("tamed", false);
    public void SetTamed(bool tamed) => GetComponent<ZNetView>().GetZDO().Set("tamed", tamed);
    public bool IsDead() => health <= 0;
    /// <summary>Recomputes max health from the base for the new level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int level)
    {
        m_level = level;
        maxHealth = GetMaxHealthBase();
        health = Math.Min(health, maxHealth);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetMaxHealthBase() => m_health * m_level;
    public int GetLevel() => m_level;
    public float GetMaxHealth() => maxHealth;
    public void SetHealth(float value) => health = value;
    public float GetHealthPercentage() => health / maxHealth;
}

public class Humanoid : Character
{
    private readonly Inventory inventory = new Inventory();
    public Inventory GetInventory() => inventory;
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown }
    public static Player m_localPlayer;
    private static long count;
    private readonly long playerID = ++count;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    /// <summary>The Hammer pieces this player may build, as UpdateAvailablePiecesList last found them.</summary>
    public List<Piece> AvailablePieces = new List<Piece>();

    public static List<Player> GetAllPlayers() => FindObjectsByType<Player>(FindObjectsSortMode.None).ToList();
    public static Player GetClosestPlayer(Vector3 point, float maxRange)
        => GetAllPlayers().Where(p => (p.transform.position - point).sqrMagnitude <= maxRange * maxRange)
            .OrderBy(p => (p.transform.position - point).sqrMagnitude).FirstOrDefault();
    public long GetPlayerID() => playerID;
    public void Message(MessageHud.MessageType type, string msg) => Console.WriteLine("[Message] " + msg);
    /// <summary>
    /// IsKnown is always true here, while in Valheim it holds only once the player has found every
    /// required material; CanBuild here counts items only, while Valheim also asks for the crafting
    /// station in range.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
        => mode == RequirementMode.IsKnown || piece.m_resources.All(r => GetInventory().CountItems(r.m_resItem.name) >= r.m_amount);
    private void UpdateAvailablePiecesList()
        => AvailablePieces = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces
            .Select(p => p.GetComponent<Piece>()).Where(p => HaveRequirements(p, RequirementMode.IsKnown)).ToList();
    /// <summary>The stand-in has no recipes to learn.</summary>
    private void UpdateKnownRecipesList() { }
    /// <summary>
    /// Always true here; in the game it is false while a menu, chat or the console holds the input.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => true;
}

public class PlayerController : MonoBehaviour
{
    /// <summary>
    /// Always true here, unlike the game, which refuses input while a menu, chat or the console is
    /// open.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => true;
}

public class Tameable : MonoBehaviour
{
    /// <summary>Petting: only a tamed creature answers.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt) => GetComponent<Character>().IsTamed();
}

public class Growup : MonoBehaviour
{
    public bool m_inheritTame;
    public GameObject m_grownPrefab;
    public float m_growTime = 60;
    private DateTime born;
    private void Awake() => born = ZNet.instance.GetTime();
    private void Update() => GrowUpdate();
    /// <summary>On the owner, once grown: the adult replaces the cub at its level.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GrowUpdate()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (!view.IsOwner() || (ZNet.instance.GetTime() - born).TotalSeconds < m_growTime) return;
        Character cub = GetComponent<Character>();
        Character adult = Instantiate(m_grownPrefab, transform.position, transform.rotation).GetComponent<Character>();
        if (m_inheritTame && cub.IsTamed()) adult.SetTamed(true);
        adult.SetLevel(cub.GetLevel());
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class PieceTable { public List<GameObject> m_pieces = new List<GameObject>(); }

public class Piece : MonoBehaviour
{
    public class Requirement { public ItemDrop m_resItem; public int m_amount; public bool m_recover; }
    public string m_name, m_description;
    public Sprite m_icon;
    public Component m_craftingStation;
    public bool m_groundOnly;
    public Requirement[] m_resources = new Requirement[0];
    public long m_creator;
    public long GetCreator() => m_creator;
    /// <summary>
    /// Always true here; in Valheim removal is refused while, for one, a container in the piece
    /// still holds items.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeRemoved() => true;
}

public class WearNTear : MonoBehaviour
{
    public GameObject m_new;
    public Action m_onDestroyed;
    /// <summary>Destruction by damage: the callback runs, then the piece is gone.</summary>
    public void Destroy()
    {
        m_onDestroyed?.Invoke();
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10;
    public bool m_enabled = true;
    public List<long> m_permitted = new List<long>();
    private bool IsEnabled() => m_enabled;
    private bool IsInside(Vector3 point, float radius) => (point - transform.position).sqrMagnitude <= (m_radius + radius) * (m_radius + radius);
    private bool IsPermitted(long playerID) => m_permitted.Contains(playerID);
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => items;
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!items.Contains(item) || item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack == 0) items.Remove(item);
        Changed(false, false);
        return true;
    }
    /// <summary>Nothing listens to the stand-in inventory.</summary>
    private void Changed(bool sizeChanged, bool equipped) { }
    /// <summary>The host's part: adds one stack of the named item.</summary>
    public void AddItem(string name, int amount)
    {
        // The new stack may exceed m_maxStackSize and is never merged or refused; the game's
        // inventory tops up existing stacks first and fails when its grid is full.
        ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = amount;
        items.Add(item);
    }
    internal List<ItemDrop.ItemData> Stacks(string name) => items.Where(i => Utils.GetPrefabName(i.m_dropPrefab) == name).ToList();
    internal int CountItems(string name) => Stacks(name).Sum(i => i.m_stack);
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData { public string m_name; public int m_maxStackSize = 1; public Sprite m_icon; public PieceTable m_buildPieces; }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public GameObject m_dropPrefab;
        public Sprite GetIcon() => m_shared.m_icon;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }
    public ItemData m_itemData = new ItemData();
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        ItemDrop drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        // The drop keeps the caller's ItemData and overwrites its m_stack; Valheim gives the drop
        // a clone and leaves the caller's item untouched.
        drop.m_itemData = item;
        item.m_stack = amount;
        return drop;
    }
}

/// <summary>The host's part of the game: a world with vanilla content, players and building.</summary>
public static class Host
{
    /// <summary>Starts a world; names in missing are left out of its prefabs.</summary>
    public static void StartWorld(params string[] missing)
    {
        GameObject world = new GameObject("_World");
        ZNet.instance = world.AddComponent<ZNet>();
        ZNetScene scene = ZNetScene.instance = world.AddComponent<ZNetScene>();
        ObjectDB db = ObjectDB.instance = world.AddComponent<ObjectDB>();
        ZoneSystem.instance = world.AddComponent<ZoneSystem>();
        ZNet.ActingPeer = 1;
        Player.m_localPlayer = null;
        UnifiedPopup.Pop();
        GameObject root = new GameObject("_Prefabs");
        root.SetActive(false);
        GameObject Prefab(string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            if (!missing.Contains(name)) scene.m_prefabs.Add(go);
            return go;
        }
        foreach (var (id, title, stack) in new[] { ("Stone", "Stone", 50), ("Silver", "Silver", 30), ("TrophyWolf", "Wolf trophy", 20),
            ("WolfMeat", "Wolf meat", 20), ("WolfPelt", "Wolf pelt", 50), ("WolfFang", "Wolf fang", 50), ("BoneFragments", "Bone fragments", 50), ("Hammer", "Hammer", 1) })
        {
            GameObject go = Prefab(id);
            ItemDrop item = go.AddComponent<ItemDrop>();
            item.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = title, m_maxStackSize = stack, m_icon = new Sprite() };
            item.m_itemData.m_dropPrefab = go;
            go.AddComponent<Collider>();
            go.AddComponent<Rigidbody>();
            if (!missing.Contains(id)) db.m_items.Add(go);
        }
        GameObject attach = new GameObject("attach");
        attach.transform.SetParent(db.GetItemPrefab("TrophyWolf").transform, false);
        attach.AddComponent<MeshRenderer>().sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = "wolf trophy", color = new Color(.5f, .5f, .5f) } };
        PieceTable hammer = db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = new PieceTable();

        GameObject Creature(string name, float health)
        {
            GameObject go = Prefab(name);
            go.AddComponent<ZNetView>();
            go.AddComponent<Character>().m_health = health;
            go.AddComponent<Tameable>();
            go.AddComponent<Collider>();
            return go;
        }
        GameObject wolf = Creature("Wolf", 80);
        Growup growup = Creature("Wolf_cub", 20).AddComponent<Growup>();
        growup.m_grownPrefab = wolf;

        GameObject floor = Prefab("stone_floor_2x2");
        floor.AddComponent<ZNetView>();
        Piece piece = floor.AddComponent<Piece>();
        piece.m_name = "Stone floor";
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = db.GetItemPrefab("Stone").GetComponent<ItemDrop>(), m_amount = 6 } };
        WearNTear wear = floor.AddComponent<WearNTear>();
        wear.m_new = new GameObject("new");
        wear.m_new.transform.SetParent(floor.transform, false);
        Mesh slab = new Mesh { name = "stone slab", bounds = new Bounds(new Vector3(0, .25f, 0), new Vector3(2, .5f, 2)) };
        wear.m_new.AddComponent<MeshFilter>().sharedMesh = slab;
        Material stone = new Material(Shader.Find("Standard")) { name = "stone", color = new Color(.6f, .6f, .6f) };
        stone.SetColor("_EmissionColor", new Color(.1f, .1f, .1f));
        stone.SetFloat("_Glossiness", .5f);
        wear.m_new.AddComponent<MeshRenderer>().sharedMaterials = new[] { stone };
        wear.m_new.AddComponent<MeshCollider>().sharedMesh = slab;
        hammer.m_pieces.Add(floor);

        Jotunn.Managers.PrefabManager.VanillaPrefabsAvailable();
    }

    /// <summary>Spawns a player, the local one for the acting peer.</summary>
    public static Player SpawnPlayer(Vector3 position)
    {
        GameObject go = new GameObject("Player");
        go.transform.position = position;
        go.AddComponent<ZNetView>();
        Player player = go.AddComponent<Player>();
        go.AddComponent<PlayerController>();
        return Player.m_localPlayer = player;
    }

    /// <summary>Spawns a creature prefab in the world.</summary>
    public static Character Spawn(string prefab, Vector3 position)
        => UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity).GetComponent<Character>();

    /// <summary>Places a piece as the player builds it: refused without the requirements, which it takes.</summary>
    public static GameObject Place(Player player, string prefab, Vector3 position)
    {
        GameObject source = ZNetScene.instance.GetPrefab(prefab);
        Piece piece = source.GetComponent<Piece>();
        if (!player.HaveRequirements(piece, Player.RequirementMode.CanBuild)) return null;
        Inventory inventory = player.GetInventory();
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            int left = requirement.m_amount;
            foreach (ItemDrop.ItemData item in inventory.Stacks(requirement.m_resItem.name))
            {
                int take = Math.Min(left, item.m_stack);
                inventory.RemoveItem(item, take);
                left -= take;
            }
        }
        GameObject placed = UnityEngine.Object.Instantiate(source, position, Quaternion.identity);
        placed.GetComponent<Piece>().m_creator = player.GetPlayerID();
        return placed;
    }
}
