using NorreRel.Example;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

// The plug-in, its patches and the host's ZNet are process-wide, as in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorreRel.Tests
{
    public sealed class PluginTests : IDisposable
    {
        private const string Enforce = "EnforcementMode = Enforce";
        private static readonly string[] Restore = { "[General]", Enforce, "[StarterPolicy]", "StarterItems = $item_wood,$item_stone,$item_mystery", "[Deployment]", "RestorePolicy = RestoreLastKnownGood" };
        private static long _nextPlayerId = 1000;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "norrerel-tests", Guid.NewGuid().ToString("N"));
        private readonly List<Host> _hosts = new List<Host>();

        // Loads the plug-in as the host does, with these lines as the server owner's settings file.
        private Host StartIn(string folder, params string[] settings)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, "com.catosvalheim.serverinventory.cfg"), settings);
            var host = new Host(folder);
            _hosts.Add(host);
            return host;
        }

        private Host Start(params string[] settings) { return StartIn(_folder, settings); }

        private static long Join(Host host, string name, params string[] items) { return Join(host, name, _nextPlayerId++, items); }

        private static long Join(Host host, string name, long playerId, params string[] items)
        {
            host.Connect(name, playerId, true, items);
            host.Run(1f);
            return playerId;
        }

        // Enrols a character, lets it leave, and brings it back with one more item.
        private static long Return(Host host, string name, string extra, params string[] items)
        {
            var playerId = Join(host, name, items);
            host.Leave();
            Join(host, name, playerId, items.Concat(new[] { extra }).ToArray());
            return playerId;
        }

        private static void Add(Host host, string item) { host.Player.GetInventory().AddItem(Host.Item(item)); }

        private JsonElement Record(long playerId, string slot = "", string folder = null)
        {
            return JsonDocument.Parse(File.ReadAllText(Path.Combine(folder ?? Path.Combine(_folder, "NorreRel"), "players", playerId + slot + ".json"))).RootElement;
        }

        private static string[] Names(JsonElement record) { return record.GetProperty("Items").EnumerateArray().Select(i => i.GetProperty("Name").GetString()).ToArray(); }

        private JsonElement Incident()
        {
            return JsonDocument.Parse(File.ReadAllText(Directory.GetFiles(Path.Combine(_folder, "NorreRel", "incidents"), "*.json").Single())).RootElement;
        }

        private static string Text(JsonElement element, string name) { return element.GetProperty(name).GetString(); }

        public void Dispose()
        {
            foreach (var host in _hosts) { host.Leave(); host.Stop(); }
        }

        [Fact]
        public void Loading_creates_the_store_and_shared_cluster_refuses_to_start_without_its_path()
        {
            Start().Stop();
            Assert.True(File.Exists(Path.Combine(_folder, "NorreRel", "server-identity.json")));
            Assert.Throws<InvalidOperationException>(() => StartIn(Path.Combine(_folder, "node"), "[Deployment]", "Mode = SharedCluster", "ClusterId = north", "NodeId = a"));
        }

        [Fact]
        public void Two_cluster_nodes_share_one_player_record_even_when_the_player_id_changed()
        {
            var shared = Path.Combine(_folder, "authority");
            Func<string, string[]> node = id => new[] { "[Deployment]", "Mode = SharedCluster", "SharedAuthorityPath = " + shared, "ClusterId = north", "NodeId = " + id };
            var first = StartIn(Path.Combine(_folder, "a"), node("a"));
            var playerId = Join(first, "Ulf", "$item_torch");
            first.Leave();
            first.Stop();
            var second = StartIn(Path.Combine(_folder, "b"), node("b"));
            Join(second, "Ulf", playerId + 500, "$item_torch");
            second.Run(31f);
            Add(second, "$item_wood:2");
            second.Leave();
            Assert.Contains("$item_wood", Names(Record(playerId, folder: shared)));
            Assert.Single(Directory.GetFiles(Path.Combine(shared, "players"), "*.json"), f => !f.Contains(".bak"));
            // Node a, in its own process, plays the character on; node b then captures over its newer revisions.
            using (var nodeA = Process.Start(new ProcessStartInfo("dotnet", new[] { typeof(Host).Assembly.Location, Path.Combine(_folder, "a"), "Ulf", playerId.ToString(), "$item_torch", "$item_wood:2" }) { RedirectStandardOutput = true }))
            {
                nodeA.StandardOutput.ReadToEnd();
                nodeA.WaitForExit();
            }
            Join(second, "Ulf", playerId + 500, "$item_torch", "$item_wood:2");
            Add(second, "$item_resin:4");
            second.Leave();
            Assert.Contains("$item_resin", Names(Record(playerId, folder: shared)));
        }

        [Fact]
        public void Periodic_captures_raise_the_revision_and_keep_BackupCount_backups()
        {
            var host = Start("[Storage]", "BackupCount = 5");
            var playerId = Join(host, "Ragnar", "$item_torch");
            host.Run(70f);
            var revisions = new[] { "", ".bak1", ".bak2", ".bak3", ".bak4", ".bak5" }.Select(slot => Record(playerId, slot).GetProperty("Revision").GetInt64()).ToList();
            Assert.Equal(revisions.OrderByDescending(r => r).Distinct(), revisions);
            Assert.False(File.Exists(Path.Combine(_folder, "NorreRel", "players", playerId + ".bak6.json")));
        }

        [Fact]
        public void A_client_checkpoint_replaces_the_baseline_when_the_server_has_no_player_object()
        {
            var host = Start();
            var playerId = Join(host, "Bjorn", "$item_torch");
            Player.GetAllPlayers().Clear();
            Add(host, "$item_wood:20");
            host.Run(16f);
            Assert.Contains("$item_wood", Names(Record(playerId)));
        }

        [Fact]
        public void Leaving_captures_the_last_inventory()
        {
            var host = Start();
            var playerId = Join(host, "Frida", "$item_torch");
            Add(host, "$item_resin:4");
            host.Leave();
            Assert.Contains("$item_resin", Names(Record(playerId)));
        }

        [Fact]
        public void A_returning_character_matches_its_backup_when_the_main_record_is_corrupt()
        {
            var host = Start("[General]", Enforce);
            var playerId = Join(host, "Eir", "$item_torch");
            Add(host, "$item_wood:3");
            host.Run(16f);
            host.Leave();
            File.WriteAllText(Path.Combine(_folder, "NorreRel", "players", playerId + ".json"), "{ not json");
            Join(host, "Eir", playerId, "$item_torch", "$item_wood:3");
            Assert.True(host.Connected);
            Assert.Empty(Directory.GetFiles(Path.Combine(_folder, "NorreRel", "incidents"), "*.json"));
        }

        [Fact]
        public void New_characters_enrol_only_with_a_starter_inventory_under_Enforce()
        {
            var host = Start("[General]", Enforce);
            var starter = Join(host, "Astrid", "$item_chest_rags", "$item_torch");
            Assert.True(host.Connected);
            Assert.Equal(new[] { "$item_chest_rags", "$item_torch" }, Names(Record(starter)));
            host.Leave();
            foreach (var items in new[] { new string[0], new[] { "$item_torch", "$item_coins:10" } })
            {
                var playerId = Join(host, "Sven", items);
                Assert.False(host.Connected);
                Assert.False(File.Exists(Path.Combine(_folder, "NorreRel", "players", playerId + ".json")));
                host.Leave();
            }
        }

        [Fact]
        public void A_mismatch_under_AuditOnly_is_recorded_and_the_player_stays()
        {
            var host = Start();
            Return(host, "Leif", "$item_coins:50", "$item_torch");
            Assert.True(host.Connected);
            Assert.Equal("Admitted", Text(Incident(), "Status"));
            Assert.Equal("50x Coins", Text(Incident(), "Evidence"));
        }

        [Fact]
        public void A_mismatch_under_Enforce_refuses_the_player_and_is_never_captured()
        {
            var host = Start("[General]", Enforce);
            var playerId = Return(host, "Gunnar", "$item_coins:50", "$item_torch");
            host.Run(20f);
            host.Leave();
            Assert.Equal("Open", Text(Incident(), "Status"));
            Assert.Equal("InventoryMismatch", Text(Incident(), "ReasonCode"));
            Assert.Equal(new[] { "$item_torch" }, Names(Record(playerId)));
        }

        [Fact]
        public void A_client_that_never_answers_is_refused_after_the_timeout_unless_the_handshake_is_optional()
        {
            var host = Start("[General]", Enforce);
            host.Connect("Olaf", _nextPlayerId++, false, "$item_torch");
            host.Run(59f);
            Assert.True(host.Connected);
            host.Run(2f);
            Assert.False(host.Connected);
            Assert.Equal("HandshakeTimeout", Text(Incident(), "ReasonCode"));
            host.Stop();
            var optional = StartIn(Path.Combine(_folder, "optional"), "[General]", Enforce, "RequireClientHandshake = false");
            optional.Connect("Olaf", _nextPlayerId++, false, "$item_torch");
            optional.Run(61f);
            Assert.True(optional.Connected);
        }

        [Fact]
        public void RestoreLastKnownGood_rebuilds_the_stored_inventory_and_admits_the_player()
        {
            var host = Start(Restore);
            Return(host, "Ingrid", "$item_coins:99", "$item_wood:10", "$item_stone:5");
            Assert.True(host.Connected);
            Assert.Equal(new[] { "$item_stone", "$item_wood" }, host.Player.GetInventory().GetAllItems().Select(i => i.m_shared.m_name).OrderBy(n => n));
            Assert.Equal("Restored", Text(Incident(), "Status"));
        }

        [Fact]
        public void RestoreLastKnownGood_holds_the_player_when_an_item_cannot_be_rebuilt()
        {
            var host = Start(Restore);
            Return(host, "Halla", "$item_coins:99", "$item_wood:10", "$item_mystery");
            Assert.False(host.Connected);
            Assert.Equal(3, host.Player.GetInventory().GetAllItems().Count);
            Assert.Equal("Open", Text(Incident(), "Status"));
        }

        [Fact]
        public void A_refusal_is_posted_once_to_the_Discord_webhook()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/webhook/";
            probe.Stop();
            var messages = new ConcurrentQueue<string>();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                Task.Run(async () =>
                {
                    while (listener.IsListening)
                    {
                        var context = await listener.GetContextAsync();
                        using (var reader = new StreamReader(context.Request.InputStream)) messages.Enqueue(reader.ReadToEnd());
                        context.Response.StatusCode = 204;
                        context.Response.Close();
                    }
                });
                var host = Start("[General]", Enforce, "[Discord]", "Enabled = true", "WebhookUrl = " + url, "IncludePlayerId = true");
                Join(host, "Astrid", "$item_torch");
                host.Leave();
                var refused = Join(host, "Sven", "$item_coins:10");
                host.Stop();
                var content = JsonDocument.Parse(messages.Single()).RootElement.GetProperty("content").GetString();
                Assert.Contains("Sven", content);
                Assert.Contains("10x Coins", content);
                Assert.Contains(refused.ToString(), content);
            }
        }
    }
}
