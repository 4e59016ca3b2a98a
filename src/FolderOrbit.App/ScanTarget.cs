/*
 * Immutable description of one scan target: path, display name, optional expected size, volume
 * flag.
 */
namespace FolderOrbit.App;

public sealed record ScanTarget(string Path, string Name, long? ExpectedBytes, bool IsVolume);
