/*
 * Runs when this module loads, before any other code in it, to start the Windows App SDK runtime
 * setup.
 */
using System.Runtime.CompilerServices;

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common;

internal class AutoInitialize
{
    [ModuleInitializer]
    internal static void InitializeWindowsAppSDK() =>
        Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
}
