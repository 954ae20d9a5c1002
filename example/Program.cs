// The host's part, as BepInEx and Unity play it on a game server: it loads NorreRel, makes a server
// ZNet, connects one client and drives Update on a simulated clock. The plug-in's log is the output.
using BepInEx;
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace NorreRel.Example
{
    public sealed class Host
    {
        private static long _nextUid = 1;
        public readonly Plugin Plugin;
        public readonly ZNet Server = new ZNet(true);
        public ZNetPeer Peer;
        public Player Player;

        public Host(string configFolder)
        {
            Directory.CreateDirectory(configFolder);
            Paths.ConfigPath = configFolder;
            ObjectDB.instance = new ObjectDB();
            foreach (var name in new[] { "$item_chest_rags", "$item_torch", "$item_wood", "$item_stone", "$item_flint", "$item_resin", "$item_coins" })
                ObjectDB.instance.m_items.Add(Prefab(name));
            Plugin = new Plugin();
            Plugin.SendMessage("Awake");
            ZNet.instance = Server;
        }

        // A client with the plug-in registers its handlers on its own ZNet's connection; one without
        // it never answers the server.
        public void Connect(string characterName, long playerId, bool clientHasPlugin, params string[] items)
        {
            var serverRpc = new ZRpc();
            var clientRpc = new ZRpc();
            ZRpc.Link(serverRpc, clientRpc);
            Peer = new ZNetPeer { m_rpc = serverRpc };
            Server.OnNewConnection(Peer);
            if (clientHasPlugin) new ZNet(false).OnNewConnection(new ZNetPeer { m_rpc = clientRpc });
            Peer.m_uid = _nextUid++;
            Peer.m_playerName = characterName;
            Peer.m_playerID = playerId;
            Peer.m_characterID = new ZDOID(Peer.m_uid, 1);
            Player = Player.m_localPlayer = new Player(playerId, characterName, Peer.m_characterID);
            foreach (var item in items) Player.GetInventory().AddItem(Item(item));
        }

        // name[:stack[:quality]], built from its prefab where ObjectDB holds one.
        public static ItemDrop.ItemData Item(string spec)
        {
            var parts = spec.Split(':');
            var prefab = ObjectDB.instance.m_items.Select(p => p.GetComponent<ItemDrop>()).FirstOrDefault(d => d.m_itemData.m_shared.m_name == parts[0]);
            var item = prefab != null ? prefab.m_itemData.Clone() : Prefab(parts[0]).GetComponent<ItemDrop>().m_itemData;
            if (parts.Length > 1) item.m_stack = int.Parse(parts[1]);
            if (parts.Length > 2) item.m_quality = int.Parse(parts[2]);
            return item;
        }

        public void Run(float seconds)
        {
            for (var end = Time.time + seconds; Time.time < end; Time.time += 1f) Plugin.SendMessage("Update");
        }

        public bool Connected { get { return Server.GetPeers().Contains(Peer); } }

        public void Leave()
        {
            if (Connected) Server.Disconnect(Peer);
            Player?.SendMessage("OnDestroy");
        }

        public void Stop()
        {
            Server.Shutdown();
            Plugin.SendMessage("OnDestroy");
            ZNet.instance = null;
        }

        private static GameObject Prefab(string name)
        {
            var prefab = new GameObject();
            prefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = name;
            return prefab;
        }

        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: <config folder> <character name> <player id> [--no-plugin] [item[:stack[:quality]] ...]");
                return 2;
            }
            Host host;
            try { host = new Host(args[0]); }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"NorreRel did not start: {ex.Message}");
                return 1;
            }
            host.Connect(args[1], long.Parse(args[2]), !args.Contains("--no-plugin"), args.Skip(3).Where(a => a != "--no-plugin").ToArray());
            // Past the default 60-second handshake timeout.
            host.Run(70f);
            host.Leave();
            host.Stop();
            return 0;
        }
    }
}
