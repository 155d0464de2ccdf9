/*
 * Holds timing and menu-count measurements for one context-menu handler, comparing menu build time
 * with and without it, and turns them into display text and a recommendation. Whether the handler
 * may be changed comes from the linked MenuEntry. The rating uses a 40 ms impact threshold and
 * treats timeouts as the strongest case.
 */
namespace RightClickWrangler.Models;

public sealed class ContextMenuPerformanceResult
{
    public string Name { get; set; } = string.Empty;
    public string Vendor { get; set; } = string.Empty;
    public string Product { get; set; } = string.Empty;
    public string Clsid { get; set; } = string.Empty;
    public string HandlerPath { get; set; } = string.Empty;
    public string ScopeClass { get; set; } = string.Empty;
    public double BaselineMilliseconds { get; set; }
    public double WithoutHandlerMilliseconds { get; set; }
    public double EstimatedImpactMilliseconds { get; set; }
    public double EstimatedImpactPercent { get; set; }
    public int BaselineMenuItemCount { get; set; }
    public int WithoutHandlerMenuItemCount { get; set; }
    public bool TimedOut { get; set; }
    public bool ProbeFailed { get; set; }
    public bool WasObserved { get; set; }
    public bool WasIndividuallyMeasured { get; set; }
    public string ImpactRating { get; set; } = "Low";
    public string Confidence { get; set; } = "Low";
    public int ScreenedBatchSize { get; set; } = 1;
    public string TestMethod { get; set; } = "Individual isolation";
    public string Notes { get; set; } = string.Empty;
    public MenuEntry? Entry { get; set; }

    /// <summary>
    /// Needs an attached entry that can toggle, is enabled and is not Microsoft native. A null
    /// Entry yields false.
    /// </summary>
    public bool CanOptimize => Entry?.CanToggle == true && Entry.Enabled && !Entry.IsMicrosoftNative;
    /// <summary>
    /// A timeout counts regardless of measured impact, but only if the handler was observed and the
    /// probe did not fail.
    /// </summary>
    public bool IsRecommended => CanOptimize && !ProbeFailed && WasObserved && (TimedOut || EstimatedImpactMilliseconds >= 40);
    public string ImpactText => TimedOut ? "Timeout" : ProbeFailed ? "Failed" : FormatMilliseconds(EstimatedImpactMilliseconds, showLessThan: true);
    public string BaselineText => FormatMilliseconds(BaselineMilliseconds, showLessThan: false);
    public string WithoutHandlerText => ProbeFailed ? "Failed" : FormatMilliseconds(WithoutHandlerMilliseconds, showLessThan: false);
    public string ObservedText => WasObserved ? "Yes" : WasIndividuallyMeasured ? "Not on sample" : "Batch clear";
    public string Recommendation
    {
        get
        {
            // Order matters: a timeout outranks a failed probe or an unobserved handler.
            if (TimedOut) return "Strongly recommended";
            if (ProbeFailed) return "Could not measure";
            if (!WasObserved) return "Try another target";
            // Bands on estimated impact: 120 ms gives Recommended, 40 ms gives Worth testing, and
            // 39.9 ms gives Keep enabled.
            return EstimatedImpactMilliseconds switch {
                >= 250 => "Strongly recommended",
                >= 100 => "Recommended",
                >= 40 => "Worth testing",
                _ => "Keep enabled"
            };
        }
    }

    /// <summary>
    /// Below 0.05 ms with showLessThan this prints "&lt;0.1 ms". Under 100 ms it shows one decimal
    /// (12.34 gives 12.3 ms), otherwise none (250.6 gives 251 ms), using current-culture grouping.
    /// </summary>
    public static string FormatMilliseconds(double value, bool showLessThan)
        => value < .05 && showLessThan ? "<0.1 ms" : value < 100 ? $"{value:N1} ms" : $"{value:N0} ms";
}
