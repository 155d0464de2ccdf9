/*
 * A window that exports the user's custom right-click commands and submenus to a pack file, and
 * imports such a pack back into the settings. The settings are loaded once when the window opens
 * and kept in _settings. Export reads them, asks for a name, a description and a target file, then
 * has MenuPackService build and save the pack. Import loads a pack, shows a preview, and lets the
 * user choose Merge or Replace. It then backs up, changes the settings, saves them and rebuilds
 * the registry menus, in that order.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using RightClickWrangler.Models;
using RightClickWrangler.Services;

namespace RightClickWrangler.Dialogs;

public partial class MenuPackManagerWindow : Window
{
    private readonly SettingsService _settingsService = new();
    private readonly MenuPackService _packService = new();
    /// <summary>
    /// Registry rebuilds after an import go through this manager, which gets its own backup service
    /// and registry writer.
    /// </summary>
    private readonly ContextMenuManager _manager = new(new BackupService(), new CustomMenuRegistryWriter());
    /// <summary>
    /// Import changes this object through MenuPackService.Import, and UpdateSummary and Export read
    /// it afterwards, so it always shows the imported state.
    /// </summary>
    private AppSettings _settings;

    /// <summary>
    /// Set only after an import has saved and rebuilt the menus, so whoever opened the window can
    /// tell that the settings changed.
    /// </summary>
    public bool ConfigurationChanged { get; private set; }

    public MenuPackManagerWindow()
    {
        InitializeComponent();
        _settings = _settingsService.Load();
        UpdateSummary();
    }

    private void UpdateSummary()
    {
        // Proxy entries are counted as adopted, machine-specific items and are left out of the
        // portable count. For example, 1 portable command and 3 menus give "1 portable command · 3
        // submenus", with no second line when there are no adopted items.
        var portableCommands = _settings.CustomCommands.Count(x => !x.IsProxy);
        var adoptedCommands = _settings.CustomCommands.Count(x => x.IsProxy);
        ExportSummaryText.Text = $"{portableCommands} portable command{(portableCommands == 1 ? string.Empty : "s")} · {_settings.CustomMenus.Count} submenu{(_settings.CustomMenus.Count == 1 ? string.Empty : "s")}" +
                                 (adoptedCommands > 0 ? $"\n{adoptedCommands} machine-specific adopted item{(adoptedCommands == 1 ? string.Empty : "s")} will stay on this PC and will not be exported." : string.Empty);
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        var nameDialog = new TextPromptWindow("Menu Pack Name", "Give this reusable right-click setup a name.", "My RightClick Wrangler Pack") { Owner = this };
        // Cancelling either prompt, or leaving it blank, ends the export before the file picker
        // opens.
        if (nameDialog.ShowDialog() != true || string.IsNullOrWhiteSpace(nameDialog.Result)) return;

        var descriptionDialog = new TextPromptWindow("Menu Pack Description", "Add a short description for this pack.", "Reusable RightClick Wrangler command setup") { Owner = this };
        if (descriptionDialog.ShowDialog() != true || string.IsNullOrWhiteSpace(descriptionDialog.Result)) return;

        var dialog = new SaveFileDialog
        {
            Title = "Export RightClick Wrangler Menu Pack",
            Filter = "RightClick Wrangler Pack (*.rcwpack)|*.rcwpack",
            AddExtension = true,
            DefaultExt = ".rcwpack",
            FileName = SanitizeFileName(nameDialog.Result) + ".rcwpack"
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            // The pack records the assembly version as major.minor.build, or "0.7.3" when the
            // assembly has no version.
            var pack = _packService.CreatePack(_settings, nameDialog.Result, descriptionDialog.Result, typeof(MenuPackManagerWindow).Assembly.GetName().Version?.ToString(3) ?? "0.7.3");
            _packService.Save(dialog.FileName, pack);
            ActivityText.Text = $"Exported '{pack.Name}'\n{pack.Commands.Count} commands · {pack.Menus.Count} submenus\n{dialog.FileName}";
        }
        catch (Exception ex)
        {
            ShowError("Could not export the menu pack.", ex);
        }
    }

    private void Import_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import RightClick Wrangler Menu Pack",
            Filter = "RightClick Wrangler Pack (*.rcwpack)|*.rcwpack|JSON files (*.json)|*.json",
            CheckFileExists = true
        };
        if (dialog.ShowDialog(this) != true) return;

        try
        {
            var pack = _packService.Load(dialog.FileName);
            // Trim removes the trailing space that an empty Arguments would otherwise leave on
            // each command line.
            var preview = string.Join("\n", pack.Commands.Take(12).Select(x => $"• {x.Name}  [{x.ScopeClass}]  →  {x.Command} {x.Arguments}".Trim())
                .Concat(pack.Menus.Take(8).Select(x => $"• Submenu: {x.Name}  [{x.ScopeClass}]")));
            // Previews are capped at 12 commands and 8 submenus, so up to 20 lines. The note
            // appears whenever either list is cut.
            var suffix = pack.Commands.Count > 12 || pack.Menus.Count > 8 ? "\n• …additional items not shown" : string.Empty;
            var message = $@"{pack.Name}

{pack.Description}

{pack.Commands.Count} commands · {pack.Menus.Count} submenus
Created: {pack.CreatedUtc.LocalDateTime:g}

PACK CONTENTS
{preview}{suffix}

Imported commands can launch programs when you later click them. Only import a pack you trust.

YES = Merge with current Wrangler items
NO = Replace current portable Wrangler-created items
CANCEL = Do nothing";
            var choice = MessageBox.Show(this, message, "Import Menu Pack", MessageBoxButton.YesNoCancel, MessageBoxImage.Information);
            if (choice == MessageBoxResult.Cancel) return;

            // Merge is Yes and Replace is No; Cancel already returned above.
            bool replace = choice == MessageBoxResult.No;
            var backup = new BackupService();
            // The backup is taken before Import changes _settings, so the earlier state can be
            // restored if a later step throws.
            backup.CreateSafetyBackup("Import menu pack: " + pack.Name);
            // Import changes _settings in place and returns the number of commands and submenus it
            // added.
            var (commands, menus) = _packService.Import(_settings, pack, replace);
            _settingsService.Save(_settings);
            // The settings are saved first, then the registry menus are rebuilt from the same
            // _settings object.
            _manager.RebuildCustomMenus(_settings, "Import menu pack: " + pack.Name);
            ConfigurationChanged = true;
            UpdateSummary();
            ActivityText.Text = $"Imported '{pack.Name}' using {(replace ? "Replace" : "Merge")} mode.\nAdded {commands} commands and {menus} submenus.\nExplorer was refreshed without restarting it.";
        }
        catch (Exception ex)
        {
            ShowError("Could not import the menu pack.", ex);
        }
    }

    private static string SanitizeFileName(string text)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Each character that is not valid in a file name becomes '_', so "A/B" becomes "A_B". If
        // nothing is left after trimming, a default name is used.
        var clean = new string(text.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(clean) ? "RightClick-Wrangler-Pack" : clean;
    }

    private void Done_Click(object sender, RoutedEventArgs e) => Close();

    private void ShowError(string message, Exception ex)
    {
        // The exception's message is added below the friendly text, separated by a blank line.
        MessageBox.Show(this, message + "\n\n" + ex.Message, "RightClick Wrangler", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
