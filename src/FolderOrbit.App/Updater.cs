using Velopack;

namespace FolderOrbit.App;

/// <summary>
/// Updates through Velopack, from the feed named by the UpdateFeedUrl resource. Only a copy
/// that Velopack installed can update itself.
/// </summary>
public static class Updater
{
    private static readonly UpdateManager Manager = new(L.S("UpdateFeedUrl"));

    public static bool IsAvailable => Manager.IsInstalled;

    public static string? CurrentVersion => Manager.CurrentVersion?.ToString();

    /// <summary>The newer release, or null when this one is the newest.</summary>
    public static Task<UpdateInfo?> CheckAsync() => Manager.CheckForUpdatesAsync();

    public static Task DownloadAsync(UpdateInfo update) => Manager.DownloadUpdatesAsync(update);

    /// <summary>Closes the app, installs the downloaded release and starts it again.</summary>
    public static void ApplyAndRestart(UpdateInfo update) => Manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
}
