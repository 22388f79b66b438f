using System;
using System.IO;

namespace EthernetBridgeConnector.Licensing
{
    public static class LicensePaths
    {
        /// <summary>
        /// Per-user roaming folder; every license path below is built on it. DoNotVerify keeps the
        /// path when the folder does not exist yet (the stores create it), instead of an empty one.
        /// </summary>
        public static string Dir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "EthernetBridgeConnector");

        public static string LicenseFile => Path.Combine(Dir, "license.txt");
        public static string TrialFile => Path.Combine(Dir, "trial.txt");

        /// <summary>
        /// Secondary trial copy (Public Documents on Windows) — unlimited trial resets fail if either copy is deleted.
        /// Elsewhere it is kept under local rather than roaming application data, apart from the trial file.
        /// </summary>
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
                            return Path.Combine(pub, "EthernetBridgeConnector", ".trial_fp");
                    }
                }
                catch
                {
                    // fall through
                }

                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                    "EthernetBridgeConnector",
                    ".trial_fp");
            }
        }
    }
}
