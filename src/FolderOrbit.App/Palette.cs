/*
 * Picks colors for sunburst segments and change views, building them in HSB and converting to RGB.
 * Hue comes from where a segment sits around the circle, while depth shifts saturation and
 * brightness so rings stay distinguishable. ChangeColor instead colors by a ScanComparison: new
 * nodes get cyan, growth orange, shrinkage green, and unchanged nodes gray.
 */
using System;
using Windows.UI;
using FolderOrbit.Core;

namespace FolderOrbit.App;

public static class Palette
{
    public static readonly Color Orange = Color.FromArgb(255, 240, 138, 36);
    public static readonly Color Green = Color.FromArgb(255, 46, 160, 67);
    public static readonly Color Blue = Color.FromArgb(255, 31, 122, 224);

    /// <summary>Segment color: hue by top-level ancestry, value/saturation by depth.</summary>
    public static Color For(SunburstSegment s)
    {
        // Aggregate segments get a flat mid gray.
        if (s.IsAggregate) return Gray(0.62);
        // The mid-angle as a fraction of a full turn serves as hue, so neighbouring segments get
        // neighbouring hues.
        return For(s.Node, s.MidAngle / (2 * Math.PI), s.Depth);
    }

    public static Color For(FileNode node, double hue, int depth = 1)
    {
        if (node.IsSynthetic) return Gray(0.42);
        // Depth 1 is tier 0.
        int tier = depth - 1;
        if (node.IsDirectory)
        {
            // Each tier drops saturation by 0.08 (floor 0.28) and raises brightness by 0.03 (cap
            // 0.98). Depth 3 gives s 0.56 and v 0.88.
            double s = Math.Max(0.28, 0.72 - tier * 0.08);
            double v = Math.Min(0.98, 0.82 + tier * 0.03);
            return Hsb(hue, s, v);
        }
        // Files are nearly unsaturated so folders stand out.
        return Hsb(hue, 0.16, Math.Min(0.9, 0.74 + tier * 0.02));
    }

    public static Color ChangeColor(SunburstSegment s, ScanComparison cmp)
    {
        int tier = s.Depth - 1;
        var baseline = Gray(Math.Min(0.86, 0.7 + tier * 0.03));
        var n = s.Node;
        if (n is null || n.IsSynthetic) return Gray(0.55);
        if (cmp.IsNew(n)) return Hsb(0.58, 0.55, 0.92); // cyan = new
        if (cmp.Delta(n) is not { } d || d == 0) return baseline;
        // The previous size is Size − d. Taking the larger of the two, at least 1, keeps the ratio
        // finite.
        double larger = Math.Max(Math.Max(n.Size, n.Size - d), 1);
        // For size 100 and d 20, intensity is 0.25 + 2.5 × 0.2 = 0.75. Any change of 30% or more
        // saturates at 1.
        double intensity = Math.Min(1, 0.25 + 2.5 * Math.Abs(d) / larger);
        return Hsb(d > 0 ? 0.07 : 0.36,  // orange grew / green shrank
                   0.15 + 0.6 * intensity,
                   0.95 - 0.12 * intensity);
    }

    public static Color Gray(double white, double alpha = 1)
    {
        byte b = (byte)Math.Round(white * 255);
        return Color.FromArgb((byte)Math.Round(alpha * 255), b, b, b);
    }

    /// <summary>HSB to RGB. Hue 0–1, saturation 0–1, brightness 0–1.</summary>
    public static Color Hsb(double h, double s, double b, double alpha = 1)
    {
        // Hue wraps into [0,1), negatives included, then scales to six sectors.
        h = ((h % 1) + 1) % 1 * 6;
        int i = (int)Math.Floor(h);
        double f = h - i;
        double p = b * (1 - s);
        double q = b * (1 - s * f);
        double t = b * (1 - s * (1 - f));
        double r, g, bl;
        (r, g, bl) = i switch
        {
            0 => (b, t, p),
            1 => (q, b, p),
            2 => (p, b, t),
            3 => (p, q, b),
            4 => (t, p, b),
            _ => (b, p, q),
        };
        return Color.FromArgb(
            (byte)Math.Round(alpha * 255),
            (byte)Math.Round(r * 255),
            (byte)Math.Round(g * 255),
            (byte)Math.Round(bl * 255));
    }

    /// <summary>
    /// Each channel gains amount × 255, clamped at 255. Alpha is kept.
    /// </summary>
    public static Color Lighten(Color c, double amount) =>
        Color.FromArgb(c.A,
                       (byte)Math.Min(255, c.R + 255 * amount),
                       (byte)Math.Min(255, c.G + 255 * amount),
                       (byte)Math.Min(255, c.B + 255 * amount));
}
