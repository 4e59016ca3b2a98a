using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using FolderOrbit.Core;

namespace FolderOrbit.App;

/// <summary>
/// The app's state and the jobs behind every view: the home lists, scanning and opening scans,
/// the chart's focus, changes since the last scan, search, the collector and the Recycle Bin
/// with undo, cleanup totals, settings and the system drive's free space.
/// </summary>
public sealed partial class AppModel : ObservableObject
{
    private FileNode? _root;
    private CancellationTokenSource? _scanCancel;
    private CancellationTokenSource? _searchCancel;
    private TrashBatch? _lastTrash;

    public AppModel()
    {
        Settings = Settings.Load();
        History = CleanupHistory.Load();
        Collector.CollectionChanged += (_, _) => OnPropertyChanged(nameof(CollectorTotal));
        RefreshSavedFolders();
    }

    /// <summary>Shows a message to the user.</summary>
    public event Action<string>? Alert;

    /// <summary>The system drive ran low on space; carries the bytes still free.</summary>
    public event Action<long>? LowSpace;

    public Settings Settings { get; }
    public CleanupHistory History { get; }
    public long HistoryTotal => History.TotalBytes;

    public Phase Phase { get => field; private set => SetProperty(ref field, value); }
    public ScanProgress Progress { get => field; private set => SetProperty(ref field, value); }
    public ScanTarget? ScanTarget { get => field; private set => SetProperty(ref field, value); }
    public DateTimeOffset? ScanDate { get => field; private set => SetProperty(ref field, value); }
    public long LastScanErrorCount { get => field; private set => SetProperty(ref field, value); }

    public IReadOnlyList<VolumeInfo> Volumes { get => field; private set => SetProperty(ref field, value); } = [];
    public IReadOnlyList<SavedFolder> SavedFolders { get => field; private set => SetProperty(ref field, value); } = [];

    /// <summary>The root of the scan on show.</summary>
    public FileNode? Root => _root;

