using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace SyncMirror.UI;

/// <summary>
/// The app's entry point; the project turns off the one the XAML compiler would generate.
/// </summary>
public static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(
                new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            _ = new App();
        });
    }
}
