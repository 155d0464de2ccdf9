/*
 * Checks that SettingsService.Load, given a settings.json that is not valid JSON, returns fresh
 * settings with no custom commands and writes a line about it to wrangler.log instead of throwing.
 */
using RightClickWrangler.Services;
using static RightClickWrangler.Tests.TestEnvironment;

namespace RightClickWrangler.Tests;

public sealed class SettingsServiceTests
{
    public SettingsServiceTests() => Reset();

    [Fact]
    public void UnreadableSettingsGiveNewSettingsAndAreLogged()
    {
        Directory.CreateDirectory(SettingsService.AppDataFolder);
        File.WriteAllText(Path.Combine(SettingsService.AppDataFolder, "settings.json"), "{ broken");

        var settings = new SettingsService().Load();

        Assert.Empty(settings.CustomCommands);
        Assert.Contains("Could not read the settings file", File.ReadAllText(Path.Combine(LogService.LocalDataFolder, "wrangler.log")));
    }
}
