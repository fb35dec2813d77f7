/*
 * Collects a snapshot of the machine, user and runtime for the call-home report. Collect combines
 * machine-config values, the token subject, a CPU id from Security.Crypto.cpuID, a hardware hash
 * from GetUniqueId, environment and OS details, active IPv4 addresses and the installed .NET
 * runtime folders. The WMI and folder helpers swallow their own errors. An exception anywhere else
 * in Collect, including in address lookup or token parsing, replaces the whole result with an
 * all-default StartupMachineInfo.
 */
using Microsoft.Extensions.Logging;
using PelsaRo.Desktop;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace PelsaRo.Utilities
{
    /// <summary>
    /// Init-only values, with empty-string and empty-array defaults, so a default instance still
    /// serializes cleanly. System.Text.Json keeps property names as written, so cpuId stays
    /// lower-case in the JSON.
    /// </summary>
    public sealed class StartupMachineInfo
    {
        public string MachineGuid { get; init; } = "";
        public string cpuId { get; init; } = "";
        public string UUID { get; init; } = "";
        public string MachineName { get; init; } = "";
        public string UserName { get; init; } = "";

        public string? OptBPUID { get; init; }
        public string? AppVersion { get; init; }
        public string? UpdaterVersion { get; init; }
        public string OsDescription { get; init; } = "";
        public string OsArchitecture { get; init; } = "";
        public string ProcessArchitecture { get; init; } = "";
        public string[] LocalIPv4Addresses { get; init; } = Array.Empty<string>();
        public string DotNetVersions { get; init; } = "";
        public string? UserDomain { get; init; }
        public string? WindowsIdentityName { get; init; }
    }

    public static class MachineInfoCollector
    {
        public static StartupMachineInfo Collect()
        {
            try
            {
                // WindowsIdentity is Windows-only. On another OS this throws, and the empty
                // fallback is returned.
                using var windowsIdentity = WindowsIdentity.GetCurrent();
                var machineConfig = MachineLocalConfigStore.GetOrCreate();

                // The initializer runs its calls in order. If one throws, the values already
                // gathered are discarded.
                return new StartupMachineInfo
                {
                    MachineGuid = machineConfig.MachineGuid,
                    OptBPUID = IdentityTokenHelper.GetSubject(),
                    AppVersion = machineConfig.AppVersion,
                    UpdaterVersion = machineConfig.UpdaterVersion,
                    cpuId = Security.Crypto.cpuID(),
                    UUID = GetUniqueId(),
                    MachineName = Environment.MachineName,
                    UserName = Environment.UserName,
                    UserDomain = Environment.UserDomainName,
                    WindowsIdentityName = windowsIdentity?.Name,
                    OsDescription = RuntimeInformation.OSDescription,
                    OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
                    ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
                    LocalIPv4Addresses = GetLocalIPv4Addresses(),
                    DotNetVersions = GetDotNetVersions()
                };
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.Error, $"Failed to collect machine info. {ex.Message}");
                return new StartupMachineInfo();
            }
        }

        /// <summary>
        /// Keeps interfaces that are up and not loopback, takes only IPv4 unicast addresses, and
        /// removes duplicates. Two adapters reporting the same address give a single entry.
        /// </summary>
        private static string[] GetLocalIPv4Addresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni =>
                    ni.OperationalStatus == OperationalStatus.Up &&
                    ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
                .Where(ua => ua.Address.AddressFamily == AddressFamily.InterNetwork)
                .Select(ua => ua.Address.ToString())
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Takes runtime folder names from both Program Files roots. The case-insensitive set
        /// merges a version found in both, and the result is sorted as text. For example, 6.0.25
        /// and 8.0.1 become "6.0.25|8.0.1".
        /// </summary>
        private static string GetDotNetVersions()
        {
            var versions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            TryAddDotNetCoreVersions(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared", "Microsoft.NETCore.App"),
                versions);

            TryAddDotNetCoreVersions(
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "dotnet", "shared", "Microsoft.NETCore.App"),
                versions);

            return string.Join("|", versions.OrderBy(x => x));
        }

        /// <summary>
        /// Errors are ignored so that one unreadable root does not stop the other. Every subfolder
        /// name is added, whether it looks like a version or not.
        /// </summary>
        private static void TryAddDotNetCoreVersions(string path, ISet<string> versions)
        {
            try
            {
                if (!Directory.Exists(path)) return;

                foreach (var dir in Directory.GetDirectories(path))
                {
                    versions.Add(Path.GetFileName(dir));
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Joins four WMI values with dots and hashes the result. A missing or placeholder value
        /// contributes an empty string, and the dots keep each value in a fixed position.
        /// </summary>
        public static string GetUniqueId()
        {
            string combinedString =
                GetWmiValue("Win32_BIOS", "SerialNumber") + "." +
                GetWmiValue("Win32_BaseBoard", "SerialNumber") + "." +
                GetWmiValue("Win32_Processor", "ProcessorId") + "." +
                GetWmiValue("Win32_ComputerSystemProduct", "UUID");

            return ComputeSha256Hash(combinedString);
        }

        /// <summary>
        /// Builds a WQL query and returns the first trimmed value that is neither empty nor a
        /// placeholder, checking every instance. Any failure, such as WMI being unavailable, yields
        /// an empty string.
        /// </summary>
        private static string GetWmiValue(string className, string propertyName)
        {
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT " + propertyName + " FROM " + className);
                using var instances = searcher.Get();
                foreach (var obj in instances)
                {
                    // Each enumerated instance is disposed before the next one is read.
                    using var instance = obj;
                    string? val = instance[propertyName]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(val) && !IsGenericValue(val))
                        return val;
                }
            }
            catch
            {
                // ignore
            }

            return string.Empty;
        }

        /// <summary>
        /// Matches the whole value against a fixed placeholder list, ignoring case. "none" matches,
        /// but "None1" does not.
        /// </summary>
        private static bool IsGenericValue(string val)
        {
            string[] genericValues = { "None", "Default string", "To be filled by O.E.M.", "00000000" };
            return Array.Exists(genericValues, g => val.Equals(g, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and writes each of the 32 digest bytes as two lower-case hex
        /// digits, giving 64 characters.
        /// </summary>
        private static string ComputeSha256Hash(string rawData)
        {
            using (System.Security.Cryptography.SHA256 sha256Hash = System.Security.Cryptography.SHA256.Create())
            {
                byte[] bytes = sha256Hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(rawData));
                var builder = new System.Text.StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                    builder.Append(bytes[i].ToString("x2"));
                return builder.ToString();
            }
        }
    }
}
