/*
 * Implements a server-side inventory integrity plug-in for a BepInEx-hosted Valheim server. Plugin
 * reads and normalizes the configuration, builds the shared SnapshotStore, applies Harmony
 * patches, and drives the client handshake from Unity's Update loop. SnapshotCanonicalizer turns a
 * player's inventory into a sorted, SHA-256-hashed InventorySnapshot and writes readable item
 * summaries for rejection messages. SnapshotRuntime captures snapshots on a timer through a
 * de-duplicated queue that is drained a few entries per tick, and it also accepts client-sent
 * snapshots for players who are already enrolled. Awake must run before any of this, because every
 * other member reads the static config entries and Store that it fills in.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

namespace NorreRel
{
    /// <summary>
    /// Plug-in entry point; all settings and the store live in static fields so the patch and
    /// runtime classes can read them without holding an instance.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.catosvalheim.serverinventory";
        public const string Name = "NorreRel";
        public const string Version = "0.1.0";

        /// <summary>
        /// Assigned first in Awake so that NormalizeConfig can log before it throws.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> EnforcementMode;
        internal static ConfigEntry<float> SnapshotIntervalSeconds;
        internal static ConfigEntry<bool> RequireClientHandshake;
        internal static ConfigEntry<float> HandshakeTimeoutSeconds;
        internal static ConfigEntry<bool> AllowNewCharacters;
        internal static ConfigEntry<bool> AllowEmptyStarterInventory;
        internal static ConfigEntry<string> StarterItems;
        internal static ConfigEntry<string> PlayerDataDirectory;
        internal static ConfigEntry<string> DeploymentMode;
        internal static ConfigEntry<string> SharedAuthorityPath;
        internal static ConfigEntry<string> ClusterId;
        internal static ConfigEntry<string> NodeId;
        internal static ConfigEntry<string> RestorePolicy;
        internal static ConfigEntry<float> AuthorityLockTimeoutSeconds;
        internal static ConfigEntry<int> BackupCount;
        internal static ConfigEntry<int> CheckpointQueuePerTick;
        internal static ConfigEntry<bool> DiscordEnabled;
        internal static ConfigEntry<string> DiscordWebhookUrl;
        internal static ConfigEntry<bool> DiscordIncludePlayerId;
        /// <summary>
        /// Created once in Awake from the normalized settings; SnapshotRuntime reads its ServerId
        /// and calls its load and save methods.
        /// </summary>
        internal static SnapshotStore Store;
        /// <summary>
        /// A single client with a 10-second timeout is shared by all webhook posts, which bounds
        /// how long one post can delay the chain below.
        /// </summary>
        private static readonly HttpClient Discord = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        /// <summary>
        /// Tail of the chain of webhook posts; each new post is attached after this task and then
        /// becomes the new tail.
        /// </summary>
        private static Task _discordPosts = Task.CompletedTask;
        private Harmony _harmony;

        /// <summary>
        /// Binds every setting, normalizes it, then picks the storage directory and builds the
        /// store, in that order, because the store's constructor takes values that NormalizeConfig
        /// may have rewritten.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Enable server inventory snapshots and login validation.");
            EnforcementMode = Config.Bind("General", "EnforcementMode", "AuditOnly",
                new ConfigDescription("Enforce rejects mismatches; AuditOnly logs and allows them.", new AcceptableValueList<string>("Enforce", "AuditOnly")));
            SnapshotIntervalSeconds = Config.Bind("General", "SnapshotIntervalSeconds", 15f, "Seconds between scheduled server-side player inventory snapshots.");
            RequireClientHandshake = Config.Bind("General", "RequireClientHandshake", true, "Require the client component to return an inventory snapshot at login.");
            HandshakeTimeoutSeconds = Config.Bind("General", "HandshakeTimeoutSeconds", 60f, "Seconds to wait for the client inventory handshake after the peer is ready.");
            AllowNewCharacters = Config.Bind("StarterPolicy", "AllowNewCharacters", true, "Allow players with no server snapshot to enroll using the starter policy.");
            AllowEmptyStarterInventory = Config.Bind("StarterPolicy", "AllowEmptyStarterInventory", false, "Allow a new character with an empty inventory to enroll. Disabled by default because Valheim starts new characters with a Rag Tunic and Torch.");
            StarterItems = Config.Bind("StarterPolicy", "StarterItems", "$item_chest_rags,$item_torch", "Comma-separated exact starter item names. Default is Valheim's fresh-character Rag Tunic and Torch.");
            PlayerDataDirectory = Config.Bind("Storage", "PlayerDataDirectory", "", "Server-only snapshot directory. Empty uses BepInEx/config/NorreRel.");
            BackupCount = Config.Bind("Storage", "BackupCount", 3, "Number of previous complete snapshots to retain per player.");
            DeploymentMode = Config.Bind("Deployment", "Mode", "Standalone", new ConfigDescription("Standalone keeps a server-local authority. SharedCluster uses the explicit shared authority path.", new AcceptableValueList<string>("Standalone", "SharedCluster")));
            SharedAuthorityPath = Config.Bind("Deployment", "SharedAuthorityPath", "", "Absolute server-only path shared by the trusted Valheim nodes. Required for SharedCluster.");
            ClusterId = Config.Bind("Deployment", "ClusterId", "", "Persistent logical authority name shared by the trusted nodes.");
            NodeId = Config.Bind("Deployment", "NodeId", "", "Unique node name for this Valheim server, such as heimgard or beta-s01.");
            RestorePolicy = Config.Bind("Deployment", "RestorePolicy", "HoldForReview", new ConfigDescription("On an Enforce mismatch, restore the last good snapshot only when the native adapter can prove an exact result.", new AcceptableValueList<string>("RestoreLastKnownGood", "HoldForReview", "AuditOnly")));
            AuthorityLockTimeoutSeconds = Config.Bind("Deployment", "AuthorityLockTimeoutSeconds", 5f, "Maximum time to wait for a per-player authority file lock.");
            CheckpointQueuePerTick = Config.Bind("General", "CheckpointQueuePerTick", 1, "Maximum number of queued periodic checkpoints processed per Unity tick.");
            DiscordEnabled = Config.Bind("Discord", "Enabled", false, "Enable server-side rejection notifications.");
            DiscordWebhookUrl = Config.Bind("Discord", "WebhookUrl", "", "Server-only Discord webhook URL.");
            DiscordIncludePlayerId = Config.Bind("Discord", "IncludePlayerId", false, "Include the player ID in Discord notifications.");
            // Throws for an incomplete SharedCluster setup, which stops Awake before the store is
            // built or any patch is applied.
            NormalizeConfig();

            // SharedCluster always uses SharedAuthorityPath and ignores PlayerDataDirectory;
            // Standalone falls back to BepInEx/config/NorreRel when the directory setting is
            // blank.
            var directory = string.Equals(DeploymentMode.Value, "SharedCluster", StringComparison.OrdinalIgnoreCase)
                ? SharedAuthorityPath.Value
                : string.IsNullOrWhiteSpace(PlayerDataDirectory.Value)
                ? Path.Combine(Paths.ConfigPath, "NorreRel")
                : PlayerDataDirectory.Value;
            Store = new SnapshotStore(directory, BackupCount.Value, DeploymentMode.Value, ClusterId.Value, NodeId.Value, AuthorityLockTimeoutSeconds.Value);
            _harmony = new Harmony(Guid);
            // Applies every Harmony patch in this assembly under the plug-in's Guid, which lets
            // OnDestroy remove exactly these patches.
            _harmony.PatchAll();
            Log.LogInfo($"{Name} {Version} loaded. Mode={EnforcementMode.Value}; deployment={DeploymentMode.Value}; snapshot interval={SnapshotIntervalSeconds.Value:0.#}s; serverId={Store.ServerId}; storage={directory}");
        }

        /// <summary>
        /// Runs each frame, but only while the plug-in is enabled and a ZNet instance exists, so
        /// nothing happens in menus before a session starts.
        /// </summary>
        private void Update()
        {
            if (!Enabled.Value || ZNet.instance == null) return;
            NetworkPatches.TickClientHandshake();
        }

        private void OnDestroy()
        {
            // UnpatchAll with the Guid removes only the patches this plug-in applied.
            _harmony?.UnpatchAll(Guid);
            // Notifications still on their way are delivered before the plug-in unloads.
            _discordPosts.Wait();
        }

        /// <summary>
        /// Queues a Discord webhook message for a refused login; it does nothing if notifications
        /// are off or the URL is blank.
        /// </summary>
        internal static void NotifyRefusal(IntegrityIncident incident)
        {
            if (!DiscordEnabled.Value || string.IsNullOrWhiteSpace(DiscordWebhookUrl.Value)) return;
            // The player ID is added only when IncludePlayerId is set; the reason code and
            // evidence are always part of the message.
            var content = $"{Name} refused {incident.CharacterName}" + (DiscordIncludePlayerId.Value ? $" (player {incident.PlayerId})" : string.Empty) + $": {incident.ReasonCode}. {incident.Evidence}";
            var body = new StringContent("{\"content\":" + Admission.ToJson(content) + "}", Encoding.UTF8, "application/json");
            // The URL is read now, so a post that is already queued keeps the address that was in
            // force when it was queued.
            var url = DiscordWebhookUrl.Value;
            // Posts go out one after another off the game's thread, so Update never waits for Discord.
            _discordPosts = _discordPosts.ContinueWith(_ => PostDiscord(url, body)).Unwrap();
        }

        /// <summary>
        /// Any send or HTTP-status failure is logged as a warning and swallowed, so the post task
        /// always completes normally and the next post still runs.
        /// </summary>
        private static async Task PostDiscord(string url, HttpContent body)
        {
            try { using (var response = await Discord.PostAsync(url, body)) response.EnsureSuccessStatusCode(); }
            catch (Exception ex) { Log.LogWarning($"Discord notification failed: {ex.GetType().Name}: {ex.Message}"); }
        }

        /// <summary>
        /// Replaces out-of-range values with their defaults instead of failing; only the
        /// SharedCluster requirements stop startup.
        /// </summary>
        private static void NormalizeConfig()
        {
            // NaN and infinity are checked separately because every comparison with NaN is false
            // and would let it through the range test.
            if (SnapshotIntervalSeconds.Value < 1f || SnapshotIntervalSeconds.Value > 3600f || float.IsNaN(SnapshotIntervalSeconds.Value) || float.IsInfinity(SnapshotIntervalSeconds.Value)) SnapshotIntervalSeconds.Value = 15f;
            if (HandshakeTimeoutSeconds.Value < 10f || HandshakeTimeoutSeconds.Value > 300f || float.IsNaN(HandshakeTimeoutSeconds.Value) || float.IsInfinity(HandshakeTimeoutSeconds.Value)) HandshakeTimeoutSeconds.Value = 60f;
            if (BackupCount.Value < 1 || BackupCount.Value > 10) BackupCount.Value = 3;
            if (CheckpointQueuePerTick.Value < 1 || CheckpointQueuePerTick.Value > 32) CheckpointQueuePerTick.Value = 1;
            // The deployment mode is corrected before the SharedCluster check below, so a
            // misspelled mode becomes Standalone and never reaches that check.
            if (!string.Equals(DeploymentMode.Value, "Standalone", StringComparison.OrdinalIgnoreCase) && !string.Equals(DeploymentMode.Value, "SharedCluster", StringComparison.OrdinalIgnoreCase)) DeploymentMode.Value = "Standalone";
            if (AuthorityLockTimeoutSeconds.Value < 0.1f || AuthorityLockTimeoutSeconds.Value > 60f || float.IsNaN(AuthorityLockTimeoutSeconds.Value) || float.IsInfinity(AuthorityLockTimeoutSeconds.Value)) AuthorityLockTimeoutSeconds.Value = 5f;
            // SharedCluster needs a rooted path and non-blank cluster and node names; with an
            // unusable shared authority the code refuses to start at all.
            if (string.Equals(DeploymentMode.Value, "SharedCluster", StringComparison.OrdinalIgnoreCase) && (!Path.IsPathRooted(SharedAuthorityPath.Value) || string.IsNullOrWhiteSpace(ClusterId.Value) || string.IsNullOrWhiteSpace(NodeId.Value)))
            {
                Log.LogError("SharedCluster requires an absolute SharedAuthorityPath, ClusterId, and NodeId. Refusing to start shared authority mode.");
                throw new InvalidOperationException("Invalid SharedCluster configuration.");
            }
            // Mode names are compared without regard to case, so "enforce" is kept as written and
            // only unknown values are reset.
            if (!string.Equals(EnforcementMode.Value, "Enforce", StringComparison.OrdinalIgnoreCase) && !string.Equals(EnforcementMode.Value, "AuditOnly", StringComparison.OrdinalIgnoreCase)) EnforcementMode.Value = "AuditOnly";
            if (!string.Equals(RestorePolicy.Value, "RestoreLastKnownGood", StringComparison.OrdinalIgnoreCase) && !string.Equals(RestorePolicy.Value, "HoldForReview", StringComparison.OrdinalIgnoreCase) && !string.Equals(RestorePolicy.Value, "AuditOnly", StringComparison.OrdinalIgnoreCase)) RestorePolicy.Value = "HoldForReview";
        }
    }

    /// <summary>
    /// Produces order-independent inventory snapshots and their hashes, plus short readable
    /// summaries of item totals.
    /// </summary>
    internal static class SnapshotCanonicalizer
    {
        /// <summary>
        /// Copies each item's identity fields into a snapshot, sorts them, and stamps the content
        /// hash; the revision is supplied by the caller.
        /// </summary>
        internal static InventorySnapshot FromPlayer(Player player, string serverId, long revision)
        {
            if (player == null) throw new ArgumentNullException(nameof(player));
            var inventory = player.GetInventory();
            if (inventory == null) throw new InvalidOperationException("Player inventory is unavailable.");

            var snapshot = new InventorySnapshot
            {
                SchemaVersion = 1,
                ServerId = serverId,
                PlayerId = player.GetPlayerID().ToString(),
                CharacterName = player.GetPlayerName() ?? string.Empty,
                Revision = revision,
                CapturedUtc = DateTime.UtcNow.ToString("O")
            };

            // Slot positions are not recorded, so two inventories holding the same items in
            // different slots give identical snapshots.
            foreach (var item in inventory.GetAllItems() ?? new List<ItemDrop.ItemData>())
            {
                // Items without shared data have no name to record and are left out of the
                // snapshot and its hash.
                if (item == null || item.m_shared == null) continue;
                // Durability is stored as the raw bits of the float, so hashing and comparison are
                // exact; for example, 100f becomes 1120403456.
                snapshot.Items.Add(new SnapshotItem
                {
                    Name = item.m_shared.m_name ?? string.Empty,
                    Stack = item.m_stack,
                    Quality = item.m_quality,
                    Variant = item.m_variant,
                    DurabilityBits = BitConverter.ToInt32(BitConverter.GetBytes(item.m_durability), 0),
                    CustomDataHash = HashCustomData(item.m_customData)
                });
            }

            // Sorting on every field fixes the order, so the same inventory always yields the same
            // hash whatever order the game returns items in.
            snapshot.Items = snapshot.Items
                .OrderBy(i => i.Name, StringComparer.Ordinal)
                .ThenBy(i => i.Quality)
                .ThenBy(i => i.Variant)
                .ThenBy(i => i.DurabilityBits)
                .ThenBy(i => i.CustomDataHash, StringComparer.Ordinal)
                .ThenBy(i => i.Stack)
                .ToList();
            // The hash is computed after sorting; items edited afterwards will no longer match
            // ContentHash until it is recomputed.
            snapshot.ContentHash = ComputeContentHash(snapshot.Items);
            return snapshot;
        }

        /// <summary>
        /// Joins each item's fields with U+001F and ends each item with U+001E, so field boundaries
        /// are kept in the text before it is hashed with SHA-256.
        /// </summary>
        internal static string ComputeContentHash(IEnumerable<SnapshotItem> items)
        {
            var builder = new StringBuilder();
            foreach (var item in items ?? Enumerable.Empty<SnapshotItem>())
                builder.Append(item.Name ?? string.Empty).Append('\u001F')
                    .Append(item.Stack).Append('\u001F')
                    .Append(item.Quality).Append('\u001F')
                    .Append(item.Variant).Append('\u001F')
                    .Append(item.DurabilityBits).Append('\u001F')
                    .Append(item.CustomDataHash ?? string.Empty).Append('\u001E');
            return Sha256(builder.ToString());
        }

        /// <summary>
        /// Hashes the snapshot's metadata together with a hash freshly computed from its items, so
        /// the result depends on both the stored ContentHash and the actual item list.
        /// </summary>
        internal static string ComputeRecordChecksum(InventorySnapshot snapshot)
        {
            if (snapshot == null) return string.Empty;
            var builder = new StringBuilder();
            builder.Append(snapshot.SchemaVersion).Append('\u001F')
                .Append(snapshot.ServerId ?? string.Empty).Append('\u001F')
                .Append(snapshot.ClusterId ?? string.Empty).Append('\u001F')
                .Append(snapshot.NodeId ?? string.Empty).Append('\u001F')
                .Append(snapshot.PlayerId ?? string.Empty).Append('\u001F')
                .Append(snapshot.CharacterName ?? string.Empty).Append('\u001F')
                .Append(snapshot.Revision).Append('\u001F')
                .Append(snapshot.ContentHash ?? string.Empty).Append('\u001F')
                .Append(snapshot.CapturedUtc ?? string.Empty).Append('\u001E')
                .Append(ComputeContentHash(snapshot.Items ?? new List<SnapshotItem>()));
            return Sha256(builder.ToString());
        }

        /// <summary>
        /// True only when the item list still hashes to the stored ContentHash; a null snapshot is
        /// invalid.
        /// </summary>
        internal static bool IsContentValid(InventorySnapshot snapshot)
        {
            return snapshot != null &&
                string.Equals(ComputeContentHash(snapshot.Items ?? new List<SnapshotItem>()), snapshot.ContentHash, StringComparison.Ordinal);
        }

        /// <summary>
        /// Compares the stored ContentHash fields only and does not look at the items, so it is
        /// meaningful for snapshots that pass IsContentValid.
        /// </summary>
        internal static bool ContentEquals(InventorySnapshot left, InventorySnapshot right)
        {
            return left != null && right != null && string.Equals(left.ContentHash, right.ContentHash, StringComparison.Ordinal);
        }

        internal static string DescribeInventory(InventorySnapshot snapshot)
        {
            return DescribeItems(snapshot == null ? null : snapshot.Items);
        }

        /// <summary>
        /// Reports only quantities that rose from stored to incoming; items that are missing or
        /// reduced are ignored.
        /// </summary>
        internal static string DescribeUnexpectedItems(InventorySnapshot stored, InventorySnapshot incoming)
        {
            var expected = Totals(stored == null ? null : stored.Items);
            var unexpected = new List<SnapshotItem>();
            foreach (var candidate in Totals(incoming == null ? null : incoming.Items))
            {
                ItemTotal previous;
                // An item identity absent from the stored snapshot counts as an expected quantity
                // of 0.
                var expectedStack = expected.TryGetValue(candidate.Key, out previous) ? previous.Stack : 0L;
                // For example, 20 wood stored and 25 wood incoming give a delta of 5, which is
                // reported as "5x Wood".
                var delta = candidate.Value.Stack - expectedStack;
                if (delta <= 0L) continue;
                var item = Copy(candidate.Value.Item);
                // Totals are summed as long values, so the reported stack is clamped to
                // int.MaxValue.
                item.Stack = delta > int.MaxValue ? int.MaxValue : (int)delta;
                unexpected.Add(item);
            }
            return unexpected.Count == 0
                ? "No additional item quantities identified; the mismatch involves missing or changed snapshot data."
                : DescribeItems(unexpected);
        }

        /// <summary>
        /// Merges stacks of items that share an identity key into one total, for example two stacks
        /// of 50 identical arrows become 100.
        /// </summary>
        private static Dictionary<string, ItemTotal> Totals(IEnumerable<SnapshotItem> items)
        {
            var totals = new Dictionary<string, ItemTotal>(StringComparer.Ordinal);
            foreach (var item in items ?? Enumerable.Empty<SnapshotItem>())
            {
                if (item == null) continue;
                var key = IdentityKey(item);
                ItemTotal total;
                // The first item seen for a key stands for the whole group; later items add only
                // their stack.
                if (!totals.TryGetValue(key, out total))
                    totals[key] = new ItemTotal { Item = item, Stack = item.Stack };
                else
                    total.Stack += item.Stack;
            }
            return totals;
        }

        /// <summary>
        /// Lists totals in ordinal name order as "count x name"; an empty or null list gives
        /// "(empty inventory)".
        /// </summary>
        private static string DescribeItems(IEnumerable<SnapshotItem> items)
        {
            var totals = Totals(items).Values.OrderBy(i => i.Item.Name, StringComparer.Ordinal).ToList();
            if (totals.Count == 0) return "(empty inventory)";
            var parts = new List<string>();
            // At most 40 item types are named; the remainder are counted in a trailing note.
            foreach (var total in totals.Take(40))
            {
                var name = HumanizeName(total.Item.Name);
                if (total.Item.Quality > 1) name += $" (quality {total.Item.Quality})";
                if (total.Item.Variant != 0) name += $" (variant {total.Item.Variant})";
                parts.Add($"{total.Stack}x {name}");
            }
            if (totals.Count > 40) parts.Add($"+{totals.Count - 40} more item types");
            var message = string.Join(", ", parts);
            // Caps the text at 1800 characters: 1797 characters plus "..." make exactly 1800.
            return message.Length <= 1800 ? message : message.Substring(0, 1797) + "...";
        }

        /// <summary>
        /// Identity is every field except Stack, so stacks that differ only in size merge and any
        /// other difference keeps them apart.
        /// </summary>
        private static string IdentityKey(SnapshotItem item)
        {
            return (item.Name ?? string.Empty) + "\u001F" +
                item.Quality + "\u001F" + item.Variant + "\u001F" +
                item.DurabilityBits + "\u001F" + (item.CustomDataHash ?? string.Empty);
        }

        private static SnapshotItem Copy(SnapshotItem item)
        {
            return new SnapshotItem
            {
                Name = item.Name,
                Stack = item.Stack,
                Quality = item.Quality,
                Variant = item.Variant,
                DurabilityBits = item.DurabilityBits,
                CustomDataHash = item.CustomDataHash
            };
        }

        /// <summary>
        /// Turns an internal token into a label, for example "$item_chest_rags" becomes
        /// "chest_rags", then "chest rags", then "Chest rags".
        /// </summary>
        private static string HumanizeName(string value)
        {
            var name = string.IsNullOrWhiteSpace(value) ? "Unknown item" : value.Trim();
            // Every prefix in the list is checked in turn against the current name, each match is
            // removed, and matching ignores case.
            foreach (var prefix in new[] { "$item_", "$piece_", "$enemy_" })
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) name = name.Substring(prefix.Length);
            name = name.Replace('_', ' ').Replace('-', ' ');
            var spaced = new StringBuilder();
            for (var i = 0; i < name.Length; i++)
            {
                // Puts a space at each lowercase-to-uppercase change, so "SwordIron" becomes
                // "Sword Iron".
                if (i > 0 && char.IsUpper(name[i]) && char.IsLower(name[i - 1])) spaced.Append(' ');
                spaced.Append(name[i]);
            }
            var result = spaced.ToString().Trim();
            // A name that is blank after trimming becomes "Unknown item"; otherwise only its first
            // letter is upper-cased.
            return result.Length == 0 ? "Unknown item" : char.ToUpperInvariant(result[0]) + result.Substring(1);
        }

        /// <summary>
        /// Empty or null custom data hashes to the empty string, so such items compare equal
        /// however the dictionary is absent.
        /// </summary>
        private static string HashCustomData(IDictionary<string, string> data)
        {
            if (data == null || data.Count == 0) return string.Empty;
            var builder = new StringBuilder();
            // Keys are sorted ordinally so the hash does not depend on the dictionary's
            // enumeration order.
            foreach (var pair in data.OrderBy(p => p.Key, StringComparer.Ordinal))
                builder.Append(pair.Key ?? string.Empty).Append('=')
                    .Append(pair.Value ?? string.Empty).Append('\u001E');
            return Sha256(builder.ToString());
        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 text as 64 uppercase hex digits, with the dashes that
        /// BitConverter puts in removed.
        /// </summary>
        private static string Sha256(string value)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty))).Replace("-", string.Empty);
        }

        /// <summary>
        /// A class rather than a struct, so the total fetched from the dictionary in Totals can be
        /// added to in place.
        /// </summary>
        private sealed class ItemTotal
        {
            internal SnapshotItem Item;
            internal long Stack;
        }
    }
    /// <summary>
    /// Schedules and performs server-side inventory captures and records snapshots that clients
    /// send for enrolled players.
    /// </summary>
    internal static class SnapshotRuntime
    {
        /// <summary>
        /// Last revision saved in this process for each canonical player ID; Capture takes the
        /// higher of this and the stored revision.
        /// </summary>
        private static readonly Dictionary<string, long> Revisions = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Pending captures; QueuedPlayers mirrors the queued IDs so a player is never queued
        /// twice.
        /// </summary>
        private static readonly Queue<CheckpointRequest> Queue = new Queue<CheckpointRequest>();
        private static readonly HashSet<string> QueuedPlayers = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Starts at 0, so the first server tick whose Time.time is at least 0 starts a round at
        /// once.
        /// </summary>
        private static float _nextSnapshot;

        private sealed class CheckpointRequest
        {
            internal Player Player;
            internal string PlayerId;
            internal string Source;
        }

        /// <summary>
        /// Runs only on the server. Each interval it queues every Player and asks every peer for a
        /// checkpoint, and on every call it drains part of the queue.
        /// </summary>
        internal static void TickServer()
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (Time.time >= _nextSnapshot)
            {
                _nextSnapshot = Time.time + Plugin.SnapshotIntervalSeconds.Value;
                EnqueueAll("periodic");
                // Request client components on every peer, even if Player lookup
                // temporarily lags the peer connection.
                RequestClientCheckpoints();
            }
            // Capping work per tick spreads the file saves across frames instead of doing them all
            // in the tick that queued them.
            ProcessQueue(Plugin.CheckpointQueuePerTick.Value);
        }

        /// <summary>
        /// Queues every non-null Player; if none exist while peers are connected, it only logs,
        /// since the client requests sent in the same round still cover those peers.
        /// </summary>
        internal static void EnqueueAll(string source)
        {
            var seen = 0;
            foreach (var player in Player.GetAllPlayers() ?? new List<Player>())
            {
                if (player == null) continue;
                Enqueue(player, source);
                seen++;
            }
            if (seen == 0 && ZNet.instance?.GetPeers()?.Count > 0)
                Plugin.Log.LogDebug(source + " checkpoint found no server-side Player objects; requesting client snapshots.");
        }

        internal static void RequestClientCheckpoints()
        {
            foreach (var peer in ZNet.instance?.GetPeers() ?? new List<ZNetPeer>())
                Admission.RequestCheckpoint(peer);
        }

        /// <summary>
        /// Stores a client-sent snapshot as the next revision of an already enrolled player; it
        /// never enrolls anyone new.
        /// </summary>
        internal static void CaptureIncoming(ZNetPeer peer, InventorySnapshot incoming, string source)
        {
            if (peer == null || incoming == null || string.IsNullOrWhiteSpace(incoming.PlayerId)) return;
            // The snapshot's character name must equal the peer's name exactly and with case
            // significant; otherwise the snapshot is dropped.
            if (!string.Equals(peer.m_playerName ?? string.Empty, incoming.CharacterName ?? string.Empty, StringComparison.Ordinal))
            {
                Plugin.Log.LogWarning($"Ignored {source} snapshot for peer {peer.m_uid}/{peer.m_playerName}: character name did not match ({incoming.CharacterName}).");
                return;
            }

            string canonicalPlayerId;
            // Returns the stored baseline and the canonical ID the store files this player under;
            // a null baseline means the player is not enrolled.
            var baseline = Plugin.Store.LoadForPlayer(incoming.PlayerId, incoming.CharacterName, out canonicalPlayerId);
            if (baseline == null)
            {
                Plugin.Log.LogWarning($"Ignored {source} snapshot for {incoming.PlayerId}/{incoming.CharacterName}: no enrolled server snapshot exists.");
                return;
            }
            // The server overwrites the ID, revision, server ID and time, so the values the client
            // sent for these fields are not kept.
            incoming.PlayerId = canonicalPlayerId;
            incoming.Revision = baseline.Revision + 1L;
            incoming.ServerId = Plugin.Store.ServerId;
            incoming.CapturedUtc = DateTime.UtcNow.ToString("O");
            try
            {
                // A false return means the store kept the previous snapshot, and then the revision
                // cache is not advanced.
                if (Plugin.Store.Save(incoming))
                {
                    Revisions[incoming.PlayerId] = incoming.Revision;
                    Plugin.Log.LogDebug($"Saved {source} client snapshot for {incoming.PlayerId}/{incoming.CharacterName} revision {incoming.Revision} hash {incoming.ContentHash}.");
                }
                else
                    Plugin.Log.LogWarning($"Could not save {source} client snapshot for {incoming.PlayerId}/{incoming.CharacterName}; the previous snapshot was retained.");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Snapshot failed for {incoming.PlayerId}/{incoming.CharacterName}: {ex.GetType().Name}: {ex.Message}");
            }
        }

        /// <summary>
        /// Queues a capture for the player unless that player ID is already waiting in the queue.
        /// </summary>
        internal static void Enqueue(Player player, string source)
        {
            if (player == null) return;
            var id = player.GetPlayerID().ToString();
            // HashSet.Add returns false for an ID that is already present, which is what blocks
            // the duplicate.
            if (!QueuedPlayers.Add(id)) return;
            Queue.Enqueue(new CheckpointRequest { Player = player, PlayerId = id, Source = source });
        }

        /// <summary>
        /// Processes up to budget requests; Math.Max makes sure at least one is processed even if
        /// budget is 0 or less.
        /// </summary>
        internal static void ProcessQueue(int budget)
        {
            for (var i = 0; i < Math.Max(1, budget) && Queue.Count > 0; i++)
            {
                var request = Queue.Dequeue();
                // The ID is released before capturing, so a player whose capture throws can still
                // be queued again later.
                if (!string.IsNullOrWhiteSpace(request.PlayerId)) QueuedPlayers.Remove(request.PlayerId);
                // Unity's null check also catches a Player destroyed after it was queued, for
                // example one who logged out, and that request is skipped.
                if (request.Player == null) continue;
                try { Capture(request.Player, request.Source); }
                catch (Exception ex) { Plugin.Log.LogWarning($"Snapshot failed for {SafePlayer(request.Player)}: {ex.GetType().Name}: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Captures every player right away and bypasses the queue and its per-tick budget; a
        /// failure for one player is logged and the loop continues.
        /// </summary>
        internal static void CaptureAll(string source)
        {
            foreach (var player in Player.GetAllPlayers() ?? new List<Player>())
            {
                if (player == null) continue;
                try { Capture(player, source); }
                catch (Exception ex) { Plugin.Log.LogWarning($"Snapshot failed for {SafePlayer(player)}: {ex.GetType().Name}: {ex.Message}"); }
            }
        }

        /// <summary>
        /// Captures the player's live inventory as a new revision; players that
        /// Admission.IsAdmitted rejects are skipped.
        /// </summary>
        internal static void Capture(Player player, string source)
        {
            if (!Admission.IsAdmitted(player)) return;
            var playerId = player.GetPlayerID().ToString();
            string canonicalPlayerId;
            var previous = Plugin.Store.LoadForPlayer(playerId, player.GetPlayerName(), out canonicalPlayerId);
            // Taking the maximum keeps revisions rising even when one source lags; a cache value
            // of 7 and a stored value of 5 give revision 8.
            var baselineRevision = Math.Max(Revisions.TryGetValue(canonicalPlayerId, out var revision) ? revision : 0L, previous != null ? previous.Revision : 0L);
            var snapshot = SnapshotCanonicalizer.FromPlayer(player, Plugin.Store.ServerId, baselineRevision + 1L);
            // The cache is advanced only after a successful save, so a failed save reuses the same
            // next revision on the next attempt.
            if (Plugin.Store.Save(snapshot))
            {
                Revisions[canonicalPlayerId] = snapshot.Revision;
                Plugin.Log.LogDebug($"Saved {source} snapshot for {SafePlayer(player)} revision {snapshot.Revision} hash {snapshot.ContentHash}.");
            }
            else
                Plugin.Log.LogWarning($"Could not save {source} snapshot for {SafePlayer(player)} revision {snapshot.Revision}; the previous snapshot was retained.");
        }

        /// <summary>
        /// Finds the peer's Player by player ID, then by owner UID, then by character ZDOID; the
        /// first player that matches any of these rules is returned.
        /// </summary>
        internal static Player FindPlayer(ZNetPeer peer)
        {
            if (peer == null) return null;
            foreach (var player in Player.GetAllPlayers() ?? new List<Player>())
            {
                if (player == null) continue;
                // Zero IDs are skipped so that a peer whose ID is not yet set cannot match some
                // other player.
                if (peer.m_playerID != 0L && player.GetPlayerID() == peer.m_playerID) return player;
                if (player.GetOwner() == peer.m_uid) return player;
                var characterID = player.GetZDOID();
                if (peer.m_characterID.UserID != 0L && characterID.UserID == peer.m_characterID.UserID && characterID.ID == peer.m_characterID.ID) return player;
            }
            return null;
        }

        /// <summary>
        /// Formats a player as "id/name" for log lines and returns "&lt;null&gt;" for a null or
        /// destroyed player.
        /// </summary>
        private static string SafePlayer(Player player) { return player == null ? "<null>" : $"{player.GetPlayerID()}/{player.GetPlayerName()}"; }
    }
}
