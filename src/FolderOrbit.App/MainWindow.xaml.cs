/*
 * Sets up the main window: a DPI-scaled size, a custom title bar, localized button and menu text,
 * and settings switches loaded from the model. It then routes AppModel change events to switching
 * views, refreshing the title bar, refreshing the tray tooltip, alerts and low-space toasts.
 * Closing either hides the window to the tray or releases the timer, tray icon and notification
 * registration, depending on the _quitting flag and the tray's visibility. Update checks run
 * quietly at startup or on demand, download before offering a restart, and keep the pending update
 * in _readyUpdate.
 */
using System.Runtime.InteropServices;
using FolderOrbit.App.Views;
using FolderOrbit.Core;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using Velopack;
using WinRT.Interop;

namespace FolderOrbit.App;

/// <summary>
/// The main window.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Assigned first in the constructor, before InitializeComponent, so it already points at this
    /// window while the rest of the constructor runs.
    /// </summary>
    public static MainWindow? Instance { get; private set; }

    /// <summary>The window handle, used to attach dialogs and pickers.</summary>
    public nint Hwnd => WindowNative.GetWindowHandle(this);

    /// <summary>The UI state.</summary>
    public AppModel Model { get; } = new();

    /// <summary>
    /// Win32 call returning the DPI of the window's monitor; 96 corresponds to 100% scaling.
    /// </summary>
    [LibraryImport("user32.dll")]
    private static partial uint GetDpiForWindow(nint hwnd);

    /// <summary>
    /// Stays null until late in the constructor; OnSettingToggled uses that null to tell early
    /// toggle events from user changes.
    /// </summary>
    private readonly TrayIcon? _tray;
    /// <summary>
    /// Ticks every two minutes to re-read system drive space; started in the constructor and
    /// stopped in CleanUp.
    /// </summary>
    private readonly DispatcherTimer _spaceTimer = new() { Interval = TimeSpan.FromMinutes(2) };
    /// <summary>
    /// Set by Quit and OnRestartToUpdate so OnClosing lets the window close instead of hiding it to
    /// the tray.
    /// </summary>
    private bool _quitting;
    /// <summary>
    /// True only after Register succeeded; it gates showing toasts and unregistering.
    /// </summary>
    private bool _notificationsReady;
    /// <summary>
    /// Holds an update that has finished downloading; OnRestartToUpdate does nothing while it is
    /// null.
    /// </summary>
    private UpdateInfo? _readyUpdate;

    public MainWindow()
    {
        Instance = this;
        InitializeComponent();

        // Replace the classic title bar with the custom one above the navigation.
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);

        // The window and the tray use the same icon file.
        var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "FolderOrbit.ico");
        AppWindow.SetIcon(iconPath);

        // The window is sized in effective pixels (96 dpi) so the layout stays at
        // the same physical size on high-resolution displays.
        var scale = GetDpiForWindow(Hwnd) / 96d;
        AppWindow.Resize(new(
            (int)(1280 * scale), (int)(840 * scale)));
        // Minimum sizes are set only when the presenter is an OverlappedPresenter.
        if (AppWindow.Presenter is OverlappedPresenter overlapped)
        {
            overlapped.PreferredMinimumWidth = (int)(900 * scale);
            overlapped.PreferredMinimumHeight = (int)(600 * scale);
        }

        // Tooltips on every icon button; the automation name is the same text.
        var tips = new (Button Button, string Key)[]
        {
            (HomeButton, "Home_Tip"),
            (UpButton, "Up_Tip"),
            (ExplorerButton, "ShowInExplorer_Tip"),
            (RescanButton, "RescanFolder_Tip"),
            (HelpButton, "Help"),
            (SettingsButton, "Settings"),
        };
        // Each button gets the same localized string as tooltip and screen-reader name.
        foreach (var (button, key) in tips)
        {
            ToolTipService.SetToolTip(button, L.S(key));
            AutomationProperties.SetName(button, L.S(key));
        }

        TourItem.Text = L.S("Tour");
        TipsItem.Text = L.S("ShowTipsAgain");
        ShortcutsItem.Text = L.S("KeyboardShortcuts");
        WebsiteItem.Text = L.S("Website");
        TraySwitch.Header = L.S("ShowTray");
        TrayHelp.Text = L.S("ShowTray_Help");
        LowSpaceSwitch.Header = L.S("LowSpaceWarning");
        LowSpaceHelp.Text = L.S("LowSpaceWarning_Help");
        UpdateItem.Text = L.S("CheckForUpdates");
        UpdateSwitch.Header = L.S("AutoUpdate");
        UpdateHelp.Text = L.S("AutoUpdate_Help");
        RestartButton.Content = L.S("RestartToUpdate");
        UpdateSwitch.IsOn = Model.Settings.AutoCheckUpdates;

        // Updates only work for an installed copy; otherwise the setting is hidden.
        UpdateSwitch.Visibility = UpdateHelp.Visibility = Updater.IsAvailable ? Visibility.Visible : Visibility.Collapsed;
        TraySwitch.IsOn = Model.Settings.ShowTrayIcon;
        LowSpaceSwitch.IsOn = Model.Settings.LowSpaceWarning;

        // Phase changes redraw the whole view, ScanDate or Segments only the title bar, and
        // SystemAvailable only the tray tooltip; other properties are ignored.
        Model.PropertyChanged += (_, e) =>
        {
            switch (e.PropertyName)
            {
                case nameof(AppModel.Phase):
                    ShowPhase();
                    break;
                case nameof(AppModel.ScanDate) or nameof(AppModel.Segments):
                    UpdateTitleBar();
                    break;
                case nameof(AppModel.SystemAvailable):
                    UpdateTrayTip();
                    break;
            }
        };
        Model.Alert += ShowAlert;
        Model.LowSpace += NotifyLowSpace;
        Model.RefreshVolumes();
        // Renders the starting phase directly, because no Phase change event has fired yet.
        ShowPhase();

        // Created after the switches get their stored values, so toggles from then on are saved as
        // user changes.
        _tray = new TrayIcon(Hwnd, iconPath, ShowFromTray, TrayMenu)
        {
            Visible = Model.Settings.ShowTrayIcon,
        };
        // If registration fails, low-space toasts are skipped and CleanUp does not unregister.
        SetUpNotifications();

        Model.RefreshSystemSpace();
        UpdateTrayTip();
        // Each tick may change SystemAvailable, which refreshes the tray tooltip through the
        // PropertyChanged handler.
        _spaceTimer.Tick += (_, _) => Model.RefreshSystemSpace();
        _spaceTimer.Start();

        AppWindow.Closing += OnClosing;

        // The first run opens the guided tour.
        if (!Model.Settings.OnboardingDone)
            Onboarding.Show();

        // Not awaited, so the constructor does not wait on the network; in quiet mode failures
        // inside the try are swallowed.
        CheckForUpdates(manual: false);
    }

    /// <summary>Menu item command: check for an update now.</summary>
    private void OnCheckForUpdates(object sender, RoutedEventArgs e) => _ = CheckForUpdates(manual: true);

    /// <summary>Gets the update and downloads it; the quiet check runs at most once a day.</summary>
    private async Task CheckForUpdates(bool manual)
    {
        // An uninstalled copy tells the user only on a manual check; the quiet check returns
        // silently.
        if (!Updater.IsAvailable)
        {
            if (manual) ShowAlert(L.S("UpdateNotInstalled"));
            return;
        }
        var settings = Model.Settings;
        // A quiet check is skipped when auto-check is off or the last check is under a day old.
        // Example: last check yesterday 09:00, now 08:00, so the cutoff is yesterday 08:00; last
        // is later, so it skips. At 10:00 it runs.
        if (!manual && (!settings.AutoCheckUpdates ||
            (settings.LastUpdateCheck is { } last && last > DateTimeOffset.Now.AddDays(-1))))
            return;
        try
        {
            var update = await Updater.CheckAsync();
            // The timestamp is saved only after CheckAsync returns without throwing, so a failed
            // quiet check is retried at the next start.
            settings.LastUpdateCheck = DateTimeOffset.Now;
            Model.SaveSettings();
            if (update is null)
            {
                if (manual) ShowAlert(L.F("UpToDate", Updater.CurrentVersion ?? ""));
                return;
            }
            // The bar opens only after the download completes, so restarting always has a
            // downloaded update to apply.
            await Updater.DownloadAsync(update);
            _readyUpdate = update;
            UpdateBar.Message = L.F("UpdateReady", update.TargetFullRelease.Version);
            UpdateBar.IsOpen = true;
        }
        catch when (!manual)
        {
            // Offline or the feed is unreachable; the quiet check tries again another time.
        }
        catch
        {
            // Only manual checks reach this handler; quiet failures are caught by the filtered
            // catch above.
            ShowAlert(L.S("UpdateFailed"));
        }
    }

    /// <summary>Closes and installs the downloaded update.</summary>
    private void OnRestartToUpdate(object sender, RoutedEventArgs e)
    {
        if (_readyUpdate is null) return;
        // Set before CleanUp so that, if Closing fires afterwards, OnClosing does not cancel it
        // and hide to the tray.
        _quitting = true;
        CleanUp();
        Updater.ApplyAndRestart(_readyUpdate);
    }

    /// <summary>Shows the view of the current step.</summary>
    private void ShowPhase()
    {
        // Each view is visible only in its own phase.
        Home.Visibility = Model.Phase == Phase.Home ? Visibility.Visible : Visibility.Collapsed;
        Scanning.Visibility = Model.Phase == Phase.Scanning ? Visibility.Visible : Visibility.Collapsed;
        Results.Visibility = Model.Phase == Phase.Results ? Visibility.Visible : Visibility.Collapsed;
        UpdateTitleBar();
        // Coach marks start only on the results view and not while the onboarding tour is showing.
        if (Model.Phase == Phase.Results && !Onboarding.IsShown)
            Results.StartCoachMarksIfNeeded();
    }

    /// <summary>Updates the navigation, the folder name and the scan date.</summary>
    private void UpdateTitleBar()
    {
        var isResults = Model.Phase == Phase.Results;
        NavButtons.Visibility = isResults ? Visibility.Visible : Visibility.Collapsed;
        UpButton.IsEnabled = Model.CanGoUp;
        // The folder name appears only outside Home, e.g. scanning Downloads gives "Downloads —
        // FolderOrbit"; otherwise both titles fall back to the app name.
        var name = Model.Phase != Phase.Home ? Model.ScanTarget?.Name : null;
        AppTitleBar.Title = name ?? "FolderOrbit";
        Title = name is null ? "FolderOrbit" : $"{name} — FolderOrbit";
        // The scan date shows only on results with a known ScanDate; otherwise the text is
        // cleared.
        ScanInfo.Text = isResults && Model.ScanDate is { } date
            ? L.F("Scanned", Format.ScanDate(date))
            : "";
    }

    private void OnHome(object sender, RoutedEventArgs e) => Model.GoHome();
    private void OnUp(object sender, RoutedEventArgs e) => Model.GoUp();
    private void OnRescan(object sender, RoutedEventArgs e) => Model.Rescan();
    private void OnReveal(object sender, RoutedEventArgs e)
    {
        // Does nothing when no folder is current.
        if (Model.Current is { } folder) Shell.Open(folder.Path);
    }

    /// <summary>Saves the settings and applies the tray icon and the low-space warning.</summary>
    private void OnSettingToggled(object sender, RoutedEventArgs e)
    {
        if (_tray is null) return; // ignore the events fired while the page builds
        // One handler serves all three switches, so every toggle rewrites all three settings from
        // the switches' current state.
        Model.Settings.ShowTrayIcon = TraySwitch.IsOn;
        Model.Settings.LowSpaceWarning = LowSpaceSwitch.IsOn;
        Model.Settings.AutoCheckUpdates = UpdateSwitch.IsOn;
        Model.SaveSettings();
        _tray.Visible = TraySwitch.IsOn;
        // Enabling the warning re-reads the space right away instead of waiting for the next timer
        // tick.
        if (LowSpaceSwitch.IsOn) Model.RefreshSystemSpace();
    }

    private void OnTour(object sender, RoutedEventArgs e) => ShowTour();

    public void ShowTour() => Onboarding.Show();

    private void OnShowTips(object sender, RoutedEventArgs e) => Results.ReplayCoachMarks();

    private void OnWebsite(object sender, RoutedEventArgs e) => Shell.Open(L.S("WebsiteUrl"));

    private async void OnShortcuts(object sender, RoutedEventArgs e)
    {
        // Pairs a displayed key combination with the resource key of its description; rows follow
        // this order.
        var keys = new (string Keys, string Key)[]
        {
            ("Ctrl+N", "Shortcut_Home"),
            ("Alt+↑", "Shortcut_Up"),
            ("F5", "Shortcut_Rescan"),
            ("Ctrl+F", "Shortcut_Find"),
            ("Space", "Shortcut_Preview"),
            ("Esc", "Shortcut_Cancel"),
        };
        var panel = new Grid { ColumnSpacing = 24, RowSpacing = 10 };
        panel.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        panel.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        // One grid row per shortcut: the key label in the auto-width column, the description in
        // the star column.
        for (var i = 0; i < keys.Length; i++)
        {
            panel.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var keyLabel = Ui.Text(keys[i].Keys, "BodyStrongTextBlockStyle");
            var action = Ui.Text(L.S(keys[i].Key), "BodyTextBlockStyle");
            Grid.SetRow(keyLabel, i);
            Grid.SetRow(action, i);
            Grid.SetColumn(action, 1);
            panel.Children.Add(keyLabel);
            panel.Children.Add(action);
        }
        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = L.S("KeyboardShortcuts"),
            Content = panel,
            CloseButtonText = L.S("OK"),
        };
        await dialog.ShowAsync();
    }

    /// <summary>Tray icon menu; fetches the space fresh every time it opens.</summary>
    private IReadOnlyList<TrayIcon.MenuItem> TrayMenu()
    {
        // The menu opens from the tray; fetch the space fresh every time (it only
        // queries the system drive).
        Model.RefreshSystemSpace();
        // The info lines carry no action (null); only the two commands below have callbacks.
        List<TrayIcon.MenuItem> items =
        [
            new(L.F("TrayFree", Model.SystemDrive, Format.Bytes(Model.SystemAvailable)), null, false),
        ];
        // The cleaned-up total is listed only when it is positive.
        if (Model.HistoryTotal > 0)
            items.Add(new(L.F("CleanedUpSoFarShort", Format.Bytes(Model.HistoryTotal)), null, false));
        // A null entry separates the info lines from the Open and Quit commands.
        items.Add(null);
        items.Add(new(L.S("OpenFolderOrbit"), ShowFromTray, true));
        items.Add(new(L.S("QuitFolderOrbit"), Quit, true));
        return items;
    }

    private void UpdateTrayTip()
    {
        // Relies on _tray having been assigned by the constructor.
        _tray!.ToolTip = "FolderOrbit · " +
                         L.F("TrayFree", Model.SystemDrive, Format.Bytes(Model.SystemAvailable));
    }

    private void ShowFromTray()
    {
        // Showing restores a window hidden to the tray; Activate then brings it to the foreground.
        AppWindow.Show();
        Activate();
    }

    /// <summary>
    /// Keeps running in the tray when the tray icon is enabled; quits otherwise.
    /// </summary>
    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // A real close happens when quitting or when there is no visible tray icon; otherwise the
        // close is cancelled and the window is hidden, so the app keeps running in the tray.
        if (_quitting || _tray is not { Visible: true })
        {
            CleanUp();
            return;
        }

        args.Cancel = true;
        AppWindow.Hide();
    }

    private void Quit()
    {
        _quitting = true;
        Close();
    }

    private void CleanUp()
    {
        _spaceTimer.Stop();
        _tray?.Dispose();
        if (_notificationsReady)
            AppNotificationManager.Default.Unregister();
    }

    /// <summary>
    /// Toast notifications; clicking one brings the window back from the tray.
    /// </summary>
    private void SetUpNotifications()
    {
        // Only COM and invalid-operation failures are absorbed; any other exception propagates out
        // of the constructor. The handler is attached before Register, and TryEnqueue hands the
        // click to the window's UI thread.
        try
        {
            AppNotificationManager.Default.NotificationInvoked += (_, _) =>
                DispatcherQueue.TryEnqueue(ShowFromTray);
            AppNotificationManager.Default.Register();
            _notificationsReady = true;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            // No notifications; the tray icon still works.
        }
    }

    private void NotifyLowSpace(long available)
    {
        // Silently skipped when notification registration failed.
        if (!_notificationsReady) return;
        var notification = new AppNotificationBuilder()
            .AddText(L.S("LowSpaceTitle"))
            .AddText(L.F("LowSpaceBody", Format.Bytes(available)))
            .BuildNotification();
        AppNotificationManager.Default.Show(notification);
    }

    private async void ShowAlert(string message)
    {
        // The dialog is attached to RootGrid's XamlRoot, so it opens over this window; the method
        // returns to the caller before the dialog closes.
        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = L.S("Notice"),
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = L.S("OK"),
        };
        await dialog.ShowAsync();
    }
}
