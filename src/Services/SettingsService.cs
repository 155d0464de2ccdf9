using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using RightClickWrangler.Models;

namespace RightClickWrangler.Services;

/// <summary>
/// Keeps the settings as JSON in settings.json under the roaming app-data folder.
/// </summary>
public sealed class SettingsService
{
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static string AppDataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RightClick Wrangler");

    private static string SettingsPath => Path.Combine(AppDataFolder, "settings.json");

    /// <summary>
    /// A missing file gives new settings; an unreadable one is logged and also gives new settings.
    /// </summary>
    public AppSettings Load()
    {
        if (!File.Exists(SettingsPath))
            return new AppSettings();
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? new AppSettings();
        }
        catch (Exception ex)
        {
            LogService.Error("Could not read the settings file " + SettingsPath, ex);
            return new AppSettings();
        }
    }

    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(AppDataFolder);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, JsonOptions));
    }
}
