/*
 * Keeps a per-machine JSON settings file under the common application data folder. GetOrCreate
 * reads it through TryRead, fills any blank setting with a default, and writes it back only when
 * something was filled. When no file exists, it builds and writes a fresh record instead. Save
 * merges the known settings into whatever JSON object is already on disk, so keys it does not know
 * are kept. GetConfiguredMaxLoggingLevel reads the same file separately and returns a fallback
 * instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;

internal static class MachineLocalConfigStore
{
    /// <summary>
    /// The folder is shared by all users of the machine. GetOrCreate creates it before any read or
    /// write.
    /// </summary>
    private static readonly string BasePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelsaRo", "Config");
    private static readonly string ConfigPath = Path.Combine(BasePath, ConfigFileName);
    private const string ConfigFileName = "machine-config.json";
    private const string DefaultAppUpdateDetailsUrl = "https://www.pelsaro.com/dl/update-app.json";
    private const string DefaultUpdaterUpdateDetailsUrl = "https://www.pelsaro.com/dl/update-updater.json";
    private const string DefaultUpdaterBaseDownloadUrl = "https://www.pelsaro.com/dl/";
    private const string DefaultServerApiUrl = "https://api.pelsaro.com";

    /// <summary>
    /// The directory is created first so that Save can write. UpdaterVersion is never defaulted and
    /// keeps whatever was read. Errors from reading or parsing the file are not caught here.
    /// </summary>
    public static MachineLocalConfig GetOrCreate(string fallbackAppVersion)
    {
        Directory.CreateDirectory(BasePath);

        var existing = TryRead();
        if (existing is not null)
        {
            var requiresSave = false;
            if (string.IsNullOrWhiteSpace(existing.MachineGuid))
            {
                // Format "D" gives 36 characters: 32 hex digits in hyphen-separated groups.
                existing.MachineGuid = Guid.NewGuid().ToString("D");
                requiresSave = true;
            }

            if (string.IsNullOrWhiteSpace(existing.AppVersion))
            {
                existing.AppVersion = fallbackAppVersion;
                requiresSave = true;
            }

            if (string.IsNullOrWhiteSpace(existing.AppUpdateDetailsUrl))
            {
                existing.AppUpdateDetailsUrl = DefaultAppUpdateDetailsUrl;
                requiresSave = true;
            }

            if (string.IsNullOrWhiteSpace(existing.UpdaterUpdateDetailsUrl))
            {
                existing.UpdaterUpdateDetailsUrl = DefaultUpdaterUpdateDetailsUrl;
                requiresSave = true;
            }

            if (string.IsNullOrWhiteSpace(existing.UpdaterBaseDownloadUrl))
            {
                existing.UpdaterBaseDownloadUrl = DefaultUpdaterBaseDownloadUrl;
                requiresSave = true;
            }

            if (string.IsNullOrWhiteSpace(existing.ServerApiUrl))
            {
                existing.ServerApiUrl = DefaultServerApiUrl;
                requiresSave = true;
            }

            if (string.IsNullOrWhiteSpace(existing.MaxLoggingLevel))
            {
                existing.MaxLoggingLevel = LogLevel.Information.ToString();
                requiresSave = true;
            }

            // Skipping the write when nothing changed leaves an already complete file untouched.
            if (requiresSave)
            {
                Save(existing);
            }

            return existing;
        }

        var created = new MachineLocalConfig
        {
            MachineGuid = Guid.NewGuid().ToString("D"),
            AppVersion = fallbackAppVersion,
            AppUpdateDetailsUrl = DefaultAppUpdateDetailsUrl,
            UpdaterUpdateDetailsUrl = DefaultUpdaterUpdateDetailsUrl,
            UpdaterBaseDownloadUrl = DefaultUpdaterBaseDownloadUrl,
            ServerApiUrl = DefaultServerApiUrl,
            MaxLoggingLevel = LogLevel.Information.ToString()
        };
        Save(created);
        return created;
    }

    /// <summary>
    /// For example, "warning" and "Warning" both give LogLevel.Warning. A missing or unreadable
    /// file, an unparsable value or a blank value all return the fallback.
    /// </summary>
    public static LogLevel GetConfiguredMaxLoggingLevel(LogLevel fallback = LogLevel.Information)
    {
        try
        {
            var config = TryRead();
            if (config?.MaxLoggingLevel is null || string.IsNullOrWhiteSpace(config.MaxLoggingLevel))
            {
                return fallback;
            }

            if (Enum.TryParse<LogLevel>(config.MaxLoggingLevel, ignoreCase: true, out var level))
            {
                return level;
            }
        }
        catch
        {
            // Keep fallback on failures.
        }

        return fallback;
    }

    private static MachineLocalConfig? TryRead()
    {
        if (!File.Exists(ConfigPath))
        {
            return null;
        }

        var json = File.ReadAllText(ConfigPath);
        // Property names match case-sensitively by default, and Save writes these same names, so
        // keys round-trip. Keys absent from the file keep the empty-string defaults. A JSON
        // literal null yields null, which GetOrCreate treats like a missing file.
        return JsonSerializer.Deserialize<MachineLocalConfig>(json);
    }

    private static void Save(MachineLocalConfig config)
    {
        // Starting from the on-disk object rather than a new one keeps any extra keys. Only the
        // eight keys below are overwritten.
        var root = LoadExistingConfigObject();
        root["MachineGuid"] = config.MachineGuid;
        root["AppVersion"] = config.AppVersion;
        root["UpdaterVersion"] = config.UpdaterVersion;
        root["AppUpdateDetailsUrl"] = config.AppUpdateDetailsUrl;
        root["UpdaterUpdateDetailsUrl"] = config.UpdaterUpdateDetailsUrl;
        root["UpdaterBaseDownloadUrl"] = config.UpdaterBaseDownloadUrl;
        root["ServerApiUrl"] = config.ServerApiUrl;
        root["MaxLoggingLevel"] = config.MaxLoggingLevel;

        var json = JsonSerializer.Serialize(root, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        File.WriteAllText(ConfigPath, json);
    }

    /// <summary>
    /// Missing, blank, malformed or non-object content, such as a top-level array, all become an
    /// empty object. Save then writes the file from its own values alone.
    /// </summary>
    private static JsonObject LoadExistingConfigObject()
    {
        if (!File.Exists(ConfigPath))
        {
            return [];
        }

        var json = File.ReadAllText(ConfigPath);
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            return JsonNode.Parse(json) as JsonObject ?? [];
        }
        catch (JsonException)
        {
            return [];
        }
    }
}

/// <summary>
/// Every property starts as an empty string, so a key absent from the file reads as empty, which
/// GetOrCreate treats as unset.
/// </summary>
internal sealed class MachineLocalConfig
{
    public string MachineGuid { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public string UpdaterVersion { get; set; } = string.Empty;
    public string AppUpdateDetailsUrl { get; set; } = string.Empty;
    public string UpdaterUpdateDetailsUrl { get; set; } = string.Empty;
    public string UpdaterBaseDownloadUrl { get; set; } = string.Empty;
    public string ServerApiUrl { get; set; } = string.Empty;
    public string MaxLoggingLevel { get; set; } = string.Empty;
}
