using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal static partial class NativeMethods
{
    /// <summary>
    /// The export does no work; calling it makes the loader map Microsoft.WindowsAppRuntime.dll from
    /// the app's folder, which activates the runtime's reg-free WinRT types.
    /// </summary>
    [LibraryImport("Microsoft.WindowsAppRuntime.dll")]
    internal static partial int WindowsAppRuntime_EnsureIsLoaded();
}
