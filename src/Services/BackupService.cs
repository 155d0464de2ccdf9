/*
 * Exports HKCU\Software\Classes, with its values and subkeys, into a timestamped UTF-16 .reg file
 * in the local app-data Backups folder. CreateSafetyBackup writes the header and the reason.
 * Export then walks the tree depth first and formats each value in regedit 5.00 syntax through
 * Quote and Hex.
 */
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace RightClickWrangler.Services;

/// <summary>
/// Writes HKCU\Software\Classes to a .reg file that the registry editor can restore.
/// </summary>
public sealed class BackupService
{
    public static string BackupFolder => Path.Combine(LogService.LocalDataFolder, "Backups");

    public string CreateSafetyBackup(string reason)
    {
        Directory.CreateDirectory(BackupFolder);
        // The GUID keeps two backups taken in the same second from overwriting each other.
        var path = Path.Combine(BackupFolder, $"Backup-{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.reg");
        using var writer = new StreamWriter(path, false, Encoding.Unicode);
        // Line endings in the reason become spaces so the reason stays on its single comment line.
        writer.Write("Windows Registry Editor Version 5.00\r\n\r\n; RightClick Wrangler safety backup: " + reason.ReplaceLineEndings(" ") + "\r\n");
        using var classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes");
        if (classes != null)
            Export(classes, writer);
        return path;
    }

    private static void Export(RegistryKey key, StreamWriter writer)
    {
        writer.Write("\r\n[" + key.Name + "]\r\n");
        foreach (var name in key.GetValueNames())
        {
            var kind = key.GetValueKind(name);
            // DoNotExpandEnvironmentNames keeps %VAR% text as stored, so a restore writes back the
            // same expandable string.
            var value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            // A DWORD of -1 prints as dword:ffffffff. Expandable strings end with one UTF-16 null.
            // Multi-strings get a null after each string plus one more.
            var data = kind switch
            {
                RegistryValueKind.String => Quote((string)value!),
                RegistryValueKind.DWord => $"dword:{(int)value!:x8}",
                RegistryValueKind.ExpandString => Hex(kind, Encoding.Unicode.GetBytes((string)value! + "\0")),
                RegistryValueKind.MultiString => Hex(kind, Encoding.Unicode.GetBytes(string.Concat(((string[])value!).Select(x => x + "\0")) + "\0")),
                RegistryValueKind.QWord => Hex(kind, BitConverter.GetBytes((long)value!)),
                _ => Hex(kind, value as byte[] ?? [])
            };
            // The unnamed default value is written as @.
            writer.Write((name.Length == 0 ? "@" : Quote(name)) + "=" + data + "\r\n");
        }

        foreach (var subKeyName in key.GetSubKeyNames())
        {
            try
            {
                using var subKey = key.OpenSubKey(subKeyName);
                if (subKey != null)
                    Export(subKey, writer);
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException)
            {
                // A key the user may not read is left out rather than failing the whole backup.
            }
        }
    }

    private static string Quote(string text) => "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Binary data is "hex:"; other kinds name their type number, for example hex(2) for expandable
    /// strings and hex(b) for QWORDs.
    /// </summary>
    private static string Hex(RegistryValueKind kind, byte[] bytes) =>
        (kind == RegistryValueKind.Binary ? "hex:" : $"hex({Math.Max(0, (int)kind):x}):") + string.Join(",", bytes.Select(b => b.ToString("x2")));
}
