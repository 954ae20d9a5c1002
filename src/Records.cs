using System.Collections.Generic;

namespace NorreRel
{
    // The records that SnapshotStore keeps as JSON, and that the client component sends to the server.
    public sealed class InventorySnapshot
    {
        public int SchemaVersion { get; set; }
        public string ServerId { get; set; }
        public string ClusterId { get; set; }
        public string NodeId { get; set; }
        public string PlayerId { get; set; }
        public string CharacterName { get; set; }
        public long Revision { get; set; }
        public string CapturedUtc { get; set; }
        public string ContentHash { get; set; }
        public string RecordChecksum { get; set; }
        public List<SnapshotItem> Items { get; set; } = new List<SnapshotItem>();
    }

    public sealed class SnapshotItem
    {
        public string Name { get; set; }
        public int Stack { get; set; }
        public int Quality { get; set; }
        public int Variant { get; set; }
        public int DurabilityBits { get; set; }
        public string CustomDataHash { get; set; }
    }

    public sealed class IntegrityIncident
    {
        public int SchemaVersion { get; set; }
        public string IncidentId { get; set; }
        public string PlayerId { get; set; }
        public string CharacterName { get; set; }
        public string ReasonCode { get; set; }
        public string ObservedHash { get; set; }
        public string Evidence { get; set; }
        public string Status { get; set; }
        public string CreatedUtc { get; set; }
    }

    public sealed class ServerIdentity
    {
        public int SchemaVersion { get; set; }
        public string ServerId { get; set; }
        public string CreatedUtc { get; set; }
        public string ClusterId { get; set; }
        public string NodeId { get; set; }
    }
}
