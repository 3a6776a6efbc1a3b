/*
 * Isolates the test assembly's per-user settings: a module initializer points XDG_CONFIG_HOME and
 * APPDATA at a fresh per-process temp folder before any test runs. Helpers then make unique
 * scratch folders, write line files, start a ProxyServer on a port the OS reported free, and save
 * fresh settings. Parallel runs are disabled because every test shares this one folder and process
 * environment.
 */
using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Keynotes.Tests;

/// <summary>Points the per-user settings folder at a temporary one and makes scratch folders.</summary>
internal static class TestEnv
{
    [ModuleInitializer]
    internal static void Init()
    {
        var home = Path.Combine(Path.GetTempPath(), "keynotes-tests-" + Environment.ProcessId);
        // A leftover folder from an earlier process with the same id is removed so each run starts
        // empty.
        if (Directory.Exists(home)) Directory.Delete(home, recursive: true);
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Environment.SetEnvironmentVariable("APPDATA", home);
    }

    public static string NewDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "keynotes-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string WriteFile(string dir, string name, params string[] lines)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>The proxy stand-in on a free loopback port.</summary>
    public static KeynotesProxy.ProxyServer StartProxy(string version = "1.0.0")
    {
        // Binding port 0 lets the OS pick a free loopback port, and stopping the probe frees that
        // port for the proxy to bind.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return new KeynotesProxy.ProxyServer(port, version);
    }

    /// <summary>Fresh settings in the test settings file, changed by edit.</summary>
    public static Keynotes.Data.SettingsStore Settings(Action<Keynotes.Core.Models.SettingsModel>? edit = null)
    {
        var store = new Keynotes.Data.SettingsStore();
        var settings = new Keynotes.Core.Models.SettingsModel();
        // The edit runs before Save, so the stored settings already include it.
        edit?.Invoke(settings);
        store.Save(settings);
        return store;
    }

    /// <summary>
    /// Tab-separated rows where the third field is empty on top-level rows and holds a top-level
    /// key on the rows beneath it.
    /// </summary>
    public static readonly string[] SampleLines =
    {
        "03\tCONCRETE\t",
        "03.01\tPROVIDE CAST-IN-PLACE CONCRETE.\t03",
        "09\tFINISHES\t",
        "09.01\tPAINT GYPSUM BOARD.\t09",
    };
}
