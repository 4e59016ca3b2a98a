/*
 * Draws Model.Segments as a ring chart on two stacked Win2D canvases. _base paints every sector
 * and the core circle. _lift repaints only the hovered sector, scaled and shadowed, over a dimmed
 * base. Pointer moves hit-test through _geo, record the segment under the pointer and write its
 * node to Model.Hovered, and the model's PropertyChanged handler then refreshes the lift, the
 * center text and the tooltip, so a hover set elsewhere in the app shows here too. Model handlers
 * are attached on Loaded and removed on Unloaded, and _geo is rebuilt by Relayout whenever the
 * size or segments change.
 */
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using FolderOrbit.Core;
using Windows.UI;

namespace FolderOrbit.App.Views;

/// <summary>
/// Size as angle, depth as radius, clockwise, drawn with Win2D. Hover lifts one sector
/// onto a shadow; clicking a sector zooms to it (or to the folder of a small-items group)
/// and the middle of the ring goes up one level.
/// </summary>
public sealed class ChartView : Grid
{
    /// <summary>
    /// Read through the main window's static instance on every access, so the view always uses
    /// whatever model that window holds at the time.
    /// </summary>
    private AppModel Model => MainWindow.Instance.Model;

    /// <summary>
    /// Holds every sector; its opacity drops to 0.6 while a sector is lifted, faded by the 200 ms
    /// transition set in the constructor.
    /// </summary>
    private readonly CanvasControl _base;
    /// <summary>
    /// Repaints only the lifted sector on top of _base; it is not hit-testable, so pointer input
    /// reaches this grid.
    /// </summary>
    private readonly CanvasControl _lift;
    /// <summary>
    /// Holds the marker dot and the tooltip, placed with Canvas.SetLeft and SetTop in this grid's
    /// coordinates.
    /// </summary>
    private readonly Canvas _overlay;
    private readonly StackPanel _center;
    private readonly Border _tooltip;
    private readonly TextBlock _tooltipText;
    private readonly Ellipse _dot;
    private readonly FrameworkElement _legend;

    /// <summary>
    /// Used until the first Relayout replaces it with a geometry sized to the control.
    /// </summary>
    private SunburstGeometry _geo = new(0, 0, 1, 1, 0.26, 1);
    /// <summary>
    /// Segment under the pointer; cleared when the segment list is replaced, because its angles and
    /// depth may no longer match.
    /// </summary>
    private SunburstSegment? _hoverSegment;
    /// <summary>
    /// True while the pointer is over the core, which switches the center text to the up-one-level
    /// prompt.
    /// </summary>
    private bool _hoverCenter;
    /// <summary>
    /// Last pointer position, or null once the pointer leaves; UpdateTooltip uses it to choose
    /// between placing the tooltip beside the pointer or beside the ring.
    /// </summary>
    private Vector2? _pointer;

    /// <summary>
    /// Segment currently drawn on _lift; _liftT is its eased progress from 0 to 1, measured from
    /// _liftStart.
    /// </summary>
    private SunburstSegment? _lifted;
    private double _liftT;
    private DateTime _liftStart;

    /// <summary>
    /// Kept in fields so Unloaded removes the same delegate instances that Loaded added.
    /// </summary>
    private System.ComponentModel.PropertyChangedEventHandler? _onModelChanged;
    private System.Collections.Specialized.NotifyCollectionChangedEventHandler? _onCollectorChanged;

    public ChartView()
    {
        _base = new CanvasControl { ClearColor = Colors.Transparent };
        _lift = new CanvasControl { ClearColor = Colors.Transparent, IsHitTestVisible = false };
        _overlay = new Canvas { IsHitTestVisible = false };
        _center = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Spacing = 3
        };

        _tooltipText = Ui.Text("", "PathCaption");
        _tooltip = new Border
        {
            Child = _tooltipText,
            Padding = new Thickness(8, 5, 8, 5),
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            Visibility = Visibility.Collapsed
        };
        _dot = new Ellipse { Width = 11, Height = 11, StrokeThickness = 2, Stroke = new SolidColorBrush(Colors.White), Visibility = Visibility.Collapsed };
        _dot.Fill = (Brush)Application.Current.Resources["AccentFillColorDefaultBrush"];

