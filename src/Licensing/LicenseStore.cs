/*
 * Persists the license as a plain key=value text file and reads it back, swallowing I/O errors so
 * that callers see either a loaded license or null.
 */
using System;
using System.IO;

namespace EthernetBridgeConnector.Licensing;

public static class LicenseStore
{
    public static StoredLicense? Load()
    {
        try
        {
            if (!File.Exists(LicensePaths.LicenseFile)) return null;
            var lines = File.ReadAllLines(LicensePaths.LicenseFile);
            var s = new StoredLicense();
            foreach (var line in lines)
            {
                // Splits at the first '=', so values may themselves contain '='. Lines without one
                // or with an empty name are skipped, as are unknown names.
                var idx = line.IndexOf('=');
                if (idx <= 0) continue;
                var key = line[..idx].Trim();
                var val = line[(idx + 1)..].Trim();
                switch (key)
                {
                    case "key": s.Key = val; break;
                    case "plan": s.PlanType = val; break;
                    case "expires": s.ExpiresAt = val; break;
                    case "validated": s.LastValidated = val; break;
                    case "machine": s.MachineId = val; break;
                }
            }

            // A file without a usable key counts as no license at all.
            return string.IsNullOrEmpty(s.Key) ? null : s;
        }
        catch
        {
            return null;
        }
    }

    public static void Save(StoredLicense lic)
    {
        try
        {
            Directory.CreateDirectory(LicensePaths.Dir);
            // Null properties are written as empty values, which Load reads back as empty strings.
            File.WriteAllText(
                LicensePaths.LicenseFile,
                $"key={lic.Key}\nplan={lic.PlanType}\nexpires={lic.ExpiresAt}\nvalidated={lic.LastValidated}\nmachine={lic.MachineId}\n");
        }
        catch
        {
            // best effort
        }
    }

    public static void Clear()
    {
        try
        {
            if (File.Exists(LicensePaths.LicenseFile))
                File.Delete(LicensePaths.LicenseFile);
        }
        catch
        {
            // best effort
        }
    }

    /// <summary>Cached validity: valid offline until ExpiresAt passes.</summary>
    public static bool IsWithinCachedValidity(StoredLicense lic)
    {
        // A license with no expiry stays valid offline indefinitely, and an unparseable expiry
        // counts as expired. The value is parsed with the current culture and compared with local
        // time.
        if (string.IsNullOrEmpty(lic.ExpiresAt))
            return true;

        return DateTime.TryParse(lic.ExpiresAt, out var exp) && exp > DateTime.Now;
    }
}
