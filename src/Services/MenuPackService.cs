using System.IO;
using System.Text.Json;
using RightClickWrangler.Models;

namespace RightClickWrangler.Services;

/// <summary>
/// Exports the portable custom commands and submenus to a .rcwpack file and imports them back.
/// </summary>
public sealed class MenuPackService
{
    /// <summary>
    /// Proxy commands stay on this PC, so the pack holds copies of the other commands and of all
    /// submenus.
    /// </summary>
    public MenuPack CreatePack(AppSettings settings, string name, string description, string version) => new()
    {
        Name = name,
        Description = description,
        CreatedWithVersion = version,
        Commands = settings.CustomCommands.Where(x => !x.IsProxy).Select(Copy).ToList(),
        Menus = settings.CustomMenus.Select(Copy).ToList()
    };

    public void Save(string path, MenuPack pack) => File.WriteAllText(path, JsonSerializer.Serialize(pack, SettingsService.JsonOptions));

    public MenuPack Load(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<MenuPack>(File.ReadAllText(path), SettingsService.JsonOptions)
                ?? throw new InvalidDataException("The file does not hold a RightClick Wrangler menu pack.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The file does not hold a RightClick Wrangler menu pack.", ex);
        }
    }

    /// <summary>
    /// Replace first removes the portable commands and all submenus. Merge skips a command that
    /// matches one by name, scope, command and arguments, and a submenu that matches one by name and
    /// scope, ignoring case. Returns how many commands and submenus were added.
    /// </summary>
    public (int Commands, int Menus) Import(AppSettings settings, MenuPack pack, bool replace)
    {
        if (replace)
        {
            settings.CustomCommands.RemoveAll(x => !x.IsProxy);
            settings.CustomMenus.Clear();
        }

        var commands = 0;
        foreach (var command in pack.Commands.Where(c => !settings.CustomCommands.Any(x =>
                     Same(x.Name, c.Name) && Same(x.ScopeClass, c.ScopeClass) && Same(x.Command, c.Command) && Same(x.Arguments, c.Arguments))))
        {
            settings.CustomCommands.Add(command);
            commands++;
        }

        var menus = 0;
        foreach (var menu in pack.Menus.Where(m => !settings.CustomMenus.Any(x => Same(x.Name, m.Name) && Same(x.ScopeClass, m.ScopeClass))))
        {
            settings.CustomMenus.Add(menu);
            menus++;
        }

        return (commands, menus);
    }

    private static bool Same(string? left, string? right) => string.Equals(left ?? string.Empty, right ?? string.Empty, StringComparison.OrdinalIgnoreCase);

    private static T Copy<T>(T value) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, SettingsService.JsonOptions), SettingsService.JsonOptions)!;
}
