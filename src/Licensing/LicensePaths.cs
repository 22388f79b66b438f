using System;
using System.IO;

namespace EthernetBridgeConnector.Licensing
{
    public static class LicensePaths
    {
        /// <summary>
        /// Per-user roaming folder; every license path below is built on it.
        /// </summary>
        public static string Dir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EthernetBridgeConnector");

        public static string LicenseFile => Path.Combine(Dir, "license.txt");
        public static string TrialFile => Path.Combine(Dir, "trial.txt");

        /// <summary>
        /// Kept under local rather than roaming application data, apart from the trial file.
        /// </summary>
        public static string TrialMarkerFile =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "EthernetBridgeConnector",
                ".trial_fp");
    }
}
