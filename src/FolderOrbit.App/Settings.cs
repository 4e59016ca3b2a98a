/*
 * User preferences are stored as indented JSON in settings.json, next to the scan cache folder.
 * Load returns defaults whenever the file is missing, unreadable or malformed. Save writes a
 * temporary file and moves it over the real one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FolderOrbit.Core;
using System.Text.Json;

namespace FolderOrbit.App;

/// <summary>Persistent app settings: permanent folders, tray/notification preferences.</summary>
public sealed class Settings
{
    public List<string> SavedFolders { get; set; } = [];
    public bool ShowTrayIcon { get; set; } = true;
    public bool LowSpaceWarning { get; set; } = true;
    public bool AutoCheckUpdates { get; set; } = true;
    /// <summary>Latched once the system-drive low-space toast fired; resets when space recovers so a fresh dip warns again.</summary>
    public bool LowSpaceNotified { get; set; }
    public bool OnboardingDone { get; set; }
    public bool CoachMarksDone { get; set; }
    public bool GettingStartedDismissed { get; set; }
    public DateTimeOffset? LastUpdateCheck { get; set; }

    private static string FilePath =>
        Path.Combine(Path.GetDirectoryName(ScanCache.Directory)!, "settings.json");

    public static Settings Load()
    {
        try
        {
            // A file containing JSON null deserializes to null, so defaults are used instead.
            return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new Settings();
        }
    }

    public void Save()
    {
        // Creates the folder on the first save.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        string tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        // Replacing via move means a crash mid-write leaves the old settings.json intact rather
        // than truncated.
        File.Move(tmp, FilePath, overwrite: true);
    }
}
