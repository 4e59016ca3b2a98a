/*
 * Shows a full-window onboarding tour: a fixed-size card with five pages, a row of progress dots
 * and Skip, Back and Next controls. The view starts collapsed, and Show makes it visible and opens
 * the first page. Every page change goes through Go, which clamps the index, rebuilds the page
 * content and dots, and sets the button states. Skip, Escape and Next on the last page all end in
 * Finish, which hides the overlay, records in the model's settings that onboarding is done, saves
 * them, and starts coach marks when the model is in the results phase. When the process is not
 * elevated, the last page also offers a restart as administrator.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;

namespace FolderOrbit.App.Views;

public sealed class OnboardingView : Grid
{
    /// <summary>
    /// This must match the switch in Go: indices 0 to 3 have their own pages, and any other clamped
    /// index, here only 4, falls to Ready, so changing the count needs new switch arms.
    /// </summary>
    private const int PageCount = 5;

    private readonly Border _card;
    private readonly Grid _page;
    private readonly StackPanel _dots;
    private readonly HyperlinkButton _skip;
    private readonly Button _back;
    private readonly Button _next;
    /// <summary>
    /// Go clamps this to the range 0 to PageCount - 1, and the buttons and dots derive their state
    /// from it.
    /// </summary>
    private int _index;

    private AppModel Model => MainWindow.Instance.Model;

    public bool IsShown => Visibility == Visibility.Visible;

    public OnboardingView()
    {
        // Scrim: blocks interaction with the app behind the tour.
        Background = new SolidColorBrush(Palette.Gray(0, 0.35));

        _page = new Grid();
        _dots = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        _skip = new HyperlinkButton { Content = L.S("SkipTour") };
        _back = new Button { Content = L.S("Back") };
        // This button gets no Content here, because Go sets its text on every page change.
        _next = new Button { Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] };
        // Back is collapsed on page 0, and Go clamps anyway, so a request for -1 still lands on 0.
        _back.Click += (_, _) => Go(_index - 1);
        // On index 4 Next finishes the tour instead of advancing.
        _next.Click += (_, _) => { if (_index == PageCount - 1) { Finish(); } else { Go(_index + 1); } };
        _skip.Click += (_, _) => Finish();

        var footer = new Grid { Padding = new Thickness(24, 16, 24, 16) };
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // Two equal star columns around an Auto column keep the dots centred whatever the widths
        // of the Skip link and the button pair.
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        footer.Children.Add(_skip);
        Grid.SetColumn(_dots, 1);
        footer.Children.Add(_dots);
        var nav = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        nav.Children.Add(_back);
        nav.Children.Add(_next);
        Grid.SetColumn(nav, 2);
        footer.Children.Add(nav);

        var content = new Grid();
        content.RowDefinitions.Add(new RowDefinition());
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _page.Padding = new Thickness(44, 36, 44, 0);
        content.Children.Add(_page);
        Grid.SetRow(footer, 1);
        content.Children.Add(footer);

        // With a fixed width and height and the default stretch alignment, the card is centred
        // inside the scrim grid.
        _card = new Border
        {
            Width = 640,
            Height = 480,
            CornerRadius = new CornerRadius(12),
            Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SolidBackgroundFillColorBaseBrush"],
            BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["SurfaceStrokeColorDefaultBrush"],
            BorderThickness = new Thickness(1),
            Child = content,
        };
        Children.Add(_card);
        // The view stays hidden until Show is called.
        Visibility = Visibility.Collapsed;

        // Escape ends the tour the same way the Skip link does.
        KeyboardAccelerators.Add(Accelerator(VirtualKey.Escape, () => Finish()));
    }

    private static KeyboardAccelerator Accelerator(VirtualKey key, System.Action action)
    {
        var a = new KeyboardAccelerator { Key = key };
        a.Invoked += (_, e) =>
        {
            action();
            // Marking the event handled keeps the key press from also reaching other handlers.
            e.Handled = true;
        };
        return a;
    }

    public void Show()
    {
        Visibility = Visibility.Visible;
        // Every call to Show starts again at the hero page, whichever page was open last time.
        Go(0);
        // Next gets focus so the keyboard can advance the tour at once.
        _next.Focus(FocusState.Programmatic);
    }

    private void Finish()
    {
        Visibility = Visibility.Collapsed;
        // The flag is set and saved on every exit path, including Skip and Escape.
        Model.Settings.OnboardingDone = true;
        Model.SaveSettings();
        // Second, in-place pass over the Results UI.
        if (Model.Phase == Phase.Results)
        {
            MainWindow.Instance.Results.StartCoachMarksIfNeeded();
        }
    }

    private void Go(int index)
    {
        _index = System.Math.Clamp(index, 0, PageCount - 1);
        // Pages are built fresh on each navigation rather than cached, so Ready re-reads the
        // elevation state each time it appears.
        _page.Children.Clear();
        _page.Children.Add(_index switch
        {
            0 => Welcome(),
            1 => Points("TourScan", "\uEDA2", "\uE8F4", "\uE8B7"),
            2 => Points("TourChart", "\uEB05", "\uE7C9", "\uE721"),
            3 => Points("TourClean", "\uE7B8", "\uE74D", "\uE794"),
            _ => Ready(),
        });
        _dots.Children.Clear();
        // One dot per page, and only the dot at _index uses the accent brush.
        for (var i = 0; i < PageCount; i++)
        {
            _dots.Children.Add(new Ellipse
            {
                Width = 7,
                Height = 7,
                Fill = (Brush)Microsoft.UI.Xaml.Application.Current.Resources[i == _index ? "AccentFillColorDefaultBrush" : "ControlStrongFillColorDisabledBrush"],
            });
        }
        // On the last page the Skip link is made fully transparent, because Next already finishes
        // the tour there.
        _skip.Opacity = _index < PageCount - 1 ? 1 : 0;
        _back.Visibility = _index > 0 ? Visibility.Visible : Visibility.Collapsed;
        // For example, index 4 shows "GetStarted" and indices 0 to 3 show "Continue".
        _next.Content = L.S(_index == PageCount - 1 ? "GetStarted" : "Continue");
    }

    private static StackPanel Centered(params UIElement[] children)
    {
        var panel = new StackPanel { Spacing = 16, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }
        return panel;
    }

    private static TextBlock CenterText(string text, string style)
    {
        var block = Ui.Text(text, style);
        // Both properties are set so that wrapped lines centre within the block and the block
        // centres within the panel.
        block.TextAlignment = TextAlignment.Center;
        block.HorizontalAlignment = HorizontalAlignment.Center;
        return block;
    }

    private static UIElement Logo(double size) => new Image
    {
        Source = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage(new System.Uri("ms-appx:///Assets/Logo.png")),
        Width = size,
        Height = size,
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    // Page 1: Hero
    private static UIElement Welcome() => Centered(
        Logo(110),
        CenterText(L.S("Welcome_Title"), "TitleTextBlockStyle"),
        CenterText(L.S("Welcome_Body"), "BodyLargeTextBlockStyle"),
        CenterText(L.S("Welcome_Note"), "SecondaryText"));

    // Pages 2-4: Feature with bullets
    private static UIElement Points(string key, params string[] glyphs)
    {
        var list = new StackPanel { Spacing = 14, Margin = new Thickness(0, 8, 0, 0) };
        // Each glyph makes one row, and its text key is the page key plus a 1-based position, so
        // TourScan with three glyphs reads TourScan_1 to TourScan_3.
        for (var i = 0; i < glyphs.Length; i++)
        {
            var row = new Grid { ColumnSpacing = 14 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.Children.Add(new FontIcon
            {
                Glyph = glyphs[i],
                FontSize = 20,
                Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["AccentTextFillColorPrimaryBrush"],
                VerticalAlignment = VerticalAlignment.Top,
            });
            var text = Ui.Text(L.S($"{key}_{i + 1}"), "BodyLargeTextBlockStyle");
            Grid.SetColumn(text, 1);
            row.Children.Add(text);
            list.Children.Add(row);
        }
        // A smaller logo than the hero page heads the title and the bullet list.
        return Centered(Logo(72), CenterText(L.S(key + "_Title"), "TitleTextBlockStyle"), list);
    }

    // Page 5
    private static UIElement Ready()
    {
        // Elevation decides the icon, the brush, the title, the body text and whether the admin
        // button appears.
        var elevated = Shell.IsElevated;
        var icon = new FontIcon
        {
            Glyph = elevated ? "\uE73E" : "\uE72E",
            FontSize = 56,
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources[elevated ? "SystemFillColorSuccessBrush" : "SystemFillColorCautionBrush"],
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        var panel = Centered(
            icon,
            CenterText(L.S(elevated ? "Ready_Title" : "ReadyAdmin_Title"), "TitleTextBlockStyle"),
            CenterText(L.S(elevated ? "Ready_Body" : "ReadyAdmin_Body"), "SecondaryText"));
        // The restart option is offered only to a process that is not elevated.
        if (!elevated)
        {
            var adminButton = new Button { Content = L.S("Admin_Button"), HorizontalAlignment = HorizontalAlignment.Center };
            adminButton.Click += (_, _) =>
            {
                var model = MainWindow.Instance.Model;
                // This path skips Finish, so it sets and saves the onboarding flag itself before
                // the restart is requested.
                model.Settings.OnboardingDone = true;
                model.SaveSettings();
                Shell.RestartAsAdministrator();
            };
            panel.Children.Add(adminButton);
        }
        // The closing note is added last, below the optional admin button.
        panel.Children.Add(CenterText(L.S("Ready_Note"), "SecondaryCaption"));
        return panel;
    }
}
