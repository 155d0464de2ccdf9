/*
 * Carries the outcome of one context-menu probe: success or timeout, total time and its resolve,
 * acquire and query phases, item count and error text.
 */
namespace RightClickWrangler.Models;

public sealed class ContextMenuProbeResult
{
    public bool Success { get; set; }
    public bool TimedOut { get; set; }
    public double ElapsedMilliseconds { get; set; }
    public double ResolveMilliseconds { get; set; }
    public double AcquireMenuMilliseconds { get; set; }
    public double QueryMenuMilliseconds { get; set; }
    public int MenuItemCount { get; set; }
    public string Error { get; set; } = string.Empty;
}
