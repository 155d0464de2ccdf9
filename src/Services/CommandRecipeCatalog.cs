/*
 * Loads a catalog of context-menu command recipes from an embedded JSON resource, resolves each
 * recipe's command and icon tokens to concrete paths, and records whether the recipe can be used
 * on this machine. Load deserializes the list, runs ResolveRecipe on each recipe, then sorts them.
 * CreateCommands turns an available recipe into one custom command per target, skipping targets
 * the settings already hold. Executables are looked up as given, then in the PATH folders, then in
 * a fixed table of common install locations. CreateCommands reads IsAvailable and the resolved
 * fields, so it depends on ResolveRecipe having already run on the recipe.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;
using RightClickWrangler.Models;

namespace RightClickWrangler.Services;

public sealed class CommandRecipeCatalog
{
    /// <summary>
    /// Path of the running executable. ResolveToken substitutes it for $WRANGLER$, and the
    /// availability check accepts any command equal to it.
    /// </summary>
    private readonly string _appPath;

    public CommandRecipeCatalog()
    {
        // ProcessPath can be null, so the fallback joins the base directory with the executable's
        // file name.
        _appPath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "RightClickWrangler.exe");
    }

    public IReadOnlyList<CommandRecipe> Load()
    {
        try
        {
            var assembly = Assembly.GetExecutingAssembly();
            // Manifest resource names carry a namespace prefix, so the match is a case-insensitive
            // suffix test. If several names match, the first one is used.
            var resourceName = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith("Data.command-recipes.json", StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
                throw new InvalidDataException("Embedded command recipe catalog was not found.");
            using var stream = assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidDataException("Embedded command recipe catalog could not be opened.");
            // A JSON literal null deserializes to null, so `?? []` turns it into an empty list.
            // Property names are matched case-insensitively.
            var recipes = JsonSerializer.Deserialize<List<CommandRecipe>>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
            // Every recipe is resolved before sorting, so each returned recipe already has its
            // availability and reason filled in.
            foreach (var recipe in recipes)
                ResolveRecipe(recipe);
            return recipes.OrderBy(x => x.Category).ThenBy(x => x.Name).ToArray();
        }
        catch (Exception ex)
        {
            // Any failure here, whether a missing resource, malformed JSON or an exception during
            // resolution, is logged and produces an empty catalog, so Load itself does not throw.
            LogService.Error("Could not load the command recipe catalog", ex);
            return Array.Empty<CommandRecipe>();
        }
    }

    public IReadOnlyList<CustomTopLevelCommand> CreateCommands(CommandRecipe recipe, AppSettings settings)
    {
        // The exception message is the reason text that ResolveRecipe computed.
        if (!recipe.IsAvailable)
            throw new InvalidOperationException(recipe.AvailabilityReason);

        var commands = new List<CustomTopLevelCommand>();
        foreach (var target in recipe.Targets)
        {
            // A target is skipped when the settings already hold a command with this recipe id and
            // scope class, compared case-insensitively. A second call for the same recipe
            // therefore returns an empty list. For example, two targets with one already present
            // yield one command.
            if (settings.CustomCommands.Any(x =>
                    string.Equals(x.SourceRecipeId, recipe.Id, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(x.ScopeClass, target.ScopeClass, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            commands.Add(new CustomTopLevelCommand
            {
                Name = recipe.Name,
                ScopeClass = target.ScopeClass,
                Command = recipe.Command.Equals("$WRANGLER$", StringComparison.OrdinalIgnoreCase) ? "$WRANGLER$" : recipe.ResolvedCommand,
                Arguments = target.Arguments,
                Icon = recipe.Icon?.Equals("$WRANGLER$", StringComparison.OrdinalIgnoreCase) == true ? "$WRANGLER$" : recipe.ResolvedIcon,
                Enabled = true,
                SourceRecipeId = recipe.Id,
                Description = recipe.Description
            });
        }

        return commands;
    }

    private void ResolveRecipe(CommandRecipe recipe)
    {
        // ResolveToken expands environment variables first, so a variable that expands to a
        // special token is still recognized.
        recipe.ResolvedCommand = ResolveToken(recipe.Command);
        recipe.ResolvedIcon = string.IsNullOrWhiteSpace(recipe.Icon) ? null : ResolveToken(recipe.Icon);

        // With no required executable, the recipe is available if its command exists as a file,
        // can be found through FindExecutable, or is this application's own path.
        if (string.IsNullOrWhiteSpace(recipe.RequiresExecutable))
        {
            recipe.IsAvailable = File.Exists(Environment.ExpandEnvironmentVariables(recipe.ResolvedCommand)) ||
                                 FindExecutable(recipe.ResolvedCommand) != null ||
                                 recipe.ResolvedCommand.Equals(_appPath, StringComparison.OrdinalIgnoreCase);
            recipe.AvailabilityReason = recipe.IsAvailable ? "Ready to add." : "Command could not be found: " + recipe.ResolvedCommand;
            return;
        }

        var requiredExecutable = ResolveToken(recipe.RequiresExecutable);
        // A required executable given as an existing path is used directly; otherwise it goes
        // through PATH and known-location lookup.
        var found = File.Exists(requiredExecutable) ? requiredExecutable : FindExecutable(requiredExecutable);
        if (found == null)
        {
            recipe.IsAvailable = false;
            // The message quotes the raw RequiresExecutable value rather than the resolved one.
            // CanOpenDownloadPage only changes the wording.
            recipe.AvailabilityReason = recipe.CanOpenDownloadPage
                ? "Required program was not detected: " + recipe.RequiresExecutable + ". Use the button to open its official installer/download page."
                : "Required program was not detected: " + recipe.RequiresExecutable;
            return;
        }

        recipe.IsAvailable = true;
        recipe.AvailabilityReason = "Detected: " + found;
        // A bare name such as "code.exe" is replaced by the detected full path. A command that
        // already contains a path keeps the value that ResolveToken produced.
        if (IsSimpleExecutableName(recipe.Command))
            recipe.ResolvedCommand = found;
        if (recipe.Icon != null && IsSimpleExecutableName(recipe.Icon))
            recipe.ResolvedIcon = found;
    }

    /// <summary>
    /// Special tokens must make up the whole value after expansion and are compared
    /// case-insensitively. $GITBASH$ stays unchanged if Git Bash is not found.
    /// </summary>
    private string ResolveToken(string value)
    {
        var resolved = Environment.ExpandEnvironmentVariables(value);
        if (resolved.Equals("$WRANGLER$", StringComparison.OrdinalIgnoreCase))
            return _appPath;
        if (resolved.Equals("$GITBASH$", StringComparison.OrdinalIgnoreCase))
            return FindGitBash() ?? resolved;
        return resolved;
    }

    /// <summary>
    /// "code.exe" gives true, while "tools\\x.exe" and "code" give false.
    /// </summary>
    private static bool IsSimpleExecutableName(string value)
    {
        return !value.Contains('\\') &&
               !value.Contains('/') &&
               value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }

    private static string? FindExecutable(string executable)
    {
        if (string.IsNullOrWhiteSpace(executable))
            return null;
        // Surrounding quotes are stripped before expansion, so a quoted path still passes the
        // File.Exists test.
        var unquoted = Environment.ExpandEnvironmentVariables(executable.Trim('"'));
        if (File.Exists(unquoted))
            return Path.GetFullPath(unquoted);
        // A value containing a directory separator is treated as a path. If no file exists there,
        // the search stops instead of trying PATH.
        if (unquoted.Contains(Path.DirectorySeparatorChar) || unquoted.Contains(Path.AltDirectorySeparatorChar))
            return null;

        // PATH entries are split, empty entries dropped, and each entry trimmed and unquoted. The
        // first folder, in PATH order, that contains the file wins.
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            try
            {
                var candidate = Path.Combine(folder.Trim('"'), unquoted);
                if (File.Exists(candidate))
                    return candidate;
            }
            catch { }
        }

        // The fixed install locations are tried only after PATH finds nothing.
        foreach (var candidate in GetKnownCandidates(unquoted))
        {
            try
            {
                if (File.Exists(candidate))
                    return candidate;
            }
            catch { }
        }
        return null;
    }

    private static IEnumerable<string> GetKnownCandidates(string executable)
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

        // The table keys are lowercase and the input is lowered with the invariant culture, so
        // "Code.EXE" matches "code.exe". Names not in the table yield no candidates. The
        // i_view64.exe entry also lists i_view32.exe paths, so that lookup can return the 32-bit
        // program.
        return executable.ToLowerInvariant() switch
        {
            "code.exe" => [Path.Combine(localApp, "Programs", "Microsoft VS Code", "Code.exe"), Path.Combine(programFiles, "Microsoft VS Code", "Code.exe")],
            "notepad++.exe" => [Path.Combine(programFiles, "Notepad++", "notepad++.exe"), Path.Combine(programFilesX86, "Notepad++", "notepad++.exe")],
            "sublime_text.exe" => [Path.Combine(programFiles, "Sublime Text", "sublime_text.exe"), Path.Combine(programFiles, "Sublime Text 3", "sublime_text.exe"), Path.Combine(programFilesX86, "Sublime Text", "sublime_text.exe")],
            "7zfm.exe" => [Path.Combine(programFiles, "7-Zip", "7zFM.exe"), Path.Combine(programFilesX86, "7-Zip", "7zFM.exe")],
            "vlc.exe" => [Path.Combine(programFiles, "VideoLAN", "VLC", "vlc.exe"), Path.Combine(programFilesX86, "VideoLAN", "VLC", "vlc.exe")],
            "paintdotnet.exe" => [Path.Combine(programFiles, "paint.net", "paintdotnet.exe"), Path.Combine(programFilesX86, "paint.net", "paintdotnet.exe")],
            "xnviewmp.exe" => [Path.Combine(programFiles, "XnViewMP", "xnviewmp.exe"), Path.Combine(programFilesX86, "XnViewMP", "xnviewmp.exe"), Path.Combine(programFiles, "XnView MP", "xnviewmp.exe")],
            "i_view64.exe" => [Path.Combine(programFiles, "IrfanView", "i_view64.exe"), Path.Combine(programFilesX86, "IrfanView", "i_view64.exe"), Path.Combine(programFilesX86, "IrfanView", "i_view32.exe"), Path.Combine(programFiles, "IrfanView", "i_view32.exe")],
            "i_view32.exe" => [Path.Combine(programFilesX86, "IrfanView", "i_view32.exe"), Path.Combine(programFiles, "IrfanView", "i_view32.exe")],
            "winmergeu.exe" => [Path.Combine(programFiles, "WinMerge", "WinMergeU.exe"), Path.Combine(programFilesX86, "WinMerge", "WinMergeU.exe")],
            "everything.exe" => [Path.Combine(programFiles, "Everything", "Everything.exe"), Path.Combine(programFilesX86, "Everything", "Everything.exe")],
            "python.exe" => [Path.Combine(localApp, "Programs", "Python", "Python313", "python.exe"), Path.Combine(localApp, "Programs", "Python", "Python312", "python.exe"), Path.Combine(localApp, "Programs", "Python", "Python311", "python.exe"), Path.Combine(userProfile, "AppData", "Local", "Microsoft", "WindowsApps", "python.exe")],
            "node.exe" => [Path.Combine(programFiles, "nodejs", "node.exe"), Path.Combine(programFilesX86, "nodejs", "node.exe")],
            "git.exe" => [Path.Combine(programFiles, "Git", "cmd", "git.exe"), Path.Combine(programFilesX86, "Git", "cmd", "git.exe"), Path.Combine(localApp, "Programs", "Git", "cmd", "git.exe")],
            "gimp.exe" => FindGimpCandidates(programFiles, programFilesX86),
            "wt.exe" => [Path.Combine(localApp, "Microsoft", "WindowsApps", "wt.exe")],
            "wsl.exe" => [Path.Combine(windows, "System32", "wsl.exe")],
            _ => Array.Empty<string>()
        };
    }

    /// <summary>
    /// Each root is searched recursively for gimp*.exe, skipping file names that contain "console"
    /// and taking at most 8 per root. The roots are checked in order, so GIMP 3 candidates come
    /// first and FindExecutable returns the first one that exists.
    /// </summary>
    private static string[] FindGimpCandidates(string programFiles, string programFilesX86)
    {
        var roots = new[] { Path.Combine(programFiles, "GIMP 3"), Path.Combine(programFiles, "GIMP 2"), Path.Combine(programFilesX86, "GIMP 2") };
        var found = new List<string>();
        foreach (var root in roots)
        {
            try
            {
                if (!Directory.Exists(root))
                    continue;
                found.AddRange(Directory.EnumerateFiles(root, "gimp*.exe", SearchOption.AllDirectories)
                    .Where(x => !Path.GetFileName(x).Contains("console", StringComparison.OrdinalIgnoreCase))
                    .Take(8));
            }
            catch { }
        }
        return found.ToArray();
    }

    private static string? FindGitBash()
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        // Returns the first of three fixed git-bash.exe locations that exists, or null if none
        // does.
        return new[] { Path.Combine(programFiles, "Git", "git-bash.exe"), Path.Combine(programFilesX86, "Git", "git-bash.exe"), Path.Combine(localApp, "Programs", "Git", "git-bash.exe") }
            .FirstOrDefault(File.Exists);
    }
}
