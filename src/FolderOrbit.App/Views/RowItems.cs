using System;
using System.Linq;
using Windows.System;
using FolderOrbit.Core;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.UI;
using Windows.UI.Text;

namespace FolderOrbit.App.Views;

/// <summary>One row of the detail list. Named with a <c>x:Bind</c>-friendly property for each column; <see cref="ToString"/> is what screen
/// readers speak (the accessible name for the row).</summary>
public sealed class RowItem
{
    private readonly FileNode parent;
    private readonly AppModel model;

    public RowItem(FileNode node, FileNode current, AppModel model)
    {
        parent = current;
        this.model = model;
        Node = node;
        Icon = ChartView.NodeIcon(node, 24);
        // This is read once, so a row has to be rebuilt to reflect a later change to the
        // collector.
        Collected = this.model.IsCollected(node);
    }

    public FileNode Node { get; }

    public string Name => Format.DisplayName(Node);
    public FrameworkElement Icon { get; }

    /// <summary>The "Size" column: the item's size, formatted.</summary>
    public string SizeText => Format.Bytes(Node.Size);

    /// <summary>The "% of Parent" column: this item's share of the current folder's aggregate size, formatted as a percentage.</summary>
    public string PercentText => Format.Percent(Node.Size, parent.Size);

    /// <summary>
    /// A zero or negative parent size gives 0 instead of dividing by zero. The clamp keeps the
    /// share within 0..1 when a child reports more than its parent.
    /// </summary>
    private double Fraction => parent.Size <= 0 ? 0 : System.Math.Clamp((double)Node.Size / parent.Size, 0, 1);

    // Both star widths stay positive when the fraction is 0 or 1.
    public GridLength BarWidth => new(System.Math.Max(Fraction, 0.004), GridUnitType.Star);
    /// <summary>
    /// At a fraction of 1 the rest column still gets a sliver of star weight, so the grid never
    /// sees a zero star on either side.
    /// </summary>
    public GridLength BarRest => new(System.Math.Max(1 - Fraction, 0.001), GridUnitType.Star);

    /// <summary>The bar's fill, keyed by the item's sector in the rings (same color as the chart); a near-neutral gray for the
    /// synthetic rows (<c>(free space)</c>/<c>(system or hidden)</c>), and a muted gray for any row that's neither.</summary>
    public Brush BarBrush
    {
        get
        {
            if (model.HueByNode.TryGetValue(Node, out double hue))
                return new SolidColorBrush(Palette.For(Node, hue, 1));
            if (Node.IsSynthetic)
                return new SolidColorBrush(Palette.Gray(0.42, 1));
            return new SolidColorBrush(Palette.Gray(0.62, 1));
        }
    }
    /// <summary>
    /// With no comparison loaded the column stays empty. New items show a label instead of a
    /// number, and a null delta shows as empty.
    /// </summary>
    public string DeltaText => model.Comparison is not { } c
        ? ""
        : (c.IsNew(Node) ? L.S("New") : (Format.Delta(c.Delta(Node)) ?? ""));
    /// <summary>
    /// New items are blue and growth is orange. Shrinkage, no change, or no comparison at all falls
    /// back to green.
    /// </summary>
    public Brush DeltaBrush => new SolidColorBrush(model.Comparison is { } c && c.IsNew(Node)
        ? Palette.Blue
        : model.Comparison?.Delta(Node) is > 0
            ? Palette.Orange
            : Palette.Green);
    /// <summary>
    /// Files and empty items are dimmed. Only folders with content draw at full strength.
    /// </summary>
    public double Opacity => Node.Size == 0 || Node.Kind == NodeKind.File ? 0.5 : 1;
    public Visibility ChevronVisibility => Node.CanDrillDown ? Visibility.Visible : Visibility.Collapsed;
    public string? Help => Node.IsSynthetic ? L.S("HiddenSpace_Help") : null;
    /// <summary>Whether this item is already in the collector; <see cref="ContentOpacity"/>, <see cref="NameDecorations"/> and
    /// <see cref="ButtonVisibility"/> follow.</summary>
    public bool Collected { get; }

    public double ContentOpacity => Collected ? 0.4 : 1;
    public TextDecorations NameDecorations => Collected ? TextDecorations.Strikethrough : TextDecorations.None;
    public Visibility ButtonVisibility => Collected ? Visibility.Visible : Visibility.Collapsed;
    public string ButtonGlyph => Collected ? "\uE738" : "\uE710";
    public string AddLabel => L.S(Collected ? "RemoveFromCollector" : "AddToCollector");

    /// <summary>
    /// Empty parts are dropped, so a screen reader hears no blank entries between commas. The
    /// collector word is spoken only for collected rows.
    /// </summary>
    public override string ToString() =>
        string.Join(", ", new[] { Name, SizeText, PercentText, DeltaText, Collected ? L.S("Collector") : "" }
            .Where(s => s.Length > 0));
}

/// <summary>One row of the search-results list: the item's name, where it sits (its parent folder, shortened), and its size.
/// <see cref="ToString"/> is the accessible name a screen reader speaks for the row.</summary>
public sealed class SearchRowItem
{
    private readonly FileNode scope;
    private readonly AppModel model;

    public SearchRowItem(FileNode node, FileNode scope, AppModel model)
    {
        this.scope = scope;
        this.model = model;
        Node = node;
        Icon = ChartView.NodeIcon(node, 20);
    }

    public FileNode Node { get; }
    public string Name => Format.DisplayName(Node);
    /// <summary>The item's own full path.</summary>
    public string Path => Node.Path;
    public FrameworkElement Icon { get; }
    public string SizeText => Format.Bytes(Node.Size);
    public string DeltaText => model.Comparison is not { } c
        ? ""
        : (c.IsNew(Node) ? L.S("New") : (Format.Delta(c.Delta(Node)) ?? ""));
    public Brush DeltaBrush => new SolidColorBrush(model.Comparison is { } c && c.IsNew(Node)
        ? Palette.Blue
        : model.Comparison?.Delta(Node) is > 0
            ? Palette.Orange
            : Palette.Green);

    /// <summary>Where the item lives: its parent's path relative to the scanned folder, or — when the parent is the scanned folder itself —
    /// the scanned folder's own display name (e.g. <c>Local Disk (C:)</c>).</summary>
    public string Folder
    {
        get
        {
            string parentPath = Node.Parent?.Path ?? "";
            string scopePath = scope.Path;

            // Paths compare case-insensitively, as Windows file names do. A node with no parent
            // gets an empty path, so it never matches here and is shown as an empty folder.
            if (string.Equals(parentPath, scopePath, StringComparison.OrdinalIgnoreCase))
                return Format.DisplayName(scope);

            // Appending a backslash unless one is already there keeps "C:\" from becoming "C:\\",
            // and stops a sibling such as "C:\Data2" from matching scope "C:\Data". For scope
            // "C:\Data" and parent "C:\Data\a\b" the result is "a\b".
            string prefix = scopePath.EndsWith('\\') ? scopePath : scopePath + "\\";
            // A parent outside the scanned folder keeps its full path rather than a trimmed one.
            return parentPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                ? parentPath[prefix.Length..]
                : parentPath;
        }
    }

    /// <summary>
    /// Empty parts are dropped here too, so an item with no delta is read as name, folder and size
    /// alone.
    /// </summary>
    public override string ToString() =>
        string.Join(", ", new[] { Name, Folder, SizeText, DeltaText }.Where(s => s.Length > 0));
}
