/*
 * Points the Windows App SDK runtime at this app's base directory and process ID through
 * environment variables, then asks the native side to make sure the runtime is loaded.
 */
using Microsoft.Win32;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    class AutoInitialize
    {
        internal static void AccessWindowsAppSDK()
        {
            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", AppContext.BaseDirectory);

            Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID", Environment.ProcessId.ToString(global::System.Globalization.CultureInfo.InvariantCulture));

            // Both variables are set before this call, so they are already in the process
            // environment when it runs.
            Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
