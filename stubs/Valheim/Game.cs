// Stand-in for Valheim, the game the mod runs in: the characters, the network objects, the HUD parts and inputs the mod touches, and the game's start of a world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public string m_name = "";

    public static List<Character> GetAllCharacters() => s_characters.Where(c => c).ToList();

    protected virtual void Awake() { s_characters.Add(this); }
    protected virtual void OnDestroy() { s_characters.Remove(this); }
    public override string ToString() => m_name;
}

public class Player : Character
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public readonly List<string> m_messages = new List<string>();
    private float m_teleportUntil = -1f;

    public static List<Player> GetAllPlayers() => s_players.Where(p => p).ToList();
    public string GetPlayerName() => m_name;

    protected override void Awake() { base.Awake(); s_players.Add(this); }
    protected override void OnDestroy() { base.OnDestroy(); s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    public bool IsTeleporting() => Time.time < m_teleportUntil;

    /// <summary>Starts a teleport that lasts two seconds; the player arrives at once.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting()) return false;
        m_teleportUntil = Time.time + 2f;
        transform.SetPositionAndRotation(pos, rot);
        return true;
    }

    /// <summary>Shows a message on this player's HUD.</summary>
    public void Message(MessageHud.MessageType type, string msg) { m_messages.Add(type + ": " + msg); }

    /// <summary>A player's body: a skinned mesh with its bones, and a plain mesh part (a helmet).</summary>
    internal static Player Spawn(string name, Vector3 position)
    {
        var go = new GameObject("Player(Clone)");
        go.transform.position = position;
        var bodyGo = new GameObject("body");
        bodyGo.transform.SetParent(go.transform, false);
        var hips = new GameObject("Hips").transform; hips.SetParent(go.transform, false);
        var spine = new GameObject("Spine").transform; spine.SetParent(hips, false);
        var body = bodyGo.AddComponent<SkinnedMeshRenderer>();
        body.sharedMesh = new Mesh { name = "body" };
        body.bones = new[] { hips, spine };
        body.rootBone = hips;
        var helmetGo = new GameObject("helmet");
        helmetGo.transform.SetParent(spine, false);
        helmetGo.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "helmet" };
        helmetGo.AddComponent<MeshRenderer>();
        var player = go.AddComponent<Player>();
        player.m_name = name;
        return player;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public struct ZDOID
{
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
}

public class ZDO
{
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public string GetString(int hash, string defaultValue = "") => m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public void Set(int hash, string value) { m_strings[hash] = value; }
}

public static class ZDOVars
{
    public static readonly int s_tag = "tag".GetHashCode();
}

public class ZNetView : MonoBehaviour
{
    private readonly ZDO m_zdo = new ZDO();
    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

/// <summary>The network session: the server's list of players, and this player's map-position sharing flag.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public bool m_publicPosition;
        public Vector3 m_position;
    }

    /// <summary>One player on the server; <see cref="Body"/> is set while that player is loaded near you.</summary>
    public class Peer
    {
        public string Name;
        public long UserID;
        public bool PublicPosition;
        public Vector3 Position;
        public Player Body;
    }

    public readonly List<Peer> m_peers = new List<Peer>();
    public bool m_isServer = true;
    private bool m_publicReferencePosition;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsServer() => m_isServer;
    public bool IsReferencePositionPublic() => m_publicReferencePosition;
    public void SetPublicReferencePosition(bool pub) { m_publicReferencePosition = pub; }

    public List<PlayerInfo> GetPlayerList() => m_peers.Select(p =>
    {
        bool local = p.Body != null && p.Body == Player.m_localPlayer;
        bool pub = local ? m_publicReferencePosition : p.PublicPosition;
        Vector3 pos = p.Body != null ? p.Body.transform.position : p.Position;
        return new PlayerInfo { m_name = p.Name, m_characterID = new ZDOID(p.UserID, 1), m_publicPosition = pub, m_position = pub ? pos : Vector3.zero };
    }).ToList();
}

/// <summary>Routed calls between the players' games: handlers by name, and every call sent.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();
    /// <summary>Every call this game sent: target, method and arguments.</summary>
    public readonly List<(long target, string method, object[] args)> m_sent = new List<(long, string, object[])>();
    public readonly long m_id;

    public ZRoutedRpc(long id) { m_id = id; }

    public void Register(string name, Action<long> f) { m_functions[name] = f; }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = f; }
    public bool IsRegistered(string name) => m_functions.ContainsKey(name);

    /// <summary>Sends a call; one to everybody or to this game runs here too, from this game's id.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        m_sent.Add((targetPeerID, methodName, parameters));
        if (targetPeerID == Everybody || targetPeerID == m_id) Handle(m_id, methodName, parameters);
    }

    /// <summary>A call that another player's game sent arrives here; text arguments are converted to the handler's types.</summary>
    public void Handle(long sender, string methodName, params object[] parameters)
    {
        if (!m_functions.TryGetValue(methodName, out Delegate f)) return;
        var types = f.Method.GetParameters().Skip(1).Select(p => p.ParameterType).ToArray();
        var args = new object[] { sender }.Concat(types.Select((t, i) =>
            parameters[i] is string s && t != typeof(string) ? Convert.ChangeType(s, t, System.Globalization.CultureInfo.InvariantCulture) : parameters[i])).ToArray();
        f.DynamicInvoke(args);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>The health bars: each frame it asks TestShow for every character and keeps which bars are shown.</summary>
public class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;
    public float m_maxShowDistance = 100f;
    public readonly Dictionary<Character, bool> m_shown = new Dictionary<Character, bool>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void LateUpdate()
    {
        m_shown.Clear();
        Player local = Player.m_localPlayer;
        foreach (Character c in Character.GetAllCharacters())
        {
            bool visible = local != null && Vector3.Distance(local.transform.position, c.transform.position) <= m_maxShowDistance;
            m_shown[c] = TestShow(c, visible);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TestShow(Character c, bool isVisible) => isVisible;
}

/// <summary>A portal: its tag is in its ZDO, and a player who walks in starts a teleport.</summary>
public class TeleportWorld : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        if (player.IsTeleporting()) return;
        player.TeleportTo(player.transform.position + new Vector3(0f, 0f, 500f), player.transform.rotation, true);
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public bool HasFocus() => m_focused;
}

public class Console : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class TextInput : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public class Menu : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

/// <summary>The terrain: flat ground at height 0, with the sea at the same level.</summary>
public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 0f;
    /// <summary>Named places of the world (the start temple at the spawn point).</summary>
    public readonly Dictionary<string, Vector3> m_locations = new Dictionary<string, Vector3>();
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public float GetGroundHeight(Vector3 p) => 0f;
    public bool FindClosestLocation(string name, Vector3 point, out Vector3 position) => m_locations.TryGetValue(name, out position);
}

