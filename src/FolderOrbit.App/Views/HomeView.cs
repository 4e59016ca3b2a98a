/*
 * Builds the home screen entirely in code: a card for each disk volume, a card for each saved
 * folder followed by an add-folder card, a getting-started panel, and a cleanup-history footer
 * with a flyout. On load it renders every section and subscribes to the shared model's
 * PropertyChanged, so a change to Volumes, SavedFolders or HistoryTotal rebuilds only the sections
 * that depend on it; unloading detaches that handler. Cards start scans or open results through
 * the model, and taps that begin inside a button are not treated as card taps. Folders are added
 * either through a folder picker or by dropping folders onto the view.
 */
namespace FolderOrbit.App.Views
{
    using FolderOrbit.Core;
    using Windows.ApplicationModel.DataTransfer;
    using Microsoft.UI.Xaml;
    using Microsoft.UI.Xaml.Controls;
    using Microsoft.UI.Xaml.Media;
    using Microsoft.UI.Xaml.Media.Imaging;
    using Microsoft.UI.Xaml.Shapes;
    using Microsoft.Windows.Storage.Pickers;
    using Microsoft.UI.Xaml.Markup;
    using Microsoft.UI.Xaml.Automation;
    using Microsoft.UI.Xaml.Input;
    using Microsoft.UI.Xaml.Media.Animation;
    using Microsoft.UI.Xaml.Controls.Primitives;
    using Microsoft.UI.Text;
    using Microsoft.UI.Dispatching;
    using FolderOrbit.App;

    using System;
    using System.Linq;
    using System.IO;
    using System.Globalization;
    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;

    public sealed partial class HomeView : UserControl
    {
        /// <summary>
        /// Each access goes through MainWindow.Instance, so every method here reads the model the
        /// main window currently holds.
        /// </summary>
        private AppModel Model => MainWindow.Instance.Model;

        /// <summary>
        /// Holds the exact delegate attached in Loaded so that Unloaded can detach that same
        /// instance; a new lambda written in Unloaded would not match it and would leave the
        /// handler attached.
        /// </summary>
        private System.ComponentModel.PropertyChangedEventHandler? onModelChanged;

        public HomeView()
        {
            this.InitializeComponent();
            this.Subtitle.Text = L.S("App_Subtitle");
            this.DisksHeader.Text = L.S("Disks");
            this.FoldersHeader.Text = L.S("FoldersSection");
            this.HistoryButton.Content = L.S("History");
            // The flyout content is rebuilt on every opening, so it shows the history as it is at
            // that moment rather than when the view was built.
            this.HistoryFlyout.Opening += (_, __) => this.HistoryFlyout.Content = this.HistoryList();

            this.AdminBanner.Title = L.S("Admin_Title");
            this.AdminBanner.Message = L.S("Admin_Body");
            AutomationProperties.SetName(this.AdminBanner, this.AdminBanner.Title);
            this.AdminButton.Content = L.S("Admin_Button");
            // The banner offering an administrator restart is open only when the process is not
            // elevated.
            this.AdminBanner.IsOpen = !Shell.IsElevated;
            this.Loaded += (_, __) =>
            {
                // The model handler is attached on every load and removed on unload.
                this.Model.PropertyChanged += this.onModelChanged = (_, e) =>
                {
                    // A notification carries one property name, so at most one of these three
                    // branches runs per event.
                    if (e.PropertyName == nameof(AppModel.Volumes))
                    {
                        this.Render();
                    }
                    if (e.PropertyName == nameof(AppModel.SavedFolders))
                    {
                        this.RenderFolders();
                        // The getting-started panel depends on the scan state of both volumes and
                        // folders, so it is refreshed here as well as through Render.
                        this.RenderGettingStarted();
                    }
                    if (e.PropertyName == nameof(AppModel.HistoryTotal))
                    {
                        this.RenderHistory();
                    }
                };
                // Initial render, because the handler only reacts to changes made after it is
                // attached; RenderGettingStarted runs as part of Render.
                this.Render();
                this.RenderFolders();
                this.RenderHistory();
            };
            this.Unloaded += (_, __) => this.Model.PropertyChanged -= this.onModelChanged;
        }

