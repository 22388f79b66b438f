/*
 * Mutable saved license record: the key plus plan, expiry, last-validation time and machine ID,
 * all kept as strings.
 */
namespace EthernetBridgeConnector.Licensing
{
    public sealed class StoredLicense
    {
        public string Key { get; set; } = "";
        public string? PlanType { get; set; }
        public string? ExpiresAt { get; set; }
        public string? LastValidated { get; set; }
        public string? MachineId { get; set; }
    }
}
