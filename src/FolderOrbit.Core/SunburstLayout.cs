/*
 * Lays out a FileNode tree as sunburst ring segments and hit-tests them. Segments walks
 * depth-first from ring 1, giving each child a slice of its parent's angle in proportion to size;
 * children too thin to draw merge into one aggregate segment per parent. SegmentAt finds a segment
 * by ring depth and angle.
 */
namespace FolderOrbit.Core;

public record SunburstSegment(int Id, FileNode? Node, FileNode Parent, int Depth, double StartAngle, double EndAngle, long Size, int AggregatedCount)
{
    public double MidAngle => (StartAngle + EndAngle) / 2;
    public bool IsAggregate => Node is null;
}

public static class SunburstLayout
{
    public static List<SunburstSegment> Segments(FileNode root, int maxDepth = 6, double minAngle = 0.006)
    {
        var result = new List<SunburstSegment>();
        void Visit(FileNode node, int depth, double start, double span)
        {
            if (depth > maxDepth || node.Size <= 0 || node.Children.Count == 0) return;
            // Radians per byte; a 1000-byte parent spanning π gives a 250-byte child π/4.
            double scale = span / node.Size;
            double cursor = start;
            long aggSize = 0;
            int aggCount = 0;
            foreach (var child in node.Children)
            {
                double childSpan = child.Size * scale;
                // Skipped children don't advance the cursor, so the aggregate lands after all
                // drawn siblings.
                if (childSpan < minAngle)
                {
                    aggSize += child.Size;
                    aggCount++;
                    continue;
                }
                // Id matches list position, since result.Count is read before Add.
                result.Add(new SunburstSegment(result.Count, child, node, depth, cursor, cursor + childSpan, child.Size, 0));
                Visit(child, depth + 1, cursor, childSpan);
                cursor += childSpan;
            }
            if (aggSize > 0)
            {
                double aggSpan = aggSize * scale;
                if (aggSpan >= minAngle * 0.25)
                    result.Add(new SunburstSegment(result.Count, null, node, depth, cursor, cursor + aggSpan, aggSize, aggCount));
            }
        }
        if (root.Size > 0)
            Visit(root, 1, 0, 2 * Math.PI);
        return result;
    }

    /// <summary>
    /// Half-open range, so a shared boundary angle hits the later segment only.
    /// </summary>
    public static SunburstSegment? SegmentAt(double angle, int depth, IEnumerable<SunburstSegment> segments) =>
        segments.FirstOrDefault(s => s.Depth == depth && angle >= s.StartAngle && angle < s.EndAngle);
}
