namespace RightClickWrangler.Models;

/// <summary>
/// A problem found by diagnostics and the targets its automatic fix works on. Hive is "HKCU" or
/// "HKLM"; RegistryPath is the key's path under that hive.
/// </summary>
public sealed class DiagnosticIssue
{
    public string Title { get; set; } = string.Empty;
    public DiagnosticFixKind FixKind { get; set; }
    public string? Hive { get; set; }
    public string? RegistryPath { get; set; }
    public string? ValueName { get; set; }
    public string? Clsid { get; set; }
    public string? FilePath { get; set; }
}
