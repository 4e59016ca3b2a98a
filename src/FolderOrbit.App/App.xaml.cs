using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;

namespace FolderOrbit.App;

public partial class App : Application
{
    private Window? _window;

    public App()
    {
        // Set before any WebView2 is created; changing it afterwards does not move an
        // already-created user data folder.
        Environment.SetEnvironmentVariable(
            "WEBVIEW2_USER_DATA_FOLDER",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FolderOrbit", "WebView2"));
        InitializeComponent();
        UnhandledException += (_, e) =>
        {
            try
            {
                // A crash before the window exists is otherwise just a process that vanishes.
                var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FolderOrbit", "crash.log");
                // The directory may not exist on a first run, and AppendAllText does not create
                // it.
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                // Appends rather than overwrites, so earlier crashes stay in the log; the ISO 8601
                // stamp separates entries.
                File.AppendAllText(logPath, $"{DateTimeOffset.Now:O}\n{e.Exception}\n\n");
            }
            catch (IOException)
            {
                // Logging must never mask the original failure.
            }
        };
    }

    // Switches every default WinUI text style to Pretendard. Each default style's
    // FontFamily is the shared ContentControlThemeFontFamily resource, so derive a copy
    // of the style with that resource replaced - this stays correct if the theme swaps it.
    private void UsePretendard()
    {
        // Read once and shared by every derived style, so all of them get the same font instance.
        var font = (FontFamily)Resources["ContentControlThemeFontFamily"];
        var styleKeys = new[] { "CaptionTextBlockStyle", "BodyTextBlockStyle", "BodyStrongTextBlockStyle",
                                "BodyLargeTextBlockStyle", "BodyLargeStrongTextBlockStyle", "SubtitleTextBlockStyle",
                                "TitleTextBlockStyle", "TitleLargeTextBlockStyle", "DisplayTextBlockStyle" };
        // Our own keys are de-targeted in App.xaml (applied per element) because a
        // TargetType style here would become the DefaultStyleKey for every TextBlock.
        styleKeys = [.. styleKeys, "SectionHeader", "SecondaryText", "SecondaryCaption"];
        foreach (var key in styleKeys)
        {
            // BasedOn keeps every other setter of the original style; only FontFamily is
            // overridden.
            var derived = new Style(typeof(TextBlock)) { BasedOn = (Style)Resources[key] };
            derived.Setters.Add(new Setter(TextBlock.FontFamilyProperty, font));
            // Writing the key into the app's own dictionary means later lookups find it there
            // before the merged dictionaries.
            Resources[key] = derived; // replaces the merged copy, so this app's styles see it
        }
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Resources aren't fully merged in the constructor, so swap the fonts here.
        UsePretendard();
        // Created only after the styles are swapped, so its elements resolve the derived versions.
        _window = new MainWindow();
        _window.Activate();
    }
}
