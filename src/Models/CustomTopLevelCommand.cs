namespace RightClickWrangler.Models;

/// <summary>
/// A command shown directly in the right-click menu of one scope. Proxy (adopted) commands are
/// machine-specific and are not exported in menu packs.
/// </summary>
public sealed class CustomTopLevelCommand
{
    public string Name { get; set; } = string.Empty;
    public string ScopeClass { get; set; } = "*";
    public string Command { get; set; } = string.Empty;
    public string Arguments { get; set; } = string.Empty;
    public string? Icon { get; set; }
    public bool Enabled { get; set; } = true;
    public string? SourceRecipeId { get; set; }
    public string Description { get; set; } = string.Empty;
    public bool IsProxy { get; set; }
}
