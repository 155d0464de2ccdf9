/*
 * Bundles custom top-level commands and menu definitions with descriptive metadata. By default the
 * format version is 1, the creation time is taken at construction, and both lists start empty
 * rather than null.
 */
namespace RightClickWrangler.Models;

public sealed class MenuPack
{
    public int FormatVersion { get; set; } = 1;
    public string Name { get; set; } = "RightClick Wrangler Pack";
    public string Description { get; set; } = string.Empty;
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    public string CreatedWithVersion { get; set; } = string.Empty;
    public List<CustomTopLevelCommand> Commands { get; set; } = new();
    public List<CustomMenuDefinition> Menus { get; set; } = new();
}