    /// <summary>The folder the chart and the list show.</summary>
    public FileNode? Current
    {
        get => field;
        private set
        {
            field = value;
            Segments = value is null ? [] : SunburstLayout.Segments(value);
            // Set before Segments is announced: the list reads the hues as it renders.
            HueByNode = Segments.Where(s => s.Node is not null).ToDictionary(s => s.Node!, s => s.MidAngle / (2 * Math.PI));
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanGoUp));
            OnPropertyChanged(nameof(HueByNode));
            OnPropertyChanged(nameof(Segments));
        }
    }

    public IReadOnlyList<SunburstSegment> Segments { get; private set; } = [];

    /// <summary>Each charted node's hue, as the chart colours its segment.</summary>
    public IReadOnlyDictionary<FileNode, double> HueByNode { get; private set; } = new Dictionary<FileNode, double>();

    public bool CanGoUp => Current?.Parent is not null;

    public FileNode? Hovered { get => field; set => SetProperty(ref field, value); }

    /// <summary>Against the previous scan of the same root; null when there is none.</summary>
    public ScanComparison? Comparison { get => field; private set => SetProperty(ref field, value); }
    public bool ShowChanges { get => field; set => SetProperty(ref field, value); }

    public SearchQuery SearchQuery
    {
        get => field;
        set
        {
            if (SetProperty(ref field, value)) RunSearch();
        }
    } = new();

    public IReadOnlyList<FileNode> SearchResults { get => field; private set => SetProperty(ref field, value); } = [];
    public bool IsSearching { get => field; private set => SetProperty(ref field, value); }

    public ObservableCollection<FileNode> Collector { get; } = [];
    public long CollectorTotal => Collector.Sum(n => n.Size);

    /// <summary>Items are on their way to the Recycle Bin or back.</summary>
    public bool IsBusy { get => field; private set => SetProperty(ref field, value); }
    public string? TrashNotice { get => field; private set => SetProperty(ref field, value); }
    public long CleanupTotal { get => field; private set => SetProperty(ref field, value); }

    /// <summary>The system drive, such as "C:", and its free bytes.</summary>
    public string SystemDrive { get; } = Path.GetPathRoot(Environment.SystemDirectory)!.TrimEnd('\\');
    public long SystemAvailable { get => field; private set => SetProperty(ref field, value); }

    public void SaveSettings()
    {
        try { Settings.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Alert?.Invoke(ex.Message); }
    }

    // ── Home ───────────────────────────────────────────────────────────

    /// <summary>The ready fixed and removable drives, with their last two scans.</summary>
    public void RefreshVolumes()
    {
        var volumes = new List<VolumeInfo>();
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (!drive.IsReady || drive.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue;
                string label = drive.VolumeLabel.Length > 0 ? drive.VolumeLabel : L.S("LocalDisk");
                volumes.Add(new VolumeInfo(drive.Name, $"{label} ({drive.Name.TrimEnd('\\')})",
                    L.F(drive.DriveType == DriveType.Removable ? "Volume_Removable" : "Volume_Fixed", drive.DriveFormat),
                    drive.TotalSize, drive.AvailableFreeSpace,
                    string.Equals(drive.Name.TrimEnd('\\'), SystemDrive, StringComparison.OrdinalIgnoreCase),
                    drive.DriveType == DriveType.Removable)
                {
                    LastScan = ScanCache.Info(drive.Name),
                    PreviousScan = ScanCache.PreviousInfo(drive.Name),
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Ejected or locked while being read: left off the list.
            }
        }
        Volumes = volumes;
    }

    private void RefreshSavedFolders() =>
        SavedFolders = Settings.SavedFolders.Select(path =>
        {
            string name = Path.GetFileName(path);
            return new SavedFolder(path, name.Length > 0 ? name : path, Directory.Exists(path))
            {
                LastScan = ScanCache.Info(path),
                PreviousScan = ScanCache.PreviousInfo(path),
            };
        }).ToList();

    /// <summary>Adds the folders not saved yet; gives the paths that were new.</summary>
    public IReadOnlyList<string> AddSavedFolders(IEnumerable<string> paths)
    {
        var before = Settings.SavedFolders.Count;
        Settings.SavedFolders = SavedFolderList.Adding(paths, Settings.SavedFolders);
        SaveSettings();
        RefreshSavedFolders();
        // Adding keeps the existing entries first, in order, and appends the new ones.
        return Settings.SavedFolders.Skip(before).ToList();
    }

    public void RemoveSavedFolder(SavedFolder folder)
    {
        Settings.SavedFolders = SavedFolderList.Removing(folder.Path, Settings.SavedFolders);
        SaveSettings();
        RefreshSavedFolders();
    }

    /// <summary>Reads the system drive's free space; warns once each time it drops below a
    /// tenth of the drive (at most 10 GB), when the warning is on.</summary>
    public void RefreshSystemSpace()
    {
        var drive = new DriveInfo(SystemDrive);
        SystemAvailable = drive.AvailableFreeSpace;
        bool low = SystemAvailable < Math.Min(drive.TotalSize / 10, 10L << 30);
        if (low == Settings.LowSpaceNotified || (low && !Settings.LowSpaceWarning)) return;
        Settings.LowSpaceNotified = low;
        SaveSettings();
        if (low) LowSpace?.Invoke(SystemAvailable);
    }

    // ── Scanning ───────────────────────────────────────────────────────

    private static ScanTarget Target(VolumeInfo v) => new(v.Path, v.Name, v.Used, true);
    private static ScanTarget Target(SavedFolder f) => new(f.Path, f.Name, f.LastScan?.ScannedBytes, false);

    public void Scan(VolumeInfo volume) => StartScan(Target(volume));
    public void Scan(SavedFolder folder) => StartScan(Target(folder));
    public void Open(VolumeInfo volume) => OpenScan(Target(volume));
    public void Open(SavedFolder folder) => OpenScan(Target(folder));

    public void Rescan()
    {
        if (ScanTarget is { } target) StartScan(target);
    }

    /// <summary>Stops the scan under way and saves nothing.</summary>
    public void CancelScan()
    {
        _scanCancel?.Cancel();
        GoHome();
    }

    private async void StartScan(ScanTarget target)
    {
        _scanCancel?.Cancel();
        var cancel = _scanCancel = new CancellationTokenSource();
        var progress = new Progress<ScanProgress>(p =>
        {
            if (!cancel.IsCancellationRequested) Progress = p;
        });
        try
        {
            long? used = null;
            if (target.IsVolume)
            {
                // The space in use now: what the walk does not find of it is shown as hidden.
                var drive = new DriveInfo(target.Path);
                used = drive.TotalSize - drive.TotalFreeSpace;
            }
            ScanTarget = target with { ExpectedBytes = used ?? target.ExpectedBytes };
            Progress = default;
            Phase = Phase.Scanning;
            var date = DateTimeOffset.Now;
            var (root, errors) = await Task.Run(() => Scanner.Scan(target.Path, used, progress, cancel.Token));
            cancel.Token.ThrowIfCancellationRequested();
            var info = new ScanSnapshotInfo(target.Path, target.Name, date, ScanTarget.ExpectedBytes, target.IsVolume, errors)
            {
                ScannedBytes = root.Size,
            };
            try
            {
                // Only a finished scan replaces the snapshot; the old one becomes the previous.
                await Task.Run(() =>
                {
                    ScanCache.RotateToPrevious(target.Path);
                    ScanCache.Save(root, info);
                });
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Alert?.Invoke(ex.Message);
            }
            Show(root, info);
        }
        catch (OperationCanceledException)
        {
            // CancelScan has gone home already, or a newer scan took over.
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Alert?.Invoke(ex.Message);
            GoHome();
        }
        finally
        {
            if (_scanCancel == cancel) _scanCancel = null;
            cancel.Dispose();
        }
    }

    /// <summary>Opens the saved scan; scans when there is none or it cannot be read.</summary>
    private async void OpenScan(ScanTarget target)
    {
        try
        {
            if (await Task.Run(() => ScanCache.Load(target.Path)) is { } loaded)
            {
                ScanTarget = target;
                Show(loaded.Root, loaded.Info);
                return;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A corrupt or unreadable cache is a miss.
        }
        StartScan(target);
    }

    private void Show(FileNode root, ScanSnapshotInfo info)
    {
        _root = root;
        _lastTrash = null;
        TrashNotice = null;
        Collector.Clear();
        Hovered = null;
        Comparison = null;
        ShowChanges = false;
        ScanDate = info.Date;
        LastScanErrorCount = info.ErrorCount;
        Current = root;
        SearchQuery = new();
        Phase = Phase.Results;
        UpdateCleanupTotal();
        LoadComparison(root, info.Path);
    }

    private async void LoadComparison(FileNode root, string path)
    {
        try
        {
            var comparison = await Task.Run(() => ScanCache.LoadPrevious(path) is { } previous
                ? ScanComparison.Compare(root, previous.Root, previous.Info.Date)
                : null);
            if (_root == root) Comparison = comparison;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No readable previous snapshot: nothing to compare with.
        }
    }

    private async void UpdateCleanupTotal()
    {
        if (_root is not { } root) return;
        long total = await Task.Run(() => CleanupAdvisor.Suggestions(root).Sum(c => c.TotalSize));
        if (_root == root) CleanupTotal = total;
    }

    // ── Navigation ─────────────────────────────────────────────────────

    public void GoHome()
    {
        Phase = Phase.Home;
        Hovered = null;
        RefreshVolumes();
        RefreshSavedFolders();
    }

    public void GoUp()
    {
        if (Current?.Parent is { } parent) FocusExactly(parent);
    }

    /// <summary>Zooms into a folder; an item with nothing inside zooms to the folder that holds it.</summary>
    public void Focus(FileNode node)
    {
        if ((node.CanDrillDown ? node : node.Parent) is { } target) FocusExactly(target);
    }

    public void FocusExactly(FileNode node)
    {
        Hovered = null;
        Current = node;
    }

    /// <summary>Shows a search result in the chart: its folder, with the result hovered.</summary>
    public void RevealInChart(FileNode node)
    {
        FocusExactly(node.Parent ?? node);
        Hovered = node;
    }

    // ── Search ─────────────────────────────────────────────────────────

    private async void RunSearch()
    {
        _searchCancel?.Cancel();
        if (!SearchQuery.IsActive || Current is not { } scope)
        {
            _searchCancel = null;
            IsSearching = false;
            SearchResults = [];
            return;
        }
        var cancel = _searchCancel = new CancellationTokenSource();
        var query = SearchQuery;
        IsSearching = true;
        var results = await Task.Run(() => TreeSearch.Run(query, scope, isCancelled: () => cancel.IsCancellationRequested));
        // A newer query has taken over; its results are the ones to show.
        if (cancel.IsCancellationRequested) return;
        SearchResults = results;
        IsSearching = false;
    }

    // ── Collector ──────────────────────────────────────────────────────

    public bool IsCollected(FileNode node) => Collector.Contains(node);

    /// <summary>Collects an item once: not inside a collected folder, and a folder takes the
    /// place of what it holds.</summary>
    public void AddToCollector(FileNode node)
    {
        if (node.IsSynthetic || node.Ancestry.Any(Collector.Contains)) return;
        foreach (var inside in Collector.Where(c => c.Ancestry.Contains(node)).ToList()) Collector.Remove(inside);
        Collector.Add(node);
    }

    /// <summary>Collects the item of the scan at a dropped path.</summary>
    public void AddToCollector(string path)
    {
        if (_root is null || !path.StartsWith(_root.Path, StringComparison.OrdinalIgnoreCase)) return;
        var node = _root;
        foreach (var name in path[_root.Path.Length..].Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            node = node.Children.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
            if (node is null) return;
        }
        AddToCollector(node);
    }

    public void RemoveFromCollector(FileNode node) => Collector.Remove(node);

    public void ClearCollector() => Collector.Clear();

    public Task TrashCollected(nint hwnd) => Trash(Collector.ToList(), hwnd);

    /// <summary>
    /// Moves the items to the Recycle Bin and takes what left the disk out of the tree, the
    /// comparison and the collector; records the cleanup and keeps it for undo.
    /// </summary>
    public async Task Trash(IReadOnlyList<FileNode> nodes, nint hwnd)
    {
        if (IsBusy || nodes.Count == 0) return;
        IsBusy = true;
        try
        {
            var paths = nodes.Select(n => n.Path).ToList();
            var recycled = await Shell.Recycle(paths, hwnd);
            var items = new List<TrashBatch.Item>();
            for (int i = 0; i < nodes.Count; i++)
            {
                // Still there: the user cancelled, or the shell could not remove it.
                if (Path.Exists(paths[i])) continue;
                var node = nodes[i];
                items.Add(new TrashBatch.Item(node, node.Parent, paths[i], recycled[i]));
                node.Detach();
                Comparison?.NoteRemoval(node);
                Collector.Remove(node);
            }
            if (items.Count == 0) return;
            var record = Record(Guid.NewGuid(), DateTimeOffset.Now, items);
            History.Add(record);
            SaveHistory();
            _lastTrash = new TrashBatch(record, items);
            TrashNotice = L.Plural("TrashNotice", items.Count, Format.Bytes(record.Bytes));
            // Out of a folder that went to the bin, to the nearest one still there.
            var gone = Current?.Ancestry.FirstOrDefault(n => items.Any(i => i.Node == n));
            AfterTreeChange(gone?.Parent ?? Current);
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Brings the last batch back from the Recycle Bin, into the tree and out of the
    /// history; what cannot come back stays recorded.</summary>
    public async Task UndoLastTrash()
    {
        if (_lastTrash is not { } batch || IsBusy) return;
        IsBusy = true;
        try
        {
            var recycled = batch.Items.Where(i => i.RecycledPath is not null).ToList();
            var back = await Shell.Restore(recycled.Select(i => (i.RecycledPath!, i.OriginalPath)).ToList());
            var restored = recycled.Where((_, index) => back[index]).ToList();
            foreach (var item in restored) item.Node.Reattach();
            var left = batch.Items.Except(restored).ToList();
            History.Remove(batch.Record.Id);
            if (left.Count > 0) History.Add(Record(batch.Record.Id, batch.Record.Date, left));
            SaveHistory();
            _lastTrash = null;
            TrashNotice = null;
            AfterTreeChange(Current);
            if (left.Count > 0) Alert?.Invoke(L.Plural("UndoIncomplete", left.Count));
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void DismissTrashNotice()
    {
        _lastTrash = null;
        TrashNotice = null;
    }

    private static CleanupRecord Record(Guid id, DateTimeOffset date, IReadOnlyList<TrashBatch.Item> items) =>
        new(id, date, items.Sum(i => i.Node.Size), items.Count, items.Take(5).Select(i => i.Node.Name).ToArray());

    private void SaveHistory()
    {
        try { History.Save(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Alert?.Invoke(ex.Message); }
        OnPropertyChanged(nameof(HistoryTotal));
    }

    /// <summary>Sizes changed: the chart, the list and the cleanup total follow.</summary>
    private void AfterTreeChange(FileNode? focus)
    {
        Hovered = null;
        Current = focus;
        UpdateCleanupTotal();
        if (SearchQuery.IsActive) RunSearch();
    }
}
