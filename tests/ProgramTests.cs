/*
 * Runs the built desktop programs under Mono and checks them from outside: the .NET 3.5 probe, the
 * browser-extension listener's hand-off of a URL to a named pipe and its log for malformed input,
 * and the machine-wide config store.
 */
using System.IO.Pipes;
using System.Text;
using Xunit;

namespace PelsaRo.Tests;

[Collection("Desktop")]
public class ProgramTests
{
    [Fact]
    public void Probe_PrintsExactly35TrueAndExitsWith1()
    {
        // The probe runs with the v4.0.30319 runtime forced and must still print exactly '35,true'
        // and exit with 1.
        using var probe = TestEnvironment.StartProgram(TestEnvironment.ProgramPath("checkDotNET35", "checkDotNET35", "net35"), "--runtime=v4.0.30319");
        var output = probe.StandardOutput.ReadToEnd();
        probe.WaitForExit();
        Assert.Equal("35,true", output);
        Assert.Equal(1, probe.ExitCode);
    }

    static byte[] Framed(string json) => TestEnvironment.Framed(json);

    /// <summary>
    /// Feeds one message to a new listener and requires it to exit with 0 within 30 seconds. Then
    /// returns the text of the single listener log file under the redirected application-data
    /// folder.
    /// </summary>
    static string RunListener(byte[] input)
    {
        using var listener = TestEnvironment.StartListener(input);
        Assert.True(listener.WaitForExit(30000));
        Assert.Equal(0, listener.ExitCode);
        var log = Directory.GetFiles(Path.Combine(TestEnvironment.AppData, "PelsaRo", "Logs"), "PelsaRo-Listener-LogFile_*");
        using var reader = new StreamReader(new FileStream(log.Single(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    [Fact]
    public void Listener_HandsTheUrlToThePipe_AndOnlyLogsBadMessages()
    {
        // The pipe server exists and is waiting before the listener runs, so the task catches the
        // listener's connection and its one line.
        using (var server = new NamedPipeServerStream("UrlPipe", PipeDirection.In))
        {
            var line = Task.Run(() =>
            {
                server.WaitForConnection();
                return new StreamReader(server).ReadLine();
            });
            var log = RunListener(Framed("{\"url\": \"https://app.example/patient/42\"}"));
            Assert.True(line.Wait(30000));
            Assert.Equal("https://app.example/patient/42", line.Result);
            Assert.Contains("Received URL: https://app.example/patient/42", log);
        }

        Assert.Contains("JsonException", RunListener(Framed("{\"url\": ")));
        // Two bytes are fewer than the four-byte length prefix Framed writes.
        Assert.Contains("Failed to read length prefix.", RunListener(new byte[] { 1, 0 }));
        // The prefix announces 50 bytes but only one byte follows.
        Assert.Contains("Failed to read message.", RunListener(new byte[] { 50, 0, 0, 0, (byte)'{' }));
        // On a little-endian machine Framed("null") sends 4,0,0,0 and then 'null'. The listener
        // still exits with 0, as RunListener asserts, and logs the NullReferenceException.
        Assert.Contains("NullReferenceException", RunListener(Framed("null")));
    }
}

[Collection("Desktop")]
public class MachineConfigStoreTests
{
    static readonly string ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PelsaRo", "Config", "machine-config.json");

    [Fact]
    public void Store_CreatesDefaults_FillsBlankKeys_KeepsUnknownKeys()
    {
        // Any existing machine-wide file is kept so the finally block can restore it, or else
        // delete the file the test made.
        var saved = File.Exists(ConfigPath) ? File.ReadAllText(ConfigPath) : null;
        try
        {
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            var created = MachineLocalConfigStore.GetOrCreate("1.2.3");
            Assert.Equal("1.2.3", created.AppVersion);
            Assert.True(Guid.TryParse(created.MachineGuid, out _));
            Assert.Contains("\"ServerApiUrl\": \"https://api.pelsaro.com\"", File.ReadAllText(ConfigPath));

            // A blank MachineGuid is refilled, and the existing AppVersion and the unknown Extra
            // key are kept. Missing keys get defaults, and 'warning' parses to LogLevel.Warning.
            File.WriteAllText(ConfigPath, "{\"MachineGuid\":\"\",\"AppVersion\":\"9.9\",\"MaxLoggingLevel\":\"warning\",\"Extra\":\"kept\"}");
            var filled = MachineLocalConfigStore.GetOrCreate("1.2.3");
            Assert.Equal("9.9", filled.AppVersion);
            Assert.False(string.IsNullOrEmpty(filled.MachineGuid));
            var text = File.ReadAllText(ConfigPath);
            Assert.Contains("\"Extra\": \"kept\"", text);
            Assert.Contains("https://www.pelsaro.com/dl/update-updater.json", text);
            Assert.Equal(Microsoft.Extensions.Logging.LogLevel.Warning, MachineLocalConfigStore.GetConfiguredMaxLoggingLevel());

            // On unreadable JSON the level lookup falls back to its argument, while GetOrCreate
            // throws.
            File.WriteAllText(ConfigPath, "{ broken");
            Assert.Equal(Microsoft.Extensions.Logging.LogLevel.Error, MachineLocalConfigStore.GetConfiguredMaxLoggingLevel(Microsoft.Extensions.Logging.LogLevel.Error));
            Assert.ThrowsAny<System.Text.Json.JsonException>(() => MachineLocalConfigStore.GetOrCreate("1.2.3"));
        }
        finally
        {
            if (saved != null) File.WriteAllText(ConfigPath, saved);
            else if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        }
    }
}
