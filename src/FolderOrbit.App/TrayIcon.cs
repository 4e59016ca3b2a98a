using System.Runtime.InteropServices;
using H.NotifyIcon.Core;

namespace FolderOrbit.App;

/// <summary>
/// The notification-area icon: a left click shows the window, a right click opens the menu that
/// <c>menu</c> builds at that moment, owned by the window. H.NotifyIcon does the Win32 work.
/// </summary>
public sealed partial class TrayIcon : IDisposable
{
    /// <summary>One menu line; a null item in the menu stands for a separator.</summary>
    public sealed record MenuItem(string Text, Action? Click, bool Enabled);

    private readonly H.NotifyIcon.Core.TrayIcon _icon = new("FolderOrbit") { UseStandardTooltip = true };
    private readonly System.Drawing.Icon _image;
    private readonly nint _owner;
    private readonly Func<IReadOnlyList<MenuItem?>> _menu;
    private bool _visible;

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetForegroundWindow(nint hwnd);

    public TrayIcon(nint hwnd, string iconPath, Action show, Func<IReadOnlyList<MenuItem?>> menu)
    {
        _owner = hwnd;
        _menu = menu;
        _image = new System.Drawing.Icon(iconPath);
        _icon.Icon = _image.Handle;
        _icon.MessageWindow.MouseEventReceived += (_, e) =>
        {
            if (e.MouseEvent == MouseEvent.IconLeftMouseUp) show();
            else if (e.MouseEvent == MouseEvent.IconRightMouseUp) ShowMenu(e.Point.X, e.Point.Y);
        };
        // Explorer forgets every icon when it restarts.
        _icon.MessageWindow.TaskbarCreated += (_, _) =>
        {
            if (!_visible) return;
            _icon.TryRemove();
            _icon.Create();
        };
    }

    public bool Visible
    {
        get => _visible;
        set
        {
            _visible = value;
            if (value) _icon.Create();
            else _icon.TryRemove();
        }
    }

    public string ToolTip
    {
        get => _icon.ToolTip;
        set => _icon.UpdateToolTip(value);
    }

    private void ShowMenu(int x, int y)
    {
        var popup = new PopupMenu();
        foreach (var item in _menu())
        {
            popup.Items.Add(item is null
                ? new PopupMenuSeparator()
                : new PopupMenuItem(item.Text, (_, _) => item.Click?.Invoke()) { Enabled = item.Enabled });
        }
        // The owner must be in front, or the menu stays open when the user clicks elsewhere.
        SetForegroundWindow(_owner);
        popup.Show(_owner, x, y);
    }

    public void Dispose()
    {
        _icon.Dispose();
        _image.Dispose();
    }
}
