/*
 * Shows scan progress: it redraws text from the model's Progress and ScanTarget change
 * notifications and draws a progress ring on a Win2D canvas. When the target's expected byte total
 * is known and positive, the ring shows a fixed fraction. Otherwise a short arc spins, advanced on
 * each CompositionTarget.Rendering frame while Phase is Scanning. Model subscription runs from
 * Loaded to Unloaded.
 */
using System.Numerics;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;

namespace FolderOrbit.App.Views;

public sealed partial class ScanningView : UserControl
{
    AppModel Model => MainWindow.Instance.Model;
    /// <summary>
    /// Null means no usable expected total, which makes the ring spin instead of filling.
    /// </summary>
    double? _fraction;
    double _spin;
    /// <summary>
    /// Kept so Unloaded can detach the same delegate that Loaded attached.
    /// </summary>
    System.ComponentModel.PropertyChangedEventHandler? _onModelChanged;

    public ScanningView()
    {
        InitializeComponent();
        CancelButton.Content = L.S("Cancel");
        // Composition.Rendering keeps ticking when the view isn't
        // rendered, so only the ring spinner is driven from it; text
        // updates follow Progress directly.
        Loaded += (_, _) =>
        {
            Model.PropertyChanged += _onModelChanged = (_, e) =>
            {
                if (e.PropertyName is nameof(AppModel.Progress) or nameof(AppModel.ScanTarget)) Update();
                if (e.PropertyName == nameof(AppModel.Phase))
                    Animate(Model.Phase == Phase.Scanning);
            };
        };
        Unloaded += (_, _) => Model.PropertyChanged -= _onModelChanged;
    }

    void Animate(bool on)
    {
        // Detaching first stops repeated Animate(true) calls from attaching OnFrame more than
        // once.
        CompositionTarget.Rendering -= OnFrame;
        if (on)
        {
            Update();
            CompositionTarget.Rendering += OnFrame;
        }
    }

    void OnFrame(object? sender, object e)
    {
        // Each frame adds π/36 (5°), so a full turn takes 72 frames; the modulo keeps the angle in
        // [0, 2π).
        _spin = (_spin + System.Math.PI / 36) % (2 * System.Math.PI);
        // A known fraction is redrawn by Update, so frames only repaint the spinning arc.
        if (_fraction is null) Ring.Invalidate();
    }

    void Update()
    {
        var p = Model.Progress;
        var total = Model.ScanTarget?.ExpectedBytes;
        // For example, 500 of 1000 bytes gives 0.5. An overshoot is capped at 0.99, and a null or
        // zero total gives null.
        _fraction = total is { } b and > 0 ? System.Math.Min(0.99, (double)p.BytesScanned / b) : null;

        PercentText.Visibility = _fraction is null ? Visibility.Collapsed : Visibility.Visible;
        // Scales the fraction to a count out of 1000, so 0.5 becomes 500 of 1000.
        PercentText.Text = _fraction is { } f ? Format.Percent((long)(f * 1000), 1000) : "";
        BytesText.Text = Format.Bytes(p.BytesScanned);
        BytesText.Style = (Style)Application.Current.Resources[
            _fraction is null ? "TitleTextBlockStyle" : "SecondaryText"];
        TitleText.Text = L.F("Scanning_Title", Model.ScanTarget?.Name ?? "");

        FilesText.Text = L.F("Files", Format.Count(p.FilesScanned));
        FoldersText.Text = L.F("Folders", Format.Count(p.DirectoriesScanned));
        ErrorsPanel.Visibility = p.ErrorCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        ErrorsText.Text = L.F("Inaccessible", Format.Count(p.ErrorCount));
        PathText.Text = Format.MiddleTruncated(p.CurrentPath ?? "", 90);
        Ring.Invalidate();
    }

    void OnCancel(object sender, RoutedEventArgs e) => Model.CancelScan();

    void OnDrawRing(CanvasControl sender, CanvasDrawEventArgs args)
    {
        var ds = args.DrawingSession;
        var c = new Vector2((float)sender.ActualWidth / 2, (float)sender.ActualHeight / 2);
        // Insetting by half the 18-wide stroke keeps the ring inside the control.
        var r = System.Math.Min(c.X, c.Y) - 9;

        var track = ActualTheme == ElementTheme.Dark
            ? Palette.Gray(1, 0.1)
            : Palette.Gray(0, 0.08);
        ds.DrawCircle(c, r, track, 18);

        // The spinner draws a fixed 0.28 turn from the spin angle; a known fraction starts at the
        // top.
        var start = _fraction is null ? _spin : 0;
        var sweep = _fraction ?? 0.28;
        if (sweep <= 0) return;

        var head = new CanvasStrokeStyle { StartCap = CanvasCapStyle.Round, EndCap = CanvasCapStyle.Round };
        var body = new CanvasStrokeStyle { StartCap = CanvasCapStyle.Flat, EndCap = CanvasCapStyle.Flat };
        // About 120 segments per full turn, with at least two so both ends get caps; a sweep of
        // 0.28 gives 33.
        var segments = System.Math.Max(2, (int)(sweep * 120));
        for (var i = 0; i < segments; i++)
        {
            var a0 = start + 2 * System.Math.PI * sweep * i / segments;
            // The 0.01 radian overlap hides seams between segments.
            var a1 = start + 2 * System.Math.PI * sweep * (i + 1) / segments + 0.01;
            using var path = new CanvasPathBuilder(sender);
            path.BeginFigure(Point(c, r, a0));
            // AddArc measures from the positive x axis, so subtracting π/2 matches Point's
            // top-based angles.
            path.AddArc(c, r, r, (float)(a0 - System.Math.PI / 2), (float)(a1 - a0));
            path.EndFigure(CanvasFigureLoop.Open);
            using var geo = CanvasGeometry.CreatePath(path);
            // Hue runs across the arc and shifts with the spin, so colours rotate with the
            // spinner.
            var hue = (a0 - start) / (2 * System.Math.PI) + (_fraction is null ? _spin / (2 * System.Math.PI) : 0);
            ds.DrawGeometry(geo, Palette.Hsb(hue, 0.7, 0.95, 1), 18, i == 0 || i == segments - 1 ? head : body);
        }
    }

    /// <summary>
    /// Angle zero is the top; because screen y grows downward, increasing angles go clockwise.
    /// </summary>
    static Vector2 Point(Vector2 c, float r, double angle) =>
        new(c.X + r * (float)System.Math.Cos(angle - System.Math.PI / 2),
            c.Y + r * (float)System.Math.Sin(angle - System.Math.PI / 2));
}
