/*
 * Tests NewMenuService against registry keys and template files that each test creates from
 * scratch. The first test seeds HKLM class keys, adds entries under HKCU, then checks what Scan
 * reports. It also checks that SetEnabled moves a ShellNew key to ShellNewDisabled and back. The
 * constructor calls Reset, so each test starts with no keys or files.
 */
using Microsoft.Win32;
using RightClickWrangler.Services;
using static RightClickWrangler.Tests.TestEnvironment;

namespace RightClickWrangler.Tests;

public sealed class NewMenuServiceTests
{
    private readonly NewMenuService _service = new();

    public NewMenuServiceTests() => Reset();

    [Fact]
    public void AddedTypesAreListedAndCanBeDisabledAndEnabledAgain()
    {
        Set(Registry.LocalMachine, @"Software\Classes\.html", "", "htmlfile");
        Set(Registry.LocalMachine, @"Software\Classes\htmlfile", "", "HTML Document");
        Set(Registry.LocalMachine, @"Software\Classes\.txt", "", "txtfile");
        Set(Registry.LocalMachine, @"Software\Classes\.txt\txtfile\ShellNew", "NullFile", "");
        var template = Path.Combine(Root, "page.html");
        File.WriteAllText(template, "<html></html>");

        _service.AddEmptyFileType("md");
        _service.AddTemplateFile(".html", template);

        var entries = _service.Scan();
        // Scan lists .html only once, from its HKCU ShellNew key, because the HKLM .html key has
        // no ShellNew. The results come back sorted by extension.
        Assert.Equal([".html", ".md", ".txt"], entries.Select(x => x.Extension));
        var (html, md, txt) = (entries[0], entries[1], entries[2]);
        // The display name and ProgId are read from the HKLM class keys, while the ShellNew key
        // itself is written under HKCU.
        Assert.Equal(("HKCU", @"Software\Classes\.html\ShellNew", "Template: page.html", "HTML Document", "htmlfile", true),
            (html.Hive, html.RegistryPath, html.CreationMethod, html.DisplayName, html.ProgId, html.Enabled));
        // AddTemplateFile writes no default value on the HKCU extension key, so the ProgId still
        // comes only from HKLM.
        Assert.Null(Get(Registry.CurrentUser, @"Software\Classes\.html", ""));
        // FileName names a file whose content matches the template.
        Assert.Equal("<html></html>", File.ReadAllText((string)Get(Registry.CurrentUser, html.RegistryPath, "FileName")!));
        // .md has no class key, so its display name is built from the extension.
        Assert.Equal(("HKCU", @"Software\Classes\.md\ShellNew", "Empty file", "MD File", true),
            (md.Hive, md.RegistryPath, md.CreationMethod, md.DisplayName, md.Enabled));
        // The .txt ShellNew key sits under a ProgId subkey and is reported at that nested path.
        Assert.Equal(("HKLM", @"Software\Classes\.txt\txtfile\ShellNew"), (txt.Hive, txt.RegistryPath));

        _service.SetEnabled(md, false);
        var disabled = _service.Scan().Single(x => x.Extension == ".md");
        Assert.Equal((false, @"Software\Classes\.md\ShellNewDisabled", "Empty file"), (disabled.Enabled, disabled.RegistryPath, disabled.CreationMethod));
        // Disabling an entry leaves exactly one .reg backup file behind.
        Assert.Single(Directory.GetFiles(BackupService.BackupFolder, "*.reg"));

        _service.SetEnabled(disabled, true);
        var enabled = _service.Scan().Single(x => x.Extension == ".md");
        Assert.Equal((true, @"Software\Classes\.md\ShellNew", "Empty file"), (enabled.Enabled, enabled.RegistryPath, enabled.CreationMethod));
    }

    [Fact]
    public void InvalidExtensionsAndMissingTemplatesAreRefused()
    {
        // An extension containing a space is refused, and the error message shows ".md" as an
        // example.
        Assert.Contains(".md", Assert.Throws<ArgumentException>(() => _service.AddEmptyFileType("my ext")).Message);
        Assert.Throws<ArgumentException>(() => _service.AddEmptyFileType("."));
        Assert.Throws<FileNotFoundException>(() => _service.AddTemplateFile(".html", Path.Combine(Root, "missing.html")));
        // Failed adds leave nothing that Scan can find.
        Assert.Empty(_service.Scan());
    }
}
