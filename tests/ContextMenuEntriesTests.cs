/*
 * Builds a small registry for the Directory class and checks what LoadEntries reports for each
 * kind of entry. The registry holds a labelled verb that runs this test assembly, a bare verb
 * whose program is missing, a machine-wide shell extension listed as blocked, and one custom
 * command written by RebuildCustomMenus. The second test traces ShellDisplayTextFormatter through
 * label, product and purpose cases.
 */
using Microsoft.Win32;
using RightClickWrangler.Models;
using RightClickWrangler.Services;
using static RightClickWrangler.Tests.TestEnvironment;

namespace RightClickWrangler.Tests;

public sealed class ContextMenuEntriesTests
{
    public ContextMenuEntriesTests() => Reset();

    [Fact]
    public void LoadEntriesReadsVerbsHandlersAndOwnItemsWithTheirIdentity()
    {
        // This test assembly carries Company, Product and a description as version information.
        var program = typeof(ContextMenuEntriesTests).Assembly.Location;
        var handlerDll = Path.Combine(Root, "contoso-shell.dll");
        // Three bytes carry no version information, so the handler can only be recognised from its
        // path; hence "APP?" and "Best guess · File/path evidence" below.
        File.WriteAllBytes(handlerDll, [1, 2, 3]);
        const string clsid = "{5D3A9F10-2B4C-4E6F-8A1B-9C0D1E2F3A4B}";
        // The double space and the '&' must be gone from the shown Name "Open with Contoso", while
        // TechnicalDetails keeps the raw label.
        Set(Registry.CurrentUser, @"Software\Classes\Directory\shell\ContosoOpen", "MUIVerb", "Open with  &Contoso");
        Set(Registry.CurrentUser, @"Software\Classes\Directory\shell\ContosoOpen\command", "", $"\"{program}\" \"%V\"");
        Set(Registry.CurrentUser, @"Software\Classes\Directory\shell\open\command", "", "nowhere-tool.exe %1");
        Set(Registry.LocalMachine, @"Software\Classes\Directory\shellex\ContextMenuHandlers\ContosoShell", "", clsid);
        Set(Registry.LocalMachine, $@"Software\Classes\CLSID\{clsid}\InprocServer32", "", handlerDll);
        // The value name is the lower-case CLSID while the handler is registered in upper case;
        // the expected Enabled false shows the blocked entry still matches.
        Set(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked", clsid.ToLowerInvariant(), "");
        var manager = new ContextMenuManager(new BackupService(), new CustomMenuRegistryWriter());
        // One enabled command on Directory, so it lands at Directory\shell\RightClickWrangler.0,
        // which LoadEntries must list as the Wrangler's own entry.
        manager.RebuildCustomMenus(new AppSettings { CustomCommands = { new() { Name = "Copy path", ScopeClass = "Directory", Command = "copy.exe" } } }, "test");

        // ToDictionary throws on a repeated KeyName, so each entry listed for Directory must have
        // a distinct key name.
        var entries = manager.LoadEntries("Directory").ToDictionary(x => x.KeyName);

        var contoso = entries["ContosoOpen"];
        // The subtitle joins the product and company read from the assembly with a purpose
        // sentence in which Directory shows as "Folders".
        Assert.Equal(("Open with Contoso", "APP", "Confirmed · Installed software", "Contoso Tools by Contoso · Opens folders in Contoso Tools; appears on Folders."),
            (contoso.Name, contoso.IdentityLabel, contoso.ConfidenceLabel, contoso.FriendlySubtitle));
        Assert.Contains(@"Registry: HKEY_CURRENT_USER\Software\Classes\Directory\shell\ContosoOpen", contoso.TechnicalDetails);
        Assert.Contains("Registry name: Open with  &Contoso", contoso.TechnicalDetails);
        Assert.Contains("Identified binary: " + program, contoso.TechnicalDetails);
        Assert.True(contoso.Enabled && contoso.OriginalEnabled);

        var open = entries["open"];
        // With no MUIVerb and a missing program, Name falls back to the key name "open". The
        // purpose takes the default branch of BuildPurposeDescription: no description and no
        // product give "Runs a command".
        Assert.Equal(("open", "UNKNOWN", "Unknown identity", "Runs a command; appears on Folders.", MenuEntryKind.StaticVerb),
            (open.Name, open.IdentityLabel, open.ConfidenceLabel, open.FriendlySubtitle, open.Kind));

        var handler = entries["ContosoShell"];
        // A handler under HKEY_LOCAL_MACHINE is expected to be undeletable, and it is disabled
        // because of the Blocked value.
        Assert.Equal((MenuEntryKind.ShellExtension, RegistryOrigin.LocalMachine, clsid, handlerDll, false, false, "APP?", "Best guess · File/path evidence"),
            (handler.Kind, handler.Origin, handler.Clsid, handler.HandlerPath, handler.Enabled, handler.CanDelete, handler.IdentityLabel, handler.ConfidenceLabel));
        // With no product text, the ShellExtension branch gives plain "Shell extension".
        Assert.Equal("Shell extension; appears on Folders.", handler.FriendlySubtitle);
        Assert.Equal("GLOBAL HANDLER", handler.ControlLabel);

        var own = entries["RightClickWrangler.0"];
        // The WranglerCommand branch gives "Custom command", and the subtitle is prefixed with the
        // program's own name.
        Assert.Equal(("Copy path", MenuEntryKind.WranglerCommand, true, "CUSTOM", "RightClick Wrangler · Custom command; appears on Folders."),
            (own.Name, own.Kind, own.IsWranglerOwned, own.IdentityLabel, own.FriendlySubtitle));
    }

    [Fact]
    public void FormatterCleansLabelsAndProductTextAndDescribesThePurpose()
    {
        // "&&" becomes a kept '&' and the lone '&' is dropped, giving "  Open with \t &Friends ";
        // folding white space and trimming leave "Open with &Friends".
        Assert.Equal("Open with &Friends", ShellDisplayTextFormatter.NormalizeMenuLabel("  Open &with \t &&Friends ", "key"));
        // " & " strips to two spaces, which fold to an empty string, so the key name is used: "&My
        // Key" becomes "My Key".
        Assert.Equal("My Key", ShellDisplayTextFormatter.NormalizeMenuLabel(" & ", "&My   Key"));
        Assert.Equal("", ShellDisplayTextFormatter.NormalizeProductText(null));
        // The regex ignores case, so ®, (TM), © and (r) all go, leaving "Contoso Editor  2024 ",
        // which folds to single spaces.
        Assert.Equal("Contoso Editor 2024", ShellDisplayTextFormatter.NormalizeProductText("Contoso® Editor(TM)  ©2024 (r)"));

        var extension = new MenuEntry { Kind = MenuEntryKind.ShellExtension, ScopeClass = "txtfile" };
        // An empty description leaves the ShellExtension branch, which adds the cleaned product.
        // The expected text shows that txtfile has no built-in display name, so the class name
        // itself appears.
        Assert.Equal("Shell extension of Contoso Zip; appears on txtfile.", ShellDisplayTextFormatter.BuildPurposeDescription(extension, "Contoso™ Zip", ""));
        // The trailing full stop is trimmed before use, and any description wins over the product
        // text.
        Assert.Equal("Compresses files; appears on txtfile.", ShellDisplayTextFormatter.BuildPurposeDescription(extension, "Contoso Zip", "Compresses files."));
        var submenu = new MenuEntry { Kind = MenuEntryKind.WranglerSubmenu, ScopeClass = "directory\\background" };
        // The scope class is matched against built-in classes without regard to case, so
        // "directory\background" shows as "Folder background"; a null description counts as empty.
        Assert.Equal("Custom submenu; appears on Folder background.", ShellDisplayTextFormatter.BuildPurposeDescription(submenu, "RightClick Wrangler", null));
    }
}
