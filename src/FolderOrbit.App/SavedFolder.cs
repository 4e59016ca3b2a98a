/*
 * Records a saved folder with two optional scan snapshots and derives the byte change between
 * them.
 */
namespace FolderOrbit.App;

using Core;

public sealed record SavedFolder(
    string Path,
    string Name,
    bool Exists)
{
    public ScanSnapshotInfo? LastScan { get; init; }
    public ScanSnapshotInfo? PreviousScan { get; init; }

    public long? ScanDelta
    {
        get
        {
            // Both scans need a byte count or the result is null; for example, 500 last and 300
            // previous gives 200.
            if (LastScan?.ScannedBytes is { } last &&
                PreviousScan?.ScannedBytes is { } previous)
            {
                return last - previous;
            }
            return null;
        }
    }
}
