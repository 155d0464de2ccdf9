/*
 * Lists the New-submenu (ShellNew) file types that NewMenuService scans, shows them in a
 * searchable grid, and lets the user enable, disable or add entries. Reload is the hub: it
 * rebuilds the collection from a fresh scan, rebinds the grid, reattaches the filter and resets
 * the buttons. Each successful change calls Reload, so the grid always shows the rescanned state
 * rather than an edited copy. Service failures are caught in each handler and shown as warning
 * boxes instead of propagating.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using RightClickWrangler.Models;
using RightClickWrangler.Services;

namespace RightClickWrangler.Dialogs;

public partial class NewMenuManagerWindow : Window
{
    /// <summary>
    /// One service instance serves every scan and change made from this window.
    /// </summary>
    private readonly NewMenuService _service = new();
    private ObservableCollection<NewMenuEntry> _entries = [];
    /// <summary>
    /// Stays null until the first successful Reload, which is why the search handler uses a
    /// null-conditional call.
    /// </summary>
    private ICollectionView? _view;

    public NewMenuManagerWindow()
    {
        InitializeComponent();
        // The scan waits until the window has loaded, so a scan failure's message box has a shown
        // owner window.
        Loaded += (_, _) => Reload();
    }

    private void Reload()
    {
        try
        {
            _entries = new ObservableCollection<NewMenuEntry>(_service.Scan());
            NewGrid.ItemsSource = _entries;
            // A new collection gets a new default view, so the filter has to be attached again on
            // every reload.
            _view = CollectionViewSource.GetDefaultView(_entries);
            _view.Filter = Filter;
            // The plural suffix is dropped only for a count of exactly one, e.g. 1 gives "file
            // type" and 3 gives "file types".
            DetailsText.Text = $"{_entries.Count} configurable ShellNew file type{(_entries.Count == 1 ? "" : "s")} found.";
            // Re-syncs the toggle button with whatever selection remains after the grid is
            // rebound.
            UpdateButtons();
        }
        catch (Exception ex)
        {
            ShowError("Could not scan the New menu.", ex);
        }
    }

    private bool Filter(object item)
    {
        if (item is not NewMenuEntry entry)
            return false;

        // A blank or whitespace-only query matches every entry; otherwise a case-insensitive
        // substring match on extension, display name or ProgId is enough, e.g. "MD" matches ".md".
        var query = SearchBox.Text.Trim();
        return query.Length == 0 ||
               entry.Extension.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
               entry.DisplayName.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
               entry.ProgId.Contains(query, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// Refresh makes the view re-run Filter against the current search text.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => _view?.Refresh();
    private void Refresh_Click(object sender, RoutedEventArgs e) => Reload();

    private void NewGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (NewGrid.SelectedItem is NewMenuEntry entry)
            DetailsText.Text = $"{entry.DisplayName} ({entry.Extension})\n{entry.OriginLabel} registration · {entry.CreationMethod}\n{entry.Hive}\\{entry.RegistryPath}";
        else
            DetailsText.Text = "Select a New menu item to inspect it.";
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        if (NewGrid.SelectedItem is NewMenuEntry entry)
        {
            ToggleButton.IsEnabled = true;
            ToggleButton.Content = entry.Enabled ? "Disable Selected" : "Enable Selected";
        }
        else ToggleButton.IsEnabled = false;
    }

    private void Toggle_Click(object sender, RoutedEventArgs e)
    {
        if (NewGrid.SelectedItem is not NewMenuEntry entry) return;

        var action = entry.Enabled ? "remove it from" : "restore it to";
        // The extra warning is added only for entries whose hive is HKLM, compared without regard
        // to case.
        var machineNote = entry.Hive.Equals("HKLM", StringComparison.OrdinalIgnoreCase)
            ? "\n\nThis is a machine-level registration, so the change applies to all users on this PC and Windows will request administrator approval."
            : "";
        var result = MessageBox.Show(this,
            $"{(entry.Enabled ? "Disable" : "Enable")} '{entry.DisplayName}' ({entry.Extension})?\n\nThis will {action} the New submenu. A registry backup is created first.{machineNote}",
            "RightClick Wrangler", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        try
        {
            // The entry is switched to the opposite of its current state, and a full rescan
            // follows instead of updating the row in place.
            _service.SetEnabled(entry, !entry.Enabled);
            Reload();
        }
        catch (Exception ex)
        {
            ShowError("Could not change the New menu item.", ex);
        }
    }

    private void AddEmpty_Click(object sender, RoutedEventArgs e)
    {
        var prompt = new TextPromptWindow("Add Empty File Type",
            "Enter the extension to add to New →, for example .md or .log. Existing file associations are preserved.",
            ".") { Owner = this };
        // Cancelling or leaving only whitespace aborts; the prompt starts with ".", so a lone "."
        // passes this check and goes to the service.
        if (prompt.ShowDialog() != true || string.IsNullOrWhiteSpace(prompt.Result)) return;

        try
        {
            _service.AddEmptyFileType(prompt.Result);
            Reload();
        }
        catch (Exception ex)
        {
            ShowError("Could not add the file type to New →.", ex);
        }
    }

    private void AddTemplate_Click(object sender, RoutedEventArgs e)
    {
        var prompt = new TextPromptWindow("Template File Type",
            "Enter the extension that should create a copy of a template file, for example .html.",
            ".") { Owner = this };
        if (prompt.ShowDialog() != true || string.IsNullOrWhiteSpace(prompt.Result)) return;

        var picker = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose the template file",
            CheckFileExists = true,
            Filter = "All files (*.*)|*.*"
        };
        // Cancelling the file picker abandons the whole add, including the extension already
        // entered.
        if (picker.ShowDialog(this) != true) return;

        try
        {
            _service.AddTemplateFile(prompt.Result, picker.FileName);
            Reload();
        }
        catch (Exception ex)
        {
            ShowError("Could not add the template to New →.", ex);
        }
    }

    private void Done_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// The exception's own message is appended below the summary so the cause is visible to the
    /// user.
    /// </summary>
    private void ShowError(string message, Exception ex) =>
        MessageBox.Show(this, $"{message}\n\n{ex.Message}", "RightClick Wrangler", MessageBoxButton.OK, MessageBoxImage.Warning);
}