        private void OnRestartAsAdmin(object sender, RoutedEventArgs e) => Shell.RestartAsAdministrator();

        private void Render()
        {
            // ToList builds all the card elements now, so ItemsSource holds a fixed list that is
            // replaced wholesale on the next Volumes change.
            this.DiskCards.ItemsSource = this.Model.Volumes.Select(Card).ToList();
            this.RenderGettingStarted();
        }

        private void RenderGettingStarted()
        {
            // The panel shows only while nothing has been scanned and the user has not dismissed
            // it; All returns true for an empty sequence, so with no volumes and no saved folders
            // it still counts as nothing scanned.
            var nothingScanned = this.Model.Volumes.All(v => v.LastScan == null) && this.Model.SavedFolders.All(f => f.LastScan == null);
            if (!nothingScanned || this.Model.Settings.GettingStartedDismissed)
            {
                // Clearing the content removes any panel built earlier, so a scan or a dismissal
                // makes it disappear on the next render.
                this.GettingStarted.Content = null;
                return;
            }

            // Looked up once and shared by every step badge's circle.
            var accent = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentFillColorDefaultBrush"];

            // Builds one numbered step: a 24-pixel accent circle with the white number centred on
            // it in an auto-width column, and the title above the subtitle in the remaining
            // column.
            Grid Step(int n, string title, string subtitle)
            {
                var g = new Grid { ColumnSpacing = 10 };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition());
                var badge = new Grid { Width = 24, Height = 24, VerticalAlignment = VerticalAlignment.Top };
                badge.Children.Add(new Ellipse { Fill = accent });
                var num = Ui.Text(n.ToString(), "BodyStrongTextBlockStyle");
                num.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
                num.HorizontalAlignment = HorizontalAlignment.Center;
                num.VerticalAlignment = VerticalAlignment.Center;
                badge.Children.Add(num);
                g.Children.Add(badge);
                var texts = new StackPanel { Spacing = 2 };
                texts.Children.Add(Ui.Text(title, "BodyStrongTextBlockStyle"));
                texts.Children.Add(Ui.Text(subtitle, "SecondaryText"));
                Grid.SetColumn(texts, 1);
                g.Children.Add(texts);
                return g;
            }

            var outer = new Grid
            {
                Padding = new Thickness(20, 16, 20, 16),
                RowSpacing = 12,
                Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SubtleFillColorSecondaryBrush"],
                BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentFillColorSecondaryBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
            };
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            outer.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var heading = new Grid();
            heading.ColumnDefinitions.Add(new ColumnDefinition());
            heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            heading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            heading.Children.Add(Ui.Text(L.S("GettingStarted"), "BodyStrongTextBlockStyle"));
            var tour = new HyperlinkButton { Content = L.S("TakeTheTour"), Padding = new Thickness(6, 2, 6, 2) };
            tour.Click += (_, __) => MainWindow.Instance.ShowTour();
            Grid.SetColumn(tour, 1);
            heading.Children.Add(tour);
            // Hiding stores the dismissal in settings, saves them and re-renders, and the
            // re-render then clears the panel because the dismissed flag short-circuits it.
            var hide = SmallIconButton("\uE711", L.S("Hide"), () =>
            {
                this.Model.Settings.GettingStartedDismissed = true;
                this.Model.SaveSettings();
                this.RenderGettingStarted();
            });
            hide.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            hide.BorderThickness = new Thickness(0);
            Grid.SetColumn(hide, 2);
            heading.Children.Add(hide);
            outer.Children.Add(heading);

            var steps = new Grid { ColumnSpacing = 18 };
            // Each pair is a title key and a body key; each pair gets its own equal-width star
            // column and a badge number starting at 1, so three pairs give steps 1, 2 and 3 side
            // by side.
            var definitions = new[]
            {
                ("GS_Scan", "GS_Scan_Body"),
                ("GS_Look", "GS_Look_Body"),
                ("GS_Clean", "GS_Clean_Body"),
            };
            for (var i = 0; i < definitions.Length; i++)
            {
                steps.ColumnDefinitions.Add(new ColumnDefinition());
                var step = Step(i + 1, L.S(definitions[i].Item1), L.S(definitions[i].Item2));
                Grid.SetColumn(step, i);
                steps.Children.Add(step);
            }
            Grid.SetRow(steps, 1);
            outer.Children.Add(steps);

