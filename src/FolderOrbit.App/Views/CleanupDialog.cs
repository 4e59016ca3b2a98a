using FolderOrbit.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace FolderOrbit.App.Views;

/// <summary>
/// The cleanup suggestions for the scanned folder, by category with their sizes. The ticked
/// categories go to the Recycle Bin through the model, which records them in the history.
/// </summary>
public sealed class CleanupDialog : ContentDialog
{
    private readonly List<(CheckBox Box, CleanupCategory Category)> _choices = [];

    public CleanupDialog(AppModel model)
    {
        Title = L.S("CleanupSuggestions");
        CloseButtonText = L.S("Cancel");
        DefaultButton = ContentDialogButton.Close;

        var categories = model.Root is { } root ? CleanupAdvisor.Suggestions(root) : [];
        if (categories.Count == 0)
        {
            Content = Ui.Text(L.S("NoSuggestions"), "SecondaryText");
            return;
        }

        var panel = new StackPanel { Spacing = 12 };
        foreach (var category in categories)
        {
            var text = new StackPanel();
            text.Children.Add(Ui.Text(L.S("Cleanup_" + category.Kind), "BodyStrongTextBlockStyle"));
            text.Children.Add(Ui.Numeric(L.Plural("ItemsTotal", category.Items.Count, Format.Bytes(category.TotalSize)), "SecondaryCaption"));
            // The biggest few, so the user sees what a category is made of.
            foreach (var item in category.Items.Take(3))
            {
                var line = Ui.Text(Format.MiddleTruncated(item.Path, 60) + "  " + Format.Bytes(item.Size), "PathCaption");
                line.Opacity = 0.8;
                text.Children.Add(line);
            }
            var box = new CheckBox { Content = text, IsChecked = true };
            box.Checked += (_, _) => UpdateTotal();
            box.Unchecked += (_, _) => UpdateTotal();
            _choices.Add((box, category));
            panel.Children.Add(box);
        }
        Content = new ScrollViewer { Content = panel, MaxHeight = 480 };
        UpdateTotal();

        PrimaryButtonClick += async (_, args) =>
        {
            // The dialog stays open until the items are in the bin.
            var deferral = args.GetDeferral();
            try { await model.Trash(Chosen().ToList(), MainWindow.Instance!.Hwnd); }
            finally { deferral.Complete(); }
        };
    }

    private IEnumerable<FileNode> Chosen() =>
        _choices.Where(c => c.Box.IsChecked == true).SelectMany(c => c.Category.Items);

    private void UpdateTotal()
    {
        long total = Chosen().Sum(n => n.Size);
        PrimaryButtonText = L.F("MoveToRecycleBinSize", Format.Bytes(total));
        IsPrimaryButtonEnabled = total > 0;
    }
}
