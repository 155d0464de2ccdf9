/*
 * Covers menu packs and the registry layout written for them. One test exports SourceSettings to a
 * pack file, reloads it, merges it and then replaces it into other settings, rebuilding the menus
 * after each import and reading back the written labels. Others check submenu, separator and
 * $WRANGLER$ token output, the refusal of a non-pack file, and the .reg text of a safety backup
 * for each value kind.
 */
using System.Text;
using Microsoft.Win32;
using RightClickWrangler.Models;
using RightClickWrangler.Services;
using static RightClickWrangler.Tests.TestEnvironment;

namespace RightClickWrangler.Tests;

public sealed class MenuPackTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so these services are never shared between tests.
    /// </summary>
    private readonly MenuPackService _packs = new();
    private readonly ContextMenuManager _manager = new(new BackupService(), new CustomMenuRegistryWriter());

    public MenuPackTests() => Reset();

    /// <summary>
    /// Three commands, one of them a proxy, plus one Directory\Background menu whose middle item is
    /// a separator.
    /// </summary>
    private static AppSettings SourceSettings() => new()
    {
        CustomCommands =
        {
            new() { Name = "Open in Notepad", ScopeClass = "*", Command = "notepad.exe", Arguments = "\"%1\"" },
            new() { Name = "Copy path", ScopeClass = "Directory", Command = "$WRANGLER$", Icon = "$WRANGLER$", Arguments = "--copy \"%V\"" },
            new() { Name = "Adopted tool", ScopeClass = "*", Command = @"C:\Tools\tool.exe", IsProxy = true }
        },
        CustomMenus =
        {
            new()
            {
                Name = "Dev tools", ScopeClass = "Directory\\Background",
                Items = { new() { Name = "Terminal", Command = "wt.exe" }, new() { Type = CustomItemType.Separator }, new() { Name = "Git GUI", Command = "git-gui.exe", Arguments = "--here" } }
            }
        }
    };

    /// <summary>
    /// Lists the MUIVerb labels of the RightClickWrangler.* keys under a scope's shell key, sorted
    /// with the default string comparer; a missing shell key gives an empty array.
    /// </summary>
    private static string[] WrittenNames(string scope)
    {
        using var shell = Registry.CurrentUser.OpenSubKey($@"Software\Classes\{scope}\shell");
        return (shell?.GetSubKeyNames() ?? [])
            .Where(x => x.StartsWith("RightClickWrangler.", StringComparison.Ordinal))
            .Select(x => (string)Get(Registry.CurrentUser, $@"Software\Classes\{scope}\shell\{x}", "MUIVerb")!)
            .Order().ToArray();
    }

    [Fact]
    public void ExportedPackIsMergedThenReplacedAndTheMenuIsRebuiltEachTime()
    {
        var path = Path.Combine(Root, "dev.rcwpack");
        _packs.Save(path, _packs.CreatePack(SourceSettings(), "Dev", "Dev setup", "1.2.3"));
        var pack = _packs.Load(path);
        // The proxy command "Adopted tool" is left out of the exported pack.
        Assert.Equal(["Open in Notepad", "Copy path"], pack.Commands.Select(x => x.Name));
        Assert.Equal(CustomItemType.Separator, Assert.Single(pack.Menus).Items[1].Type);
        Assert.Equal("1.2.3", pack.CreatedWithVersion);

        // Holds an upper-case copy of the pack's Notepad command, a proxy, a Drive-scoped command
        // and a disabled one.
        var settings = new AppSettings
        {
            CustomCommands =
            {
                new() { Name = "OPEN IN NOTEPAD", ScopeClass = "*", Command = "NOTEPAD.EXE", Arguments = "\"%1\"" },
                new() { Name = "Kept", ScopeClass = "*", Command = "kept.exe", IsProxy = true },
                new() { Name = "Mine", ScopeClass = "Drive", Command = "mine.exe" },
                new() { Name = "Off", ScopeClass = "*", Command = "off.exe", Enabled = false }
            }
        };
        var settingsService = new SettingsService();

        // Merge yields (1, 1), and the names below show that the existing upper-case "OPEN IN
        // NOTEPAD" is kept, while the pack's copy of it is not added.
        Assert.Equal((1, 1), _packs.Import(settings, pack, replace: false));
        settingsService.Save(settings);
        _manager.RebuildCustomMenus(settings, "Import menu pack: Dev");
        // The disabled "Off" command gets no registry key, while the proxy "Kept" does.
        Assert.Equal(["Kept", "OPEN IN NOTEPAD"], WrittenNames("*"));
        Assert.Equal(["Mine"], WrittenNames("Drive"));

        // Replacing keeps the proxy "Kept" but drops "Mine" and "Off", so the saved order is Kept
        // followed by the pack's two commands.
        Assert.Equal((2, 1), _packs.Import(settings, _packs.Load(path), replace: true));
        settingsService.Save(settings);
        _manager.RebuildCustomMenus(settings, "Import menu pack: Dev");

        Assert.Equal(["Kept", "Open in Notepad", "Copy path"], settingsService.Load().CustomCommands.Select(x => x.Name));
        Assert.Equal(["Kept", "Open in Notepad"], WrittenNames("*"));
        Assert.Equal(["Copy path"], WrittenNames("Directory"));
        Assert.Equal(["Dev tools"], WrittenNames("Directory\\Background"));
        // The rebuild must also remove the keys left from "Mine" in the Drive scope.
        Assert.Empty(WrittenNames("Drive"));
        // Two .reg files are expected after the two import-and-rebuild rounds.
        Assert.Equal(2, Directory.GetFiles(BackupService.BackupFolder, "*.reg").Length);
    }

    [Fact]
    public void WriterLaysOutSubmenusSeparatorsAndTheProgramToken()
    {
        var settings = SourceSettings();
        settings.CustomMenus.Add(new() { Name = "Disabled menu", ScopeClass = "Directory\\Background", Enabled = false });
        _manager.RebuildCustomMenus(settings, "test");

        const string menu = @"Software\Classes\Directory\Background\shell\RightClickWrangler.0";
        // An empty SubCommands value marks the cascading menu. The separator gets no key of its
        // own: Git GUI sits at 001 with CommandFlags 0x40, and 000 has none.
        Assert.Equal("", Get(Registry.CurrentUser, menu, "SubCommands"));
        // The program is quoted; with no arguments, nothing follows it.
        Assert.Equal("\"wt.exe\"", Get(Registry.CurrentUser, menu + @"\shell\000\command", ""));
        Assert.Null(Get(Registry.CurrentUser, menu + @"\shell\000", "CommandFlags"));
        Assert.Equal(0x40, Get(Registry.CurrentUser, menu + @"\shell\001", "CommandFlags"));
        Assert.Equal("\"git-gui.exe\" --here", Get(Registry.CurrentUser, menu + @"\shell\001\command", ""));
        Assert.Equal(["Dev tools"], WrittenNames("Directory\\Background"));

        const string copy = @"Software\Classes\Directory\shell\RightClickWrangler.0";
        // $WRANGLER$ in both Command and Icon is replaced by the running program's path.
        Assert.Equal($"\"{Environment.ProcessPath}\" --copy \"%V\"", Get(Registry.CurrentUser, copy + @"\command", ""));
        Assert.Equal(Environment.ProcessPath, Get(Registry.CurrentUser, copy, "Icon"));
    }

    [Fact]
    public void LoadRefusesAFileThatHoldsNoPack()
    {
        var path = Path.Combine(Root, "notes.rcwpack");
        File.WriteAllText(path, "just some notes");
        Assert.Throws<InvalidDataException>(() => _packs.Load(path));
    }

    [Fact]
    public void SafetyBackupWritesEachValueKindAsTheRegistryEditorDoes()
    {
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\Contoso"))
        {
            key.SetValue("", "say \"hi\" C:\\x");
            key.SetValue("Flags", 0x40, RegistryValueKind.DWord);
            key.SetValue("Path", "%A%", RegistryValueKind.ExpandString);
            key.SetValue("List", new[] { "a", "b" }, RegistryValueKind.MultiString);
            key.SetValue("Big", 1L, RegistryValueKind.QWord);
            key.SetValue("Raw", new byte[] { 1, 0xAB }, RegistryValueKind.Binary);
        }

        // The file is read as UTF-16, and the newline in the reason is expected to become a space
        // in the header comment.
        var text = File.ReadAllText(new BackupService().CreateSafetyBackup("Before\nimport"), Encoding.Unicode);

        Assert.StartsWith("Windows Registry Editor Version 5.00\r\n\r\n; RightClick Wrangler safety backup: Before import\r\n", text);
        // Worked cases: quotes and backslashes in strings are escaped, and a DWORD is eight hex
        // digits. %A% becomes its UTF-16 bytes plus a two-byte terminator, and each MultiString
        // entry is terminated, with an extra terminator at the end. The QWORD 1 is eight
        // little-endian bytes, and binary data is lower-case hex.
        Assert.Contains("\r\n[HKEY_CURRENT_USER\\Software\\Classes\\Contoso]\r\n" +
                        "@=\"say \\\"hi\\\" C:\\\\x\"\r\n" +
                        "\"Flags\"=dword:00000040\r\n" +
                        "\"Path\"=hex(2):25,00,41,00,25,00,00,00\r\n" +
                        "\"List\"=hex(7):61,00,00,00,62,00,00,00,00,00\r\n" +
                        "\"Big\"=hex(b):01,00,00,00,00,00,00,00\r\n" +
                        "\"Raw\"=hex:01,ab\r\n", text);
    }
}
