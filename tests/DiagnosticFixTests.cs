/*
 * Drives DiagnosticFixProcessService.HandleCommand through files. Run writes a DiagnosticIssue to
 * request.json, passes the request and result paths, and reads the result JSON back together with
 * the exit code. The first test applies every fix kind in sequence on shared registry and file
 * state, and the repair step undoes the two steps before it. The second test feeds incomplete or
 * invalid issues and expects exit code 1 with a reason.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using RightClickWrangler.Models;
using RightClickWrangler.Services;
using static RightClickWrangler.Tests.TestEnvironment;

namespace RightClickWrangler.Tests;

public sealed class DiagnosticFixTests
{
    private const string Blocked = @"Software\Microsoft\Windows\CurrentVersion\Shell Extensions\Blocked";
    private const string Verb = @"Software\Classes\*\shell\Contoso";
    /// <summary>
    /// Enums are written as names and property names are read without regard to case, like
    /// SettingsService.JsonOptions.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, Converters = { new JsonStringEnumConverter() } };

    public DiagnosticFixTests() => Reset();

    private static (int Code, DiagnosticFixProcessResult Result) Run(DiagnosticIssue issue)
    {
        var request = Path.Combine(Root, "request.json");
        var result = Path.Combine(Root, "out", "result.json");
        File.WriteAllText(request, JsonSerializer.Serialize(issue, Json));
        var code = DiagnosticFixProcessService.HandleCommand(request, result);
        return (code, JsonSerializer.Deserialize<DiagnosticFixProcessResult>(File.ReadAllText(result), Json)!);
    }

    private static void AssertSucceeds(DiagnosticIssue issue)
    {
        var (code, result) = Run(issue);
        // Passes result.Error as the assertion message so a failed fix reports its own reason.
        Assert.True(result.Success, result.Error);
        Assert.Equal(0, code);
    }

    [Fact]
    public void EachFixKindChangesTheRegistryOrTheFile()
    {
        // Given without braces and in lower case; the Blocked value name checked below is the
        // braced upper-case form, so the fix must normalise the CLSID.
        const string clsid = "2f1b5e54-0c11-4b3e-9d0a-5c6f7e8d9a01";
        AssertSucceeds(new() { Title = "Slow handler", FixKind = DiagnosticFixKind.BlockShellExtension, Clsid = clsid });
        // The title of the issue becomes the data of the Blocked value.
        Assert.Equal("Slow handler", Get(Registry.CurrentUser, Blocked, "{2F1B5E54-0C11-4B3E-9D0A-5C6F7E8D9A01}"));

        Set(Registry.CurrentUser, Verb, "MUIVerb", "Contoso");
        AssertSucceeds(new() { FixKind = DiagnosticFixKind.DisableStaticCommand, Hive = "HKCU", RegistryPath = Verb });
        Assert.Equal("", Get(Registry.CurrentUser, Verb, "LegacyDisable"));

        // Relies on the two steps above: the LegacyDisable value they made and the Blocked entry
        // for this CLSID must both be gone afterwards, even though the CLSID is now given with
        // braces.
        AssertSucceeds(new() { FixKind = DiagnosticFixKind.RepairExplorerIntegration, Hive = "HKCU", RegistryPath = Verb, Clsid = "{" + clsid + "}" });
        Assert.Null(Get(Registry.CurrentUser, Verb, "LegacyDisable"));
        Assert.Empty(Registry.CurrentUser.OpenSubKey(Blocked)!.GetValueNames());

        var sendTo = Path.Combine(Root, "config", "Microsoft", "Windows", "SendTo");
        Directory.CreateDirectory(sendTo);
        File.WriteAllText(Path.Combine(sendTo, "Fax.lnk"), "link");
        AssertSucceeds(new() { FixKind = DiagnosticFixKind.DisableSendToItem, FilePath = Path.Combine(sendTo, "Fax.lnk") });
        Assert.False(File.Exists(Path.Combine(sendTo, "Fax.lnk")));
        // The shortcut is moved into the app-data "Disabled SendTo" folder, not deleted.
        Assert.True(File.Exists(Path.Combine(SettingsService.AppDataFolder, "Disabled SendTo", "Fax.lnk")));

        Set(Registry.CurrentUser, @"Software\Classes\.log\ShellNew", "NullFile", "");
        // The ShellNew key must be renamed to ShellNewDisabled with its NullFile value kept, and
        // the old key must be gone.
        AssertSucceeds(new() { FixKind = DiagnosticFixKind.DisableNewMenuItem, Hive = "HKCU", RegistryPath = @"Software\Classes\.log\ShellNew" });
        Assert.Equal("", Get(Registry.CurrentUser, @"Software\Classes\.log\ShellNewDisabled", "NullFile"));
        Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\.log\ShellNew"));

        const string openWith = @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\.txt\OpenWithList";
        Set(Registry.CurrentUser, openWith, "a", "gone.exe");
        Set(Registry.CurrentUser, openWith, "MRUList", "a");
        // Only the named value "a" is removed; MRUList must remain as the sole value.
        AssertSucceeds(new() { FixKind = DiagnosticFixKind.RemoveOpenWithEntry, Hive = "HKCU", RegistryPath = openWith, ValueName = "a" });
        Assert.Equal(["MRUList"], Registry.CurrentUser.OpenSubKey(openWith)!.GetValueNames());
    }

    [Fact]
    public void MissingOrMalformedTargetsAndKindNoneFailWithTheReason()
    {
        // The cases in order are no fix kind, a missing RegistryPath, the refused HKCR hive, a key
        // that this test never wrote, a malformed CLSID, RemoveOpenWithEntry without ValueName,
        // and a repair with no target at all.
        var cases = new (DiagnosticIssue Issue, string Reason)[]
        {
            (new() { Title = "Info", FixKind = DiagnosticFixKind.None }, "no automatic fix"),
            (new() { FixKind = DiagnosticFixKind.DisableStaticCommand, Hive = "HKCU" }, "RegistryPath"),
            (new() { FixKind = DiagnosticFixKind.DisableStaticCommand, Hive = "HKCR", RegistryPath = Verb }, "Hive"),
            (new() { FixKind = DiagnosticFixKind.DisableStaticCommand, Hive = "HKCU", RegistryPath = Verb }, "does not exist"),
            (new() { FixKind = DiagnosticFixKind.BlockShellExtension, Clsid = "not-a-guid" }, "not a valid CLSID"),
            (new() { FixKind = DiagnosticFixKind.RemoveOpenWithEntry, Hive = "HKCU", RegistryPath = Verb }, "ValueName"),
            (new() { FixKind = DiagnosticFixKind.RepairExplorerIntegration }, "neither")
        };
        foreach (var (issue, reason) in cases)
        {
            var (code, result) = Run(issue);
            // Every failure must give exit code 1 and a result file whose Error contains the
            // expected fragment.
            Assert.Equal(1, code);
            Assert.False(result.Success);
            Assert.Contains(reason, result.Error);
        }
    }
}
