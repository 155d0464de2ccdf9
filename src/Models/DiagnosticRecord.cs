/*
 * Enumerations for diagnostic severity, fix kind, Open With cleanup issues and registration
 * sources; default(DiagnosticFixKind) is None because it is declared first.
 */
namespace RightClickWrangler.Models;

public enum DiagnosticSeverity
{
    Information,
    Warning,
    Error
}

public enum DiagnosticFixKind
{
    None,
    BlockShellExtension,
    DisableStaticCommand,
    DisableSendToItem,
    DisableNewMenuItem,
    RemoveOpenWithEntry,
    RepairExplorerIntegration
}

public enum OpenWithCleanupIssueKind
{
    MissingApplication,
    DuplicateApplication
}

public enum OpenWithRegistrationKind
{
    Discovered,
    UserOpenWithList,
    UserOpenWithProgId
}
