using System.IO;

namespace RightClickWrangler.Services;

/// <summary>
/// Appends errors to wrangler.log in the local app-data folder. Logging never throws, so a failure
/// to log cannot hide the error being reported.
/// </summary>
public static class LogService
{
    public static string LocalDataFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RightClick Wrangler");

    public static void Error(string message, Exception exception)
    {
        try
        {
            Directory.CreateDirectory(LocalDataFolder);
            File.AppendAllText(Path.Combine(LocalDataFolder, "wrangler.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} ERROR {message}: {exception}{Environment.NewLine}");
        }
        catch
        {
        }
    }
}
