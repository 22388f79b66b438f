using System;
using System.IO;

namespace EthernetBridgeConnector.Licensing;

public static class LicensePaths
{
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "EthernetBridgeConnector");

    public static string LicenseFile => Path.Combine(Dir, "license.dat");
    public static string TrialFile => Path.Combine(Dir, "trial.dat");

    /// <summary>Secondary trial copy (Public Documents on Windows) — unlimited trial resets fail if either copy is deleted.</summary>
    public static string TrialMarkerFile
    {
        get
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    var pub = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
                    if (!string.IsNullOrWhiteSpace(pub))
                        return Path.Combine(pub, "EthernetBridgeConnector", ".trial-marker");
                }
            }
            catch
            {
                // fall through
            }

            return Path.Combine(Dir, ".trial-marker");
        }
    }
}
