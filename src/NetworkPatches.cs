using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using UnityEngine;

namespace NorreRel
{
    [HarmonyPatch]
    internal static class NetworkPatches
    {
        internal static void TickClientHandshake()
        {
            Admission.AnswerPending();
            if (!ZNet.instance.IsServer()) return;
            Admission.TickServer();
            SnapshotRuntime.TickServer();
        }

        [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "OnNewConnection")]
        private static void OnNewConnection(ZNet __instance, ZNetPeer peer)
        {
            if (Plugin.Enabled.Value) Admission.Register(__instance.IsServer(), peer);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
        private static void Disconnect(ZNet __instance, ZNetPeer peer)
        {
            if (!Plugin.Enabled.Value || !__instance.IsServer()) return;
            var player = SnapshotRuntime.FindPlayer(peer);
            try { if (player != null) SnapshotRuntime.Capture(player, "logout"); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Logout snapshot failed for {peer.m_playerName}: {ex.GetType().Name}: {ex.Message}"); }
            Admission.Forget(peer);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static void Shutdown(ZNet __instance)
        {
            if (Plugin.Enabled.Value && __instance.IsServer()) SnapshotRuntime.CaptureAll("shutdown");
        }
    }

    // The login handshake: the server asks the client component on each connection for its inventory
    // snapshot and admits, audits or refuses the player against the last stored one.
    internal static class Admission
    {
        private const string RequestRpc = "NorreRel_RequestSnapshot";
        private const string SnapshotRpc = "NorreRel_Snapshot";
        private static readonly Dictionary<ZNetPeer, Handshake> Handshakes = new Dictionary<ZNetPeer, Handshake>();
        private static readonly List<KeyValuePair<ZRpc, string>> PendingAnswers = new List<KeyValuePair<ZRpc, string>>();

        private sealed class Handshake
        {
            internal float Deadline;
            internal bool Open = true;
            internal bool Admitted;
            // Set once the server has asked the client to restore the stored snapshot.
            internal IntegrityIncident Incident;
        }

        internal static void Register(bool server, ZNetPeer peer)
        {
            if (server) peer.m_rpc.Register<ZPackage>(SnapshotRpc, (rpc, package) => OnSnapshot(peer, package));
            else peer.m_rpc.Register<ZPackage>(RequestRpc, (rpc, package) =>
            {
                PendingAnswers.Add(new KeyValuePair<ZRpc, string>(rpc, package.ReadString()));
                AnswerPending();
            });
        }

        internal static void RequestCheckpoint(ZNetPeer peer) { Send(peer, string.Empty); }

        // A request carries a stored snapshot to restore first, or nothing.
        private static void Send(ZNetPeer peer, string restore)
        {
            var package = new ZPackage();
            package.Write(restore);
            peer.m_rpc.Invoke(RequestRpc, package);
        }

        // The client's end: answers each request once its local player exists.
        internal static void AnswerPending()
        {
            var player = Player.m_localPlayer;
            if (player == null || PendingAnswers.Count == 0) return;
            var requests = PendingAnswers.ToList();
            PendingAnswers.Clear();
            foreach (var request in requests)
            {
                if (request.Value.Length > 0) NativeAdapter.Restore(player, FromJson<InventorySnapshot>(request.Value));
                var package = new ZPackage();
                package.Write(ToJson(SnapshotCanonicalizer.FromPlayer(player, string.Empty, 0L)));
                request.Key.Invoke(SnapshotRpc, package);
            }
        }

        internal static void TickServer()
        {
            foreach (var peer in ZNet.instance.GetPeers().ToList())
            {
                if (peer.m_uid == 0L) continue;
                Handshake state;
                if (!Handshakes.TryGetValue(peer, out state))
                {
                    Handshakes[peer] = new Handshake { Deadline = Time.time + Plugin.HandshakeTimeoutSeconds.Value };
                    RequestCheckpoint(peer);
                }
                else if (state.Open && Time.time >= state.Deadline && Plugin.RequireClientHandshake.Value)
                    Finding(peer, state, null, null, "HandshakeTimeout", $"No client inventory snapshot within {Plugin.HandshakeTimeoutSeconds.Value:0.#} seconds.");
                else if (state.Open && Time.time >= state.Deadline)
                    Admit(peer, state, "no client inventory snapshot arrived, and RequireClientHandshake is off");
            }
        }

        internal static void Forget(ZNetPeer peer) { Handshakes.Remove(peer); }

        // Only a player whose connection passed the handshake is captured.
        internal static bool IsAdmitted(Player player)
        {
            return ZNet.instance.GetPeers().Any(peer => Handshakes.TryGetValue(peer, out var state) && state.Admitted && SnapshotRuntime.FindPlayer(peer) == player);
        }

        private static void OnSnapshot(ZNetPeer peer, ZPackage package)
        {
            Handshake state;
            if (!Handshakes.TryGetValue(peer, out state) || !(state.Open || state.Admitted)) return;
            try
            {
                var incoming = FromJson<InventorySnapshot>(package.ReadString());
                if (state.Admitted) SnapshotRuntime.CaptureIncoming(peer, incoming, "checkpoint");
                else if (!string.Equals(peer.m_playerName ?? string.Empty, incoming?.CharacterName ?? string.Empty, StringComparison.Ordinal))
                    Plugin.Log.LogWarning($"Ignored handshake snapshot for peer {peer.m_uid}/{peer.m_playerName}: character name did not match ({incoming?.CharacterName}).");
                else Judge(peer, state, incoming);
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Could not check the snapshot of peer {peer.m_uid}/{peer.m_playerName}: {ex.GetType().Name}: {ex.Message}"); }
        }

        private static void Judge(ZNetPeer peer, Handshake state, InventorySnapshot incoming)
        {
            string playerId;
            var stored = Plugin.Store.LoadForPlayer(incoming.PlayerId, incoming.CharacterName, out playerId);
            if (!SnapshotCanonicalizer.IsContentValid(incoming))
                Finding(peer, state, incoming, stored, "ContentHashInvalid", "The client snapshot's content hash does not fit its items.");
            else if (stored != null && SnapshotCanonicalizer.ContentEquals(stored, incoming))
            {
                if (state.Incident != null) { state.Incident.Status = "Restored"; Plugin.Store.SaveIncident(state.Incident); }
                Admit(peer, state, state.Incident != null ? "inventory restored to the stored snapshot" : "inventory matches the stored snapshot");
            }
            else if (stored != null)
                Finding(peer, state, incoming, stored, "InventoryMismatch", SnapshotCanonicalizer.DescribeUnexpectedItems(stored, incoming));
            else if (Plugin.AllowNewCharacters.Value && IsStarterInventory(incoming))
            {
                incoming.PlayerId = playerId;
                incoming.Revision = 1L;
                incoming.CapturedUtc = DateTime.UtcNow.ToString("O");
                Plugin.Store.Save(incoming);
                Admit(peer, state, "enrolled a new character with " + SnapshotCanonicalizer.DescribeInventory(incoming));
            }
            else
                Finding(peer, state, incoming, null, Plugin.AllowNewCharacters.Value ? "NotStarterInventory" : "NewCharacterNotAllowed", SnapshotCanonicalizer.DescribeInventory(incoming));
        }

        private static bool IsStarterInventory(InventorySnapshot incoming)
        {
            var starterItems = Plugin.StarterItems.Value.Split(',').Select(name => name.Trim());
            return incoming.Items.Count == 0 ? Plugin.AllowEmptyStarterInventory.Value : incoming.Items.All(item => starterItems.Contains(item.Name, StringComparer.Ordinal));
        }

        // A finding against a stored snapshot follows RestorePolicy under Enforce; any other refuses.
        private static void Finding(ZNetPeer peer, Handshake state, InventorySnapshot incoming, InventorySnapshot stored, string reason, string evidence)
        {
            var enforce = Is(Plugin.EnforcementMode, "Enforce") && (stored == null || !Is(Plugin.RestorePolicy, "AuditOnly"));
            var incident = state.Incident ?? new IntegrityIncident { IncidentId = Guid.NewGuid().ToString("N") };
            incident.PlayerId = incoming?.PlayerId ?? peer.m_playerID.ToString();
            incident.CharacterName = peer.m_playerName;
            incident.ReasonCode = reason;
            incident.ObservedHash = incoming?.ContentHash;
            incident.Evidence = evidence;
            incident.Status = enforce ? null : "Admitted";
            Plugin.Store.SaveIncident(incident);
            Plugin.Log.LogWarning($"Integrity finding {reason} for {incident.CharacterName} ({incident.PlayerId}), incident {incident.IncidentId}: {evidence}");
            if (enforce && stored != null && state.Incident == null && Is(Plugin.RestorePolicy, "RestoreLastKnownGood"))
            {
                state.Incident = incident;
                Plugin.Log.LogInfo($"Asking the client component of {incident.CharacterName} to restore stored revision {stored.Revision}.");
                Send(peer, ToJson(stored));
            }
            else if (enforce)
            {
                state.Open = false;
                Plugin.Log.LogError($"Refused {incident.CharacterName} ({incident.PlayerId}): {reason}; held for review as incident {incident.IncidentId}.");
                Plugin.NotifyRefusal(incident);
                ZNet.instance.Disconnect(peer);
            }
            else Admit(peer, state, $"AuditOnly lets the finding {reason} pass");
        }

        private static void Admit(ZNetPeer peer, Handshake state, string reason)
        {
            state.Open = false;
            state.Admitted = true;
            Plugin.Log.LogInfo($"Admitted {peer.m_playerName} (peer {peer.m_uid}): {reason}.");
        }

        private static bool Is(ConfigEntry<string> entry, string value) { return string.Equals(entry.Value, value, StringComparison.OrdinalIgnoreCase); }

        internal static string ToJson<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static T FromJson<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json))) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }
    }

    // The client component's adapter onto the game's inventory: it rebuilds a stored snapshot only where
    // the result is exact, and leaves the inventory as it is otherwise.
    internal static class NativeAdapter
    {
        internal static void Restore(Player player, InventorySnapshot stored)
        {
            var rebuilt = new List<ItemDrop.ItemData>();
            foreach (var item in stored.Items ?? new List<SnapshotItem>())
            {
                var prefab = (ObjectDB.instance?.m_items ?? new List<GameObject>()).Select(p => p?.GetComponent<ItemDrop>()).FirstOrDefault(drop => drop?.m_itemData?.m_shared?.m_name == item.Name);
                // CustomDataHash keeps only a hash, so custom data cannot be rebuilt.
                if (prefab == null || !string.IsNullOrEmpty(item.CustomDataHash))
                {
                    Plugin.Log.LogWarning($"Cannot rebuild {item.Name} exactly; the inventory was not restored.");
                    return;
                }
                var data = prefab.m_itemData.Clone();
                data.m_stack = item.Stack;
                data.m_quality = item.Quality;
                data.m_variant = item.Variant;
                data.m_durability = BitConverter.ToSingle(BitConverter.GetBytes(item.DurabilityBits), 0);
                data.m_customData = new Dictionary<string, string>();
                rebuilt.Add(data);
            }
            player.GetInventory().RemoveAll();
            foreach (var data in rebuilt) player.GetInventory().AddItem(data);
            Plugin.Log.LogInfo($"Restored {rebuilt.Count} item stacks from the server's stored snapshot.");
        }
    }
}
