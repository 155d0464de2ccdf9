/*
 * Update schedule choices; Startup, declared first, is the default value.
 */
namespace RightClickWrangler.Models;

public enum UpdateFrequency
{
    Startup,
    Daily,
    Weekly
}
