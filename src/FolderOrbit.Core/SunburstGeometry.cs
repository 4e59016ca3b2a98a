namespace FolderOrbit.Core;

// The sunburst chart's pure geometry — where the rings are drawn and what a
// pointer position means.
public sealed record SunburstGeometry
{
    public SunburstGeometry(double centerX, double centerY, double radius, int maxDepth,
        double centerRatio = 0.26, double falloff = 1.0)
    {
        CenterX = centerX;
        CenterY = centerY;
        // Radius and depth are floored at 1 so Unit never divides by zero; falloff is kept in
        // 0.3–1.0.
        Radius = Math.Max(radius, 1);
        MaxDepth = Math.Max(maxDepth, 1);
        CenterRatio = centerRatio;
        Falloff = Math.Clamp(falloff, 0.3, 1.0);
    }

    public double CenterX { get; }
    public double CenterY { get; }
    public double Radius { get; }
    public int MaxDepth { get; }
    public double CenterRatio { get; }
    public double Falloff { get; }

    public double InnerRadius => Radius * CenterRatio;

    /// <summary>The innermost ring's width; outer rings narrow by the Falloff factor.</summary>
    private double Unit
    {
        get
        {
            double total = 0, w = 1;
            for (int i = 0; i < MaxDepth; i++) { total += w; w *= Falloff; }
            // Example: radius 100, ratio 0.26, depth 3, falloff 0.5 gives 74 / 1.75 ≈ 42.3 for the
            // first ring.
            return (Radius - InnerRadius) / total;
        }
    }

    /// <summary>The ring's radii at depth (≥1): inner radius and outer radius.</summary>
    public (double Inner, double Outer) Radii(int depth)
    {
        double r = InnerRadius, w = Unit;
        // Depth below 1 is treated as 1, returning the innermost ring.
        for (int i = 1; i < Math.Max(depth, 1); i++) { r += w; w *= Falloff; }
        return (r, r + w);
    }

    public ChartHit Hit(double x, double y)
    {
        double dx = x - CenterX, dy = y - CenterY;
        double d = Math.Sqrt(dx * dx + dy * dy);
        if (d <= InnerRadius) return ChartHit.Center;
        if (d > Radius) return ChartHit.Outside;
        // Angle clockwise from the top.
        double angle = Math.Atan2(dy, dx) + Math.PI / 2;
        if (angle < 0) angle += 2 * Math.PI;
        if (angle >= 2 * Math.PI) angle -= 2 * Math.PI;
        int depth = 1;
        while (depth < MaxDepth && d >= Radii(depth).Outer) depth++;
        return ChartHit.Ring(depth, angle);
    }
}
