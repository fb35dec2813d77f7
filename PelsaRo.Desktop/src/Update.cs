/*
 * Runs two update checks. IsUpdateAvailableAsync reads the installed version, and optionally a
 * feed URL, from HKLM\Software\PelsaRo. It downloads a JSON array of VersionInfo entries, picks
 * the highest, and keeps it in _version when it is newer. CheckAndInstallUpdaterUpdateAsync asks
 * the configured server API for this machine's target updater version and finds that version in
 * the updater feed named in machine-config. It then downloads the package to the temp folder and
 * opens it only if its SHA-256 matches the feed's. Both methods turn failures into log entries
 * rather than exceptions.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelsaRo.Utilities;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace PelsaRo.Desktop;

class Update
{
	/// <summary>
	/// Optional second log sink. WriteUpdaterLog always writes to Log and also writes here when
	/// this is set.
	/// </summary>
	public static ILogger? UpdaterLogger { get; set; }
	/// <summary>
	/// Set only when a newer version is found. A later call that finds none leaves the earlier
	/// value in place.
	/// </summary>
	private static VersionInfo? _version = null;
	/// <summary>
	/// The server's property names are lower-case, and they are matched case-insensitively when
	/// deserialized.
	/// </summary>
	private sealed class TargetVersionsResponse
	{
		public string machineGuid { get; set; }
		public string targetAppVersion { get; set; }
		public string targetUpdaterVersion { get; set; }
	}

	static void WriteUpdaterLog(LogLevel level, string message)
	{
		Log.Write(level, message);
		UpdaterLogger?.Log(level, message);
	}

	/// <summary>
	/// Checks if there is an update. if an update is available, the _version variable is set and true is returned.  Returns false if no update is available, or there was an error 
	/// </summary>
	/// <returns></returns>
	public static async Task<bool> IsUpdateAvailableAsync()
	{			
		try
		{
			// Used when the registry value is missing, blank or unreadable.
			string version = "4.0.0";
			try
			{
				string subKey = @"Software\PelsaRo";
				// OpenSubKey returns null for a missing key, so both reads use ?. and the defaults
				// stand.
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
				{
					if (key?.GetValue("Version") is string v && !string.IsNullOrWhiteSpace(v))
					{
						version = v;
					}

					if (key?.GetValue("UpdateDetailsUrl") is string u && !string.IsNullOrWhiteSpace(u))
					{
						// Overwrites the static feed URL, so the registry value also applies to
						// every later call.
						updateDetailsUrl = u;
					}
				}
			}
			catch (Exception ex)
			{
				// A registry failure is only logged, and the check goes on with the default
				// version and feed.
				Console.WriteLine("Error reading Version from Registry: " + ex.Message);
				Log.Write(LogLevel.Information, "Error reading Version from Registry: " + ex.Message);
			}

			using (HttpClient client = new HttpClient())
			{
				HttpResponseMessage response = await client.GetAsync(updateDetailsUrl);

				if (response.IsSuccessStatusCode)
				{
					string jsonContent = await response.Content.ReadAsStringAsync();

					VersionInfo[] versions = JsonSerializer.Deserialize<VersionInfo[]>(jsonContent);
					VersionInfo latestVersion = FindLatestVersion(versions);


					// The Version constructor throws on text such as a single "4", and the outer
					// catch then returns false.
					Version versionCurrent = new Version(version);
					Version versionAvailable = new Version(latestVersion.version);


					// For example, installed 4.0.0 and feed 4.1 give 4.1 > 4.0.0 because the minor
					// parts compare 1 > 0. Feed 4.0 against installed 4.0.0 counts as older,
					// because an absent build part ranks below 0, so it is logged in the next
					// branch.
					if (versionAvailable > versionCurrent)
					{
						Log.Write(LogLevel.Information, "Latest version available: " + latestVersion.version);
						_version = latestVersion;
						return true;
					}
					else if (versionAvailable < versionCurrent)
					{
						Log.Write(LogLevel.Information, "Do you have a beta version? \r " +
						"Current: " + version +
						" \rLatest: " + latestVersion.version);
					}
					else
					{
						Log.Write(LogLevel.Information, "Already at latest version: " + latestVersion.version);
					}


				}
				else
				{
					Console.WriteLine($"Failed to retrieve data. Status code: {response.StatusCode}");
				}
			}
		}
		catch (Exception ex)
		{
			Log.Write(LogLevel.Error, "Error fetching data: " + ex.Message);
		}

		// Reached on a failed status, a version that is not newer, or any exception.
		return false;  // <= fallback if success path fails
	}

	/// <summary>
	/// Default feed, replaced by the registry's UpdateDetailsUrl when that value is present.
	/// </summary>
	private static string updateDetailsUrl = "https://updates.example/dl/update.json";

	public static async Task CheckAndInstallUpdaterUpdateAsync()
	{
		try
		{
			// Also skips when Settings.Current or ServerAPI is null, because the ?. chain yields
			// null.
			if (string.IsNullOrWhiteSpace(Settings.Current?.ServerAPI?.URL))
			{
				WriteUpdaterLog(LogLevel.Warning, "Updater update check skipped because the ServerAPI URL is not configured.");
				return;
			}

			StartupMachineInfo machineInfo = MachineInfoCollector.Collect();
			MachineLocalConfig machineConfig = MachineLocalConfigStore.GetOrCreate();

			if (string.IsNullOrWhiteSpace(machineInfo.MachineGuid))
			{
				WriteUpdaterLog(LogLevel.Warning, "Updater update check skipped because MachineGuid is unavailable.");
				return;
			}

			// A valid local version is needed before any request, since it is the baseline for the
			// target comparison.
			if (!TryParseVersion(machineInfo.UpdaterVersion, out Version localUpdaterVersion))
			{
				WriteUpdaterLog(LogLevel.Warning, $"Updater update check skipped because local updater version is invalid: '{machineInfo.UpdaterVersion}'.");
				return;
			}

			using (HttpClient client = new HttpClient())
			{
				client.BaseAddress = new Uri(Settings.Current.ServerAPI.URL);
				HttpResponseMessage targetResponse = await client.GetAsync($"api/Telemetry/DesktopDiagnostics/TargetVersions/{machineInfo.MachineGuid}");

				if (!targetResponse.IsSuccessStatusCode)
				{
					WriteUpdaterLog(LogLevel.Warning, $"Updater target version check failed with status {(int)targetResponse.StatusCode}.");
					return;
				}

				string targetJson = await targetResponse.Content.ReadAsStringAsync();
				// Case-insensitive matching lets the lower-case DTO properties bind whatever
				// casing the server sends.
				TargetVersionsResponse targetVersions = JsonSerializer.Deserialize<TargetVersionsResponse>(targetJson, new JsonSerializerOptions
				{
					PropertyNameCaseInsensitive = true
				});

				if (targetVersions == null || string.IsNullOrWhiteSpace(targetVersions.targetUpdaterVersion))
				{
					WriteUpdaterLog(LogLevel.Warning, "Updater target version response did not include targetUpdaterVersion.");
					return;
				}

				if (!TryParseVersion(targetVersions.targetUpdaterVersion, out Version targetUpdaterVersion))
				{
					WriteUpdaterLog(LogLevel.Warning, $"Updater target version is invalid: '{targetVersions.targetUpdaterVersion}'.");
					return;
				}

				// Only a strictly newer target continues. For example, local 2.1 and target 2.2
				// proceed, while a target of 2.1 returns here.
				if (targetUpdaterVersion <= localUpdaterVersion)
				{
					WriteUpdaterLog(LogLevel.Information, $"Updater is current. Local: {localUpdaterVersion}, Target: {targetUpdaterVersion}.");
					return;
				}

				// The feed and download locations come from the machine-local config, not from the
				// server response.
				string updaterUpdateDetailsUrl = machineConfig.UpdaterUpdateDetailsUrl;
				string updaterBaseDownloadUrl = machineConfig.UpdaterBaseDownloadUrl;

				if (string.IsNullOrWhiteSpace(updaterUpdateDetailsUrl) || string.IsNullOrWhiteSpace(updaterBaseDownloadUrl))
				{
					WriteUpdaterLog(LogLevel.Warning, "Updater update check skipped because updater URLs are missing from machine-config.json.");
					return;
				}

				using (HttpClient updaterClient = new HttpClient())
				{
					HttpResponseMessage detailsResponse = await updaterClient.GetAsync(updaterUpdateDetailsUrl);
					if (!detailsResponse.IsSuccessStatusCode)
					{
						WriteUpdaterLog(LogLevel.Warning, $"Unable to fetch updater details from '{updaterUpdateDetailsUrl}'. Status: {(int)detailsResponse.StatusCode}.");
						return;
					}

					string detailsJson = await detailsResponse.Content.ReadAsStringAsync();
					VersionInfo[] updaterVersions = JsonSerializer.Deserialize<VersionInfo[]>(detailsJson);
					if (updaterVersions == null || updaterVersions.Length == 0)
					{
						WriteUpdaterLog(LogLevel.Warning, "Updater details feed did not contain any version entries.");
						return;
					}

					// Each entry is parsed with the same rules as the target, so an entry "v2" and
					// a target "2" both become 2.0 and match.
					VersionInfo targetVersionEntry = Array.Find(updaterVersions, v =>
						TryParseVersion(v.version, out Version versionValue) && versionValue == targetUpdaterVersion);

					if (targetVersionEntry == null)
					{
						WriteUpdaterLog(LogLevel.Warning, $"No updater package found for target version {targetUpdaterVersion} in updater details feed.");
						return;
					}

					if (string.IsNullOrWhiteSpace(targetVersionEntry.file))
					{
						WriteUpdaterLog(LogLevel.Warning, $"Updater package entry for {targetUpdaterVersion} does not specify a file.");
						return;
					}

					if (string.IsNullOrWhiteSpace(targetVersionEntry.sha))
					{
						WriteUpdaterLog(LogLevel.Warning, $"Updater package entry for {targetUpdaterVersion} does not specify a SHA-256 hash.");
						return;
					}

					// Makes sure exactly one slash joins base and file. For example, base ".../dl"
					// and file "/u.exe" become ".../dl/u.exe".
					string normalizedBaseUrl = updaterBaseDownloadUrl.EndsWith("/", StringComparison.Ordinal)
						? updaterBaseDownloadUrl
						: updaterBaseDownloadUrl + "/";

					string updateUrl = normalizedBaseUrl + targetVersionEntry.file.TrimStart('/');
					string extension = Path.GetExtension(targetVersionEntry.file);
					if (string.IsNullOrWhiteSpace(extension))
					{
						extension = ".exe";
					}

					// The file is named by target version, and FileMode.Create overwrites a
					// leftover file of the same name.
					string tempFilePath = Path.Combine(Path.GetTempPath(), $"PelsaRo-Updater-{targetUpdaterVersion}{extension}");

					using (Stream downloadStream = await updaterClient.GetStreamAsync(updateUrl))
					using (FileStream fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
					{
						await downloadStream.CopyToAsync(fileStream);
					}

					// The hash is taken after the using block has closed the write stream, so it
					// covers the whole downloaded file.
					string downloadedFileSha = ComputeFileSha256(tempFilePath);
					// Both sides are trimmed, have dashes removed and are compared ignoring case,
					// so "AB-CD" matches "abcd".
					if (!string.Equals(NormalizeSha256(downloadedFileSha), NormalizeSha256(targetVersionEntry.sha), StringComparison.OrdinalIgnoreCase))
					{
						WriteUpdaterLog(LogLevel.Error, $"Updater package hash mismatch for version {targetUpdaterVersion}. Expected SHA-256 '{targetVersionEntry.sha}', got '{downloadedFileSha}'.");

						try
						{
							// A mismatched package is removed so it is not left in the temp folder
							// under the expected name.
							File.Delete(tempFilePath);
						}
						catch (Exception deleteEx)
						{
							WriteUpdaterLog(LogLevel.Warning, "Failed to delete invalid updater package '" + tempFilePath + "': " + deleteEx.Message);
						}

						return;
					}

					// Reached only after the hash check has passed.
					SystemBrowser.OpenBrowser(tempFilePath);

					WriteUpdaterLog(LogLevel.Information, $"Updater package {targetUpdaterVersion} downloaded and launched from {tempFilePath}.");
				}
			}
		}
		catch (Exception ex)
		{
			WriteUpdaterLog(LogLevel.Error, "Failed to check/install updater update. " + ex.Message);
		}
	}

	/// <summary>
	/// Returns false with version set to 0.0 for blank or unparseable text. Leading and trailing
	/// whitespace and leading "v" or "V" characters are stripped first.
	/// </summary>
	private static bool TryParseVersion(string versionText, out Version version)
	{
		version = new Version(0, 0);

		if (string.IsNullOrWhiteSpace(versionText))
		{
			return false;
		}

		string normalized = versionText.Trim().TrimStart('v', 'V');

		if (Version.TryParse(normalized, out version))
		{
			return true;
		}

		// Plain numbers (e.g., 2) are rejected by Version.TryParse, so read them as a decimal.
		if (decimal.TryParse(normalized, out decimal decimalVersion))
		{
			// For example, "2" fails Version.TryParse and then parses as decimal 2. Its invariant
			// text "2" has one part, which gives 2.0.
			string decimalText = decimalVersion.ToString(System.Globalization.CultureInfo.InvariantCulture);
			string[] parts = decimalText.Split('.');

			if (parts.Length == 1 && int.TryParse(parts[0], out int major))
			{
				version = new Version(major, 0);
				return true;
			}

			if (parts.Length >= 2 && int.TryParse(parts[0], out int mj) && int.TryParse(parts[1], out int mn))
			{
				version = new Version(mj, mn);
				return true;
			}
		}

		return false;
	}


	/// <summary>
	/// Keeps the first entry unless a later one parses strictly greater, so ties keep the earlier
	/// entry. Every lower-case "v" is removed before parsing, and unlike TryParseVersion plain
	/// numbers are not accepted.
	/// </summary>
	private static VersionInfo FindLatestVersion(VersionInfo[] versions)
	{
		if (versions == null || versions.Length == 0) return null;

		VersionInfo latestVersion = versions[0];

		foreach (var version in versions)
		{
			if (Version.TryParse(version.version.Replace("v", ""), out Version currentVersion) &&
				Version.TryParse(latestVersion.version.Replace("v", ""), out Version latestParsedVersion))
			{
				if (currentVersion > latestParsedVersion)
				{
					latestVersion = version;
				}
			}
		}

		return latestVersion;
	}

	private static string ComputeFileSha256(string filePath)
	{
		using (FileStream stream = File.OpenRead(filePath))
		using (System.Security.Cryptography.SHA256 sha256 = System.Security.Cryptography.SHA256.Create())
		{
			// Convert.ToHexString gives upper-case hex without dashes, which NormalizeSha256 and
			// the case-insensitive comparison line up with the feed's text.
			byte[] hashBytes = sha256.ComputeHash(stream);
			return Convert.ToHexString(hashBytes);
		}
	}

	private static string NormalizeSha256(string sha)
	{
		return sha.Trim().Replace("-", "");
	}

}
