using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace PelsaRo.Tests;

/// <summary>
/// Points the per-user application-data folder at a fresh temporary folder before any code reads
/// it, and starts the built programs under Mono.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string AppData = Path.Combine(Path.GetTempPath(), "pelsaro-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialise()
    {
        Directory.CreateDirectory(AppData);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);
    }

    /// <summary>The built program of a part, e.g. ("011_Utilities", "PelsaRo-Listener", "net48").</summary>
    public static string ProgramPath(string part, string name, string framework = "net48")
    {
        var here = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var configuration = new DirectoryInfo(here).Parent!.Name;
        var root = new DirectoryInfo(here).Parent!.Parent!.Parent!.Parent!.FullName;
        return Path.Combine(root, part, "bin", configuration, framework, name + ".exe");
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
