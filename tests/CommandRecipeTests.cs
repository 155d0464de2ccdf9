/*
 * Checks how CommandRecipeCatalog orders recipes and labels their availability, then turns one
 * recipe into menu commands. A fake code.exe is put first on PATH so the VS Code recipe resolves
 * to it, while the other programs stay undetected. The detected recipe's commands are added to
 * fresh settings and written by RebuildCustomMenus. The test then reads the registry keys for
 * three scopes back and confirms that a second CreateCommands call adds nothing.
 */
using Microsoft.Win32;
using RightClickWrangler.Models;
using RightClickWrangler.Services;
using static RightClickWrangler.Tests.TestEnvironment;

namespace RightClickWrangler.Tests;

public sealed class CommandRecipeTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so Reset runs before every test in this class.
    /// </summary>
    public CommandRecipeTests() => Reset();

    [Fact]
    public void RecipeFoundOnPathIsReadyAndAddsOneCommandPerTargetOnce()
    {
        var bin = Path.Combine(Root, "bin");
        Directory.CreateDirectory(bin);
        var code = Path.Combine(bin, "code.exe");
        File.WriteAllText(code, "");
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            var catalog = new CommandRecipeCatalog();
            var recipes = catalog.Load();

            // Requires the catalog to return recipes already sorted by Category and then by Name,
            // by comparing the ids in that order with the ids as returned.
            Assert.Equal(recipes.OrderBy(x => x.Category).ThenBy(x => x.Name).Select(x => x.Id), recipes.Select(x => x.Id));
            var vscode = recipes.Single(x => x.Id == "vscode-open");
            Assert.Equal(("READY", code, "Detected: " + code), (vscode.AvailabilityLabel, vscode.ResolvedCommand, vscode.AvailabilityReason));
            var notepad = recipes.Single(x => x.Id == "notepadpp-edit");
            // An undetected program can give either "GET APP" (Notepad++, Git Bash) or "NOT FOUND"
            // (WinMerge), and only the GET APP reason points to a button.
            Assert.Equal("GET APP", notepad.AvailabilityLabel);
            Assert.StartsWith("Required program was not detected: notepad++.exe. Use the button", notepad.AvailabilityReason);
            var winMerge = recipes.Single(x => x.Id == "winmerge-compare");
            Assert.Equal(("NOT FOUND", "Required program was not detected: WinMergeU.exe"), (winMerge.AvailabilityLabel, winMerge.AvailabilityReason));
            Assert.Equal("GET APP", recipes.Single(x => x.Id == "git-bash-here").AvailabilityLabel);

            var settings = new AppSettings();
            settings.CustomCommands.AddRange(catalog.CreateCommands(vscode, settings));
            new ContextMenuManager(new BackupService(), new CustomMenuRegistryWriter()).RebuildCustomMenus(settings, "Add recipe: " + vscode.Name);

            // The settings start empty, so each scope's single command is written as
            // RightClickWrangler.0. The file scope passes "%1", and both folder scopes pass "%V".
            foreach (var (scope, arguments) in new[] { ("*", "\"%1\""), ("Directory", "\"%V\""), ("Directory\\Background", "\"%V\"") })
            {
                var key = $@"Software\Classes\{scope}\shell\RightClickWrangler.0";
                Assert.Equal($"\"{code}\" {arguments}", Get(Registry.CurrentUser, key + @"\command", ""));
                Assert.Equal(code, Get(Registry.CurrentUser, key, "Icon"));
            }
            // The settings now hold the recipe's commands, so a second call must return an empty
            // list instead of adding duplicates.
            Assert.Empty(catalog.CreateCommands(vscode, settings));
        }
        finally
        {
            // Restored in finally so that a failed assertion does not leave the fake bin folder on
            // PATH for later tests.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
