/*
 * Describes a command that can be added to the right-click menu, its target scopes, and
 * availability fields set from outside that drive the display text. The labels and action text
 * fall into three states: ready, downloadable or not found.
 */
using System.Linq;

namespace RightClickWrangler.Models;

public sealed class CommandRecipe
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = "Utilities";
    public string Command { get; set; } = string.Empty;
    public string? Icon { get; set; }
    public string? RequiresExecutable { get; set; }
    public string? DownloadUrl { get; set; }
    public string? DownloadLabel { get; set; }
    public string Safety { get; set; } = "Safe";
    public List<CommandRecipeTarget> Targets { get; set; } = new();

    public bool IsAvailable { get; set; } = true;
    public string? ResolvedIcon { get; set; }
    public string AvailabilityReason { get; set; } = "Ready to add";
    public string ResolvedCommand { get; set; } = string.Empty;
    /// <summary>
    /// True only when the recipe is unavailable and has a non-blank download URL, so an available
    /// recipe never offers a download.
    /// </summary>
    public bool CanOpenDownloadPage => !IsAvailable && !string.IsNullOrWhiteSpace(DownloadUrl);
    public string AvailabilityLabel => IsAvailable ? "READY" : CanOpenDownloadPage ? "GET APP" : "NOT FOUND";
    public string ActionLabel => IsAvailable ? "＋ Add to Right-Click" : CanOpenDownloadPage ? "↗ " + (DownloadLabel ?? "Get Required App") : "Unavailable";
    /// <summary>
    /// Maps each target's scope class to a built-in display name, matched case-insensitively, and
    /// falls back to the raw class. Duplicates are removed, so two targets on one scope list it
    /// once.
    /// </summary>
    public string TargetSummary => string.Join(", ", Targets
        .Select(t => ContextScope.BuiltIns.FirstOrDefault(s => s.RegistryClass.Equals(t.ScopeClass, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? t.ScopeClass)
        .Distinct());
    public string DetailSummary
    {
        get
        {
            // DownloadLabel is shown in preference to the URL, and the line is left out unless a
            // download page can be opened.
            var source = CanOpenDownloadPage ? $"\nInstaller/download page: {(DownloadLabel ?? DownloadUrl)}" : string.Empty;
            return $"{Description}\n\nAppears on: {TargetSummary}\nSafety: {Safety}\n{AvailabilityReason}{source}";
        }
    }
}

public sealed class CommandRecipeTarget
{
    public string ScopeClass { get; set; } = "*";
    public string Arguments { get; set; } = string.Empty;
}
