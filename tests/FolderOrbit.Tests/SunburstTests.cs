/*
 * Tests the sunburst chart's math: segments sized by angle from a tree, tiny children merged into
 * one group, lookup of the segment under an angle, and turning a screen point into center, ring
 * and angle.
 */
using FolderOrbit.Core;

namespace FolderOrbit.Tests;

public sealed class SunburstTests
{
    [Fact]
    public void Layout_gives_angles_by_size_and_groups_small_children()
    {
        var docs = Tree.Dir("Docs", Tree.File("a", 250), Tree.File("b", 250));
        // The total is 1000 bytes, so each byte is worth 2π/1000 radians.
        var root = Tree.Root(@"C:\", docs, Tree.File("big", 499), Tree.File("t1", 1), Tree.File("t2", 0));

        var segments = SunburstLayout.Segments(root, minAngle: 0.01);

        var ring1 = segments.Where(s => s.Depth == 1).ToList();
        Assert.Equal([docs.Name, "big", null], ring1.Select(s => s.Node?.Name));
        Assert.Equal(Math.PI, ring1[0].EndAngle, 9);
        // t1 would span about 0.0063 radians and t2 none, both under minAngle 0.01, so they merge
        // into one segment with no node, 2 children and 1 byte.
        Assert.Equal((2, 1L), (ring1[2].AggregatedCount, ring1[2].Size));
        var ring2 = segments.Where(s => s.Depth == 2).ToList();
        Assert.Equal([docs, docs], ring2.Select(s => s.Parent));
        // Docs spans 0 to π and each 250-byte file half of that, so b starts at π/2.
        Assert.Equal(Math.PI / 2, ring2[1].StartAngle, 9);
        Assert.DoesNotContain(SunburstLayout.Segments(root, maxDepth: 1), s => s.Depth > 1);
        Assert.Same(ring2[1].Node, SunburstLayout.SegmentAt(2.0, 2, segments)?.Node);
        // Angle 4.0 lies past Docs' end at π, and ring 2 has nothing beyond Docs, so no segment is
        // found.
        Assert.Null(SunburstLayout.SegmentAt(4.0, 2, segments));
    }

    [Fact]
    public void Hit_tells_center_rings_angle_and_outside()
    {
        // Center (100, 100), radius 100, with center ratio 0.2 give a center disc of radius 20 and
        // two 40-wide rings: 20 to 60 and 60 to 100.
        var geo = new SunburstGeometry(100, 100, 100, maxDepth: 2, centerRatio: 0.2);

        Assert.Equal(ChartHitKind.Center, geo.Hit(110, 100).Kind);
        Assert.Equal(ChartHitKind.Outside, geo.Hit(100, 201).Kind);
        var right = geo.Hit(150, 100);
        Assert.Equal((ChartHitKind.Ring, 1), (right.Kind, right.Depth));
        // Angles run clockwise from the top: straight right is π/2 and straight down is π.
        Assert.Equal(Math.PI / 2, right.Angle, 9);
        var below = geo.Hit(100, 195);
        Assert.Equal((2, Math.PI), (below.Depth, below.Angle));
        Assert.Equal((20.0, 60.0), geo.Radii(1));
    }
}
