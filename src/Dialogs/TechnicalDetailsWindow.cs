/*
 * Shows a read-only summary of one MenuEntry. The constructor copies the entry's labels and
 * details into named text elements once, and the only button handler closes the window.
 */
using System.Windows;
using RightClickWrangler.Models;

namespace RightClickWrangler.Dialogs;

public partial class TechnicalDetailsWindow : Window
{
    public TechnicalDetailsWindow(MenuEntry entry)
    {
        InitializeComponent();
        Title = entry.Name + " — Context Menu Details";
        EntryNameText.Text = entry.Name;
        SubtitleText.Text = entry.FriendlySubtitle;
        IdentityText.Text = entry.IdentityLabel;
        ConfidenceText.Text = entry.ConfidenceLabel;
        // Blank or whitespace-only vendor and product values show "Not identified" instead of an
        // empty field.
        VendorText.Text = string.IsNullOrWhiteSpace(entry.Vendor) ? "Not identified" : entry.Vendor;
        ProductText.Text = string.IsNullOrWhiteSpace(entry.Product) ? "Not identified" : entry.Product;
        ControlText.Text = $"{entry.ControlLabel} · {entry.TypeLabel} · {entry.SourceLabel}";
        TechnicalText.Text = entry.TechnicalDetails;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
