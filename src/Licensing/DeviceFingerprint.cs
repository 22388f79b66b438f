/*
 * Builds a per-machine identifier by joining machine name, OS description, architecture, processor
 * count, a platform machine ID, the first usable MAC address and a system-drive descriptor with
 * '|' separators. The joined string is hashed as UTF-8 with SHA-256, and the first 32 hex
 * characters are kept in lower case. Each of the three private probes catches its own failures and
 * returns a fixed placeholder string, so a failed probe changes the fingerprint instead of
 * stopping it. The first result is cached in a static field for the life of the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace EthernetBridgeConnector.Licensing
{
    public static class DeviceFingerprint
    {
        /// <summary>
        /// Set by the first Get call. No lock guards it, so concurrent first calls may each compute
        /// and assign it.
        /// </summary>
        private static string? _cached;

        public static string Get()
        {
            if (_cached != null) return _cached;

            var sb = new StringBuilder();
            sb.Append(Environment.MachineName).Append('|');
            sb.Append(RuntimeInformation.OSDescription).Append('|');
            sb.Append(RuntimeInformation.OSArchitecture).Append('|');
            sb.Append(Environment.ProcessorCount).Append('|');
            sb.Append(GetPlatformMachineId()).Append('|');
            sb.Append(GetPrimaryMac()).Append('|');
            sb.Append(GetSystemDriveId());

            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
            // Thirty-two hex characters are the first 16 of the 32 hash bytes. ToHexString returns
            // upper case, hence the lowering.
            _cached = Convert.ToHexString(bytes)[..32].ToLowerInvariant();
            return _cached;
        }

        /// <summary>
        /// The first 16 characters of the fingerprint, that is, the first 8 hash bytes.
        /// </summary>
        public static string ShortId() => Get()[..16];

        /// <summary>
        /// Uses the registry MachineGuid on Windows and IOPlatformUUID from ioreg on macOS. Other
        /// platforms get "plat-unknown".
        /// </summary>
        private static string GetPlatformMachineId()
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "reg",
                        Arguments = @"query HKLM\SOFTWARE\Microsoft\Cryptography /v MachineGuid",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using var proc = Process.Start(psi);
                    if (proc == null) return "win-no-reg";
                    var output = proc.StandardOutput.ReadToEnd();
                    // Output has already been read to the end, so the wait only lets the process
                    // finish, and its result is not checked.
                    proc.WaitForExit(2000);
                    foreach (var raw in output.Split('\n'))
                    {
                        if (raw.Contains("MachineGuid", StringComparison.OrdinalIgnoreCase))
                        {
                            // A line such as "MachineGuid  REG_SZ  value" splits into name, type
                            // and value. Requiring three tokens makes the last one the value.
                            var parts = raw.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length >= 3) return parts[^1].Trim();
                        }
                    }
                    return "win-no-guid";
                }

                if (OperatingSystem.IsMacOS())
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "/usr/sbin/ioreg",
                        Arguments = "-rd1 -c IOPlatformExpertDevice",
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    using var proc = Process.Start(psi);
                    if (proc == null) return "mac-no-ioreg";
                    var output = proc.StandardOutput.ReadToEnd();
                    proc.WaitForExit(2000);
                    // ioreg prints "IOPlatformUUID" = "value", so the first quote after the key
                    // opens the value, and the next quote closes it.
                    var keyIdx = output.IndexOf("\"IOPlatformUUID\"", StringComparison.Ordinal);
                    if (keyIdx < 0) return "mac-no-uuid";
                    var startQuote = output.IndexOf('"', keyIdx + "\"IOPlatformUUID\"".Length);
                    var endQuote = startQuote >= 0 ? output.IndexOf('"', startQuote + 1) : -1;
                    if (startQuote < 0 || endQuote < 0) return "mac-bad-uuid";
                    return output.Substring(startQuote + 1, endQuote - startQuote - 1);
                }
            }
            catch
            {
            }

            // Reached on platforms other than Windows and macOS, and after any exception in either
            // branch.
            return "plat-unknown";
        }

        private static string GetPrimaryMac()
        {
            try
            {
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Down, loopback and tunnel interfaces are skipped. The first interface in
                    // enumeration order that passes decides the result.
                    if (ni.OperationalStatus != OperationalStatus.Up) continue;
                    if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    var mac = ni.GetPhysicalAddress()?.ToString();
                    // An all-zero address is treated as absent, like an empty one.
                    if (!string.IsNullOrWhiteSpace(mac) && mac != "000000000000")
                        return mac;
                }
            }
            catch
            {
            }

            return "no-mac";
        }

        private static string GetSystemDriveId()
        {
            try
            {
                // If the system folder yields no root, the application base directory's root is
                // used, then "/".
                var root = Path.GetPathRoot(
                    Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? Path.GetPathRoot(AppContext.BaseDirectory) ?? "/";
                var info = new DriveInfo(root);
                // Formatted as Name:DriveFormat:TotalSize, so reformatting or resizing that drive
                // changes the fingerprint.
                return $"{info.Name}:{info.DriveFormat}:{info.TotalSize}";
            }
            catch
            {
                return "no-drive";
            }
        }
    }
}
