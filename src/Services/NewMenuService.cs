/*
 * Finds, toggles and adds entries of Explorer's New menu. Scan walks every .ext key of both hives
 * and reports each ShellNew or ShellNewDisabled key, whether it sits directly under the extension
 * or under one ProgId subkey. Display names are read through ReadMergedDefault's HKCU-then-HKLM
 * lookup. SetEnabled toggles an entry by copying the key to its other name and deleting the old
 * one. For HKCU this happens in process after a full safety backup; for HKLM it runs as one
 * elevated cmd.exe chain of reg.exe commands. New types are always written to HKCU.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using RightClickWrangler.Models;

namespace RightClickWrangler.Services;

/// <summary>
/// Lists and changes the file types of Explorer's New menu: the ShellNew keys under
/// Software\Classes\.ext (or .ext\&lt;ProgId&gt;) in HKCU and HKLM. A disabled type keeps its key
/// under the name ShellNewDisabled.
/// </summary>
public sealed class NewMenuService
{
    private const string Classes = @"Software\Classes";
    private const string EnabledName = "ShellNew";
    private const string DisabledName = "ShellNewDisabled";

    private readonly BackupService _backup = new();

    public IReadOnlyList<NewMenuEntry> Scan()
    {
        var entries = new List<NewMenuEntry>();
        foreach (var (hiveName, hive) in new[] { ("HKCU", Registry.CurrentUser), ("HKLM", Registry.LocalMachine) })
        {
            using var classes = hive.OpenSubKey(Classes);
            foreach (var extension in classes?.GetSubKeyNames().Where(x => x.StartsWith('.')) ?? [])
            {
                using var extensionKey = classes!.OpenSubKey(extension);
                if (extensionKey == null)
                    continue;
                foreach (var subKeyName in extensionKey.GetSubKeyNames())
                {
                    // A ShellNew key sits either directly under the extension or under a ProgId
                    // subkey. For a ProgId subkey, only the first matching child is taken.
                    var relative = IsShellNewName(subKeyName) ? subKeyName : null;
                    if (relative == null)
                    {
                        using var progIdKey = extensionKey.OpenSubKey(subKeyName);
                        relative = progIdKey?.GetSubKeyNames().Where(IsShellNewName).Select(x => subKeyName + "\\" + x).FirstOrDefault();
                    }
                    if (relative == null)
                        continue;
                    using var shellNew = extensionKey.OpenSubKey(relative);
                    if (shellNew == null)
                        continue;
                    // The ProgId and its name come from the merged view, so an HKLM entry can show
                    // a name set in HKCU.
                    var progId = ReadMergedDefault($@"{Classes}\{extension}") ?? string.Empty;
                    // Enabled tests the suffix: Software\Classes\.txt\ShellNew ends with ShellNew,
                    // while ShellNewDisabled does not.
                    entries.Add(new NewMenuEntry
                    {
                        Extension = extension,
                        ProgId = progId,
                        DisplayName = (progId.Length > 0 ? ReadMergedDefault($@"{Classes}\{progId}") : null) ?? DefaultDisplayName(extension),
                        Hive = hiveName,
                        RegistryPath = $@"{Classes}\{extension}\{relative}",
                        Enabled = relative.EndsWith(EnabledName, StringComparison.OrdinalIgnoreCase),
                        CreationMethod = DescribeCreation(shellNew)
                    });
                }
            }
        }
        // Sorting by extension and then hive puts an HKCU entry just before the HKLM entry of the
        // same extension.
        return entries.OrderBy(x => x.Extension, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Hive).ToArray();
    }

    /// <summary>
    /// Renames the ShellNew key to ShellNewDisabled or back, after a backup. A machine-wide entry is
    /// changed by one elevated reg.exe process that exports the key to the backups folder first.
    /// </summary>
    public void SetEnabled(NewMenuEntry entry, bool enabled)
    {
        // For Software\Classes\.txt\ShellNew, the parent is Software\Classes\.txt, and disabling
        // targets Software\Classes\.txt\ShellNewDisabled.
        var parentPath = entry.RegistryPath[..Math.Max(0, entry.RegistryPath.LastIndexOf('\\'))];
        var targetPath = parentPath + "\\" + (enabled ? EnabledName : DisabledName);
        if (entry.Hive.Equals("HKLM", StringComparison.OrdinalIgnoreCase))
        {
            SetMachineEntryEnabled(entry.RegistryPath, targetPath);
            return;
        }

        // HKCU changes take the full safety backup. The machine path exports only its own key
        // instead.
        _backup.CreateSafetyBackup($"{(enabled ? "Enable" : "Disable")} New menu item {entry.Extension}");
        using var source = Registry.CurrentUser.OpenSubKey(entry.RegistryPath)
            ?? throw new InvalidOperationException("The New menu key was not found: HKCU\\" + entry.RegistryPath);
        // RegistryKey has no rename, so the key is copied whole, and the original tree is deleted
        // only after the copy finishes.
        using (var target = Registry.CurrentUser.CreateSubKey(targetPath))
            CopyKey(source, target);
        Registry.CurrentUser.DeleteSubKeyTree(entry.RegistryPath, true);
    }

    public void AddEmptyFileType(string extension) => AddShellNew(NormalizeExtension(extension), "NullFile", string.Empty);

    /// <summary>
    /// The template is copied to the Templates folder, and ShellNew names the copy.
    /// </summary>
    public void AddTemplateFile(string extension, string templatePath)
    {
        var normalized = NormalizeExtension(extension);
        if (!File.Exists(templatePath))
            throw new FileNotFoundException("The template file was not found: " + templatePath, templatePath);
        var folder = Path.Combine(SettingsService.AppDataFolder, "Templates");
        Directory.CreateDirectory(folder);
        var copy = Path.Combine(folder, Path.GetFileName(templatePath));
        // Overwriting replaces any earlier copy that has the same file name.
        File.Copy(templatePath, copy, true);
        AddShellNew(normalized, "FileName", copy);
    }

    private static void AddShellNew(string extension, string valueName, string value)
    {
        // An empty NullFile value makes Explorer create an empty file, while FileName points it at
        // the template copy.
        using (var shellNew = Registry.CurrentUser.CreateSubKey($@"{Classes}\{extension}\{EnabledName}"))
            shellNew.SetValue(valueName, value);

        // Explorer names the new file from the type's ProgId, so a type no hive associates gets one.
        if (ReadMergedDefault($@"{Classes}\{extension}") != null)
            return;
        // For ".md", the ProgId is RightClickWrangler.md, shown as "MD File".
        var progId = "RightClickWrangler" + extension;
        using (var extensionKey = Registry.CurrentUser.CreateSubKey($@"{Classes}\{extension}"))
            extensionKey.SetValue(string.Empty, progId);
        using var progIdKey = Registry.CurrentUser.CreateSubKey($@"{Classes}\{progId}");
        progIdKey.SetValue(string.Empty, DefaultDisplayName(extension));
    }

    /// <summary>
    /// "md" becomes ".md"; a blank value, "." alone, or spaces and path characters are refused.
    /// </summary>
    private static string NormalizeExtension(string extension)
    {
        var trimmed = (extension ?? string.Empty).Trim();
        var normalized = trimmed.StartsWith('.') ? trimmed : "." + trimmed;
        // The character check starts at index 1, after the dot. For example, " md " trims to ".md"
        // and passes, while "my ext" becomes ".my ext" and is refused.
        if (normalized.Length < 2 || normalized.IndexOfAny([' ', '\t', '\\', '/', ':', '*', '?', '"', '<', '>', '|'], 1) >= 0)
            throw new ArgumentException($"'{extension}' is not a valid file extension. Enter one such as .md.", nameof(extension));
        return normalized;
    }

    private static void SetMachineEntryEnabled(string sourcePath, string targetPath)
    {
        var source = @"HKLM\" + sourcePath;
        var target = @"HKLM\" + targetPath;
        Directory.CreateDirectory(BackupService.BackupFolder);
        var backup = Path.Combine(BackupService.BackupFolder, $"NewMenu-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.reg");
        // The && chain stops at the first failing reg.exe step, so the key is copied only after
        // the export succeeds and deleted only after the copy; cmd.exe's exit code then reports
        // the failure. The runas verb needs UseShellExecute and asks for administrator approval.
        var startInfo = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c reg export \"{source}\" \"{backup}\" /y && reg copy \"{source}\" \"{target}\" /s /f && reg delete \"{source}\" /f",
            Verb = "runas",
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        try
        {
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("The elevated registry change could not be started.");
            // Waiting keeps SetEnabled from returning before the machine key has changed.
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"The elevated registry change failed with exit code {process.ExitCode}.");
        }
        catch (Win32Exception ex)
        {
            // Process.Start raises Win32Exception when the approval prompt is declined or the
            // elevated start fails.
            throw new InvalidOperationException("Administrator approval was refused or the elevated registry change could not run: " + ex.Message, ex);
        }
    }

    private static void CopyKey(RegistryKey source, RegistryKey target)
    {
        // Values keep their kind and unexpanded text, so an expandable string is copied as
        // written.
        foreach (var name in source.GetValueNames())
            target.SetValue(name, source.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames)!, source.GetValueKind(name));
        // Subkeys are copied depth first. A subkey that cannot be opened is still created, empty.
        foreach (var subKeyName in source.GetSubKeyNames())
        {
            using var sourceChild = source.OpenSubKey(subKeyName);
            using var targetChild = target.CreateSubKey(subKeyName);
            if (sourceChild != null)
                CopyKey(sourceChild, targetChild);
        }
    }

    private static string DescribeCreation(RegistryKey shellNew)
    {
        // The first value found decides the description, checked in the order NullFile, FileName,
        // Data, then Command.
        if (shellNew.GetValue("NullFile") != null)
            return "Empty file";
        if (shellNew.GetValue("FileName")?.ToString() is { } fileName)
            return "Template: " + Path.GetFileName(fileName);
        if (shellNew.GetValue("Data") != null)
            return "Data";
        return shellNew.GetValue("Command") != null ? "Command" : "Unknown";
    }

    /// <summary>
    /// Only the leading dots are removed and the rest is upper-cased, so ".tar.gz" gives "TAR.GZ
    /// File".
    /// </summary>
    private static string DefaultDisplayName(string extension) => extension.TrimStart('.').ToUpperInvariant() + " File";

    private static bool IsShellNewName(string name) =>
        name.Equals(EnabledName, StringComparison.OrdinalIgnoreCase) || name.Equals(DisabledName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The key's default value as Explorer sees it in HKEY_CLASSES_ROOT: HKCU first, then HKLM.
    /// </summary>
    private static string? ReadMergedDefault(string path) => new[] { Registry.CurrentUser, Registry.LocalMachine }
        .Select(hive => { using var key = hive.OpenSubKey(path); return key?.GetValue(string.Empty)?.ToString(); })
        .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
}
