/*
 * Applies a diagnostic repair in a child copy of the running executable. ApplyAsync writes the
 * issue to a uniquely named request file in a temp folder, starts the child with the request and
 * result paths, and waits under a timeout linked to the caller's token. HandleCommand is the
 * child's side: it reads the request, runs DiagnosticsService.ApplyFix, writes a result file and
 * returns 0, 1 or 2. The parent prefers the result file, falls back to the exit code, and deletes
 * both files afterwards. Both sides share JsonOptions, so the request and result are written and
 * read the same way.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using RightClickWrangler.Models;

namespace RightClickWrangler.Services;

/// <summary>
/// Runs a validated diagnostics repair in a separate Wrangler process. Shell, COM, driver or
/// filesystem emergencies can then be bounded without leaving the UI thread blocked or waiting for
/// the user to forcibly close Wrangler.
/// </summary>
public sealed class DiagnosticFixProcessService
{
    /// <summary>
    /// Enum values travel as names, and case-insensitive matching lets either side read properties
    /// whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public async Task<DiagnosticFixProcessResult> ApplyAsync(DiagnosticIssue issue,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var directory = Path.Combine(Path.GetTempPath(), "RightClick Wrangler", "DiagnosticFixes");
        Directory.CreateDirectory(directory);
        // The "N" format gives 32 hex digits with no hyphens, so concurrent repairs never share
        // request or result files.
        var token = Guid.NewGuid().ToString("N");
        var requestPath = Path.Combine(directory, "request-" + token + ".json");
        var resultPath = Path.Combine(directory, "result-" + token + ".json");
        // The child reads this file as soon as it starts, so it must exist first; a failure here
        // propagates to the caller rather than becoming a failure result.
        await File.WriteAllTextAsync(requestPath, JsonSerializer.Serialize(issue, JsonOptions), cancellationToken);

        Process? process = null;
        try
        {
            var startInfo = BuildStartInfo(requestPath, resultPath);
            process = Process.Start(startInfo) ?? throw new InvalidOperationException("RightClick Wrangler could not start the isolated safe-fix helper.");
            // Either the timeout or the caller's token can cancel the wait; the check on the
            // caller's token below tells which one fired.
            using var timeoutSource = new CancellationTokenSource(timeout);
            using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);
            try
            {
                await process.WaitForExitAsync(linkedSource.Token);
            }
            catch (OperationCanceledException)
            {
                TryKill(process);
                // If both fired, the caller's cancellation wins and is reported as canceled.
                if (cancellationToken.IsCancellationRequested)
                {
                    return DiagnosticFixProcessResult.CanceledResult("The repair was canceled.");
                }
                // The timeout is rounded up to whole seconds, so a 2.5-second timeout reads
                // "within 3 seconds".
                return DiagnosticFixProcessResult.TimeoutResult($"The repair did not finish within {Math.Ceiling(timeout.TotalSeconds):0} seconds and was stopped so Wrangler could continue.");
            }

            if (File.Exists(resultPath))
            {
                // CancellationToken.None is used so a late cancel cannot discard a result the
                // child already finished.
                var result = JsonSerializer.Deserialize<DiagnosticFixProcessResult>(await File.ReadAllTextAsync(resultPath, CancellationToken.None), JsonOptions);
                if (result != null)
                    return result;
            }

            // This is the fallback when there is no result file or it parsed to null. A child that
            // could not write its result exits with 2 and lands here as a failure naming code 2.
            return process.ExitCode == 0
                ? DiagnosticFixProcessResult.SuccessResult()
                : DiagnosticFixProcessResult.FailureResult($"The isolated repair helper exited with code {process.ExitCode}.");
        }
        catch (OperationCanceledException)
        {
            if (process != null)
                TryKill(process);
            return DiagnosticFixProcessResult.CanceledResult("The repair was canceled.");
        }
        catch (Exception ex)
        {
            // Any other error, including a malformed result file, kills the helper and becomes a
            // failure that carries the exception message.
            if (process != null)
                TryKill(process);
            return DiagnosticFixProcessResult.FailureResult(ex.Message);
        }
        finally
        {
            // This runs on every path after the try starts, including timeout and cancel, so no
            // request or result file is left behind.
            process?.Dispose();
            TryDelete(requestPath);
            TryDelete(resultPath);
        }
    }

    /// <summary>
    /// The exit code is 0 when the fix applied, 1 when the request or the fix failed, and 2 when
    /// the result could not be written.
    /// </summary>
    public static int HandleCommand(string requestPath, string resultPath)
    {
        DiagnosticFixProcessResult result;
        try
        {
            var issue = JsonSerializer.Deserialize<DiagnosticIssue>(File.ReadAllText(requestPath), JsonOptions)
                ?? throw new InvalidDataException("The diagnostic repair request was empty or invalid.");
            var diagnostics = new DiagnosticsService();
            diagnostics.ApplyFix(issue);
            result = DiagnosticFixProcessResult.SuccessResult();
        }
        catch (Exception ex)
        {
            LogService.Error("Isolated diagnostic repair failed", ex);
            result = DiagnosticFixProcessResult.FailureResult(ex.Message);
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(resultPath)!);
            File.WriteAllText(resultPath, JsonSerializer.Serialize(result, JsonOptions));
        }
        catch (Exception ex)
        {
            LogService.Error("Could not write the isolated diagnostic repair result", ex);
            return 2;
        }

        // Once the result is written, the exit code mirrors Success, so the parent gets the same
        // answer even without the file.
        return result.Success ? 0 : 1;
    }

    private static ProcessStartInfo BuildStartInfo(string requestPath, string resultPath)
    {
        // When the app runs as "dotnet app.dll", ProcessPath is the dotnet host, so the assembly
        // path must then go first among the arguments.
        var executable = Environment.ProcessPath ?? throw new InvalidOperationException("RightClick Wrangler could not locate its current process.");
        var command = "--apply-diagnostic-fix " + Quote(requestPath) + " " + Quote(resultPath);
        var runningUnderDotnet = (Path.GetFileName(executable) ?? string.Empty).StartsWith("dotnet", StringComparison.OrdinalIgnoreCase);
        // This expects the assembly's dll to sit in the base directory under the assembly's name.
        var assemblyPath = Path.Combine(AppContext.BaseDirectory, Assembly.GetExecutingAssembly().GetName().Name + ".dll");
        var arguments = runningUnderDotnet ? Quote(assemblyPath) + " " + command : command;
        return new ProcessStartInfo
        {
            FileName = executable,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = AppContext.BaseDirectory
        };
    }

    private static void TryKill(Process process)
    {
        // The whole tree is killed so processes started by the repair stop too. The process can
        // exit between the HasExited check and Kill, so any throw is ignored.
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch
        {
            // Clean process-end notifications may already have won the race.
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch
        {
            // Cleanup never decides whether the repair succeeded.
        }
    }

    /// <summary>
    /// Inner quotes are escaped with a backslash, so a path with spaces stays one argument, e.g.
    /// C:\Temp\a b.json becomes "C:\Temp\a b.json".
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
}

/// <summary>Result marker emitted by Wrangler's isolated repair command.</summary>
public sealed class DiagnosticFixProcessResult
{
    /// <summary>
    /// Only SuccessResult sets this; the other factories leave it false and set a reason flag and
    /// message.
    /// </summary>
    public bool Success { get; set; }
    public bool TimedOut { get; set; }
    public bool Canceled { get; set; }
    /// <summary>
    /// The empty default keeps success results serializing a string rather than null.
    /// </summary>
    public string Error { get; set; } = string.Empty;

    public static DiagnosticFixProcessResult SuccessResult() => new() { Success = true };
    public static DiagnosticFixProcessResult FailureResult(string error) => new() { Error = error };
    public static DiagnosticFixProcessResult TimeoutResult(string error) => new() { TimedOut = true, Error = error };
    public static DiagnosticFixProcessResult CanceledResult(string error) => new() { Canceled = true, Error = error };
}
