using System.IO;
using Microsoft.Win32;
using RightClickWrangler.Models;

namespace RightClickWrangler.Services;

/// <summary>
/// Writes the custom commands and submenus as HKCU\Software\Classes\&lt;scope&gt;\shell\RightClickWrangler.&lt;n&gt;
/// keys, and remembers each scope it wrote to so that a later rebuild can remove them all.
/// </summary>
public sealed class CustomMenuRegistryWriter
{
    public const string KeyPrefix = "RightClickWrangler.";
    private const string StateKeyPath = @"Software\RightClick Wrangler";
    private const string WrittenScopesValue = "WrittenScopes";
    private const int SeparatorBeforeFlag = 0x40;

    private readonly string _appPath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "RightClickWrangler.exe");

    /// <summary>
    /// Removes every RightClickWrangler.* key from every scope an earlier Write wrote to.
    /// </summary>
    public void RemoveWrittenItems()
    {
        foreach (var scope in ReadWrittenScopes())
        {
            using var shell = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{scope}\shell", true);
            if (shell == null)
                continue;
            foreach (var name in shell.GetSubKeyNames().Where(x => x.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase)))
                shell.DeleteSubKeyTree(name, false);
        }
    }

    /// <summary>
    /// Writes the enabled commands and then the enabled submenus of each scope. The scopes are
    /// recorded before any key is written.
    /// </summary>
    public void Write(AppSettings settings)
    {
        var commands = settings.CustomCommands.Where(x => x.Enabled).ToList();
        var menus = settings.CustomMenus.Where(x => x.Enabled).ToList();
        var scopes = commands.Select(x => x.ScopeClass).Concat(menus.Select(x => x.ScopeClass)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        using (var state = Registry.CurrentUser.CreateSubKey(StateKeyPath))
            state.SetValue(WrittenScopesValue, ReadWrittenScopes().Concat(scopes).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(), RegistryValueKind.MultiString);

        foreach (var scope in scopes)
        {
            using var shell = Registry.CurrentUser.CreateSubKey($@"Software\Classes\{scope}\shell");
            var n = 0;
            foreach (var command in commands.Where(x => x.ScopeClass.Equals(scope, StringComparison.OrdinalIgnoreCase)))
                WriteCommand(shell, KeyPrefix + n++, command.Name, command.Icon, command.Command, command.Arguments, false);
            foreach (var menu in menus.Where(x => x.ScopeClass.Equals(scope, StringComparison.OrdinalIgnoreCase)))
                WriteMenu(shell, KeyPrefix + n++, menu.Name, menu.Icon, menu.Items, false);
        }
    }

    private static string[] ReadWrittenScopes()
    {
        using var state = Registry.CurrentUser.OpenSubKey(StateKeyPath);
        return state?.GetValue(WrittenScopesValue) as string[] ?? [];
    }

    private void WriteCommand(RegistryKey shell, string keyName, string name, string? icon, string command, string arguments, bool separatorBefore)
    {
        using var key = WriteVerb(shell, keyName, name, icon, separatorBefore);
        using var commandKey = key.CreateSubKey("command");
        commandKey.SetValue(string.Empty, ("\"" + Resolve(command).Trim('"') + "\" " + arguments).TrimEnd());
    }

    /// <summary>
    /// A submenu's items go under its own shell key in order; a separator marks the item after it.
    /// </summary>
    private void WriteMenu(RegistryKey shell, string keyName, string name, string? icon, List<CustomMenuItem> items, bool separatorBefore)
    {
        using var key = WriteVerb(shell, keyName, name, icon, separatorBefore);
        key.SetValue("SubCommands", string.Empty);
        using var itemsShell = key.CreateSubKey("shell");
        var n = 0;
        var separator = false;
        foreach (var item in items)
        {
            if (item.Type == CustomItemType.Separator)
            {
                separator = true;
                continue;
            }
            if (item.Type == CustomItemType.Submenu)
                WriteMenu(itemsShell, (n++).ToString("D3"), item.Name, item.Icon, item.Items, separator);
            else
                WriteCommand(itemsShell, (n++).ToString("D3"), item.Name, item.Icon, item.Command, item.Arguments, separator);
            separator = false;
        }
    }

    private RegistryKey WriteVerb(RegistryKey shell, string keyName, string name, string? icon, bool separatorBefore)
    {
        var key = shell.CreateSubKey(keyName);
        key.SetValue("MUIVerb", name);
        if (!string.IsNullOrWhiteSpace(icon))
            key.SetValue("Icon", Resolve(icon));
        if (separatorBefore)
            key.SetValue("CommandFlags", SeparatorBeforeFlag, RegistryValueKind.DWord);
        return key;
    }

    /// <summary>
    /// The $WRANGLER$ token kept by CommandRecipeCatalog becomes this program's path.
    /// </summary>
    private string Resolve(string value) => value.Equals("$WRANGLER$", StringComparison.OrdinalIgnoreCase) ? _appPath : value;
}
