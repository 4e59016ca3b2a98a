using System.Text.Json;
using System.Text.Json.Serialization;

namespace FolderOrbit.Core;

/// <summary>
/// One cleanup action: when it ran, what it freed, how many items it removed, and some of
/// their names.
/// </summary>
public sealed record CleanupRecord(
    Guid Id,
    DateTimeOffset Date,
    long Bytes,
    int ItemCount,
    string[] SampleNames);

/// <summary>
/// A persistent, bounded record of cleanups, kept apart from <see cref="ScanHistory"/>
/// because a cleanup spans folders.
/// </summary>
public sealed class CleanupHistory
{
    /// <summary>
    /// Caps the file's growth; once it is exceeded the oldest entries by insertion order are
    /// dropped.
    /// </summary>
    private const int MaxRecords = 500;

    public List<CleanupRecord> Records { get; init; } = [];

    /// <summary>Every byte recorded as freed.</summary>
    [JsonIgnore]
    public long TotalBytes => Records.Sum(r => r.Bytes);

    /// <summary>Newest first, for the panel's list.</summary>
    [JsonIgnore]
    public IEnumerable<CleanupRecord> Recent => Records.OrderByDescending(r => r.Date);

    public void Add(CleanupRecord record)
    {
        Records.Add(record);
        // Removes from the front, so the records kept are the last MaxRecords added, whatever
        // their dates.
        if (Records.Count > MaxRecords) Records.RemoveRange(0, Records.Count - MaxRecords);
    }

    /// <summary>
    /// Drops one record. Completes quietly when the record is not there.
    /// </summary>
    public void Remove(Guid id) => Records.RemoveAll(r => r.Id == id);

    public static string DefaultFile => Path.Combine(
        Path.GetDirectoryName(ScanCache.Directory)!, "cleanup-history.json");

    public static CleanupHistory Load(string? file = null)
    {
        // A missing, unreadable or corrupt file gives an empty history instead of failing at
        // startup, and a literal "null" file does too.
        try { return JsonSerializer.Deserialize<CleanupHistory>(File.ReadAllText(file ?? DefaultFile)) ?? new(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new(); }
    }

    public void Save(string? file = null)
    {
        file ??= DefaultFile;
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Writing to a side file and moving it over the target means a crash mid-write leaves the
        // previous history whole.
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this));
        File.Move(tmp, file, overwrite: true);
    }
}
