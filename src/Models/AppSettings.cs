namespace RightClickWrangler.Models;

/// <summary>
/// The user's saved configuration: the custom commands and submenus that are written to the menu.
/// </summary>
public sealed class AppSettings
{
    public List<CustomTopLevelCommand> CustomCommands { get; set; } = new();
    public List<CustomMenuDefinition> CustomMenus { get; set; } = new();
}
