/*
 * Builds a close-only dialog for one scanned node, stacking a picture or icon, the size, a file
 * count for folders and the wrapped full path in one vertical panel.
 */
using FolderOrbit.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;

namespace FolderOrbit.App.Views;

/// <summary>A quick look at the hovered item: name, icon, size and path, and the picture itself
/// for an image file.</summary>
public sealed class PreviewDialog : ContentDialog
{
    public PreviewDialog(FileNode node)
    {
        Title = Format.DisplayName(node);
        CloseButtonText = L.S("Close");
        DefaultButton = ContentDialogButton.Close;

        var panel = new StackPanel { Spacing = 8, MinWidth = 360 };
        // Only a file classed as an image gets its picture; a folder classed as Images and every
        // other node fall back to a 64-pixel icon. DecodePixelWidth 640 decodes the bitmap at that
        // width instead of full size.
        panel.Children.Add(FileKinds.Of(node) == FileKind.Images && !node.IsDirectory
            ? new Image
            {
                Source = new BitmapImage(new Uri(node.Path)) { DecodePixelWidth = 640 },
                MaxHeight = 400,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            }
            : ChartView.NodeIcon(node, 64));
        panel.Children.Add(Ui.Numeric(Format.Bytes(node.Size), "SubtitleTextBlockStyle"));
        if (node.IsDirectory)
            panel.Children.Add(Ui.Numeric(L.F("Files", Format.Count(node.ItemCount)), "SecondaryText"));
        var path = Ui.Text(node.Path, "PathCaption");
        path.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(path);
        Content = panel;
    }
}