            this.GettingStarted.Content = outer;
        }

        private void RenderHistory()
        {
            // The footer is collapsed when the total is zero or below, but its text is updated
            // either way so it is current when the footer shows again.
            this.HistoryFooter.Visibility = this.Model.HistoryTotal > 0 ? Visibility.Visible : Visibility.Collapsed;
            this.HistoryText.Text = L.F("CleanedSoFar", Format.Bytes(this.Model.HistoryTotal));
        }

        private void OnHistory(object sender, RoutedEventArgs e)
            => FlyoutBase.ShowAttachedFlyout(this.HistoryButton);

        private UIElement HistoryList()
        {
            var panel = new StackPanel { Spacing = 10, Width = 360 };
            panel.Children.Add(Ui.Text(L.S("CleanupHistoryTitle"), "BodyStrongTextBlockStyle"));
            // Shows at most 50 records, in the order Recent yields them.
            foreach (var r in this.Model.History.Recent.Take(50))
            {
                var row = new Grid { ColumnSpacing = 12 };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var left = new StackPanel();
                left.Children.Add(Ui.Text(r.Date.ToLocalTime().ToString("g", CultureInfo.CurrentCulture), "BodyTextBlockStyle"));
                // The sample names are joined with commas, and an ellipsis is added when the
                // record covers more items than names shown; for example three names with
                // ItemCount 7 gives "a, b, c …".
                var sub = Ui.Text(string.Join(", ", r.SampleNames) + (r.ItemCount > r.SampleNames.Length ? " …" : ""), "SecondaryCaption");
                sub.TextWrapping = TextWrapping.Wrap;
                left.Children.Add(sub);
                var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
                right.Children.Add(Right(Ui.Numeric(Format.Bytes(r.Bytes), "BodyStrongTextBlockStyle")));
                right.Children.Add(Right(Ui.Numeric(L.Plural("ItemCount", r.ItemCount), "SecondaryCaption")));
                Grid.SetColumn(right, 1);
                row.Children.Add(left);
                row.Children.Add(right);
                panel.Children.Add(row);
            }

            // The panel's width is fixed at 360 and the scroll viewer caps the height at 420, so
            // long histories scroll instead of growing the flyout.
            return new ScrollViewer { Content = panel, MaxHeight = 420 };
        }

        private void RenderFolders()
        {
            // One add-folder card is always appended after the saved folders, so the list is never
            // empty even when no folders are saved.
            this.FolderCards.ItemsSource = this.Model.SavedFolders.Select(this.FolderCard).Append(this.AddFolderCard()).ToList();
        }

        /// <summary>
        /// Only the left padding varies; the other three sides stay at 12, and the default left
        /// value of 16 matches the dashed border margin in AddFolderCard.
        /// </summary>
        private static Grid CardShell(double padding = 16)
            => new Grid
            {
                Padding = new Thickness(padding, 12, 12, 12),
                Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                ColumnSpacing = 12,
            };

