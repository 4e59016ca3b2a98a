namespace FolderOrbit.Core;

public enum ChartHitKind
{
    /// <summary>
    /// Pointer is inside the inner radius, on the central disc rather than any ring.
    /// </summary>
    Center,
    Ring,
    Outside,
}

// The geometry's hit-test result — which ring and angle the pointer points at.
public readonly record struct ChartHit(ChartHitKind Kind, int Depth = 0, double Angle = 0)
{
    public static readonly ChartHit Center = new(ChartHitKind.Center);
    public static readonly ChartHit Outside = new(ChartHitKind.Outside);

    /// <summary>
    /// Depth starts at 1 for the innermost ring; angle is in radians, measured clockwise from the
    /// top.
    /// </summary>
    public static ChartHit Ring(int depth, double angle) => new(ChartHitKind.Ring, depth, angle);
}
