/*
 * Builds the entry list for one registry class and rewrites the custom menu keys. LoadEntries
 * reads the union of both hives' Blocked lists once. Then, for HKCU and then HKLM, it turns each
 * shell verb and each ContextMenuHandlers subkey into a MenuEntry with its enabled state,
 * ownership and command or handler path. RebuildCustomMenus runs a fixed order of backup, removal,
 * writing and notification, using the BackupService and CustomMenuRegistryWriter passed to the
 * constructor.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32;
using RightClickWrangler.Models;

namespace RightClickWrangler.Services;

/// <summary>
/// Reads the entries of a scope's right-click menu and rebuilds the custom items in the registry.
/// </summary>
public sealed class ContextMenuManager
{
    internal const string BlockedPath = @"Software\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked";
    /// <summary>
    /// The shell's SHCNE_ASSOCCHANGED event, sent with no items.
    /// </summary>
    private const int ShcneAssocChanged = 0x08000000;

    private readonly BackupService _backup;
    private readonly CustomMenuRegistryWriter _writer;
    private readonly ShellEntryIdentityService _identity = new();

    public ContextMenuManager(BackupService backup, CustomMenuRegistryWriter writer)
    {
        _backup = backup;
        _writer = writer;
    }

    /// <summary>
    /// Takes a safety backup, replaces every custom item written before with the enabled items of
    /// the settings, then tells Explorer that associations changed.
    /// </summary>
    public void RebuildCustomMenus(AppSettings settings, string reason)
    {
        // If the backup throws, no key has been removed yet.
        _backup.CreateSafetyBackup(reason);
        // Removal comes before writing because Write only creates keys; this is what drops items
        // that were disabled or deleted in the settings.
        _writer.RemoveWrittenItems();
        _writer.Write(settings);
        if (OperatingSystem.IsWindows())
            SHChangeNotify(ShcneAssocChanged, 0, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// The static verbs and shell-extension handlers of one scope, from HKCU and then HKLM, each
    /// passed through ShellEntryIdentityService.Enrich.
    /// </summary>
    public IReadOnlyList<MenuEntry> LoadEntries(string scopeClass)
    {
        var entries = new List<MenuEntry>();
        // A CLSID blocked in either hive counts as disabled, and value names are compared without
        // case.
        var blocked = new[] { Registry.CurrentUser, Registry.LocalMachine }
            .SelectMany(hive => { using var key = hive.OpenSubKey(BlockedPath); return key?.GetValueNames() ?? []; })
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var (hive, origin) in new[] { (Registry.CurrentUser, RegistryOrigin.CurrentUser), (Registry.LocalMachine, RegistryOrigin.LocalMachine) })
        {
            using (var shell = hive.OpenSubKey($@"Software\Classes\{scopeClass}\shell"))
            {
                foreach (var keyName in shell?.GetSubKeyNames() ?? [])
                {
                    using var verb = shell!.OpenSubKey(keyName);
                    if (verb == null)
                        continue;
                    using var command = verb.OpenSubKey("command");
                    var owned = keyName.StartsWith(CustomMenuRegistryWriter.KeyPrefix, StringComparison.OrdinalIgnoreCase);
                    // Only keys with the RightClickWrangler. prefix are split into command and
                    // submenu kinds. Any other verb is a StaticVerb even if it has a submenu.
                    var hasSubmenu = verb.GetValue("SubCommands") != null || verb.GetValue("ExtendedSubCommandsKey") != null;
                    // The name is MUIVerb, else the default value, else the key name; FirstText
                    // skips blank text.
                    entries.Add(new MenuEntry
                    {
                        Name = FirstText(verb.GetValue("MUIVerb"), verb.GetValue(string.Empty)) ?? keyName,
                        KeyName = keyName,
                        Kind = !owned ? MenuEntryKind.StaticVerb : hasSubmenu ? MenuEntryKind.WranglerSubmenu : MenuEntryKind.WranglerCommand,
                        IsWranglerOwned = owned,
                        Origin = origin,
                        ScopeClass = scopeClass,
                        RegistryPath = verb.Name,
                        Command = command?.GetValue(string.Empty)?.ToString() ?? string.Empty,
                        Icon = verb.GetValue("Icon")?.ToString() ?? string.Empty,
                        HasSubmenu = hasSubmenu,
                        Enabled = verb.GetValue("LegacyDisable") == null
                    });
                }
            }

            using var handlers = hive.OpenSubKey($@"Software\Classes\{scopeClass}\shellex\ContextMenuHandlers");
            foreach (var keyName in handlers?.GetSubKeyNames() ?? [])
            {
                using var handler = handlers!.OpenSubKey(keyName);
                if (handler == null)
                    continue;
                // The CLSID is the default value if it parses as a GUID, otherwise the key name.
                // It is normalized to upper case in braces so it matches the Blocked value names.
                // Only HKCU handlers are marked deletable.
                var clsid = new[] { handler.GetValue(string.Empty)?.ToString(), keyName }.FirstOrDefault(x => Guid.TryParse(x, out _));
                var normalizedClsid = clsid == null ? string.Empty : Guid.Parse(clsid).ToString("B").ToUpperInvariant();
                entries.Add(new MenuEntry
                {
                    Name = keyName,
                    KeyName = keyName,
                    Kind = MenuEntryKind.ShellExtension,
                    Origin = origin,
                    ScopeClass = scopeClass,
                    RegistryPath = handler.Name,
                    Clsid = normalizedClsid,
                    HandlerPath = clsid == null ? string.Empty : FindHandlerPath(normalizedClsid),
                    Enabled = !blocked.Contains(normalizedClsid),
                    CanDelete = origin == RegistryOrigin.CurrentUser
                });
            }
        }

        foreach (var entry in entries)
        {
            // OriginalEnabled is taken before Enrich, so it holds the state read from the registry
            // above.
            entry.OriginalEnabled = entry.Enabled;
            _identity.Enrich(entry);
        }
        return entries;
    }

    private static string? FirstText(params object?[] values) => values.Select(x => x?.ToString()).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));

    /// <summary>
    /// The handler's DLL path comes from InprocServer32, HKCU first. An empty string means neither
    /// hive names one.
    /// </summary>
    private static string FindHandlerPath(string clsid)
    {
        foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using var server = hive.OpenSubKey($@"Software\Classes\CLSID\{clsid}\InprocServer32");
            if (FirstText(server?.GetValue(string.Empty)) is { } path)
                return path;
        }
        return string.Empty;
    }

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
}
