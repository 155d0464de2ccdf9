/*
 * Builds identity evidence for a context menu entry: who made it, how sure that is, a readable
 * name, a subtitle and a block of technical details. Enrich is the single entry point. It handles
 * File Explorer built-ins and the app's own entries directly. For any other entry it finds a
 * binary from the handler DLL or the command line, reads that file's version info and Authenticode
 * signer, and matches it against programs listed under the registry Uninstall keys. Binary lookups
 * and the installed-program list are held in static caches, so every instance of the service
 * shares them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using RightClickWrangler.Models;

namespace RightClickWrangler.Services;

/// <summary>
/// Convert registry rows into human identity evidence. Registry labels are capped;
/// command targets, binary metadata, and installed-app data provide the detail users need.
/// </summary>
public sealed class ShellEntryIdentityService
{
    /// <summary>
    /// Built on first use, once per process, from the Uninstall keys. Later installs or removals
    /// are not seen until the process restarts.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<InstalledAppInfo>> InstalledApps = new(LoadInstalledApps);
    /// <summary>
    /// Keyed by full path plus last-write time, so a replaced file gets a fresh entry. The entry
    /// for the old timestamp stays in the dictionary.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CachedBinaryInfo> BinaryInfoCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Fills the entry's display and identity properties in place. TechnicalDetails is built last
    /// because it reads IdentityLabel, ConfidenceLabel, Vendor and Product, which are all set
    /// earlier in this method.
    /// </summary>
    public void Enrich(MenuEntry entry)
    {
        // The registry label is kept in RawName before Name is normalized, so the details can
        // still show the original text. An existing RawName is not overwritten.
        entry.RawName = string.IsNullOrWhiteSpace(entry.RawName) ? entry.Name : entry.RawName;
        entry.Name = ShellDisplayTextFormatter.NormalizeMenuLabel(entry.Name, entry.KeyName);

        if (entry.IsExplorerBuiltIn)
        {
            entry.IsMicrosoftNative = true;
            entry.IdentityLabel = "WINDOWS";
            entry.ConfidenceLabel = "Confirmed · File Explorer";
            entry.Vendor = "Microsoft";
            entry.Product = "Windows File Explorer";
            entry.FriendlySubtitle = "Microsoft · " + ShellDisplayTextFormatter.BuildPurposeDescription(entry, entry.Product, null) + " Built into File Explorer; no independent registry handler is available to disable.";
            entry.TechnicalDetails = BuildTechnicalDetails(entry, null, null, null);
            return;
        }

        if (entry.IsWranglerOwned)
        {
            entry.IdentityLabel = "CUSTOM";
            entry.ConfidenceLabel = "Confirmed · RightClick Wrangler";
            entry.Vendor = "RightClick Wrangler";
            entry.Product = "RightClick Wrangler";
            entry.FriendlySubtitle = entry.Kind == MenuEntryKind.WranglerSubmenu
                ? "Custom submenu managed by RightClick Wrangler."
                : "RightClick Wrangler · " + ShellDisplayTextFormatter.BuildPurposeDescription(entry, entry.Product, null);
            entry.TechnicalDetails = BuildTechnicalDetails(entry, null, null, null);
            return;
        }

        string? candidatePath = ResolveCandidateBinary(entry);
        FileVersionInfo? version = null;
        string? signer = null;
        if (!string.IsNullOrWhiteSpace(candidatePath) && File.Exists(candidatePath))
        {
            // File.Exists is checked first, so GetBinaryInfo only sees paths that existed at that
            // moment.
            CachedBinaryInfo cached = GetBinaryInfo(candidatePath);
            version = cached.Version;
            signer = cached.Signer;
        }

        InstalledAppInfo? installed = MatchInstalledApp(candidatePath, version);
        // Clean turns blank text into null, so each ?? falls through to the next source. Company
        // comes from version info, then the installed app's Publisher, then the signer name.
        string? company = Clean(version?.CompanyName) ?? Clean(installed?.Publisher) ?? PublisherFromSigner(signer);
        string? product = Clean(version?.ProductName) ?? Clean(installed?.DisplayName);
        string? description = Clean(version?.FileDescription);

        entry.Vendor = company ?? string.Empty;
        entry.Product = product ?? string.Empty;
        entry.FileDescription = description ?? string.Empty;

        // Four independent signals, each worth one point. For example, company "Microsoft
        // Corporation", a binary under the Windows folder and the key "open" give 3, which is
        // "Confirmed". A single signal, such as only the verb name, is not enough to mark the
        // entry as Windows.
        int microsoftSignals = 0;
        if (ContainsMicrosoft(company)) microsoftSignals++;
        if (ContainsMicrosoft(signer)) microsoftSignals++;
        if (IsWindowsPath(candidatePath)) microsoftSignals++;
        if (IsKnownWindowsVerb(entry.KeyName)) microsoftSignals++;

        if (microsoftSignals >= 2)
        {
            entry.IsMicrosoftNative = true;
            entry.IdentityLabel = "WINDOWS";
            entry.ConfidenceLabel = microsoftSignals >= 3 ? "Confirmed · Microsoft" : "Likely · Microsoft";
        }
        else if (!string.IsNullOrWhiteSpace(company) || !string.IsNullOrWhiteSpace(product) || installed is not null)
        {
            entry.IdentityLabel = "APP";
            // A match in the installed-app list confirms the entry by itself. Without one, both
            // company and product are needed; one alone gives "Likely".
            bool confirmed = (!string.IsNullOrWhiteSpace(company) && !string.IsNullOrWhiteSpace(product)) || installed is not null;
            entry.ConfidenceLabel = confirmed ? "Confirmed · Installed software" : "Likely · File metadata";
        }
        else if (!string.IsNullOrWhiteSpace(candidatePath))
        {
            entry.IdentityLabel = "APP?";
            entry.ConfidenceLabel = "Best guess · File/path evidence";
        }
        else
        {
            // Reached only when no binary path was resolved at all.
            entry.IdentityLabel = entry.IsSystemProtected ? "SYSTEM" : "UNKNOWN";
            entry.ConfidenceLabel = entry.IsSystemProtected ? "Protected Windows verb" : "Unknown identity";
        }

        // Candidates are tried in this order: file description, product, installed display name.
        // They are used only when the current name looks technical or generic.
        string? friendly = ChooseFriendlyName(entry, [description, product, installed?.DisplayName]);
        if (!string.IsNullOrWhiteSpace(friendly))
        {
            entry.Name = ShellDisplayTextFormatter.NormalizeMenuLabel(friendly, entry.KeyName);
        }

        entry.FriendlySubtitle = BuildSubtitle(entry, company, product, description, installed);
        entry.TechnicalDetails = BuildTechnicalDetails(entry, candidatePath, signer, installed);
    }

    /// <summary>
    /// Every input is normalized first, so blank or noisy values drop out of the checks below.
    /// Precedence is Microsoft, then "product by company", then product, installed name, company,
    /// and finally the bare purpose. For example, product "Foo" with company "Bar" gives "Foo by
    /// Bar · " followed by the purpose.
    /// </summary>
    private static string BuildSubtitle(MenuEntry entry, string? company, string? product, string? description, InstalledAppInfo? install)
    {
        company = ShellDisplayTextFormatter.NormalizeProductText(company);
        product = ShellDisplayTextFormatter.NormalizeProductText(product);
        description = ShellDisplayTextFormatter.NormalizeProductText(description);
        string installName = ShellDisplayTextFormatter.NormalizeProductText(install?.DisplayName);
        string purpose = ShellDisplayTextFormatter.BuildPurposeDescription(entry, FirstUseful(product, installName), description);

        if (entry.IsMicrosoftNative) return "Microsoft · " + purpose;
        if (!string.IsNullOrWhiteSpace(company) && !string.IsNullOrWhiteSpace(product)) return $"{product} by {company} · {purpose}";
        if (!string.IsNullOrWhiteSpace(product)) return product + " · " + purpose;
        if (!string.IsNullOrWhiteSpace(installName)) return installName + " · " + purpose;
        if (!string.IsNullOrWhiteSpace(company)) return company + " · " + purpose;
        return purpose;
    }

    /// <summary>
    /// Keeps the current label when it is already readable. For example, a name of "{GUID}" counts
    /// as technical, so the first non-technical candidate replaces it. If every candidate is blank
    /// or technical, the current label is returned.
    /// </summary>
    private static string? ChooseFriendlyName(MenuEntry entry, params string?[] candidates)
    {
        string current = ShellDisplayTextFormatter.NormalizeMenuLabel(entry.Name, entry.KeyName);
        if (!LooksTechnical(current) && !IsGenericHandlerName(current)) return current;
        return candidates.Select(Clean).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => ShellDisplayTextFormatter.NormalizeMenuLabel(x!, entry.KeyName)).FirstOrDefault(x => !LooksTechnical(x)) ?? current;
    }

    /// <summary>
    /// Returns newline-joined lines. The first three lines and the final Identity line always
    /// appear; each other line appears only when its value is non-blank. "Registry name" is added
    /// only when the raw label differs from the final name, ignoring case.
    /// </summary>
    private static string BuildTechnicalDetails(MenuEntry entry, string? candidatePath, string? signer, InstalledAppInfo? installed)
    {
        List<string> lines =
        [
            "Registry: " + entry.RegistryPath,
            "Origin: " + entry.SourceLabel,
            "Kind: " + entry.TypeLabel,
        ];
        if (!string.IsNullOrWhiteSpace(entry.ApplicabilityLabel)) lines.Add("Applies through: " + entry.ApplicabilityLabel);
        if (!string.IsNullOrWhiteSpace(entry.RawName) && !entry.RawName.Equals(entry.Name, StringComparison.OrdinalIgnoreCase)) lines.Add("Registry name: " + entry.RawName);
        if (!string.IsNullOrWhiteSpace(entry.Clsid)) lines.Add("CLSID: " + entry.Clsid);
        if (!string.IsNullOrWhiteSpace(entry.HandlerPath)) lines.Add("Handler DLL: " + entry.HandlerPath);
        if (!string.IsNullOrWhiteSpace(entry.Command)) lines.Add("Command: " + entry.Command);
        if (!string.IsNullOrWhiteSpace(candidatePath)) lines.Add("Identified binary: " + candidatePath);
        if (!string.IsNullOrWhiteSpace(entry.Vendor)) lines.Add("Company: " + entry.Vendor);
        if (!string.IsNullOrWhiteSpace(entry.Product)) lines.Add("Product: " + entry.Product);
        if (!string.IsNullOrWhiteSpace(entry.FileDescription)) lines.Add("File description: " + entry.FileDescription);
        if (!string.IsNullOrWhiteSpace(signer)) lines.Add("Signed by: " + signer);
        if (installed is not null) lines.Add("Installed app match: " + installed.DisplayName + (string.IsNullOrWhiteSpace(installed.Publisher) ? string.Empty : " · " + installed.Publisher));
        lines.Add($"Identity: {entry.IdentityLabel} ({entry.ConfidenceLabel})");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Path matching runs before product-name matching. Among install folders that prefix the
    /// binary path, the longest one wins. For example, C:\Apps\Tool\x.dll matches C:\Apps\Tool\
    /// over C:\Apps\.
    /// </summary>
    private InstalledAppInfo? MatchInstalledApp(string? path, FileVersionInfo? version)
    {
        if (!string.IsNullOrWhiteSpace(path))
        {
            // NormalizePath appends a trailing separator to both sides. Because of this, a folder
            // like C:\Apps\Tool2 can never match an install location of C:\Apps\Tool.
            string full = NormalizePath(path);
            InstalledAppInfo? byPath = InstalledApps.Value
                .Where(x => !string.IsNullOrWhiteSpace(x.InstallLocation))
                .OrderByDescending(x => x.InstallLocation.Length)
                .FirstOrDefault(x => full.StartsWith(NormalizePath(x.InstallLocation), StringComparison.OrdinalIgnoreCase));
            if (byPath is not null) return byPath;
        }

        string? product = Clean(version?.ProductName);
        if (!string.IsNullOrWhiteSpace(product))
        {
            // Containment is checked in both directions, ignoring case. The first app in load
            // order wins: current user first, then machine, then the 32-bit machine view.
            return InstalledApps.Value.FirstOrDefault(x =>
                x.DisplayName.Contains(product, StringComparison.OrdinalIgnoreCase) ||
                product.Contains(x.DisplayName, StringComparison.OrdinalIgnoreCase));
        }

        return null;
    }

    /// <summary>
    /// Returns a path only when the file exists. The handler DLL is preferred. Next comes the DLL
    /// named in a rundll32 command, and then the command's first token.
    /// </summary>
    private static string? ResolveCandidateBinary(MenuEntry entry)
    {
        if (!string.IsNullOrWhiteSpace(entry.HandlerPath))
        {
            string normalized = NormalizeCandidate(entry.HandlerPath);
            if (File.Exists(normalized)) return normalized;
        }

        if (string.IsNullOrWhiteSpace(entry.Command)) return null;
        string expanded = Environment.ExpandEnvironmentVariables(entry.Command.Trim());
        string? first = ExtractFirstPath(expanded);
        // For rundll32 commands the host executable says nothing about the vendor, so the DLL
        // argument is looked up instead.
        if (first is not null && Path.GetFileName(first).Equals("rundll32.exe", StringComparison.OrdinalIgnoreCase))
        {
            // Matches either a quoted path ending in .dll or an unquoted run without whitespace or
            // commas ending in .dll. The first match wins, and its group p holds the path.
            Match match = Regex.Match(expanded, "(?:\\\"(?<p>[^\\\"]+\\.dll)\\\"|(?<p>[^\\s,]+\\.dll))", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                string dll = NormalizeCandidate(match.Groups["p"].Value);
                if (File.Exists(dll)) return dll;
            }
        }
        return first is not null && File.Exists(first) ? first : null;
    }

    /// <summary>
    /// Takes the first token of a command line. That is the text inside a leading quote pair, or
    /// everything up to the first space. For example, "C:\Program Files\App\app.exe" "%1" gives
    /// C:\Program Files\App\app.exe.
    /// </summary>
    private static string? ExtractFirstPath(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        string trimmed = command.Trim();
        string candidate;
        if (trimmed.StartsWith('"'))
        {
            int end = trimmed.IndexOf('"', 1);
            // If there is no closing quote, or the quotes are empty, all quote characters are
            // stripped from the whole string instead.
            candidate = end > 1 ? trimmed.Substring(1, end - 1) : trimmed.Trim('"');
        }
        else
        {
            int space = trimmed.IndexOf(' ');
            candidate = space > 0 ? trimmed.Substring(0, space) : trimmed;
        }
        candidate = NormalizeCandidate(candidate);
        if (File.Exists(candidate)) return candidate;
        // Only a bare file name, such as notepad.exe, is searched on PATH and then in the System
        // folder. A relative name that contains a folder is returned unchanged.
        if (!candidate.Contains(Path.DirectorySeparatorChar) && !candidate.Contains(Path.AltDirectorySeparatorChar))
        {
            string? onPath = FindOnPath(candidate);
            if (onPath is not null) return onPath;
            string systemCandidate = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), candidate);
            if (File.Exists(systemCandidate)) return systemCandidate;
        }
        // The result may not exist; callers check File.Exists themselves.
        return candidate;
    }

    /// <summary>
    /// Drops surrounding quotes and any comma suffix, then expands variables. For example,
    /// %SystemRoot%\system32\shell32.dll,-1 becomes the expanded path to shell32.dll.
    /// </summary>
    private static string NormalizeCandidate(string value) => Environment.ExpandEnvironmentVariables(value.Trim().Trim('"').Split(',')[0].Trim());
    /// <summary>
    /// Always ends with exactly one separator, so the result can be compared by prefix. If
    /// GetFullPath throws, a trimmed raw form is returned instead.
    /// </summary>
    private static string NormalizePath(string path)
    {
        try { return Path.GetFullPath(Environment.ExpandEnvironmentVariables(path.Trim('"'))).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; }
        catch { return path.Trim().TrimEnd('\\', '/') + Path.DirectorySeparatorChar; }
    }

    private static string? FindOnPath(string executable)
    {
        // Empty entries are skipped. A folder whose combined path throws is also skipped rather
        // than stopping the search.
        foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            try
            {
                string full = Path.Combine(folder.Trim('"'), executable);
                if (File.Exists(full)) return full;
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// Version info and signer are computed at most once per key. If the timestamp can't be read,
    /// the key uses 0 ticks.
    /// </summary>
    private static CachedBinaryInfo GetBinaryInfo(string path)
    {
        long ticks;
        try { ticks = File.GetLastWriteTimeUtc(path).Ticks; }
        catch { ticks = 0; }
        string key = $"{Path.GetFullPath(path)}|{ticks}";
        return BinaryInfoCache.GetOrAdd(key, _ =>
        {
            FileVersionInfo? version = null;
            try { version = FileVersionInfo.GetVersionInfo(path); } catch { }
            // If version info can't be read, the entry still caches a null version alongside the
            // signer result.
            return new CachedBinaryInfo(version, TryGetSigner(path));
        });
    }

    private static string? TryGetSigner(string path)
    {
        // Any failure, such as an unsigned file, an unreadable file or a bad signature, gives null
        // rather than an exception. The name is only read once Windows has verified the signature
        // over the file's content; a certificate copied into another binary gives null. The
        // simple name of the signing certificate's subject is used.
        try
        {
            if (!HasValidSignature(path)) return null;
            using X509Certificate2 cert = new(X509Certificate.CreateFromSignedFile(path));
            return cert.GetNameInfo(X509NameType.SimpleName, false);
        }
        catch { return null; }
    }

    /// <summary>
    /// The path string and the file-info struct live in unmanaged memory. The finally block frees
    /// both, even if verification throws. A result of 0 from WinVerifyTrust means the signature
    /// verified.
    /// </summary>
    private static bool HasValidSignature(string path)
    {
        IntPtr filePath = Marshal.StringToHGlobalUni(path);
        IntPtr fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(new WinTrustFileInfo { Size = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = filePath }, fileInfo, false);
            // No UI, no revocation check, a file to verify and no state kept after the call.
            WinTrustData data = new() { Size = (uint)Marshal.SizeOf<WinTrustData>(), UIChoice = 2, UnionChoice = 1, File = fileInfo };
            Guid genericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            return WinVerifyTrust(IntPtr.Zero, ref genericVerifyV2, ref data) == 0;
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfo);
            Marshal.FreeHGlobal(filePath);
        }
    }

    /// <summary>
    /// The import uses the default marshalling for ref arguments. The struct sizes passed in the
    /// Size fields tell the native code which layout it is reading.
    /// </summary>
    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

    /// <summary>
    /// Sequential layout with fields in the order of the native structure that WinVerifyTrust
    /// reads. Reordering or removing fields would break the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo { public uint Size; public IntPtr FilePath; public IntPtr FileHandle; public IntPtr KnownSubject; }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint Size; public IntPtr PolicyCallbackData; public IntPtr SipClientData; public uint UIChoice; public uint RevocationChecks;
        public uint UnionChoice; public IntPtr File; public uint StateAction; public IntPtr StateData; public IntPtr UrlReference;
        public uint ProviderFlags; public uint UIContext; public IntPtr SignatureSettings;
    }

    /// <summary>
    /// Uses the certificate's simple name as the publisher, after the same cleanup as other text.
    /// </summary>
    private static string? PublisherFromSigner(string? signer) => Clean(signer);

    /// <summary>
    /// Current-user entries are read before machine entries, so when duplicates collapse, the first
    /// one seen is kept. Rows with the same name, publisher and install location, compared without
    /// case, are treated as duplicates.
    /// </summary>
    private static IReadOnlyList<InstalledAppInfo> LoadInstalledApps()
    {
        List<InstalledAppInfo> result = [];
        ReadUninstallHive(Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Uninstall", result);
        ReadUninstallHive(Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Uninstall", result);
        ReadUninstallHive(Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", result);
        return result.Where(x => !string.IsNullOrWhiteSpace(x.DisplayName))
            .GroupBy(x => $"{x.DisplayName}|{x.Publisher}|{x.InstallLocation}", StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First()).ToArray();
    }

    /// <summary>
    /// A missing key returns nothing. An unreadable subkey is skipped without stopping the others,
    /// and only entries with a DisplayName are kept.
    /// </summary>
    private static void ReadUninstallHive(RegistryKey hive, string path, List<InstalledAppInfo> result)
    {
        try
        {
            using RegistryKey? key = hive.OpenSubKey(path);
            if (key is null) return;
            foreach (string subName in key.GetSubKeyNames())
            {
                try
                {
                    using RegistryKey? sub = key.OpenSubKey(subName);
                    string? displayName = Clean(sub?.GetValue("DisplayName")?.ToString());
                    if (string.IsNullOrWhiteSpace(displayName)) continue;
                    result.Add(new InstalledAppInfo(displayName, Clean(sub?.GetValue("Publisher")?.ToString()), Clean(sub?.GetValue("InstallLocation")?.ToString()), Clean(sub?.GetValue("DisplayIcon")?.ToString())));
                }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>
    /// Compares normalized paths with trailing separators, so a folder that merely starts with the
    /// Windows folder's name does not count. Any failure counts as false.
    /// </summary>
    private static bool IsWindowsPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try { string windows = NormalizePath(Environment.GetFolderPath(Environment.SpecialFolder.Windows)); return NormalizePath(path).StartsWith(windows, StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    private static bool ContainsMicrosoft(string? value) => !string.IsNullOrWhiteSpace(value) && value.Contains("Microsoft", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Exact key names only, compared without case. A hit adds one Microsoft signal in Enrich.
    /// </summary>
    private static bool IsKnownWindowsVerb(string key) =>
        key.Equals("open", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("opennewwindow", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("opennewprocess", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("runas", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("properties", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("pintohome", StringComparison.OrdinalIgnoreCase) ||
        key.Equals("Windows.ModernShare", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Blank text counts as technical. So do a GUID (with or without braces), a .dll or .exe name,
    /// anything containing a backslash, and text starting with @{, @% or shell.
    /// </summary>
    private static bool LooksTechnical(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return true;
        string trimmed = value.Trim();
        return Guid.TryParse(trimmed.Trim('{', '}'), out _) ||
               trimmed.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
               trimmed.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
               trimmed.Contains('\\') ||
               trimmed.StartsWith("@{") ||
               trimmed.StartsWith("@%") ||
               trimmed.StartsWith("shell.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank text counts as generic, so ChooseFriendlyName will try the candidates.
    /// </summary>
    private static bool IsGenericHandlerName(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return true;
        return value.Contains("ContextMenuHandler", StringComparison.OrdinalIgnoreCase) ||
               value.Contains("ShellExtension", StringComparison.OrdinalIgnoreCase) ||
               value.Equals("ContextMenu", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null instead of blank text, which lets callers chain sources with ??.
    /// </summary>
    private static string? Clean(string? value)
    {
        string cleaned = ShellDisplayTextFormatter.NormalizeProductText(value);
        return string.IsNullOrWhiteSpace(cleaned) ? null : cleaned;
    }

    /// <summary>
    /// Returns the first value that is non-blank after cleanup, or an empty string when none is.
    /// </summary>
    private static string FirstUseful(params string?[] values) => values.Select(Clean).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;

    private sealed record InstalledAppInfo(string DisplayName, string Publisher, string InstallLocation, string DisplayIcon);
    private sealed record CachedBinaryInfo(FileVersionInfo? Version, string? Signer);
}
