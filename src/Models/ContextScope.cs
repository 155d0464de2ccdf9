namespace RightClickWrangler.Models;

/// <summary>
/// A registry class whose right-click menu can be managed, with the name the user sees for it.
/// </summary>
public sealed record ContextScope(string RegistryClass, string DisplayName)
{
    public static IReadOnlyList<ContextScope> BuiltIns { get; } =
    [
        new("*", "All files"),
        new("Directory", "Folders"),
        new("Directory\\Background", "Folder background"),
        new("Drive", "Drives"),
        new("DesktopBackground", "Desktop")
    ];
}
