using FolderOrbit.Core;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;

namespace FolderOrbit.App;

/// <summary>The right-click menu of an item, in the chart and in the lists.</summary>
public static class NodeMenu
{
    public static MenuFlyout Build(FileNode node)
    {
        var model = MainWindow.Instance!.Model;
        var menu = new MenuFlyout();
        void Add(string key, Action click)
        {
            var item = new MenuFlyoutItem { Text = L.S(key) };
            item.Click += (_, _) => click();
            menu.Items.Add(item);
        }
        // A file is shown in the folder that holds it.
        Add("ShowInExplorer", () => Shell.Open(node.IsDirectory ? node.Path : node.Parent?.Path ?? node.Path));
        Add("CopyPath", () =>
        {
            var data = new DataPackage();
            data.SetText(node.Path);
            Clipboard.SetContent(data);
        });
        menu.Items.Add(new MenuFlyoutSeparator());
        if (model.IsCollected(node)) Add("RemoveFromCollector", () => model.RemoveFromCollector(node));
        else Add("AddToCollector", () => model.AddToCollector(node));
        return menu;
    }
}
