/*
 * Velopack runs before any UI so installer and updater invocations are handled and can exit early.
 * Its uninstall hook deletes the folder that holds ScanCache.Directory. The WinUI application then
 * starts with a DispatcherQueue synchronization context, so awaits in App resume on the UI thread.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using FolderOrbit.Core;
using Velopack;

namespace FolderOrbit.App;

public static class Program
{
    [STAThread]
    private static void Main()
    {
        VelopackApp.Build()
            // before Exit(0) during Velopack uninstall; removes the app's data folder
            .OnBeforeUninstallFastCallback((_) =>
            {
                // Missing or locked folders are ignored so uninstall proceeds.
                try { Directory.Delete(Path.GetDirectoryName(ScanCache.Directory)!, recursive: true); }
                catch (Exception ex) when (ex is DirectoryNotFoundException or IOException or UnauthorizedAccessException) { }
            })
            .Run(); // may exit here in hook contexts (updater/uninstaller)

        // COM wrappers must be registered before Application.Start.
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(_ =>
        {
            var context = new DispatcherQueueSynchronizationContext(
                DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            new App();
        });
    }
}
