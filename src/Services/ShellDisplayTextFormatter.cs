using System.Text.RegularExpressions;
using RightClickWrangler.Models;

namespace RightClickWrangler.Services;

/// <summary>
/// Turns registry labels and file metadata into the text shown in the context-menu list.
/// </summary>
public static class ShellDisplayTextFormatter
{
    /// <summary>
    /// Drops '&amp;' accelerator marks ("&amp;&amp;" stays one '&amp;'), folds white space and trims.
    /// A blank label falls back to the key name, treated the same way.
    /// </summary>
    public static string NormalizeMenuLabel(string? label, string? keyName)
    {
        var text = FoldWhiteSpace(StripAccelerators(label));
        return text.Length > 0 ? text : FoldWhiteSpace(StripAccelerators(keyName));
    }

    /// <summary>
    /// Drops trademark and copyright marks; null gives an empty string.
    /// </summary>
    public static string NormalizeProductText(string? text) =>
        FoldWhiteSpace(Regex.Replace(text ?? string.Empty, @"[®™©]|\((R|TM)\)", string.Empty, RegexOptions.IgnoreCase));

    /// <summary>
    /// What the entry does and where it appears, as one sentence ending in a full stop.
    /// </summary>
    public static string BuildPurposeDescription(MenuEntry entry, string? product, string? description)
    {
        product = NormalizeProductText(product);
        description = NormalizeProductText(description).TrimEnd('.');
        var purpose = description.Length > 0 ? description : entry.Kind switch
        {
            MenuEntryKind.WranglerCommand => "Custom command",
            MenuEntryKind.WranglerSubmenu => "Custom submenu",
            MenuEntryKind.ShellExtension => product.Length > 0 ? "Shell extension of " + product : "Shell extension",
            _ => product.Length > 0 ? "Runs " + product : "Runs a command"
        };
        var scope = ContextScope.BuiltIns.FirstOrDefault(s => s.RegistryClass.Equals(entry.ScopeClass, StringComparison.OrdinalIgnoreCase))?.DisplayName ?? entry.ScopeClass;
        return $"{purpose}; appears on {scope}.";
    }

    private static string StripAccelerators(string? text) => (text ?? string.Empty).Replace("&&", "\0").Replace("&", string.Empty).Replace('\0', '&');

    private static string FoldWhiteSpace(string text) => Regex.Replace(text, @"\s+", " ").Trim();
}
