/*
 * Describes one entry for a file extension. OriginLabel reads "Machine" only when Hive is HKLM in
 * any letter case; every other hive value, including the HKCU default, reads "User".
 */
namespace RightClickWrangler.Models;

public sealed class NewMenuEntry
{
    public bool Enabled { get; set; }
    public string Extension { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string ProgId { get; set; } = string.Empty;
    public string Hive { get; set; } = "HKCU";
    public string RegistryPath { get; set; } = string.Empty;
    public string CreationMethod { get; set; } = string.Empty;
    public string OriginLabel => Hive.Equals("HKLM", StringComparison.OrdinalIgnoreCase) ? "Machine" : "User";
    public string Status => Enabled ? "ENABLED" : "DISABLED";
}
