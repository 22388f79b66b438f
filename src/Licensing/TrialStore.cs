/*
 * Tracks the single free trial as a start/end pair written with the same payload to a primary
 * trial file and a marker file. Reads prefer the primary file and fall back to the marker. A
 * record is accepted only when both timestamps parse and its stored machine value matches the
 * current fingerprint. EnsureStarted works offline, creating a three-day trial the first time.
 * EnsureStartedOnlineAsync asks the licensing service first and falls back to the offline path
 * when the service cannot be reached.
 */
using System;
using System.IO;

namespace EthernetBridgeConnector.Licensing;

public static class TrialStore
{
    public const int TrialDays = 3;

    public static StoredTrial? Load()
    {
        try
        {
            var fromUnlock = ReadTrialFile(LicensePaths.TrialFile);
            if (fromUnlock != null)
                return fromUnlock;
            return ReadTrialFile(LicensePaths.TrialMarkerFile);
        }
        catch
        {
            return null;
        }
    }

    private static StoredTrial? ReadTrialFile(string path)
    {
        if (!File.Exists(path))
            return null;
        DateTime? startUtc = null;
        DateTime? endUtc = null;
        var storedMachine = "";
        foreach (var line in File.ReadAllLines(path))
        {
            var idx = line.IndexOf('=');
            if (idx <= 0) continue;
            var key = line[..idx].Trim();
            var val = line[(idx + 1)..].Trim();
            switch (key)
            {
                case "started":
                    if (!DateTime.TryParse(
                            val,
                            null,
                            System.Globalization.DateTimeStyles.RoundtripKind,
                            out var started))
                        continue;
                    startUtc = started.ToUniversalTime();
                    break;
                case "ends":
                    if (!DateTime.TryParse(
                            val,
                            null,
                            System.Globalization.DateTimeStyles.RoundtripKind,
                            out var ends))
                        continue;
                    endUtc = ends.ToUniversalTime();
                    break;
                // Both names feed the same value and the last one read wins. Save writes
                // fingerprint after machine, so the full fingerprint is what gets compared.
                case "machine":
                case "fingerprint":
                    storedMachine = val;
                    break;
            }
        }

        if (startUtc == null || endUtc == null)
            return null;
        // The stored value may be either fingerprint form, but the returned trial always carries
        // the full one.
        var fp = DeviceFingerprint.Get();
        var fpShort = DeviceFingerprint.ShortId();
        if (!string.Equals(storedMachine, fp, StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(storedMachine, fpShort, StringComparison.OrdinalIgnoreCase))
            return null;

        return new StoredTrial
        {
            StartedUtc = startUtc.Value,
            EndsUtc = endUtc.Value,
            MachineId = fp
        };
    }

    /// <summary>Offline trial start. Prefer <see cref="EnsureStartedOnlineAsync"/> for enforced trial.</summary>
    public static StoredTrial EnsureStarted()
    {
        // A readable existing trial is returned as is, expired or not, rather than restarted.
        var existing = Load();
        if (existing != null)
            return existing;
        if (MarkerSaysUsedUp(out var usedUp))
            return usedUp!;
        // New trials run exactly TrialDays from now: one started at 10:00 UTC ends at 10:00 UTC
        // three days later.
        var now = DateTime.UtcNow;
        var trial = new StoredTrial
        {
            StartedUtc = now,
            EndsUtc = now.AddDays(TrialDays),
            MachineId = DeviceFingerprint.Get()
        };
        Save(trial);
        return trial;
    }

    /// <summary>
    /// Uses the licensing server as source of truth, so reinstalling or copying files
    /// still gets the same single 3-day trial for this machine.
    /// </summary>
    public static async System.Threading.Tasks.Task<StoredTrial> EnsureStartedOnlineAsync(
        System.Threading.CancellationToken ct = default)
    {
        // With an ended marker trial, the server is only used to refresh the dates. Unless it is
        // reachable and refuses, the local ended trial is returned unchanged, even when the server
        // would allow a trial.
        if (MarkerSaysUsedUp(out var used) && used != null && !used.IsActive)
        {
            var verify = await LicenseService.RegisterTrialAsync(ct).ConfigureAwait(false);
            if (!verify.NetworkError && !verify.Allowed)
            {
                var merged = new StoredTrial
                {
                    StartedUtc = verify.StartsUtc ?? used.StartedUtc,
                    EndsUtc = verify.EndsUtc ?? used.EndsUtc,
                    MachineId = DeviceFingerprint.Get()
                };
                Save(merged);
                return merged;
            }

            return used;
        }

        var reg = await LicenseService.RegisterTrialAsync(ct).ConfigureAwait(false);

        // An unreachable server falls back to the offline path, which may start a trial locally.
        if (reg.NetworkError)
            return EnsureStarted();

        if (!reg.Allowed)
        {
            // A refusal without dates is recorded as a trial that began TrialDays ago and ended a
            // minute ago, so it is stored as already over.
            var blocked = new StoredTrial
            {
                StartedUtc = reg.StartsUtc ?? DateTime.UtcNow.AddDays(-TrialDays),
                EndsUtc = reg.EndsUtc ?? DateTime.UtcNow.AddMinutes(-1),
                MachineId = DeviceFingerprint.Get()
            };
            Save(blocked);
            return blocked;
        }

        var trial = new StoredTrial
        {
            StartedUtc = reg.StartsUtc ?? DateTime.UtcNow,
            EndsUtc = reg.EndsUtc ?? DateTime.UtcNow.AddDays(TrialDays),
            MachineId = DeviceFingerprint.Get()
        };
        Save(trial);
        return trial;
    }

    /// <summary>
    /// Returns true only for a readable, machine-bound marker that has ended. An active marker is
    /// still handed back through trial while returning false, and any error yields false.
    /// </summary>
    private static bool MarkerSaysUsedUp(out StoredTrial? trial)
    {
        trial = null;
        try
        {
            if (!File.Exists(LicensePaths.TrialMarkerFile))
                return false;
            trial = ReadTrialFile(LicensePaths.TrialMarkerFile);
            return trial != null && !trial.IsActive;
        }
        catch
        {
            return false;
        }
    }

    public static void Save(StoredTrial trial)
    {
        // Times use the round-trip "o" format, which ReadTrialFile parses back with RoundtripKind.
        // The machine field holds the trial's id, and fingerprint holds the current full
        // fingerprint.
        var payload =
            $"started={trial.StartedUtc:o}\nends={trial.EndsUtc:o}\nmachine={trial.MachineId}\nfingerprint={DeviceFingerprint.Get()}\n";
        try
        {
            Directory.CreateDirectory(LicensePaths.Dir);
            File.WriteAllText(LicensePaths.TrialFile, payload);
        }
        catch
        {
            // best effort
        }

        // The marker write is attempted separately, so a failed primary write does not prevent it,
        // and the reverse also holds. On Windows the marker is also hidden, and a failure to hide
        // it is ignored.
        try
        {
            var markerDir = Path.GetDirectoryName(LicensePaths.TrialMarkerFile);
            if (!string.IsNullOrEmpty(markerDir))
                Directory.CreateDirectory(markerDir);
            File.WriteAllText(LicensePaths.TrialMarkerFile, payload);
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    File.SetAttributes(LicensePaths.TrialMarkerFile, FileAttributes.Hidden);
                }
                catch
                {
                    // best effort
                }
            }
        }
        catch
        {
            // best effort
        }
    }
}
