/*
 * Describes one detected problem with an Open With entry for a file extension. The user-facing
 * Problem text is derived from Kind. Selected starts true and notifies bindings only on a real
 * change.
 */
using System.ComponentModel;

namespace RightClickWrangler.Models;

public sealed class OpenWithCleanupIssue : INotifyPropertyChanged
{
    /// <summary>
    /// Starts true, so each newly created issue begins selected.
    /// </summary>
    private bool _selected = true;

    public string Extension { get; set; } = string.Empty;
    public string ApplicationName { get; set; } = string.Empty;
    public string ExecutablePath { get; set; } = string.Empty;
    public bool IsProgId { get; set; }
    public string Source { get; set; } = string.Empty;
    public OpenWithCleanupIssueKind Kind { get; set; }
    public string RegistryToken { get; set; } = string.Empty;
    /// <summary>
    /// Any Kind other than a missing or duplicate application is described as a stale entry.
    /// </summary>
    public string Problem => Kind switch
    {
        OpenWithCleanupIssueKind.MissingApplication => "Program is missing",
        OpenWithCleanupIssueKind.DuplicateApplication => "Duplicate entry",
        _ => "Stale entry"
    };

    public bool Selected
    {
        get => _selected;
        set
        {
            if (_selected == value)
                return;

            _selected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
