/*
 * Stores the app's base directory and process id in environment variables, then asks native code
 * to ensure the Windows App runtime is loaded.
 */
using System;
using System.Globalization;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal class AutoInitialize
{
    internal static void AccessWindowsAppSDK()
    {
        Environment.SetEnvironmentVariable(
            "MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY",
            AppContext.BaseDirectory);
        // Formatted with the invariant culture so the digits never depend on the user's locale.
        Environment.SetEnvironmentVariable(
            "MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID",
            Environment.ProcessId.ToString(CultureInfo.InvariantCulture));

        NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
    }
}
