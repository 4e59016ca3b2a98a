/*
 * Immutable capacity snapshot of one volume; used space, fill fraction and change between the last
 * two scans are derived from its fields.
 */
using FolderOrbit.Core;

namespace FolderOrbit.App;

public sealed record VolumeInfo(string Path, string Name, string KindLabel,
    long Total, long Available, bool IsSystem, bool IsRemovable)
{
    public ScanSnapshotInfo? LastScan { get; init; }
    public ScanSnapshotInfo? PreviousScan { get; init; }

    /// <summary>
    /// Clamped at zero, so Available above Total gives 0 rather than a negative size.
    /// </summary>
    public long Used => Math.Max(0, Total - Available);
    public double UsedFraction => Total <= 0 ? 0 : (double)Used / Total;
    /// <summary>
    /// Null unless both scans report ScannedBytes; e.g. 500 then 420 previously gives 80.
    /// </summary>
    public long? ScanDelta => LastScan?.ScannedBytes is { } last && PreviousScan?.ScannedBytes is { } previous ? last - previous : null;
}