        /// <summary>
        /// A folder card takes one of three forms: a missing folder is dimmed and shows a not-found
        /// label with no scan buttons; a scanned folder shows its size, an optional change since
        /// the previous scan, the scan time, and view and rescan buttons; an unscanned folder shows
        /// a Scan button. Every form ends with a More menu.
        /// </summary>
        private UIElement FolderCard(SavedFolder f)
        {
            var c = CardShell();
            c.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            c.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            c.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            c.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            if (!f.Exists) { c.Opacity = 0.6; }

            var icon = new FontIcon { Glyph = "\uE8B7", FontSize = 26, Foreground = new SolidColorBrush(Palette.Hsb(0.58, 0.6, 0.9)), VerticalAlignment = VerticalAlignment.Center };
            c.Children.Add(icon);

            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var name = Ui.Text(f.Name, "BodyStrongTextBlockStyle");
            name.TextWrapping = TextWrapping.Wrap;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            // The visible path is shortened by Format.MiddleTruncated with a limit of 48, while
            // the tooltip carries the full path for an existing folder or a not-found message
            // otherwise.
            var path = Ui.Text(Format.MiddleTruncated(f.Path, 48), "SecondaryCaption");
            path.TextWrapping = TextWrapping.Wrap;
            texts.Children.Add(name);
            texts.Children.Add(path);
            ToolTipService.SetToolTip(texts, f.Exists ? f.Path : L.S("FolderNotFound"));
            Grid.SetColumn(texts, 1);
            c.Children.Add(texts);

            var right = new StackPanel { VerticalAlignment = VerticalAlignment.Center, MinWidth = 104 };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
            if (!f.Exists)
            {
                right.Children.Add(Right(Ui.Text(L.S("NotFound"), "SecondaryText")));
            }
            else if (f.LastScan is { } scan)
            {
                // A scan without a byte count is shown as zero bytes.
                var size = Right(Ui.Numeric(Format.Bytes(scan.ScannedBytes ?? 0), "BodyStrongTextBlockStyle"));
                // The change line appears only when Format.Delta returns text for the folder's
                // ScanDelta; a positive delta is coloured orange and any other value green, and it
                // sits to the left of the size.
                if (Format.Delta(f.ScanDelta) is { } d)
                {
                    var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right };
                    var delta = Ui.Numeric(d, "CaptionTextBlockStyle");
                    delta.Foreground = new SolidColorBrush(f.ScanDelta > 0 ? Palette.Orange : Palette.Green);
                    delta.VerticalAlignment = VerticalAlignment.Center;
                    line.Children.Add(delta);
                    line.Children.Add(size);
                    right.Children.Add(line);
                }
                else
                {
                    right.Children.Add(size);
                }
                right.Children.Add(Right(Ui.Text(Format.Relative(scan.Date), "SecondaryCaption")));
                buttons.Children.Add(SmallIconButton("\uEB05", L.S("ViewResults"), () => this.Model.Open(f)));
                buttons.Children.Add(SmallIconButton("\uE72C", L.S("RescanFolderCard_Tip"), () => this.Model.Scan(f)));
            }
            else
            {
                right.Children.Add(Right(Ui.Text(L.S("NotScannedYet"), "SecondaryCaption")));
                var scanButton = new Button { Content = L.S("Scan"), Padding = new Thickness(12, 4, 12, 4) };
                scanButton.Click += (_, __) => this.Model.Scan(f);
                buttons.Children.Add(scanButton);
            }

            // The click action is empty because the attached Flyout opens the menu on click by
            // itself.
            var more = SmallIconButton("\uE712", L.S("More"), () => { });
            var menu = new MenuFlyout();
            var item = new MenuFlyoutItem { Text = L.S("RemoveFromList") };
            item.Click += (_, __) => this.Model.RemoveSavedFolder(f);
            // Show in Explorer and its separator are offered only for a folder that exists, while
            // the remove item is always the last entry.
            if (f.Exists)
            {
                var show = new MenuFlyoutItem { Text = L.S("ShowInExplorer") };
                show.Click += (_, __) => Shell.Open(f.Path);
                menu.Items.Add(show);
                menu.Items.Add(new MenuFlyoutSeparator());
            }
            menu.Items.Add(item);
            more.Flyout = menu;
            buttons.Children.Add(more);

            Grid.SetColumn(right, 2);
            Grid.SetColumn(buttons, 3);
            c.Children.Add(right);
            c.Children.Add(buttons);

