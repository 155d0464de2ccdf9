/*
 * Enumerations classifying context menu entries by kind, registry origin, lean-menu profile,
 * recommendation and custom item type; members take implicit values from zero in declared order.
 */
namespace RightClickWrangler.Models;

public enum MenuEntryKind
{
    StaticVerb,
    ShellExtension,
    WranglerCommand,
    WranglerSubmenu
}

public enum RegistryOrigin
{
    CurrentUser,
    LocalMachine,
    Merged,
    Virtual
}

public enum LeanMenuProfile
{
    Essential,
    Balanced,
    KeepEverything
}

public enum LeanRecommendationKind
{
    Keep,
    Optional,
    RarelyNeeded,
    Broken,
    Duplicate,
    Slow,
    WrongScope,
    NetworkDependent,
    Protected
}

public enum CustomItemType
{
    Command,
    Submenu,
    Separator
}
