/*
 * Asks for one line of text, prefilled with a starting value. Result stays null unless Save
 * accepts non-blank input, which is stored trimmed.
 */
using System.Windows;

namespace RightClickWrangler.Dialogs;

public partial class TextPromptWindow : Window
{
    public string? Result { get; private set; }

    public TextPromptWindow(string title, string prompt, string initialValue)
    {
        InitializeComponent();
        Title = title + " — RightClick Wrangler";
        PromptTitle.Text = title;
        PromptText.Text = prompt;
        ValueBox.Text = initialValue;
        // Focus and select-all wait for Loaded, so typing replaces the prefilled value at once.
        Loaded += (_, _) =>
        {
            ValueBox.Focus();
            ValueBox.SelectAll();
        };
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var value = ValueBox.Text.Trim();
        // Blank input keeps the dialog open.
        if (string.IsNullOrWhiteSpace(value))
        {
            MessageBox.Show(this, "Enter a name.", "RightClick Wrangler", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        Result = value;
        DialogResult = true;
    }
}
