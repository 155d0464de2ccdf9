/*
 * Before any test runs, the module initializer points the registry location and the home, config
 * and data folders at one temporary root. Reset wipes that root and recreates those folders. Set
 * and Get let tests write and read registry values through Microsoft.Win32.
 */
using System.Runtime.CompilerServices;
using Microsoft.Win32;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RightClickWrangler.Tests;

/// <summary>
/// Points the registry stand-in and the app-data folders at a temp folder for the run; every test
/// starts from an empty registry and empty folders.
/// </summary>
internal static class TestEnvironment
{
    /// <summary>
    /// A new GUID for each process keeps separate test runs from sharing folders.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "rcw-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("RIGHTCLICK_WRANGLER_REGISTRY", Path.Combine(Root, "registry"));
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Reset();
    }

    /// <summary>
    /// Test parallelization is switched off because all tests share this root and these environment
    /// variables.
    /// </summary>
    public static void Reset()
    {
        // Deleting the whole root also removes backups, logs and templates left by earlier tests.
        if (Directory.Exists(Root))
            Directory.Delete(Root, true);
        foreach (var folder in new[] { "registry", "home", "config", "data" })
            Directory.CreateDirectory(Path.Combine(Root, folder));
    }

    public static void Set(RegistryKey hive, string path, string name, object value)
    {
        using var key = hive.CreateSubKey(path);
        key.SetValue(name, value);
    }

    public static object? Get(RegistryKey hive, string path, string name)
    {
        using var key = hive.OpenSubKey(path);
        // Returns null when the key or the value is absent.
        return key?.GetValue(name);
    }
}
