/*
 * Immutable outcome of a license check: validity, a message, plan, date and status strings, a
 * device value, and flags for machine mismatch and network failure.
 */
namespace EthernetBridgeConnector.Licensing
{
    public sealed class LicenseValidationResult
    {
        public bool Valid { get; init; }
        public string Message { get; init; } = "";
        public string? PlanType { get; init; }
        public string? CreatedAt { get; init; }
        public string? ExpiresAt { get; init; }
        public string? CurrentStatus { get; init; }
        public bool MachineMismatch { get; init; }
        public string? Device { get; init; }
        public bool NetworkError { get; init; }
    }
}