            // A tap opens results only for a folder that has been scanned, and taps starting
            // inside any button, the More button included, are left to that button so they don't
            // also open results.
            c.Tapped += (_, e) =>
            {
                if (e.OriginalSource is DependencyObject d && IsInsideButton(d))
                {
                    return;
                }
                if (f.LastScan != null)
                {
                    this.Model.Open(f);
                }
            };
            return c;
        }

        /// <summary>
        /// Changes the given TextBlock and returns the same instance, so it can wrap a creation
        /// call inline.
        /// </summary>
        private static TextBlock Right(TextBlock t) { t.HorizontalAlignment = HorizontalAlignment.Right; t.TextWrapping = TextWrapping.Wrap; return t; }

        /// <summary>
        /// A 32-by-32 icon-only button; having no visible label, it uses the tip as both tooltip
        /// and automation name so screen readers can announce it.
        /// </summary>
        private static Button SmallIconButton(string glyph, string tip, System.Action click)
        {
            var b = new Button { Content = new FontIcon { Glyph = glyph, FontSize = 14 }, Width = 32, Height = 32, Padding = new Thickness(0) };
            ToolTipService.SetToolTip(b, tip);
            AutomationProperties.SetName(b, tip);
            b.Click += (_, __) => click();
            return b;
        }

        private UIElement AddFolderCard()
        {
            var c = CardShell();
            c.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
            c.BorderThickness = new Thickness(0);
            c.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            c.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The negative margin cancels the card padding (16 on the left, 12 elsewhere), so the
            // dashed outline reaches the card's outer edge; it spans both columns.
            var border = new Rectangle
            {
                Stroke = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["ControlStrongStrokeColorDefaultBrush"],
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                RadiusX = 8,
                RadiusY = 8,
                Margin = new Thickness(-16, -12, -12, -12),
            };
            Grid.SetColumnSpan(border, 2);
            c.Children.Add(border);

            var icon = new FontIcon { Glyph = "\uE8F4", FontSize = 24, Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentTextFillColorPrimaryBrush"], VerticalAlignment = VerticalAlignment.Center };
            c.Children.Add(icon);

            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            texts.Children.Add(Ui.Text(L.S("AddFolder"), "BodyStrongTextBlockStyle"));
            texts.Children.Add(Ui.Text(L.S("AddFolder_Drop"), "SecondaryCaption"));
            Grid.SetColumn(texts, 1);
            c.Children.Add(texts);

            // Tapping anywhere on the card opens the picker; the add happens once the asynchronous
            // choice completes.
            c.Tapped += async (_, _) => await this.ChooseFolder();
            return c;
        }

        private async System.Threading.Tasks.Task ChooseFolder()
        {
            // The picker is bound to the main window's id so it opens as that window's dialog.
            var picker = new FolderPicker(MainWindow.Instance.AppWindow.Id);
            var folder = await picker.PickSingleFolderAsync();
            var path = folder?.Path;
            // Cancelling the picker gives a null folder and therefore a null path, which ends here
            // without adding anything.
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // AddSavedFolders returns the paths it actually added; the new folder is opened only
            // when exactly one was added, and it is found again by a case-insensitive path match.
            var added = this.Model.AddSavedFolders([path]);
            if (added.Count == 1)
            {
                var f = this.Model.SavedFolders.FirstOrDefault(s => string.Equals(s.Path, added[0], StringComparison.OrdinalIgnoreCase));
                if (f != null)
                {
                    this.Model.Open(f);
                }
            }
        }

        private void OnDragOver(object sender, DragEventArgs e)
        {
            // The Link operation is advertised only for drags carrying storage items; any other
            // drag is left unaccepted.
            if (e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                e.AcceptedOperation = DataPackageOperation.Link;
            }
        }

        private async void OnDrop(object sender, DragEventArgs e)
        {
            if (!e.DataView.Contains(StandardDataFormats.StorageItems))
            {
                return;
            }
            var items = await e.DataView.GetStorageItemsAsync();
            // Only folders among the dropped items are kept, so dropped files are ignored, and
            // unlike the picker path nothing is opened after the add.
            this.Model.AddSavedFolders(items.OfType<Windows.Storage.StorageFolder>().Select(f => f.Path));
        }

        /// <summary>
        /// Lays out a volume card in five auto-height rows: header with icon, name, kind and usage
        /// ring; usage bar; used and available legend; last-scan line; action buttons.
        /// </summary>
        private UIElement Card(VolumeInfo v)
        {
            var muted = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextFillColorSecondaryBrush"];
            var card = new Grid
            {
                Padding = new Thickness(20, 16, 20, 16),
                Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
                BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["CardStrokeColorDefaultBrush"],
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                RowSpacing = 8,
            };
            for (var i = 0; i < 5; i++)
            {
                card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }

            var header = new Grid { ColumnSpacing = 12 };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition());
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The glyph differs for removable and fixed volumes.
            header.Children.Add(new FontIcon { Glyph = v.IsRemovable ? "\uE88E" : "\uEDA2", FontSize = 28, Foreground = muted });
            var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var name = Ui.Text(v.Name, "BodyLargeStrongTextBlockStyle");
            name.TextWrapping = TextWrapping.Wrap;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            titles.Children.Add(name);
            titles.Children.Add(Ui.Text(v.KindLabel, "SecondaryText"));
            Grid.SetColumn(titles, 1);
            header.Children.Add(titles);
            var ring = UsageRing(v.UsedFraction);
            Grid.SetColumn(ring, 2);
            header.Children.Add(ring);
            card.Children.Add(header);

            var bar = new Grid { Height = 10, CornerRadius = new CornerRadius(5), Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["ControlStrongFillColorDisabledBrush"] };
            // The bar splits into two star columns in proportion to used and free space, with a
            // floor of 0.001 so neither weight reaches zero at a fraction of 0 or 1; for a
            // UsedFraction of 0.25 the weights are 0.25 and 0.75, so the gradient fill in column 0
            // covers a quarter of the bar.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(System.Math.Max(v.UsedFraction, 0.001), GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(System.Math.Max(1 - v.UsedFraction, 0.001), GridUnitType.Star) });
            bar.Children.Add(new Border { CornerRadius = new CornerRadius(5), Background = UsageGradient() });
            Grid.SetRow(bar, 1);
            card.Children.Add(bar);

            var legend = new Grid();
            legend.ColumnDefinitions.Add(new ColumnDefinition());
            legend.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Starts empty and gains separate runs, so the delta text can have its own colour
            // within the same line.
            var used = Ui.Numeric("", "BodyTextBlockStyle");
            used.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = L.F("Used", Format.Bytes(v.Used)) });
            // As on folder cards, a positive delta is orange and anything else green, set apart
            // from the used amount by two spaces.
            if (Format.Delta(v.ScanDelta) is { } delta)
            {
                used.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run
                {
                    Text = "  " + delta,
                    Foreground = new SolidColorBrush(v.ScanDelta > 0 ? Palette.Orange : Palette.Green),
                });
            }
            legend.Children.Add(used);
            var avail = Ui.Numeric(L.F("Available", Format.Bytes(v.Available)), "SecondaryText");
            Grid.SetColumn(avail, 1);
            legend.Children.Add(avail);
            Grid.SetRow(legend, 2);
            card.Children.Add(legend);

            var last = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // The check icon appears only beside an actual last-scan date.
            if (v.LastScan != null)
            {
                last.Children.Add(new FontIcon { Glyph = "\uE823", FontSize = 13, Foreground = muted });
            }
            var lastText = Ui.Text(v.LastScan is { } l ? L.F("LastScan", Format.ScanDate(l.Date)) : L.S("NotScannedYet"), "SecondaryText");
            lastText.TextWrapping = TextWrapping.Wrap;
            lastText.TextTrimming = TextTrimming.CharacterEllipsis;
            last.Children.Add(lastText);
            Grid.SetRow(last, 3);
            card.Children.Add(last);

            var buttons = new Grid { ColumnSpacing = 10, Margin = new Thickness(0, 4, 0, 0) };
            // A scanned volume gets a view button in a 2-star column and a rescan button in an
            // auto column; an unscanned one gets a single scan button.
            if (v.LastScan != null)
            {
                buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var view = IconButton("\uEB05", L.S("ViewResults"), () => this.Model.Open(v));
                var rescan = IconButton("\uE72C", L.S("Rescan"), () => this.Model.Scan(v));
                ToolTipService.SetToolTip(rescan, L.S("Rescan_Tip"));
                Grid.SetColumn(rescan, 1);
                buttons.Children.Add(view);
                buttons.Children.Add(rescan);
            }
            else
            {
                buttons.Children.Add(IconButton("\uE721", L.S("Scan"), () => this.Model.Scan(v)));
            }
            Grid.SetRow(buttons, 4);
            card.Children.Add(buttons);

            // Unlike a folder card, a volume card opens on tap even when it has never been
            // scanned.
            card.Tapped += (_, e) =>
            {
                if (e.OriginalSource is DependencyObject d && IsInsideButton(d))
                {
                    return;
                }
                this.Model.Open(v);
            };
            return card;
        }

        /// <summary>
        /// Walks up the visual tree from the tapped element, the element itself included, and
        /// reports whether any step is a Button; the walk ends when GetParent returns null at the
        /// root.
        /// </summary>
        private static bool IsInsideButton(DependencyObject d)
        {
            for (DependencyObject? current = d; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is Button)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A stretched button with an icon and a text label; the label also becomes the automation
        /// name.
        /// </summary>
        private static Button IconButton(string glyph, string text, System.Action click)
        {
            var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            content.Children.Add(new FontIcon { Glyph = glyph, FontSize = 14 });
            content.Children.Add(Ui.Text(text, "BodyTextBlockStyle"));
            var button = new Button { Content = content, HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(12, 6, 12, 6) };
            AutomationProperties.SetName(button, text);
            button.Click += (_, _) => click();
            return button;
        }

        /// <summary>
        /// A left-to-right horizontal gradient with three colour stops at the start, middle and end
        /// of the bar.
        /// </summary>
        private static Brush UsageGradient()
        {
            var brush = new LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 0) };
            brush.GradientStops.Add(new GradientStop { Color = Palette.Hsb(0.60, 0.75, 0.95), Offset = 0 });
            brush.GradientStops.Add(new GradientStop { Color = Palette.Hsb(0.78, 0.60, 0.85), Offset = 0.5 });
            brush.GradientStops.Add(new GradientStop { Color = Palette.Hsb(0.98, 0.75, 0.92), Offset = 1 });
            return brush;
        }

        /// <summary>
        /// A 64-pixel ring: a full grey ellipse as the track, the coloured arc for the fraction
        /// over it, and the percentage text centred on top.
        /// </summary>
        private static FrameworkElement UsageRing(double fraction)
        {
            var grid = new Grid { Width = 64, Height = 64 };
            grid.Children.Add(new Ellipse
            {
                Stroke = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["ControlStrongFillColorDisabledBrush"],
                StrokeThickness = 7,
            });
            grid.Children.Add(Arc(64, 7, fraction));
            // The fraction is scaled to thousandths and truncated before formatting; for example
            // 0.4567 is passed as 456 out of 1000.
            var text = Ui.Numeric(Format.Percent((long)(fraction * 1000), 1000), "BodyStrongTextBlockStyle");
            text.HorizontalAlignment = HorizontalAlignment.Center;
            text.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(text);
            return grid;
        }

        private static Microsoft.UI.Xaml.Shapes.Path Arc(double size, double stroke, double fraction)
        {
            // An arc whose end point equals its start point draws nothing, so the fraction is
            // capped just below 1 to keep a full disk drawn as an almost-closed ring; negative
            // values become an empty arc.
            fraction = System.Math.Clamp(fraction, 0, 0.9999);
            // The radius is inset by half the stroke so the stroke stays within the box: with size
            // 64 and stroke 7 the radius is 28.5 around a centre of 32.
            var radius = (size - stroke) / 2;
            var center = size / 2;
            // Subtracting a quarter turn makes 0 start at twelve o'clock; a fraction of 0.25 gives
            // angle 0, so the arc runs clockwise from (32, 3.5) to (60.5, 32).
            var angle = (fraction * 2 * System.Math.PI) - (System.Math.PI / 2);
            var figure = new Microsoft.UI.Xaml.Media.PathFigure { StartPoint = new Windows.Foundation.Point(center, center - radius) };
            figure.Segments.Add(new Microsoft.UI.Xaml.Media.ArcSegment
            {
                Point = new Windows.Foundation.Point(center + (radius * System.Math.Cos(angle)), center + (radius * System.Math.Sin(angle))),
                Size = new Windows.Foundation.Size(radius, radius),
                SweepDirection = Microsoft.UI.Xaml.Media.SweepDirection.Clockwise,
                IsLargeArc = fraction > 0.5,
            });
            var geometry = new Microsoft.UI.Xaml.Media.PathGeometry();
            geometry.Figures.Add(figure);
            return new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = geometry,
                Stroke = new SolidColorBrush(Palette.Hsb(0.6, 0.8, 0.95)),
                StrokeThickness = stroke,
                StrokeStartLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
                StrokeEndLineCap = Microsoft.UI.Xaml.Media.PenLineCap.Round,
            };
        }
    }
}