/// <summary>The game's input by button name: buttons are held until released; a button is down on the frame it was first held.</summary>
public static class ZInput
{
    private static readonly HashSet<string> s_held = new HashSet<string>();
    private static readonly HashSet<string> s_down = new HashSet<string>();

    public static void Hold(params string[] buttons)
    {
        s_down.Clear();
        foreach (string b in buttons) if (!s_held.Contains(b)) s_down.Add(b);
        s_held.Clear();
        s_held.UnionWith(buttons);
    }

    public static bool GetButton(string name) => s_held.Contains(name);
    public static bool GetButtonDown(string name) => s_down.Contains(name);
    internal static void EndFrame() { s_down.Clear(); }
}

/// <summary>The game's start of a world: the network, the scene, the HUD, you and the other players.</summary>
public class Game : MonoBehaviour
{
    public static Game instance;
    private long m_nextUser = 1000;

    /// <summary>Enters a world as <paramref name="localName"/> at the spawn point, with a creature nearby.</summary>
    public static Game StartWorld(string localName = "Viking")
    {
        Engine.FrameEnded += ZInput.EndFrame;
        var root = new GameObject("_GameMain");
        instance = root.AddComponent<Game>();
        var net = root.AddComponent<ZNet>();
        root.AddComponent<ZoneSystem>().m_locations["StartTemple"] = Vector3.zero;
        root.AddComponent<EnemyHud>();
        root.AddComponent<Chat>();
        Player local = Player.Spawn(localName, Vector3.zero);
        Player.m_localPlayer = local;
        long id = instance.m_nextUser++;
        net.m_peers.Add(new ZNet.Peer { Name = localName, UserID = id, Body = local });
        ZRoutedRpc.instance = new ZRoutedRpc(id);
        var creature = new GameObject("Greyling").AddComponent<Character>();
        creature.m_name = "Greyling";
        creature.transform.position = new Vector3(-6f, 0f, 4f);
        root.AddComponent<ZNetScene>();
        return instance;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        ZRoutedRpc.instance = null;
        Console.m_visible = TextInput.m_visible = Menu.m_visible = false;
        ZInput.Hold();
    }

    private ZNet.Peer Find(string name) => ZNet.instance.m_peers.FirstOrDefault(p => p.Name == name);

    /// <summary>Another player, loaded near you, at that position (moved there if present).</summary>
    public Player AddPlayer(string name, Vector3 position)
    {
        ZNet.Peer peer = Find(name) ?? AddPeer(name);
        if (peer.Body == null) peer.Body = Player.Spawn(name, position);
        peer.Body.transform.position = position;
        return peer.Body;
    }

    /// <summary>Another player on the server only, far away: not loaded here.</summary>
    public void AddRemote(string name, Vector3 position, bool publicPosition)
    {
        ZNet.Peer peer = Find(name) ?? AddPeer(name);
        if (peer.Body != null) { Destroy(peer.Body.gameObject); peer.Body = null; }
        peer.Position = position;
        peer.PublicPosition = publicPosition;
    }

    /// <summary>That player leaves the server.</summary>
    public void RemovePlayer(string name)
    {
        ZNet.Peer peer = Find(name);
        if (peer == null) return;
        if (peer.Body != null) Destroy(peer.Body.gameObject);
        ZNet.instance.m_peers.Remove(peer);
    }

    public long UserId(string name) => Find(name)?.UserID ?? 0L;

    /// <summary>A portal tagged <paramref name="tag"/> beside you, which you walk into.</summary>
    public void WalkIntoPortal(string tag)
    {
        var portal = new GameObject("portal_wood");
        portal.transform.position = Player.m_localPlayer.transform.position;
        portal.AddComponent<ZNetView>().GetZDO().Set(ZDOVars.s_tag, tag);
        portal.AddComponent<TeleportWorld>().Teleport(Player.m_localPlayer);
    }

    private ZNet.Peer AddPeer(string name)
    {
        var peer = new ZNet.Peer { Name = name, UserID = m_nextUser++ };
        ZNet.instance.m_peers.Add(peer);
        return peer;
    }
}
