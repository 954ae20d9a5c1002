// Stand-in for the game's own assembly (its networking, players and items), which can't run here: only
// the members that NorreRel and the host call, under the game's names and shapes. One process plays
// both ends: the host links a server-side and a client-side ZRpc into one connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
}

public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();

    public ZPackage() { }
    public ZPackage(byte[] data) { m_stream.Write(data, 0, data.Length); m_stream.Position = 0; }

    public void Write(string data) { new BinaryWriter(m_stream).Write(data); }
    public string ReadString() { return new BinaryReader(m_stream).ReadString(); }
    public byte[] GetArray() { return m_stream.ToArray(); }
}

public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> m_functions = new Dictionary<string, Action<ZRpc, ZPackage>>();
    private ZRpc m_remote;

    // The host's part: both ends of one connection.
    public static void Link(ZRpc server, ZRpc client) { server.m_remote = client; client.m_remote = server; }

    public void Register<T>(string name, Action<ZRpc, T> f) where T : ZPackage { m_functions[name] = (rpc, package) => f(rpc, (T)package); }

    // Delivers a copy of the package to the other end, where a handler of that name is registered;
    // a call that the other end does not know is dropped, as the game does.
    public void Invoke(string method, params object[] parameters)
    {
        Action<ZRpc, ZPackage> function;
        if (m_remote != null && m_remote.m_functions.TryGetValue(method, out function)) function(m_remote, new ZPackage(((ZPackage)parameters[0]).GetArray()));
    }

    internal void Close() { if (m_remote != null) m_remote.m_remote = null; m_remote = null; }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName;
    public long m_playerID;
    public ZDOID m_characterID;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private readonly bool m_isServer;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public ZNet(bool isServer) { m_isServer = isServer; }

    public bool IsServer() { return m_isServer; }
    public List<ZNetPeer> GetPeers() { return m_peers; }

    // The game calls it when a socket connects; here the host does.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer) { m_peers.Add(peer); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer) { if (m_peers.Remove(peer)) peer.m_rpc.Close(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (var peer in m_peers) peer.m_rpc.Close();
        m_peers.Clear();
    }
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private readonly Inventory m_inventory = new Inventory();
    private readonly long m_playerID;
    private readonly string m_playerName;
    private readonly ZDOID m_zdoid;

    public Player(long playerID, string playerName, ZDOID zdoid)
    {
        m_playerID = playerID;
        m_playerName = playerName;
        m_zdoid = zdoid;
        s_players.Add(this);
    }

    public static List<Player> GetAllPlayers() { return s_players; }
    public Inventory GetInventory() { return m_inventory; }
    public long GetPlayerID() { return m_playerID; }
    public string GetPlayerName() { return m_playerName; }
    public long GetOwner() { return m_zdoid.UserID; }
    public ZDOID GetZDOID() { return m_zdoid; }

    private void OnDestroy()
    {
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public void RemoveAll() { m_inventory.Clear(); }
    public bool AddItem(ItemDrop.ItemData item) { m_inventory.Add(item); return true; }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public class SharedData
        {
            public string m_name = string.Empty;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
}