        _overlay.Children.Add(_dot);
        _overlay.Children.Add(_tooltip);

        Children.Add(_base);
        Children.Add(_lift);
        Children.Add(_center);
        Children.Add(_overlay);
        // Added last, so it sits above the other children in the grid.
        Children.Add(_legend = Legend());

        Background = new SolidColorBrush(Colors.Transparent);
        _base.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(200) };
        _base.Draw += DrawBase;
        _lift.Draw += DrawLift;
        SizeChanged += (_, _) => Relayout();
        ActualThemeChanged += (_, _) => { StyleTooltip(); _base.Invalidate(); };
        PointerMoved += OnPointerMoved;
        // _pointer is cleared before SetHover, so SetHover's early return cannot apply and the
        // hover is always dropped.
        PointerExited += (_, _) => { _pointer = null; _hoverCenter = false; SetHover(null); };
        Tapped += OnTapped;
        RightTapped += OnRightTapped;

        CanDrag = true;
        // The drag source is Model.Hovered, not the pointer position; an empty hover or a
        // synthetic node cancels the drag.
        DragStarting += (_, e) =>
        {
            var node = Model.Hovered;
            if (node is null || node.IsSynthetic) { e.Cancel = true; return; }
            e.Data.SetText(node.Path);
            e.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
        };

        Loaded += (_, _) =>
        {
            StyleTooltip();
            // The assignment inside += stores the handler so Unloaded can remove it.
            Model.PropertyChanged += _onModelChanged = (_, e) =>
            {
                switch (e.PropertyName)
                {
                    // The hover segment is dropped before Relayout, because it belongs to the old
                    // segment list.
                    case nameof(AppModel.Segments): _hoverSegment = null; Relayout(); break;
                    // Also fires for hovers set from other views, which is how the lift and
                    // tooltip follow them.
                    case nameof(AppModel.Hovered): UpdateLift(); UpdateCenter(); UpdateTooltip(); break;
                    case nameof(AppModel.Comparison): UpdateCenter(); _base.Invalidate(); _lift.Invalidate(); break;
                    case nameof(AppModel.ShowChanges):
                        _legend.Visibility = Model.ShowChanges ? Visibility.Visible : Visibility.Collapsed;
                        _base.Invalidate(); _lift.Invalidate(); break;
                }
            };
            // Collector changes only alter the collected wash painted in DrawBase, so only _base
            // is redrawn.
            Model.Collector.CollectionChanged += _onCollectorChanged = (_, _) => _base.Invalidate();
            Relayout();
        };
        Unloaded += (_, _) =>
        {
            Model.PropertyChanged -= _onModelChanged;
            Model.Collector.CollectionChanged -= _onCollectorChanged;
        };
    }

    private void StyleTooltip()
    {
        _tooltip.Background = (Brush)Application.Current.Resources["AcrylicInAppFillColorDefaultBrush"];
        _tooltip.BorderBrush = (Brush)Application.Current.Resources["SurfaceStrokeColorDefaultBrush"];
    }

    private bool IsDark => ActualTheme == ElementTheme.Dark;

    /// <summary>
    /// Change colours are used only when ShowChanges is on and a Comparison exists; otherwise the
    /// normal palette colour.
    /// </summary>
    private Color Fill(SunburstSegment s) =>
        Model.ShowChanges && Model.Comparison is { } c ? Palette.ChangeColor(s, c) : Palette.For(s);

    private static FrameworkElement Legend()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        void Item(Color c, string key)
        {
            var it = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            it.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = new SolidColorBrush(c), VerticalAlignment = VerticalAlignment.Center });
            it.Children.Add(Ui.Text(L.S(key), "CaptionTextBlockStyle"));
            row.Children.Add(it);
        }
        Item(Palette.Hsb(0.07, 0.7, 0.85), "Grew");
        Item(Palette.Hsb(0.36, 0.7, 0.85), "Shrank");
        Item(Palette.Hsb(0.58, 0.55, 0.92), "New");
        Item(Palette.Gray(0.75), "Unchanged");

        return new Border
        {
            Child = row,
            Padding = new Thickness(12, 6, 12, 6),
            CornerRadius = new CornerRadius(14),
            Background = (Brush)Application.Current.Resources["AcrylicInAppFillColorDefaultBrush"],
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, 8),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };
    }

    /// <summary>
    /// Fits the ring into the smaller side with a 24 px margin. For example, 800 by 600 gives
    /// centre (400, 300) and outer radius 276. Depth is the deepest segment, or 1 when there are
    /// none. The center text width follows the inner radius, but is never below 40.
    /// </summary>
    private void Relayout()
    {
        double w = ActualWidth, h = ActualHeight;
        double diameter = Math.Min(w, h);
        int depth = Model.Segments.Count > 0 ? Model.Segments.Max(s => s.Depth) : 1;
        _geo = new SunburstGeometry(w / 2, h / 2, diameter / 2 - 24, depth, 0.26, 0.8);
        _center.Width = Math.Max(40, _geo.InnerRadius * 1.6);
        _base.Invalidate();
        UpdateLift();
        UpdateCenter();
        UpdateTooltip();
    }

    // --- Drawing -----------------------------------------------------------

    private static CanvasGeometry Sector(ICanvasResourceCreator rc, Vector2 c, double inner, double outer, double start, double end)
    {
        // Angles run clockwise from 12 o'clock, so they are shifted by -π/2 to Win2D's 3 o'clock
        // origin with y pointing down. The span is capped just under 2π, so a full-circle segment
        // still gets distinct arc endpoints. The path traces the outer arc forward, a line inward,
        // then the inner arc back with a negative sweep, and closes.
        using var b = new CanvasPathBuilder(rc);
        double a0 = start - Math.PI / 2, span = Math.Min(end - start, 2 * Math.PI - 0.0001);
        b.BeginFigure(c + new Vector2((float)(outer * Math.Cos(a0)), (float)(outer * Math.Sin(a0))));
        b.AddArc(c, (float)outer, (float)outer, (float)a0, (float)span);
        double a1 = a0 + span;
        b.AddLine(c + new Vector2((float)(inner * Math.Cos(a1)), (float)(inner * Math.Sin(a1))));
        b.AddArc(c, (float)inner, (float)inner, (float)a1, (float)-span);
        b.EndFigure(CanvasFigureLoop.Closed);
        return CanvasGeometry.CreatePath(b);
    }

    private Vector2 ChartCenter => new((float)_geo.CenterX, (float)_geo.CenterY);

    private void DrawBase(CanvasControl sender, CanvasDrawEventArgs args)
    {
        var ds = args.DrawingSession;
        var c = ChartCenter;
        var ring = IsDark ? Color.FromArgb(0xFF, 0x20, 0x20, 0x20) : Color.FromArgb(0xFF, 0xF3, 0xF3, 0xF3);
        var collectedWash = Color.FromArgb(89, 0, 0, 0);
        foreach (var seg in Model.Segments)
        {
            var (inner, outer) = _geo.Radii(seg.Depth);
            // outer - 1 leaves a one-pixel gap between rings.
            using var g = Sector(sender, c, inner, outer - 1, seg.StartAngle, seg.EndAngle);
            ds.FillGeometry(g, Fill(seg));
            ds.DrawGeometry(g, ring, 0.8f);
            // Collected nodes keep their fill under a translucent black wash.
            if (seg.Node is { } n && Model.IsCollected(n))
                ds.FillGeometry(g, collectedWash);
        }
        // The core, with its drop shadow.
        float radius = (float)_geo.InnerRadius - 2;
        // The core is drawn into a command list as a black circle of InnerRadius - 2, blurred into
        // a shadow shifted 1 px down. The real core is then filled on top, so only the shadow's
        // rim shows.
        using var core = new CanvasCommandList(sender);
        using (var s = core.CreateDrawingSession())
            s.FillCircle(c, radius, Colors.Black);
        ds.DrawImage(new Microsoft.Graphics.Canvas.Effects.Transform2DEffect
        {
            Source = new Microsoft.Graphics.Canvas.Effects.ShadowEffect
            {
                Source = core,
                BlurAmount = 4,
                ShadowColor = Color.FromArgb(46, 0, 0, 0)
            },
            TransformMatrix = Matrix3x2.CreateTranslation(0, 1)
        });
        ds.FillCircle(c, radius, IsDark ? Color.FromArgb(0xFF, 0x2C, 0x2C, 0x2C) : Colors.White);
    }

    // --- Hover lift --------------------------------------------------------

    private void UpdateLift()
    {
        // The pointer's segment wins. Otherwise the segment whose node is Model.Hovered is used,
        // so a hover from elsewhere lifts too; small-items groups have no node, so only the
        // pointer lifts them.
        var seg = _hoverSegment
            ?? (Model.Hovered is { } n ? Model.Segments.FirstOrDefault(s => s.Node == n) : null);
        _base.Opacity = seg is null ? 1 : 0.6;
        // Re-lifting the same sector would restart the animation on every pointer move; comparing
        // both Id and Node keeps the lift of a segment rebuilt for the same node, which takes the
        // new angles and is redrawn.
        if (seg?.Id == _lifted?.Id && seg?.Node == _lifted?.Node) { _lifted = seg; _lift.Invalidate(); return; }
        // A new target restarts the animation. Unsubscribing first keeps AnimateLift attached at
        // most once, and with nothing to lift the invalidated _lift draws nothing.
        _lifted = seg;
        _liftT = 0;
        _liftStart = DateTime.UtcNow;
        CompositionTarget.Rendering -= AnimateLift;
        if (seg is not null) CompositionTarget.Rendering += AnimateLift;
        _lift.Invalidate();
    }

    private void AnimateLift(object? sender, object e)
    {
        // Runs over 0.22 s with a cubic ease-out: halfway in time, t = 0.5 gives _liftT = 1 -
        // 0.125 = 0.875. The handler detaches itself once t reaches 1.
        double t = Math.Min(1, (DateTime.UtcNow - _liftStart).TotalSeconds / 0.22);
        _liftT = 1 - Math.Pow(1 - t, 3);
        if (t >= 1) CompositionTarget.Rendering -= AnimateLift;
        _lift.Invalidate();
    }

    private void DrawLift(CanvasControl sender, CanvasDrawEventArgs args)
    {
        if (_lifted is not { } s) return;
        var ds = args.DrawingSession;
        var c = ChartCenter;
        var (inner, outer) = _geo.Radii(s.Depth);
        // Very thin sectors are widened so the lift stays visible.
        double extra = Math.Max(0, (0.03 - (s.EndAngle - s.StartAngle)) / 2);
        using var g = Sector(sender, c, inner, outer - 1, s.StartAngle - extra, s.EndAngle + extra);
        double rm = (inner + outer) / 2;
        // Approximates the sector's size as the larger of its radial thickness and its arc length
        // at the middle radius.
        double chord = Math.Max(outer - inner, rm * ((s.EndAngle - s.StartAngle) + 2 * extra));
        // Growth is 14 px spread over the chord, capped at 14%. A chord of 200 gives 1.07 at full
        // lift; a chord of 50 would give 0.28 and is capped, giving 1.14.
        float scale = (float)(1 + Math.Min(0.14, 14 / chord) * _liftT);
        double mid = s.MidAngle - Math.PI / 2;
        // Scaling about the sector's middle point makes it swell in place, not drift away from the
        // centre.
        var pivot = c + new Vector2((float)(rm * Math.Cos(mid)), (float)(rm * Math.Sin(mid)));
        var transform = Matrix3x2.CreateScale(scale, pivot);
        float opacity = (float)_liftT;
        // The shadow comes from the scaled silhouette. Its blur, alpha and downward offset all
        // grow with _liftT, so the shadow deepens as the sector rises.
        using var cmd = new CanvasCommandList(sender);
        using (var rec = cmd.CreateDrawingSession())
        {
            rec.Transform = transform;
            rec.FillGeometry(g, Colors.Black);
        }
        ds.DrawImage(new Microsoft.Graphics.Canvas.Effects.Transform2DEffect
        {
            Source = new Microsoft.Graphics.Canvas.Effects.ShadowEffect
            {
                Source = cmd,
                BlurAmount = 6 * opacity,
                ShadowColor = Color.FromArgb((byte)(82 * opacity), 0, 0, 0)
            },
            TransformMatrix = Matrix3x2.CreateTranslation(0, 8 * opacity)
        });
        // The visible sector uses the same transform, lightened by up to 5% and outlined in
        // near-opaque white.
        ds.Transform = transform;
        ds.FillGeometry(g, Palette.Lighten(Fill(s), 0.05 * opacity));
        ds.DrawGeometry(g, Color.FromArgb(230, 255, 255, 255), 1.5f);
    }

    // --- Center text ---------------------------------------------------------

    private void UpdateCenter()
    {
        // Rebuilds every child of _center from scratch on each call; the local functions only
        // build styled, centred text blocks.
        var secondary = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"];
        static TextBlock Title(string text)
        {
            var t = Center(Ui.Text(text, "BodyStrongTextBlockStyle"));
            t.MaxLines = 2;
            t.TextTrimming = TextTrimming.CharacterEllipsis;
            return t;
        }
        static TextBlock Big(string text, bool large)
        {
            var t = Center(Ui.Numeric(text, large ? "TitleTextBlockStyle" : "SubtitleTextBlockStyle"));
            t.FontWeight = FontWeights.Bold;
            return t;
        }
        TextBlock Mid(string text, Brush? brush = null)
        {
            var t = Center(Ui.Numeric(text, "CaptionTextBlockStyle"));
            t.Foreground = brush ?? secondary;
            return t;
        }
        // Adds nothing without a comparison. New items get a blue "New"; otherwise the delta is
        // orange when positive and green when not, and a null from Format.Delta adds no line.
        void AddChangeLine(FileNode item)
        {
            if (Model.Comparison is not { } comparison) return;
            if (comparison.IsNew(item))
            {
                _center.Children.Add(Mid(L.S("New"), new SolidColorBrush(Palette.Blue)));
                return;
            }
            if (Format.Delta(comparison.Delta(item)) is { } delta)
                _center.Children.Add(Mid(delta, new SolidColorBrush(comparison.Delta(item) > 0 ? Palette.Orange : Palette.Green)));
        }

        _center.Children.Clear();
        var current = Model.Current;
        // Resolved the same way as in UpdateLift, so the lift and the center text describe one
        // item.
        var hovered = _hoverSegment
            ?? (Model.Hovered is { } n ? Model.Segments.FirstOrDefault(s => s.Node == n) : null);
        // Falls back to Model.Hovered when that node has no segment of its own; null only when the
        // pointer is over a small-items group.
        var node = hovered?.Node ?? Model.Hovered;

        // In the else branch node is null, which only happens when hovered is set, so hovered!
        // holds there.
        if (hovered is not null || node is not null)
        {
            if (node is not null)
            {
                _center.Children.Add(NodeIcon(node, 28));
                _center.Children.Add(Title(Format.DisplayName(node)));
            }
            else
            {
                _center.Children.Add(new FontIcon { Glyph = "\uF0E2", FontSize = 20, Foreground = secondary });
                _center.Children.Add(Title(L.F("SmallItems", Format.Count(hovered!.AggregatedCount))));
            }
            long size = node?.Size ?? hovered!.Size;
            _center.Children.Add(Big(Format.Bytes(size), false));
            // The percentage is taken against the current folder's size.
            if (current is not null)
                _center.Children.Add(Mid(Format.Percent(size, current.Size)));
            if (node is not null)
                AddChangeLine(node);
        }
        else if (current is not null)
        {
            // The up prompt appears only when the model can go up; otherwise hovering the core
            // shows the usual folder summary.
            if (_hoverCenter && Model.CanGoUp)
            {
                _center.Children.Add(new FontIcon
                {
                    Glyph = "\uE74A",
                    FontSize = 26,
                    Foreground = (Brush)Application.Current.Resources["AccentTextFillColorPrimaryBrush"]
                });
                _center.Children.Add(Title(L.S("UpOneLevel")));
            }
            else
            {
                _center.Children.Add(Title(Format.DisplayName(current)));
                _center.Children.Add(Big(Format.Bytes(current.Size), true));
                _center.Children.Add(Mid(L.F("Files", Format.Count(current.ItemCount))));
                AddChangeLine(current);
            }
        }
    }

    private static TextBlock Center(TextBlock t)
    {
        t.HorizontalAlignment = HorizontalAlignment.Center;
        t.TextAlignment = TextAlignment.Center;
        return t;
    }

    /// <summary>The system icon as an Image, or a glyph when there is none.</summary>
    public static FrameworkElement NodeIcon(FileNode node, double size)
    {
        if (Shell.Icon(node) is { } icon)
            return new Image { Source = icon, Width = size, Height = size };
        return new FontIcon
        {
            Glyph = node.IsSynthetic ? "\uED1A" : "\uE71B",
            FontSize = size * 0.7,
            Width = size,
            Height = size,
            Foreground = (Brush)Application.Current.Resources["TextFillColorSecondaryBrush"]
        };
    }

    // --- Tooltip -----------------------------------------------------------

    private void UpdateTooltip()
    {
        // Both start hidden, so every early return below leaves them hidden.
        _tooltip.Visibility = Visibility.Collapsed;
        _dot.Visibility = Visibility.Collapsed;

        // Under the pointer, the tooltip sits beside it.
        if (_pointer is { } p)
        {
            // With the pointer over the chart, only its segment counts; over the core or empty
            // space nothing shows, even if Model.Hovered is set.
            if (_hoverSegment is not { } seg) return;
            if (seg.Node is { IsSynthetic: true }) return;
            string shown = seg.Node is { } n
                ? n.Path
                : seg.Parent.Path.TrimEnd('\\') + "\\…"; // small-items group: no path of its own
            ShowTooltip(shown, p, null);
            return;
        }

        // Hovered from elsewhere, with no pointer over the chart.
        if (Model.Hovered is not { } node || node.IsSynthetic) return;
        // A node with its own sector gets the tooltip 16 px past the ring at the sector's mid
        // angle, pushed outward.
        if (Model.Segments.FirstOrDefault(s => s.Node == node) is { } nodeSegment)
        {
            ShowTooltip(node.Path, Outside(nodeSegment.Depth, nodeSegment.MidAngle), Direction(nodeSegment.MidAngle));
            return;
        }
        // Grouped into a small-items sector: mark where it sits.
        var siblings = Model.Segments.Where(s => s.Parent == node.Parent).ToList();
        if (siblings.Count == 0) return;
        var last = siblings.MaxBy(s => s.EndAngle)!;
        double angle = siblings.FirstOrDefault(s => s.IsAggregate)?.MidAngle ?? last.EndAngle;
        var at = ArcMid(last.Depth, angle);
        // Half the dot's size, so the dot is centred on the point.
        Canvas.SetLeft(_dot, at.X - _dot.Width / 2);
        Canvas.SetTop(_dot, at.Y - _dot.Height / 2);
        _dot.Visibility = Visibility.Visible;
        ShowTooltip(L.F("GroupedWithSmall", node.Path), Outside(last.Depth, angle), Direction(angle));
    }

    private void ShowTooltip(string text, Vector2 point, Vector2? outward)
    {
        // Text is shortened in the middle to 64 characters.
        _tooltipText.Text = Format.MiddleTruncated(text, 64);
        _tooltip.Visibility = Visibility.Visible;
        // Measuring with unbounded space gives the tooltip's natural size before layout, which the
        // side choice and clamping below need.
        _tooltip.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = _tooltip.DesiredSize;
        double x = point.X, y = point.Y;
        bool left, above;
        if (outward is { } o)
        {
            // Hung off the ring along its radius, away from the ring.
            left = o.X < 0;
            above = o.Y < 0;
        }
        else
        {
            // Beside the pointer, flipped near the right and bottom edges.
            left = point.X > ActualWidth - 340;
            above = point.Y > ActualHeight - 50;
            x += left ? -12 : 14;
            y += above ? -14 : 18;
        }
        // Keeps the tooltip inside the control. Math.Max(0, ...) keeps the clamp range valid when
        // the tooltip is wider than the control, since Math.Clamp throws if min exceeds max.
        Canvas.SetLeft(_tooltip, Math.Clamp(left ? x - size.Width : x, 0, Math.Max(0, ActualWidth - size.Width)));
        Canvas.SetTop(_tooltip, Math.Clamp(above ? y - size.Height : y, 0, Math.Max(0, ActualHeight - size.Height)));
    }

    /// <summary>An angle measured clockwise from 12 o'clock.</summary>
    private Vector2 Polar(double r, double angle)
    {
        // Same clockwise-from-12 convention as Sector.
        double a = angle - Math.PI / 2;
        return ChartCenter + new Vector2((float)(r * Math.Cos(a)), (float)(r * Math.Sin(a)));
    }

    /// <summary>
    /// 16 px beyond the ring's outer edge at that depth.
    /// </summary>
    private Vector2 Outside(int depth, double angle) => Polar(_geo.Radii(depth).Outer + 16, angle);

    private Vector2 ArcMid(int depth, double angle)
    {
        var (inner, outer) = _geo.Radii(depth);
        return Polar((inner + outer) / 2, angle);
    }

    /// <summary>
    /// Unit vector for the angle, in the same convention as Polar.
    /// </summary>
    private static Vector2 Direction(double angle) =>
        new((float)Math.Cos(angle - Math.PI / 2), (float)Math.Sin(angle - Math.PI / 2));

    // --- Pointer -------------------------------------------------------------

    private SunburstSegment? SegmentAt(ChartHit hit) =>
        hit.Kind == ChartHitKind.Ring
            ? SunburstLayout.SegmentAt(hit.Angle, hit.Depth, Model.Segments)
            : null;

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // Position relative to this grid, the same space the canvases and _geo use.
        var p = e.GetCurrentPoint(this).Position;
        _pointer = new Vector2((float)p.X, (float)p.Y);
        var hit = _geo.Hit(p.X, p.Y);
        bool wasCenter = _hoverCenter;
        _hoverCenter = hit.Kind == ChartHitKind.Center;
        SetHover(SegmentAt(hit));
        // Core hover changes alone do not pass through SetHover's refresh, so the center text is
        // rebuilt here when it flips.
        if (wasCenter != _hoverCenter) UpdateCenter();
        UpdateTooltip();
    }

    private void SetHover(SunburstSegment? seg)
    {
        // Skips a repeat of the same segment while the pointer is present, so the lift does not
        // restart on every move.
        if (seg?.Id == _hoverSegment?.Id && _pointer is not null) return;
        _hoverSegment = seg;
        // Setting Model.Hovered refreshes the view through the PropertyChanged handler. When the
        // node is unchanged, for example moving between two small-items groups that both have a
        // null node, the refresh is done directly.
        if (Model.Hovered != seg?.Node)
            Model.Hovered = seg?.Node;
        else
        {
            UpdateLift();
            UpdateCenter();
            UpdateTooltip();
        }
    }

    private void OnTapped(object sender, TappedRoutedEventArgs e)
    {
        // A core tap goes up one level; a small-items sector has no node, so its parent folder
        // gets the focus.
        var p = e.GetPosition(this);
        var hit = _geo.Hit(p.X, p.Y);
        if (hit.Kind == ChartHitKind.Center) { Model.GoUp(); return; }
        if (SegmentAt(hit) is { } s)
            Model.Focus(s.Node ?? s.Parent);
    }

    private void OnRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        // The menu is for Model.Hovered, not for the item at the tap position; synthetic nodes get
        // none.
        if (Model.Hovered is not { } n || n.IsSynthetic) return;
        NodeMenu.Build(n).ShowAt(this, e.GetPosition(this));
    }
}
