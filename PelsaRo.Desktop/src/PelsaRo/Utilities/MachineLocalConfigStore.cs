/*
 * Stores per-machine settings in machine-config.json under CommonApplicationData\PelsaRo\Config.
 * GetOrCreate reads the file, adds a GUID and the default updater URLs where they are blank,
 * refreshes the app and updater versions, and writes back only when something changed. With no
 * usable file it creates and saves a fresh config. Save merges into the existing JSON object, so
 * keys that MachineLocalConfig does not know are kept. The call-home and machine-info code read
 * MachineGuid from here as the machine's identifier.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelsaRo.Desktop;

namespace PelsaRo.Utilities
{
    /// <summary>
    /// Json.NET keeps these initializer values for keys missing from the file. An explicit null in
    /// the file replaces them, and GetOrCreate then fills the URLs and GUID back in.
    /// </summary>
    public sealed class MachineLocalConfig
    {
        public string MachineGuid { get; set; } = "";
        public string AppVersion { get; set; } = "";
        public string UpdaterVersion { get; set; } = "";
        public string UpdaterUpdateDetailsUrl { get; set; } = "https://downloads.vendor.example/dl/update-updater.json";
        public string UpdaterBaseDownloadUrl { get; set; } = "https://downloads.vendor.example/dl/";
    }

    public static class MachineLocalConfigStore
    {
        /// <summary>
        /// CommonApplicationData is shared by all users, so every account on the machine sees one
        /// GUID.
        /// </summary>
        private static readonly string BasePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "PelsaRo",
            "Config");

        private static readonly string ConfigPath = Path.Combine(BasePath, "machine-config.json");
        private const string ConfigFileName = "machine-config.json";

        public static MachineLocalConfig GetOrCreate()
        {
            MachineLocalConfig? current = null;
            try
            {
                Directory.CreateDirectory(BasePath);

                // TryRead returns null for a missing or blank file. A file that does not parse
                // throws here, leaving current null. Because Save is never reached on that path,
                // such a file is not rewritten, and the catch takes its fallback on every call.
                current = TryRead();
                var appVersion = NotificationIcon.GetAppVersion();
                var updaterVersion = NotificationIcon.GetSiblingAppVersion("PelsaRo-Updater.exe");

                if (current != null)
                {
                    var changed = false;

                    if (string.IsNullOrWhiteSpace(current.MachineGuid))
                    {
                        current.MachineGuid = Guid.NewGuid().ToString("D");
                        changed = true;
                    }

                    if (!string.Equals(current.AppVersion, appVersion, StringComparison.Ordinal))
                    {
                        current.AppVersion = appVersion;
                        changed = true;
                    }

                    if (!string.Equals(current.UpdaterVersion, updaterVersion, StringComparison.Ordinal))
                    {
                        current.UpdaterVersion = updaterVersion;
                        changed = true;
                    }

                    if (string.IsNullOrWhiteSpace(current.UpdaterUpdateDetailsUrl))
                    {
                        current.UpdaterUpdateDetailsUrl = "https://downloads.vendor.example/dl/update-updater.json";
                        changed = true;
                    }

                    if (string.IsNullOrWhiteSpace(current.UpdaterBaseDownloadUrl))
                    {
                        current.UpdaterBaseDownloadUrl = "https://downloads.vendor.example/dl/";
                        changed = true;
                    }

                    if (changed)
                    {
                        Save(current);
                    }

                    return current;
                }

                // Reached when there is no file, the file is blank, or it holds the JSON literal
                // null.
                var created = new MachineLocalConfig
                {
                    MachineGuid = Guid.NewGuid().ToString("D"),
                    AppVersion = appVersion,
                    UpdaterVersion = updaterVersion,
                    UpdaterUpdateDetailsUrl = "https://downloads.vendor.example/dl/update-updater.json",
                    UpdaterBaseDownloadUrl = "https://downloads.vendor.example/dl/"
                };

                Save(created);
                return created;
            }
            catch (Exception ex)
            {
                Log.Write(LogLevel.Error, $"Failed to access machine config. {ex.Message}");

                // A config that was read keeps its MachineGuid when only the write-back failed.
                // Otherwise the fallback is never saved, so each such call returns a different
                // MachineGuid.
                return current ?? new MachineLocalConfig
                {
                    MachineGuid = Guid.NewGuid().ToString("D"),
                    AppVersion = NotificationIcon.GetAppVersion(),
                    UpdaterVersion = NotificationIcon.GetSiblingAppVersion("PelsaRo-Updater.exe"),
                    UpdaterUpdateDetailsUrl = "https://downloads.vendor.example/dl/update-updater.json",
                    UpdaterBaseDownloadUrl = "https://downloads.vendor.example/dl/"
                };
            }
        }

        /// <summary>
        /// DeserializeObject returns null for a file containing only null, which GetOrCreate treats
        /// the same as a missing file.
        /// </summary>
        private static MachineLocalConfig? TryRead()
        {
            if (!File.Exists(ConfigPath)) return null;

            var json = File.ReadAllText(ConfigPath);
            if (string.IsNullOrWhiteSpace(json)) return null;

            return JsonConvert.DeserializeObject<MachineLocalConfig>(json);
        }

        /// <summary>
        /// Rereads the file so that properties written by other code survive. Blank or unparsable
        /// content starts from an empty object, and only the five known keys are overwritten.
        /// </summary>
        private static void Save(MachineLocalConfig config)
        {
            JObject root;

            if (File.Exists(ConfigPath))
            {
                var existingJson = File.ReadAllText(ConfigPath);
                if (!string.IsNullOrWhiteSpace(existingJson))
                {
                    try
                    {
                        root = JObject.Parse(existingJson);
                    }
                    catch (JsonException)
                    {
                        root = new JObject();
                    }
                }
                else
                {
                    root = new JObject();
                }
            }
            else
            {
                root = new JObject();
            }

            root["MachineGuid"] = config.MachineGuid;
            root["AppVersion"] = config.AppVersion;
            root["UpdaterVersion"] = config.UpdaterVersion;
            root["UpdaterUpdateDetailsUrl"] = config.UpdaterUpdateDetailsUrl;
            root["UpdaterBaseDownloadUrl"] = config.UpdaterBaseDownloadUrl;

            // The whole file is replaced with indented JSON.
            File.WriteAllText(ConfigPath, root.ToString(Formatting.Indented));
        }
    }
}
