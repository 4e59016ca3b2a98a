using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using FolderOrbit.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace FolderOrbit.App;

/// <summary>
/// What the app asks of Windows itself: opening paths, elevation, item icons, and moving items
/// to the Recycle Bin and back.
/// </summary>
public static class Shell
{
    /// <summary>Opens a folder in Explorer, or a file or web address with its program.</summary>
    public static void Open(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Win32Exception) { }
    }

    public static bool IsElevated => Environment.IsPrivilegedProcess;

    /// <summary>Starts this program again as administrator and quits; a refused prompt changes nothing.</summary>
    public static void RestartAsAdministrator()
    {
        try
        {
            Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" });
            Application.Current.Exit();
        }
        catch (Win32Exception)
        {
            // The user said no to the elevation prompt.
        }
    }

    // Icons are per type, so one image serves every file with the same extension; pictures
    // show themselves and are fetched one by one.
    private static readonly Dictionary<string, BitmapImage> Icons = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The item's icon as the shell draws it, filled in as soon as it is read; null for
    /// what has no file or folder behind it.</summary>
    public static ImageSource? Icon(FileNode node)
    {
        if (node.IsSynthetic || node.Kind is NodeKind.Symlink or NodeKind.Other) return null;
        string? key = node.IsDirectory ? "\\" : FileKinds.Of(node) == FileKind.Images ? null : Path.GetExtension(node.Name);
        if (key is not null && Icons.TryGetValue(key, out var cached)) return cached;
        var image = new BitmapImage();
        if (key is not null) Icons[key] = image;
        _ = LoadIcon(image, node.Path, node.IsDirectory, key);
        return image;
    }

    private static async Task LoadIcon(BitmapImage image, string path, bool folder, string? key)
    {
        try
        {
            IStorageItemProperties item = folder
                ? await StorageFolder.GetFolderFromPathAsync(path)
                : await StorageFile.GetFileFromPathAsync(path);
            using var thumbnail = await item.GetThumbnailAsync(ThumbnailMode.ListView, 32, ThumbnailOptions.UseCurrentScale);
            if (thumbnail is not null) await image.SetSourceAsync(thumbnail);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException or ArgumentException)
        {
            // Gone or locked: the next item of this type tries again.
            if (key is not null) Icons.Remove(key);
        }
    }

    // ── Recycle Bin ────────────────────────────────────────────────────

    /// <summary>
    /// Moves the items to the Recycle Bin in one shell operation, with its progress and error
    /// dialogs owned by <paramref name="owner"/>. Gives, for each path, where the item now lies
    /// in the bin, or null where it was not recycled (refused, failed, or too big for the bin
    /// and deleted after the shell's warning).
    /// </summary>
    public static Task<string?[]> Recycle(IReadOnlyList<string> paths, nint owner)
    {
        var done = new TaskCompletionSource<string?[]>();
        // The shell's file operations want a single-threaded apartment of their own.
        var thread = new Thread(() =>
        {
            try
            {
                var operation = (IFileOperation)Activator.CreateInstance(Type.GetTypeFromCLSID(FileOperationClass)!)!;
                var sink = new DeleteSink(paths);
                operation.SetOperationFlags(FOF_NOCONFIRMATION | FOF_ALLOWUNDO | FOF_WANTNUKEWARNING | FOFX_RECYCLEONDELETE);
                operation.SetOwnerWindow(owner);
                foreach (var path in paths)
                {
                    try { operation.DeleteItem(ShellItem(path), null); }
                    catch (COMException) { } // no longer there
                }
                uint cookie = operation.Advise(sink);
                try { operation.PerformOperations(); }
                catch (COMException) { } // cancelled by the user; what was done stays done
                finally { operation.Unadvise(cookie); }
                done.SetResult(sink.Recycled);
            }
            catch (Exception ex) { done.SetException(ex); }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return done.Task;
    }

    /// <summary>
    /// Moves recycled items back to where they were, and drops the bin's record of each
    /// ($I beside $R). Gives, for each item, whether it is back.
    /// </summary>
    public static Task<bool[]> Restore(IReadOnlyList<(string Recycled, string Original)> items) => Task.Run(() =>
        items.Select(item =>
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(item.Original)!);
                if (Directory.Exists(item.Recycled)) Directory.Move(item.Recycled, item.Original);
                else File.Move(item.Recycled, item.Original);
                File.Delete(Path.Combine(Path.GetDirectoryName(item.Recycled)!, "$I" + Path.GetFileName(item.Recycled)[2..]));
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }).ToArray());

    private const uint FOF_NOCONFIRMATION = 0x10, FOF_ALLOWUNDO = 0x40, FOF_WANTNUKEWARNING = 0x4000, FOFX_RECYCLEONDELETE = 0x80000;
    private const uint SIGDN_FILESYSPATH = 0x80058000;
    private static readonly Guid FileOperationClass = new("3ad05575-8857-4850-9277-11b85bdb8e09");
    private static readonly Guid ShellItemId = new("43826d1e-e718-42ee-bc55-a1e261c37bfe");

    private static IShellItem ShellItem(string path)
    {
        var id = ShellItemId;
        SHCreateItemFromParsingName(path, 0, ref id, out var item);
        return item;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string path, nint bindContext, ref Guid riid, out IShellItem item);

    /// <summary>Notes where each deleted item landed in the bin.</summary>
    private sealed class DeleteSink(IReadOnlyList<string> paths) : IFileOperationProgressSink
    {
        public string?[] Recycled { get; } = new string?[paths.Count];

        public void PostDeleteItem(uint flags, IShellItem item, int result, IShellItem? created)
        {
            if (result < 0 || created is null) return;
            string path = item.GetDisplayName(SIGDN_FILESYSPATH);
            for (int i = 0; i < paths.Count; i++)
                if (string.Equals(paths[i], path, StringComparison.OrdinalIgnoreCase))
                    Recycled[i] = created.GetDisplayName(SIGDN_FILESYSPATH);
        }

        public void StartOperations() { }
        public void FinishOperations(int result) { }
        public void PreRenameItem(uint flags, IShellItem item, string? newName) { }
        public void PostRenameItem(uint flags, IShellItem item, string? newName, int result, IShellItem? created) { }
        public void PreMoveItem(uint flags, IShellItem item, IShellItem destination, string? newName) { }
        public void PostMoveItem(uint flags, IShellItem item, IShellItem destination, string? newName, int result, IShellItem? created) { }
        public void PreCopyItem(uint flags, IShellItem item, IShellItem destination, string? newName) { }
        public void PostCopyItem(uint flags, IShellItem item, IShellItem destination, string? newName, int result, IShellItem? created) { }
        public void PreDeleteItem(uint flags, IShellItem item) { }
        public void PreNewItem(uint flags, IShellItem destination, string? newName) { }
        public void PostNewItem(uint flags, IShellItem destination, string? newName, string? template, uint attributes, int result, IShellItem? created) { }
        public void UpdateProgress(uint total, uint soFar) { }
        public void ResetTimer() { }
        public void PauseTimer() { }
        public void ResumeTimer() { }
    }

    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(nint bindContext, ref Guid handler, ref Guid riid, out nint result);
        void GetParent(out IShellItem parent);
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetDisplayName(uint form);
        uint GetAttributes(uint mask);
        int Compare(IShellItem other, uint hint);
    }

    // Slots this app never calls are declared without parameters; they only keep the order.
    [ComImport, Guid("947aab5f-0a5c-4c13-b4d6-4bf7836fc9f8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOperation
    {
        uint Advise(IFileOperationProgressSink sink);
        void Unadvise(uint cookie);
        void SetOperationFlags(uint flags);
        void SetProgressMessage();
        void SetProgressDialog();
        void SetProperties();
        void SetOwnerWindow(nint owner);
        void ApplyPropertiesToItem();
        void ApplyPropertiesToItems();
        void RenameItem();
        void RenameItems();
        void MoveItem();
        void MoveItems();
        void CopyItem();
        void CopyItems();
        void DeleteItem(IShellItem item, IFileOperationProgressSink? sink);
        void DeleteItems();
        void NewItem();
        void PerformOperations();
    }

    [ComImport, Guid("04b0f1a7-9490-44bc-96e1-4296a31252e2"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOperationProgressSink
    {
        void StartOperations();
        void FinishOperations(int result);
        void PreRenameItem(uint flags, IShellItem item, [MarshalAs(UnmanagedType.LPWStr)] string? newName);
        void PostRenameItem(uint flags, IShellItem item, [MarshalAs(UnmanagedType.LPWStr)] string? newName, int result, IShellItem? created);
        void PreMoveItem(uint flags, IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? newName);
        void PostMoveItem(uint flags, IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? newName, int result, IShellItem? created);
        void PreCopyItem(uint flags, IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? newName);
        void PostCopyItem(uint flags, IShellItem item, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? newName, int result, IShellItem? created);
        void PreDeleteItem(uint flags, IShellItem item);
        void PostDeleteItem(uint flags, IShellItem item, int result, IShellItem? created);
        void PreNewItem(uint flags, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? newName);
        void PostNewItem(uint flags, IShellItem destination, [MarshalAs(UnmanagedType.LPWStr)] string? newName, [MarshalAs(UnmanagedType.LPWStr)] string? template, uint attributes, int result, IShellItem? created);
        void UpdateProgress(uint total, uint soFar);
        void ResetTimer();
        void PauseTimer();
        void ResumeTimer();
    }
}
