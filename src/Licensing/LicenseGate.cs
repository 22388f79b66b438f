/*
 * Decides whether the app runs under a subscription, a free trial, or neither, and builds the
 * status text for that decision. Both evaluation paths load the stored license and discard it when
 * its machine id matches neither fingerprint form. EvaluateLocal then relies on the cached expiry
 * alone, while EvaluateAsync revalidates the key with the licensing service and rewrites the store
 * through PersistValid. Every outcome that is not a subscription goes through TrialOrBlocked,
 * which starts a trial on first use as a side effect.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EthernetBridgeConnector.Licensing;

public enum AccessKind
{
    Subscription,
    Trial,
    None
}

public sealed class AccessState
{
    public AccessKind Kind { get; init; }
    public string? Notice { get; init; }
    public StoredTrial? Trial { get; init; }
    public StoredLicense? License { get; init; }

    public string StatusLine
    {
        get
        {
            // Days left are rounded up and never shown below one, so 1.2 days remaining shows 2
            // and 0.1 shows 1.
            return Kind switch
            {
                AccessKind.Subscription => FormatSubscription(),
                AccessKind.Trial when Trial is not null =>
                    $"Free trial · {Math.Max(1, (int)Math.Ceiling(Trial.Remaining.TotalDays))} day(s) left",
                AccessKind.Trial => "Free trial active",
                _ => "Trial ended · subscription required"
            };
        }
    }

    private string FormatSubscription()
    {
        if (License is null)
            return "Subscribed";
        if (string.IsNullOrEmpty(License.ExpiresAt))
            return "Subscribed · " + (License.PlanType ?? "active");

        // ExpiresAt is shown exactly as stored from the server.
        return "Subscribed · " + (License.PlanType ?? "plan") + " · expires " + License.ExpiresAt;
    }
}

/// <summary>Subscription first; first-run 3-day free trial when no active subscription.</summary>
public static class LicenseGate
{
    public static AccessState EvaluateLocal()
    {
        var stored = LicenseStore.Load();
        if (stored is not null && !string.IsNullOrEmpty(stored.Key))
        {
            // The stored id may equal either fingerprint form, ignoring case, and PersistValid
            // writes the short form. On a mismatch the file is deleted before falling back, so
            // later evaluations no longer see that license.
            if (!string.Equals(stored.MachineId, DeviceFingerprint.ShortId(), StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(stored.MachineId, DeviceFingerprint.Get(), StringComparison.OrdinalIgnoreCase))
            {
                LicenseStore.Clear();
                return TrialOrBlocked(
                    "This license was activated on a different computer. Enter your key to activate here.");
            }

            if (LicenseStore.IsWithinCachedValidity(stored))
                return new AccessState { Kind = AccessKind.Subscription, License = stored };
        }

        return TrialOrBlocked(null);
    }

    public static async Task<AccessState> EvaluateAsync(CancellationToken ct = default)
    {
        var stored = LicenseStore.Load();
        if (stored is not null && !string.IsNullOrEmpty(stored.Key))
        {
            if (!string.Equals(stored.MachineId, DeviceFingerprint.ShortId(), StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(stored.MachineId, DeviceFingerprint.Get(), StringComparison.OrdinalIgnoreCase))
            {
                LicenseStore.Clear();
                return TrialOrBlocked(
                    "This license was activated on a different computer. Enter your key to activate here.");
            }

            var result = await LicenseService.ValidateAsync(stored.Key, ct).ConfigureAwait(false);
            if (result.Valid)
            {
                PersistValid(stored.Key, result);
                return new AccessState { Kind = AccessKind.Subscription, License = LicenseStore.Load() };
            }

            // A network failure keeps the subscription only while the cached expiry still holds.
            // Otherwise the user drops to trial or blocked, but the file is kept so a later online
            // check can restore access.
            if (result.NetworkError && LicenseStore.IsWithinCachedValidity(stored))
                return new AccessState
                {
                    Kind = AccessKind.Subscription,
                    License = stored,
                    Notice = "Offline · using cached subscription"
                };

            // Only a definite answer from the server deletes the stored key.
            if (!result.NetworkError)
                LicenseStore.Clear();

            return TrialOrBlocked(result.Message ?? "Your subscription is no longer valid.");
        }

        return TrialOrBlocked(null);
    }

    /// <summary>
    /// Calling this creates and saves a trial when none exists yet, so any evaluation that is not a
    /// subscription starts the trial clock. A null notice is replaced by the trial-ended message
    /// only in the blocked case.
    /// </summary>
    private static AccessState TrialOrBlocked(string? notice)
    {
        var trial = TrialStore.EnsureStarted();
        if (trial.IsActive)
            return new AccessState { Kind = AccessKind.Trial, Trial = trial, Notice = notice };

        return new AccessState
        {
            Kind = AccessKind.None,
            Trial = trial,
            Notice = notice ?? $"Your {TrialStore.TrialDays}-day free trial has ended. Activate a subscription to continue."
        };
    }

    /// <summary>
    /// Stamps the validation time as a round-trip UTC string and binds the license to the short
    /// fingerprint.
    /// </summary>
    public static void PersistValid(string key, LicenseValidationResult result)
    {
        var now = DateTime.UtcNow.ToString("o");
        LicenseStore.Save(new StoredLicense
        {
            Key = key,
            PlanType = result.PlanType,
            ExpiresAt = result.ExpiresAt,
            LastValidated = now,
            MachineId = DeviceFingerprint.ShortId()
        });
    }
}
