// Stand-in for the Windows registry (Microsoft.Win32.Registry and RegistryKey), used only off Windows by the
// tests. Keys are folders and each key's values sit in one JSON file, under the folder named by the
// RIGHTCLICK_WRANGLER_REGISTRY variable (default: a folder in the temp folder), so a second process sees the
// same registry. Names are matched without regard to case and value kinds are kept, as Windows does.
using System.Text.Json;

namespace Microsoft.Win32;

public enum RegistryValueKind
{
    None = -1,
    Unknown = 0,
    String = 1,
    ExpandString = 2,
    Binary = 3,
    DWord = 4,
    MultiString = 7,
    QWord = 11
}

[Flags]
public enum RegistryValueOptions
{
    None = 0,
    DoNotExpandEnvironmentNames = 1
}

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER", "HKEY_CURRENT_USER", true);
    public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE", "HKEY_LOCAL_MACHINE", true);

    internal static string Root => Environment.GetEnvironmentVariable("RIGHTCLICK_WRANGLER_REGISTRY")
        ?? Path.Combine(Path.GetTempPath(), "RightClickWrangler.Registry");
}

public sealed class RegistryKey : IDisposable
{
    private const string ValuesFile = "values.json";
    private readonly string _relativeFolder;
    private readonly bool _writable;

    internal RegistryKey(string name, string relativeFolder, bool writable)
    {
        Name = name;
        _relativeFolder = relativeFolder;
        _writable = writable;
    }

    public string Name { get; }

    private string Folder => Path.Combine(Registry.Root, _relativeFolder);

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var relative = Resolve(name);
        return Directory.Exists(Path.Combine(Registry.Root, relative)) ? Child(name, relative, writable) : null;
    }

    public RegistryKey CreateSubKey(string name)
    {
        EnsureWritable();
        var relative = Resolve(name);
        Directory.CreateDirectory(Path.Combine(Registry.Root, relative));
        return Child(name, relative, true);
    }

    public string[] GetSubKeyNames() => Directory.Exists(Folder)
        ? Directory.GetDirectories(Folder).Select(x => Path.GetFileName(x)!).ToArray()
        : [];

    public string[] GetValueNames() => ReadValues().Select(x => x.Name).ToArray();

    public object? GetValue(string? name) => GetValue(name, null, RegistryValueOptions.None);

    public object? GetValue(string? name, object? defaultValue, RegistryValueOptions options)
    {
        var value = Find(name);
        if (value is null)
            return defaultValue;
        var data = ToObject(value);
        return value.Kind == RegistryValueKind.ExpandString && !options.HasFlag(RegistryValueOptions.DoNotExpandEnvironmentNames)
            ? Environment.ExpandEnvironmentVariables((string)data)
            : data;
    }

    public RegistryValueKind GetValueKind(string? name) => Find(name)?.Kind
        ?? throw new IOException("The specified registry value does not exist.");

    /// <summary>
    /// Any other array type falls to String here and is stored through ToString(), while the .NET
    /// RegistryKey throws ArgumentException for an array that is neither byte[] nor string[].
    /// </summary>
    public void SetValue(string? name, object value) => SetValue(name, value, value switch
    {
        int => RegistryValueKind.DWord,
        string[] => RegistryValueKind.MultiString,
        byte[] => RegistryValueKind.Binary,
        _ => RegistryValueKind.String
    });

    public void SetValue(string? name, object value, RegistryValueKind kind)
    {
        EnsureWritable();
        JsonElement data = kind switch
        {
            RegistryValueKind.DWord => JsonSerializer.SerializeToElement(Convert.ToInt32(value)),
            RegistryValueKind.QWord => JsonSerializer.SerializeToElement(Convert.ToInt64(value)),
            RegistryValueKind.MultiString => JsonSerializer.SerializeToElement((string[])value),
            RegistryValueKind.Binary or RegistryValueKind.None or RegistryValueKind.Unknown => JsonSerializer.SerializeToElement((byte[])value),
            _ => JsonSerializer.SerializeToElement(value.ToString())
        };
        var values = ReadValues();
        values.RemoveAll(x => x.Name.Equals(name ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        values.Add(new StoredValue(name ?? string.Empty, kind, data));
        WriteValues(values);
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        EnsureWritable();
        var values = ReadValues();
        if (values.RemoveAll(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) == 0)
        {
            if (throwOnMissingValue)
                throw new ArgumentException("No value exists with that name.", nameof(name));
            return;
        }
        WriteValues(values);
    }

    public void DeleteSubKeyTree(string subkey, bool throwOnMissingSubKey)
    {
        EnsureWritable();
        var folder = Path.Combine(Registry.Root, Resolve(subkey));
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        else if (throwOnMissingSubKey)
            throw new ArgumentException("The subkey does not exist.", nameof(subkey));
    }

    /// <summary>
    /// Empty in this stub, so a key keeps working after disposal; the .NET RegistryKey closes its
    /// handle here, and later calls on it throw ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
    }

    private RegistryKey Child(string name, string relative, bool writable) => new(Name + "\\" + name.Trim('\\'), relative, writable);

    /// <summary>Maps each part of a key path to the folder that exists with that name in any letter case.</summary>
    private string Resolve(string name)
    {
        var relative = _relativeFolder;
        foreach (var part in name.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            var folder = Path.Combine(Registry.Root, relative);
            var existing = Directory.Exists(folder)
                ? Directory.GetDirectories(folder).Select(Path.GetFileName).FirstOrDefault(x => x!.Equals(part, StringComparison.OrdinalIgnoreCase))
                : null;
            relative = Path.Combine(relative, existing ?? part);
        }
        return relative;
    }

    private void EnsureWritable()
    {
        if (!_writable)
            throw new UnauthorizedAccessException("Cannot write to the registry key " + Name + ".");
    }

    private StoredValue? Find(string? name) => ReadValues().FirstOrDefault(x => x.Name.Equals(name ?? string.Empty, StringComparison.OrdinalIgnoreCase));

    private List<StoredValue> ReadValues()
    {
        var path = Path.Combine(Folder, ValuesFile);
        return File.Exists(path) ? JsonSerializer.Deserialize<List<StoredValue>>(File.ReadAllText(path)) ?? [] : [];
    }

    private void WriteValues(List<StoredValue> values)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, ValuesFile), JsonSerializer.Serialize(values));
    }

    private static object ToObject(StoredValue value) => value.Kind switch
    {
        RegistryValueKind.DWord => value.Data.GetInt32(),
        RegistryValueKind.QWord => value.Data.GetInt64(),
        RegistryValueKind.MultiString => value.Data.Deserialize<string[]>()!,
        RegistryValueKind.Binary or RegistryValueKind.None or RegistryValueKind.Unknown => value.Data.GetBytesFromBase64(),
        _ => value.Data.GetString()!
    };

    private sealed record StoredValue(string Name, RegistryValueKind Kind, JsonElement Data);
}
