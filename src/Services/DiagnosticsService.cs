/*
 * Carries out one diagnostic issue's fix according to its FixKind. The fixes are: blocking or
 * unblocking a shell extension CLSID, setting or removing LegacyDisable on a verb key, moving a
 * Send to file aside, disabling a New menu type through NewMenuService, or deleting an Open with
 * value. Require, BracedClsid, Hive and OpenTarget check the targets and throw
 * InvalidOperationException when one is missing or malformed. Any kind without a case also throws.
 */
using System.IO;
using Microsoft.Win32;
using RightClickWrangler.Models;

namespace RightClickWrangler.Services;

/// <summary>
/// Applies the automatic fix of a diagnostic issue. Each fix first checks the targets its kind
/// needs, so a missing or malformed one fails with a message naming it.
/// </summary>
public sealed class DiagnosticsService
{
    public void ApplyFix(DiagnosticIssue issue)
    {
        switch (issue.FixKind)
        {
            case DiagnosticFixKind.BlockShellExtension:
                // The block is written in HKCU only, with the braced CLSID as the value name and
                // the title as data, which is the form ContextMenuManager reads.
                using (var blocked = Registry.CurrentUser.CreateSubKey(ContextMenuManager.BlockedPath))
                    blocked.SetValue(BracedClsid(issue), issue.Title);
                break;
            case DiagnosticFixKind.DisableStaticCommand:
                // ContextMenuManager treats any LegacyDisable value as a disabled verb; only its
                // presence matters, not its content.
                using (var verb = OpenTarget(issue))
                    verb.SetValue("LegacyDisable", string.Empty);
                break;
            case DiagnosticFixKind.DisableSendToItem:
                var file = Require(issue.FilePath, nameof(issue.FilePath));
                if (!File.Exists(file))
                    throw new InvalidOperationException("The Send to item was not found: " + file);
                var disabledFolder = Path.Combine(SettingsService.AppDataFolder, "Disabled SendTo");
                Directory.CreateDirectory(disabledFolder);
                // The file keeps its name in the Disabled SendTo folder. File.Move throws if a
                // file of that name is already there.
                File.Move(file, Path.Combine(disabledFolder, Path.GetFileName(file)));
                break;
            case DiagnosticFixKind.DisableNewMenuItem:
                // Enabled = true only describes the current state. An HKLM hive sends the change
                // to SetMachineEntryEnabled's elevated process.
                new NewMenuService().SetEnabled(new NewMenuEntry { Hive = Hive(issue), RegistryPath = Require(issue.RegistryPath, nameof(issue.RegistryPath)), Enabled = true }, false);
                break;
            case DiagnosticFixKind.RemoveOpenWithEntry:
                var valueName = Require(issue.ValueName, nameof(issue.ValueName));
                using (var openWith = OpenTarget(issue))
                {
                    // The check ignores case, so the delete below, which throws on a missing name,
                    // runs only for a value that exists.
                    if (!openWith.GetValueNames().Contains(valueName, StringComparer.OrdinalIgnoreCase))
                        throw new InvalidOperationException($"The Open with entry '{valueName}' was not found in {openWith.Name}.");
                    openWith.DeleteValue(valueName, true);
                }
                break;
            case DiagnosticFixKind.RepairExplorerIntegration:
                // Either target or both may be repaired. Only the HKCU block is removed, so a
                // CLSID also blocked under HKLM stays listed as disabled.
                if (string.IsNullOrWhiteSpace(issue.Clsid) && string.IsNullOrWhiteSpace(issue.RegistryPath))
                    throw new InvalidOperationException("The issue names neither a Clsid nor a RegistryPath to repair.");
                if (!string.IsNullOrWhiteSpace(issue.Clsid))
                {
                    using var blocked = Registry.CurrentUser.OpenSubKey(ContextMenuManager.BlockedPath, true);
                    blocked?.DeleteValue(BracedClsid(issue), false);
                }
                if (!string.IsNullOrWhiteSpace(issue.RegistryPath))
                {
                    using var verb = OpenTarget(issue);
                    verb.DeleteValue("LegacyDisable", false);
                }
                break;
            default:
                throw new InvalidOperationException($"'{issue.Title}' has no automatic fix.");
        }
    }

    private static string Require(string? value, string name) =>
        string.IsNullOrWhiteSpace(value) ? throw new InvalidOperationException($"The issue has no {name} for this fix.") : value;

    private static string BracedClsid(DiagnosticIssue issue) =>
        Guid.TryParse(Require(issue.Clsid, nameof(issue.Clsid)), out var clsid)
            ? clsid.ToString("B").ToUpperInvariant()
            : throw new InvalidOperationException($"The Clsid '{issue.Clsid}' is not a valid CLSID.");

    /// <summary>
    /// Case is ignored on input: "hkcu" passes and is returned as "HKCU".
    /// </summary>
    private static string Hive(DiagnosticIssue issue) =>
        issue.Hive?.ToUpperInvariant() is "HKCU" or "HKLM" ? issue.Hive.ToUpperInvariant() : throw new InvalidOperationException($"The Hive '{issue.Hive}' is not HKCU or HKLM.");

    private static RegistryKey OpenTarget(DiagnosticIssue issue)
    {
        var path = Require(issue.RegistryPath, nameof(issue.RegistryPath));
        var hive = Hive(issue) == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;
        return hive.OpenSubKey(path, true) ?? throw new InvalidOperationException($"The registry key {issue.Hive}\\{path} does not exist.");
    }
}
