/*
 * Holds one context-menu entry: where it sits in the registry, what is known about who made it,
 * and what the user may do with it. Display labels such as SourceLabel, TypeLabel, ControlLabel
 * and PreviewTail are computed on each read from the stored fields. Only Enabled, IsBeingDragged
 * and IsLocateFlashing raise PropertyChanged, and only when their value actually changes. Changing
 * any other property after binding does not refresh a bound view.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RightClickWrangler.Models;

public sealed class MenuEntry : INotifyPropertyChanged
{
    private bool _enabled;
    private bool _isBeingDragged;
    private bool _isLocateFlashing;

    /// <summary>
    /// Each instance gets a fresh GUID written as 32 hex digits without hyphens, unless an
    /// initializer supplies its own Id.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "Unnamed";
    public string RawName { get; set; } = string.Empty;
    public string KeyName { get; set; } = string.Empty;
    public MenuEntryKind Kind { get; set; }
    public RegistryOrigin Origin { get; set; }
    public string ScopeClass { get; set; } = "*";
    public string RegistryPath { get; set; } = string.Empty;
    public string Command { get; set; }
    public string Icon { get; set; }
    public string Clsid { get; set; }
    public string HandlerPath { get; set; }
    public string ApplicabilityLabel { get; set; } = string.Empty;
    public bool IsSystemProtected { get; set; }
    public bool IsWranglerOwned { get; set; }
    public bool IsExplorerIntegration { get; set; }
    public bool IsExplorerBuiltIn { get; set; }
    public bool CanReorder { get; set; }
    public bool CanDelete { get; set; }
    public bool CanToggle { get; set; } = true;
    public bool HasSubmenu { get; set; }
    public bool OriginalEnabled { get; set; }
    public int PreferredOrder { get; set; }

    public bool IsMicrosoftNative { get; set; }
    public string Vendor { get; set; } = string.Empty;
    public string Product { get; set; } = string.Empty;
    public string FileDescription { get; set; } = string.Empty;
    public string IdentityLabel { get; set; } = "UNKNOWN";
    public string ConfidenceLabel { get; set; } = "Unknown identity";
    public string FriendlySubtitle { get; set; } = "Unidentified context-menu entry";
    public string TechnicalDetails { get; set; } = string.Empty;

    /// <summary>
    /// Virtual entries are labelled by IsExplorerBuiltIn. Any origin outside the three listed falls
    /// through to "Windows".
    /// </summary>
    public string SourceLabel => Origin switch
    {
        RegistryOrigin.CurrentUser => "User",
        RegistryOrigin.LocalMachine => "Machine",
        RegistryOrigin.Virtual => IsExplorerBuiltIn ? "Windows" : "Wrangler",
        _ => "Windows"
    };

    /// <summary>
    /// IsExplorerBuiltIn overrides Kind. Any kind not listed is shown as a static command.
    /// </summary>
    public string TypeLabel => IsExplorerBuiltIn
        ? "Explorer built-in"
        : Kind switch
        {
            MenuEntryKind.ShellExtension => "Shell extension",
            MenuEntryKind.WranglerSubmenu => "Wrangler submenu",
            MenuEntryKind.WranglerCommand => "Wrangler command",
            _ => "Static command"
        };

    public string ControlLabel
    {
        // Checks run in priority order, so an entry that can be reordered reads DRAGGABLE even
        // when it is also protected or built-in. For example, CanReorder, IsExplorerBuiltIn and
        // IsSystemProtected all false, Kind ShellExtension and CanDelete true gives "REMOVABLE
        // HANDLER".
        get
        {
            if (CanReorder)
                return "DRAGGABLE";

            if (IsExplorerBuiltIn)
                return "EXPLORER BUILT-IN";

            if (IsSystemProtected)
                return "SYSTEM";

            if (Kind == MenuEntryKind.ShellExtension)
                return CanDelete ? "REMOVABLE HANDLER" : "GLOBAL HANDLER";

            return "DISCOVERED";
        }
    }

    /// <summary>
    /// An arrow is shown when the entry opens a submenu, either through HasSubmenu or by being a
    /// Wrangler submenu.
    /// </summary>
    public string PreviewTail => HasSubmenu || Kind == MenuEntryKind.WranglerSubmenu
        ? "›"
        : string.Empty;

    public bool Enabled
    {
        get => _enabled;
        set
        {
            // Setting the current value returns early, so listeners are not notified of no-op
            // writes.
            if (_enabled == value)
                return;

            _enabled = value;
            OnPropertyChanged();
        }
    }

    public bool IsBeingDragged
    {
        get => _isBeingDragged;
        set
        {
            if (_isBeingDragged == value)
                return;

            _isBeingDragged = value;
            OnPropertyChanged();
        }
    }

    public bool IsLocateFlashing
    {
        get => _isLocateFlashing;
        set
        {
            if (_isLocateFlashing == value)
                return;

            _isLocateFlashing = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling setter's property name, so each setter reports itself
    /// without passing a string.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
