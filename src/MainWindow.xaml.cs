/*
 * Shows the right-click entries of the scope chosen in ScopeBox beside the recipe list, and opens
 * the details, menu-pack and New-menu dialogs. One AppSettings is held in memory. A recipe click
 * adds commands to it, saves it, and has ContextMenuManager back up the registry and rewrite all
 * custom keys from it. Read and write failures end in a warning box instead of escaping.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using RightClickWrangler.Dialogs;
using RightClickWrangler.Models;
using RightClickWrangler.Services;

namespace RightClickWrangler;

/// <summary>
/// The context-menu list of one scope, the ready-made command recipes, and the dialogs.
/// </summary>
public partial class MainWindow : Window
{
    private readonly SettingsService _settingsService = new();
    private readonly CommandRecipeCatalog _catalog = new();
    private readonly ContextMenuManager _manager = new(new BackupService(), new CustomMenuRegistryWriter());
    private AppSettings _settings;

    public MainWindow()
    {
        InitializeComponent();
        _settings = _settingsService.Load();
        RecipeList.ItemsSource = _catalog.Load();
        ScopeBox.ItemsSource = ContextScope.BuiltIns;
        // Index 0 is "All files", the "*" class, which is the first entry of
        // ContextScope.BuiltIns.
        ScopeBox.SelectedIndex = 0;
    }

    private void LoadEntries()
    {
        // With no scope selected, the list is left as it was.
        if (ScopeBox.SelectedItem is not ContextScope scope) return;
        try
        {
            EntryList.ItemsSource = _manager.LoadEntries(scope.RegistryClass);
        }
        catch (Exception ex)
        {
            ShowError("Could not read the right-click menu.", ex);
        }
    }

    private void Scope_SelectionChanged(object sender, SelectionChangedEventArgs e) => LoadEntries();
    private void Refresh_Click(object sender, RoutedEventArgs e) => LoadEntries();

    private void Details_Click(object sender, RoutedEventArgs e)
    {
        if (EntryList.SelectedItem is MenuEntry entry)
            new TechnicalDetailsWindow(entry) { Owner = this }.ShowDialog();
    }

    private void MenuPacks_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new MenuPackManagerWindow { Owner = this };
        dialog.ShowDialog();
        // The dialog may have saved new settings. Reloading them keeps Recipe_Click from later
        // saving the stale in-memory copy over them.
        if (!dialog.ConfigurationChanged) return;
        _settings = _settingsService.Load();
        LoadEntries();
    }

    private void NewMenu_Click(object sender, RoutedEventArgs e) => new NewMenuManagerWindow { Owner = this }.ShowDialog();

    private void Recipe_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not CommandRecipe recipe) return;
        try
        {
            if (recipe.CanOpenDownloadPage)
            {
                Process.Start(new ProcessStartInfo(recipe.DownloadUrl!) { UseShellExecute = true });
                return;
            }

            var commands = _catalog.CreateCommands(recipe, _settings);
            if (commands.Count == 0)
            {
                MessageBox.Show(this, $"'{recipe.Name}' is already added to the right-click menu.", "RightClick Wrangler", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The settings are saved before the registry is rebuilt from them. The list is
            // reloaded last so it shows the keys just written.
            _settings.CustomCommands.AddRange(commands);
            _settingsService.Save(_settings);
            _manager.RebuildCustomMenus(_settings, "Add recipe: " + recipe.Name);
            LoadEntries();
        }
        catch (Exception ex)
        {
            ShowError($"Could not add '{recipe.Name}'.", ex);
        }
    }

    private void ShowError(string message, Exception ex) =>
        MessageBox.Show(this, $"{message}\n\n{ex.Message}", "RightClick Wrangler", MessageBoxButton.OK, MessageBoxImage.Warning);
}
