/*
 * Enumerates eight cleanup categories, numbered from zero in declared order.
 */
namespace FolderOrbit.Core;

/// <summary>
/// Cleanup category.
/// </summary>
public enum CleanupKind
{
    TempFiles,
    BrowserCaches,
    PackageCaches,
    CrashDumps,
    NodeModules,
    PythonEnvironments,
    BuildOutputs,
    Installers,
}
