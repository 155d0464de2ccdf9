namespace RightClickWrangler.Models;

/// <summary>
/// A custom submenu in the right-click menu of one scope, with its items in display order.
/// </summary>
public sealed class CustomMenuDefinition
{
    public string Name { get; set; } = string.Empty;
    public string ScopeClass { get; set; } = "*";
    public string? Icon { get; set; }
    public bool Enabled { get; set; } = true;
    public List<CustomMenuItem> Items { get; set; } = new();
}

/// <summary>
/// One item of a custom submenu: a command, a nested submenu holding its own items, or a separator.
/// </summary>
public sealed class CustomMenuItem
{
    public CustomItemType Type { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string Arguments { get; set; } = string.Empty;
    public string? Icon { get; set; }
    public List<CustomMenuItem> Items { get; set; } = new();
}
