/*
 * Stores each player's inventory snapshot and each integrity incident as a JSON file under a root
 * directory. Every write goes to a write-through temp file that is then swapped into place. Every
 * per-player read or write holds an exclusive per-player lock file. Save rejects revisions that
 * are not newer, stamps the snapshot, keeps numbered backups and re-reads the result to confirm
 * it. Load returns the first usable record from the main file and then each backup. The
 * constructor must create and probe the directories and load the identity first, because later
 * validity checks compare snapshots against that identity's ServerId (standalone) or the
 * configured cluster (SharedCluster).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;

namespace NorreRel
{
    internal sealed class SnapshotStore
    {
        private readonly string _players;
        private readonly string _incidents;
        private readonly string _identityPath;
        /// <summary>
        /// Clamped to 1..10 in the constructor; it sets how many .bakN.json slots are rotated and
        /// how many are searched when loading.
        /// </summary>
        private readonly int _backupCount;
        private readonly bool _shared;
        private readonly string _clusterId;
        private readonly string _nodeId;
        /// <summary>
        /// Clamped to 0.1..60 seconds; this bounds how long AcquireLock keeps retrying before it
        /// lets the IOException escape.
        /// </summary>
        private readonly double _lockTimeoutSeconds;
        /// <summary>
        /// Set once, at the end of the constructor; ServerId reads from it, so nothing may call
        /// ServerId before LoadOrCreateIdentity has run.
        /// </summary>
        private ServerIdentity _identity;

        internal string ServerId { get { return _identity.ServerId; } }
        /// <summary>
        /// Standalone mode reports empty cluster and node ids, so snapshots and identities written
        /// there carry empty strings in these fields.
        /// </summary>
        internal string ClusterId { get { return _shared ? _clusterId : string.Empty; } }
        internal string NodeId { get { return _shared ? _nodeId : string.Empty; } }

        internal SnapshotStore(string root, int backupCount, string mode, string clusterId, string nodeId, float lockTimeoutSeconds)
        {
            // The mode name is matched case-insensitively; any other value, including null,
            // selects standalone mode.
            _shared = string.Equals(mode, "SharedCluster", StringComparison.OrdinalIgnoreCase);
            _clusterId = clusterId ?? string.Empty;
            _nodeId = nodeId ?? string.Empty;
            // For example, a backupCount of 0 becomes 1 and 25 becomes 10.
            _backupCount = Math.Max(1, Math.Min(10, backupCount));
            _lockTimeoutSeconds = Math.Max(0.1, Math.Min(60.0, lockTimeoutSeconds));
            if (string.IsNullOrWhiteSpace(root)) throw new InvalidOperationException("Snapshot storage path cannot be empty.");
            if (_shared)
            {
                // SharedCluster rejects a relative root, whereas standalone mode resolves a
                // relative root against the process's current directory.
                if (!Path.IsPathRooted(root)) throw new InvalidOperationException("SharedCluster storage path must be absolute.");
                _players = Path.Combine(root, "players");
                _incidents = Path.Combine(root, "incidents");
                // Player and incident files are shared by every node, but each node keeps its own
                // identity file under nodes/<node id>.
                _identityPath = Path.Combine(root, "nodes", SafePathPart(_nodeId), "node-identity.json");
            }
            else
            {
                if (!Path.IsPathRooted(root)) root = Path.GetFullPath(root);
                _players = Path.Combine(root, "players");
                _incidents = Path.Combine(root, "incidents");
                _identityPath = Path.Combine(root, "server-identity.json");
            }
            // The directories are created and probed before the identity is loaded, because
            // LoadOrCreateIdentity may write into the identity directory.
            Directory.CreateDirectory(_players);
            Directory.CreateDirectory(_incidents);
            Directory.CreateDirectory(Path.GetDirectoryName(_identityPath));
            VerifyWritable(_players);
            VerifyWritable(_incidents);
            VerifyWritable(Path.GetDirectoryName(_identityPath));
            _identity = LoadOrCreateIdentity();
        }

        internal InventorySnapshot Load(string playerId)
        {
            // The lock is held only while the read runs; disposing the returned FileStream
            // releases it.
            using (AcquirePlayerLock(playerId)) return LoadUnsafe(playerId);
        }

        /// <summary>
        /// Falls back to a scan by character name only in shared mode, only when the direct load
        /// finds nothing and only when a name is given; canonicalPlayerId returns the id the
        /// snapshot is actually stored under.
        /// </summary>
        internal InventorySnapshot LoadForPlayer(string playerId, string characterName, out string canonicalPlayerId)
        {
            canonicalPlayerId = playerId;
            InventorySnapshot direct = Load(playerId); if (direct != null || !_shared || string.IsNullOrWhiteSpace(characterName)) return direct;
            // The result is null both when no file matches and when the name matches more than one
            // player id.
            InventorySnapshot found = FindUniqueByCharacterName(characterName); if (found == null) return null;
            canonicalPlayerId = found.PlayerId; Plugin.Log.LogWarning("Resolved shared snapshot for " + characterName + " through the stored character name because the local player ID changed from " + playerId + " to " + canonicalPlayerId + "."); return found;
        }

        internal bool Save(InventorySnapshot snapshot)
        {
            if (snapshot == null || string.IsNullOrWhiteSpace(snapshot.PlayerId)) return false;
            // In shared mode, the snapshot is redirected to the player id already stored for the
            // same character name, so nodes with different local ids write to one file. This scan
            // locks each file separately, before the save lock is taken.
            if (_shared && !string.IsNullOrWhiteSpace(snapshot.CharacterName))
            {
                InventorySnapshot existing = FindUniqueByCharacterName(snapshot.CharacterName);
                if (existing != null && !string.Equals(existing.PlayerId, snapshot.PlayerId, StringComparison.Ordinal)) snapshot.PlayerId = existing.PlayerId;
            }
            using (AcquirePlayerLock(snapshot.PlayerId))
            {
                InventorySnapshot current = LoadUnsafe(snapshot.PlayerId);
                // Revisions must strictly increase: with 5 stored, an incoming 5 or 4 is refused
                // and false is returned.
                if (current != null && snapshot.Revision <= current.Revision)
                {
                    Plugin.Log.LogWarning(string.Format("Suppressed stale snapshot revision {0} for {1}; current revision is {2}.", snapshot.Revision, snapshot.PlayerId, current.Revision));
                    return false;
                }
                // Stamping happens before the hash and checksum are computed, so IsUsable
                // recomputes the checksum over the same field values when the file is reloaded.
                snapshot.ServerId = ServerId;
                snapshot.SchemaVersion = 1;
                snapshot.ClusterId = ClusterId;
                snapshot.NodeId = NodeId;
                snapshot.Items = snapshot.Items ?? new List<SnapshotItem>();
                snapshot.ContentHash = SnapshotCanonicalizer.ComputeContentHash(snapshot.Items);
                snapshot.RecordChecksum = SnapshotCanonicalizer.ComputeRecordChecksum(snapshot);
                string path = GetPlayerPath(snapshot.PlayerId);
                // The temp file sits beside the target, so the replace or move stays within one
                // directory.
                string temp = path + ".tmp";
                WriteDurable(temp, snapshot);
                try
                {
                    // Freeing slot 1 first lets File.Replace's backup argument put the previous
                    // main file there.
                    RotateBackups(snapshot.PlayerId);
                    if (File.Exists(path))
                    {
                        // If the platform or file system rejects File.Replace, ReplaceWithMove
                        // performs the same swap with a copy, a delete and a move.
                        try { File.Replace(temp, path, GetBackupPath(snapshot.PlayerId, 1), true); }
                        catch (PlatformNotSupportedException) { ReplaceWithMove(temp, path, snapshot.PlayerId); }
                        catch (IOException) { ReplaceWithMove(temp, path, snapshot.PlayerId); }
                    }
                    else
                    {
                        File.Move(temp, path);
                    }
                    // The record is re-read under the same lock, so a mismatch in Revision or
                    // ContentHash is reported as an exception rather than as a false return.
                    InventorySnapshot verified = LoadUnsafe(snapshot.PlayerId);
                    if (verified == null || verified.Revision != snapshot.Revision || !string.Equals(verified.ContentHash, snapshot.ContentHash, StringComparison.Ordinal))
                        throw new IOException("Snapshot verification failed after writing " + Path.GetFileName(path) + ".");
                    return true;
                }
                catch
                {
                    // Removes any leftover temp file and rethrows, so the caller sees the original
                    // failure.
                    TryDelete(temp); throw;
                }
            }
        }

        /// <summary>
        /// Goes through Load, so it takes the player lock and counts a usable backup as a snapshot
        /// even when the main file is unusable.
        /// </summary>
        internal bool HasSnapshot(string playerId) { return Load(playerId) != null; }

        /// <summary>
        /// Incidents have no revision check, so the last write for an id wins. Each field is
        /// truncated first; a 70-character IncidentId is cut to 64, and that cut id also names the
        /// file.
        /// </summary>
        internal void SaveIncident(IntegrityIncident incident)
        {
            if (incident == null || string.IsNullOrWhiteSpace(incident.IncidentId)) return;
            incident.SchemaVersion = 1;
            incident.IncidentId = Limit(incident.IncidentId, 64);
            incident.PlayerId = Limit(incident.PlayerId, 128);
            incident.CharacterName = Limit(incident.CharacterName, 128);
            incident.ReasonCode = Limit(incident.ReasonCode, 64);
            incident.ObservedHash = Limit(incident.ObservedHash, 128);
            incident.Evidence = Limit(incident.Evidence, 4000);
            incident.Status = Limit(string.IsNullOrWhiteSpace(incident.Status) ? "Open" : incident.Status, 32);
            // A missing creation time is filled with the current UTC time in round-trip "O"
            // format.
            incident.CreatedUtc = string.IsNullOrWhiteSpace(incident.CreatedUtc) ? DateTime.UtcNow.ToString("O") : Limit(incident.CreatedUtc, 64);
            string path = Path.Combine(_incidents, SafePathPart(incident.IncidentId) + ".json");
            string temp = path + ".tmp";
            // Incident locks are separate files in the incidents directory and never contend with
            // player locks.
            using (AcquireLock(path + ".lock"))
            {
                WriteDurable(temp, incident);
                try
                {
                    if (File.Exists(path))
                    {
                        // No backup file is kept for incidents.
                        try { File.Replace(temp, path, null, true); }
                        catch (PlatformNotSupportedException) { File.Delete(path); File.Move(temp, path); }
                        catch (IOException) { File.Delete(path); File.Move(temp, path); }
                    }
                    else
                    {
                        File.Move(temp, path);
                    }
                }
                catch
                {
                    TryDelete(temp); throw;
                }
            }
        }

        /// <summary>
        /// The caller must already hold the player lock. Candidate paths are tried in order;
        /// unreadable or invalid files are logged and skipped, so a corrupt main file falls through
        /// to .bak1, .bak2 and so on. The method returns null when no candidate is usable.
        /// </summary>
        private InventorySnapshot LoadUnsafe(string playerId)
        {
            foreach (string path in GetCandidatePaths(playerId))
            {
                if (!File.Exists(path)) continue;
                try
                {
                    InventorySnapshot snapshot = Read<InventorySnapshot>(path);
                    if (!IsUsable(snapshot, playerId)) { Plugin.Log.LogWarning("Ignoring invalid snapshot record " + Path.GetFileName(path) + " for " + playerId + "."); continue; }
                    // Records without a checksum are still accepted; the next Save writes one.
                    if (string.IsNullOrWhiteSpace(snapshot.RecordChecksum)) Plugin.Log.LogWarning("Using legacy snapshot without a record checksum for " + playerId + "; it will be upgraded on the next checkpoint.");
                    return snapshot;
                }
                catch (Exception ex) { Plugin.Log.LogError("Could not read snapshot record " + Path.GetFileName(path) + " for " + playerId + ": " + ex.GetType().Name + ": " + ex.Message); }
            }
            return null;
        }

        /// <summary>
        /// Scans every *.json in the players directory, skipping names that contain ".bak" and
        /// briefly locking each id. Names are matched case-sensitively, and a second match with a
        /// different PlayerId ends the scan with null.
        /// </summary>
        private InventorySnapshot FindUniqueByCharacterName(string characterName)
        {
            InventorySnapshot found = null;
            foreach (string path in Directory.GetFiles(_players, "*.json"))
            {
                string id = Path.GetFileNameWithoutExtension(path); if (string.IsNullOrWhiteSpace(id) || id.IndexOf(".bak", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                InventorySnapshot snapshot; using (AcquirePlayerLock(id)) snapshot = LoadUnsafe(id);
                if (snapshot == null || !string.Equals(snapshot.CharacterName, characterName, StringComparison.Ordinal)) continue;
                if (found != null && !string.Equals(found.PlayerId, snapshot.PlayerId, StringComparison.Ordinal)) { Plugin.Log.LogWarning("Shared snapshot lookup by character name is ambiguous for " + characterName + "; refusing the fallback lookup."); return null; }
                found = snapshot;
            }
            return found;
        }

        /// <summary>
        /// Yields 1 + _backupCount paths, with the main file first; for a count of 3 that is main,
        /// bak1, bak2, bak3.
        /// </summary>
        private IEnumerable<string> GetCandidatePaths(string playerId)
        {
            yield return GetPlayerPath(playerId);
            for (int index = 1; index <= _backupCount; index++) yield return GetBackupPath(playerId, index);
        }

        private string GetPlayerPath(string playerId) { return Path.Combine(_players, SafePathPart(playerId) + ".json"); }
        private string GetBackupPath(string playerId, int index) { return Path.Combine(_players, SafePathPart(playerId) + ".bak" + index + ".json"); }
        private string GetLockPath(string playerId) { return Path.Combine(_players, SafePathPart(playerId) + ".lock"); }
        /// <summary>
        /// For example, "a/../b" becomes "a/_/b" after the ".." step and then "a___b". Null or
        /// blank ids all map to "unknown".
        /// </summary>
        private static string SafePathPart(string value) { return string.IsNullOrWhiteSpace(value) ? "unknown" : value.Replace("..", "_").Replace("/", "_").Replace("\\", "_"); }
        private FileStream AcquirePlayerLock(string playerId) { return AcquireLock(GetLockPath(playerId)); }
        /// <summary>
        /// Opens the lock file with FileShare.None and retries every 25 ms until the deadline;
        /// after that the exception filter fails and the IOException propagates. The lock file
        /// itself is left on disk.
        /// </summary>
        private FileStream AcquireLock(string path)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(_lockTimeoutSeconds);
            while (true)
            {
                try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                catch (IOException) when (DateTime.UtcNow < deadline) { System.Threading.Thread.Sleep(25); }
            }
        }
        /// <summary>
        /// Null becomes an empty string; longer values are cut to maxLength.
        /// </summary>
        private static string Limit(string value, int maxLength) { return string.IsNullOrEmpty(value) || value.Length <= maxLength ? (value ?? string.Empty) : value.Substring(0, maxLength); }
        /// <summary>
        /// Writes one byte with write-through and a flush to disk, deletes the probe in finally,
        /// and wraps any failure as UnauthorizedAccessException with the original exception as the
        /// cause.
        /// </summary>
        private static void VerifyWritable(string directory)
        {
            string probe = Path.Combine(directory, ".zenvovik-write-probe-" + Guid.NewGuid().ToString("N"));
            try { using (FileStream stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.WriteThrough)) { stream.WriteByte(1); stream.Flush(true); } }
            catch (Exception ex) { throw new UnauthorizedAccessException("NorreRel cannot write to authority directory '" + directory + "'. Check Linux owner, group, and directory permissions.", ex); }
            finally { TryDelete(probe); }
        }
        /// <summary>
        /// Standalone records must carry this server's ServerId, so a newly generated identity
        /// makes earlier snapshots unusable. Shared records must match the configured ClusterId
        /// instead. In both modes PlayerId must match exactly and the content must validate. A
        /// missing checksum is accepted, but a present one must equal the recomputed value.
        /// </summary>
        private bool IsUsable(InventorySnapshot snapshot, string playerId)
        {
            if (snapshot == null || snapshot.SchemaVersion != 1 || (!_shared && !string.Equals(snapshot.ServerId, ServerId, StringComparison.Ordinal)) || (_shared && !string.Equals(snapshot.ClusterId, _clusterId, StringComparison.Ordinal)) || !string.Equals(snapshot.PlayerId, playerId, StringComparison.Ordinal) || !SnapshotCanonicalizer.IsContentValid(snapshot)) return false;
            return string.IsNullOrWhiteSpace(snapshot.RecordChecksum) || string.Equals(snapshot.RecordChecksum, SnapshotCanonicalizer.ComputeRecordChecksum(snapshot), StringComparison.Ordinal);
        }

        private void RotateBackups(string playerId)
        {
            // Each slot from _backupCount down to 2 takes the one below it, so every candidate
            // path read by LoadUnsafe is filled in turn and slot 1 is left free.
            for (int index = _backupCount; index >= 2; index--) MoveIfExists(GetBackupPath(playerId, index - 1), GetBackupPath(playerId, index));
        }

        /// <summary>
        /// The old main file is copied to slot 1 before it is deleted, which keeps a backup when
        /// File.Replace cannot be used.
        /// </summary>
        private void ReplaceWithMove(string temp, string path, string playerId)
        {
            if (File.Exists(path)) File.Copy(path, GetBackupPath(playerId, 1), true);
            File.Delete(path);
            File.Move(temp, path);
        }

        private static void MoveIfExists(string source, string destination)
        {
            if (!File.Exists(source)) return;
            // The destination is deleted first because File.Move(string, string) throws when the
            // destination exists.
            TryDelete(destination);
            File.Move(source, destination);
        }

        private static void TryDelete(string path)
        {
            // Every exception is swallowed, so cleanup never hides the error being handled.
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        /// <summary>
        /// Returns the stored identity when it can be read and has a ServerId. A cluster or node
        /// mismatch in shared mode is rethrown and stops construction. Any other read failure, or a
        /// blank ServerId, leads to a new identity.
        /// </summary>
        private ServerIdentity LoadOrCreateIdentity()
        {
            try
            {
                if (File.Exists(_identityPath))
                {
                    ServerIdentity existing = Read<ServerIdentity>(_identityPath);
                    if (existing != null && !string.IsNullOrWhiteSpace(existing.ServerId))
                    {
                        if (_shared && (!string.Equals(existing.ClusterId, _clusterId, StringComparison.Ordinal) || !string.Equals(existing.NodeId, _nodeId, StringComparison.Ordinal))) throw new InvalidOperationException("Shared node identity does not match the configured cluster or node.");
                        return existing;
                    }
                }
            }
            catch (InvalidOperationException) { throw; }
            catch (Exception ex) { Plugin.Log.LogWarning("Server identity could not be read; creating a new one: " + ex.Message); }

            // "N" formatting gives 32 hex digits without hyphens.
            ServerIdentity identity = new ServerIdentity { SchemaVersion = 1, ServerId = Guid.NewGuid().ToString("N"), CreatedUtc = DateTime.UtcNow.ToString("O"), ClusterId = ClusterId, NodeId = NodeId };
            WriteDurable(_identityPath + ".tmp", identity);
            // The old file is removed first because File.Move will not overwrite an existing file.
            TryDelete(_identityPath);
            File.Move(_identityPath + ".tmp", _identityPath);
            return identity;
        }

        private static T Read<T>(string path)
        {
            // The stream is disposed before the value is returned; any parse failure reaches the
            // caller as an exception.
            using (FileStream stream = File.OpenRead(path)) { return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream); }
        }

        private static void WriteDurable<T>(string path, T value)
        {
            // FileMode.Create truncates any stale temp file, and WriteThrough together with
            // Flush(true) pushes the bytes to disk before the caller renames the file.
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                stream.Flush(true);
            }
        }
    }
}
