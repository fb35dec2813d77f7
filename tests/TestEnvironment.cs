using System.Diagnostics;
using System.Runtime.CompilerServices;

// The stand-ins and the desktop keep process-wide state and fixed ports, so the test classes run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PelsaRo.Tests;

/// <summary>
/// Points the per-user application-data folder at a fresh temporary folder before any code reads
/// it, and starts the built programs under Mono.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string AppData = Path.Combine(Path.GetTempPath(), "pelsaro-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>The desktop's web API, sign-in service and web app, as its settings file names them.</summary>
    public const string ServerApi = "http://127.0.0.1:7470/";

    [ModuleInitializer]
    internal static void Initialise()
    {
        Directory.CreateDirectory(Path.Combine(AppData, "PelsaRo"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
        File.WriteAllText(Path.Combine(AppData, "PelsaRo", "Settings.json"),
            "{ \"User\": { \"Username\": \"TEST-SITE\" }, \"SystemType\": \"Test\", \"ServerAPI\": { \"URL\": \"" + ServerApi + "\" }, " +
            "\"ServerAuth\": { \"URL\": \"http://127.0.0.1:7470\" }, \"Server\": { \"URL\": \"" + ServerApi + "\" } }");
        // The user's browser is the xdg-open stand-in.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "browser") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public static string Root => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(TestEnvironment).Assembly.Location)!, "..", "..", "..", ".."));

    /// <summary>The certificate the https stand-ins serve, made and trusted once (stubs/make-cert.sh).</summary>
    public static string Certificate()
    {
        using (var script = Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(Root, "stubs", "make-cert.sh") + "\"") { UseShellExecute = false }))
        {
            script!.WaitForExit();
            if (script.ExitCode != 0) throw new InvalidOperationException("stubs/make-cert.sh failed");
        }
        return Path.Combine(Root, "stubs", ".cert", "standin.pfx");
    }

    /// <summary>The built program of a part, e.g. ("PelsaRo-Listener", "PelsaRo-Listener", "net48").</summary>
    public static string ProgramPath(string part, string name, string framework = "net48")
    {
        var configuration = new DirectoryInfo(Path.GetDirectoryName(typeof(TestEnvironment).Assembly.Location)!).Parent!.Name;
        return Path.Combine(Root, part, "bin", configuration, framework, name + ".exe");
    }

    /// <summary>Starts the browser-extension listener with one length-prefixed message on its stdin.</summary>
    public static Process StartListener(byte[] message)
    {
        var listener = StartProgram(ProgramPath("PelsaRo-Listener", "PelsaRo-Listener"));
        listener.StandardInput.BaseStream.Write(message, 0, message.Length);
        listener.StandardInput.Close();
        return listener;
    }

    public static byte[] Framed(string json)
    {
        var body = System.Text.Encoding.UTF8.GetBytes(json);
        return BitConverter.GetBytes(body.Length).Concat(body).ToArray();
    }

    public static Process StartProgram(string exe, string monoOptions = "")
    {
        var info = new ProcessStartInfo("mono", monoOptions + " \"" + exe + "\"")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        info.EnvironmentVariables["XDG_CONFIG_HOME"] = AppData;
        return Process.Start(info)!;
    }
}

/// <summary>A logger that keeps each message, for tests that read what was logged.</summary>
internal sealed class LogLines : List<string>, Microsoft.Extensions.Logging.ILogger
{
    public IDisposable BeginScope<T>(T state) => null!;
    public bool IsEnabled(Microsoft.Extensions.Logging.LogLevel level) => true;
    public void Log<T>(Microsoft.Extensions.Logging.LogLevel level, Microsoft.Extensions.Logging.EventId id, T state, Exception? e, Func<T, Exception?, string> format) { lock (this) Add(format(state, e)); }
}

/// <summary>A stand-in from stubs/ (a net10.0 program) running for the life of a test class.</summary>
public sealed class StandIn : IDisposable
{
    readonly Process process;

    public StandIn(string name, params string[] arguments)
    {
        var dll = TestEnvironment.ProgramPath("stubs/" + name, name, "net10.0").Replace(".exe", ".dll");
        var info = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + string.Join(" ", arguments))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        };
        process = Process.Start(info)!;
        // Each stand-in prints one line once it is listening.
        Ready = process.StandardOutput.ReadLine();
    }

    public string? Ready { get; }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill();
        process.WaitForExit();
        process.Dispose();
    }
}
