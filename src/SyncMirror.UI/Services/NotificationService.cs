using System;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.Windows.AppNotifications;

namespace SyncMirror.UI.Services;

/// <summary>
/// Sends native Windows toast notifications for tripwire and connection-loss
/// alerts, plus a classic error chime. The chime plays for tripwire alerts
/// when Sounds are enabled and the window is not in the foreground; the
/// toast popup shows when toasts are enabled and the window is not in the
/// foreground.
/// </summary>
public sealed class NotificationService
{
    private readonly DispatcherQueue _dispatcher;
    private readonly Func<bool> _enabledGetter;
    private readonly Func<string> _projectNameGetter;
    private readonly Func<bool> _soundGetter;
    private readonly Func<bool> _foregroundGetter;

    // Classic ding — no audio file needed, works on every Windows PC.
    private const uint MB_ICONASTERISK = 0x00000040;

    [DllImport("user32.dll")]
    private static extern bool MessageBeep(uint uType);

    private static bool _isRegistered;

    public NotificationService(
        DispatcherQueue dispatcher,
        Func<bool> enabledGetter,
        Func<string> projectNameGetter,
        Func<bool> soundGetter,
        Func<bool> foregroundGetter)
    {
        _dispatcher = dispatcher;
        _enabledGetter = enabledGetter;
        _projectNameGetter = projectNameGetter;
        _soundGetter = soundGetter;
        _foregroundGetter = foregroundGetter;
    }

    /// <summary>True when the app window is not the foreground window — the
    /// only time a chime/toast is useful.</summary>
    private bool ShouldDisturb()
    {
        // If the foreground check throws, the alert is assumed to be wanted, so errors favor
        // notifying over staying silent.
        try { return !_foregroundGetter(); } catch { return true; }
    }

    /// <summary>Classic chime via MessageBeep. Gated on the Sounds setting.</summary>
    private void PlayTripwireSound()
    {
        try
        {
            if (_soundGetter()) MessageBeep(MB_ICONASTERISK);
        }
        catch { }
    }

    public void ShowTripwireAlert(int threshold, int detected)
    {
        // The chime depends only on the Sounds setting and focus, not on whether toasts are
        // enabled. Sound can therefore play while toasts are off.
        if (ShouldDisturb()) PlayTripwireSound();
        if (!_enabledGetter() || !ShouldDisturb()) return;

        _dispatcher.TryEnqueue(() =>
        {
            // The counts are integers, so they need no XML escaping; text values such as the
            // project name must be escaped before going into this markup.
            TryShowToast($"""

                <toast>
                  <visual>
                    <binding template='ToastGeneric'>
                      <text>Sync Mirror — Mass Deletion Tripwire</text>
                      <text>Detected {detected} deletions (threshold: {threshold}). Sync paused for review.</text>
                    </binding>
                  </visual>
                </toast>
                """, tag: "tripwire", group: "SyncMirror");
        });
    }

    public void ShowErrorTripwireAlert(int count)
    {
        if (ShouldDisturb()) PlayTripwireSound();
        if (!_enabledGetter() || !ShouldDisturb()) return;

        _dispatcher.TryEnqueue(() =>
        {
            TryShowToast($"""

                <toast>
                  <visual>
                    <binding template='ToastGeneric'>
                      <text>Sync Mirror — Error Alert</text>
                      <text>{count} unresolved errors accumulated. Check the Live Stream for details.</text>
                    </binding>
                  </visual>
                </toast>
                """, tag: "errorTripwire", group: "SyncMirror");
        });
    }

    public void ShowConnectionLostAlert(string projectName)
    {
        if (!_enabledGetter() || !ShouldDisturb()) return;

        // The project name is user text inserted into toast XML; escaping keeps characters like &
        // or < from making LoadXml fail.
        var safeName = System.Security.SecurityElement.Escape(projectName);
        _dispatcher.TryEnqueue(() =>
        {
            TryShowToast($"""

                <toast>
                  <visual>
                    <binding template='ToastGeneric'>
                      <text>Sync Mirror — Connection Lost</text>
                      <text>Connection to '{safeName}' was lost. Attempting to reconnect…</text>
                    </binding>
                  </visual>
                </toast>
                """, tag: "connectionLost", group: "SyncMirror");
        });
    }

    private static void TryShowToast(string xml, string tag, string group)
    {
        try
        {
            // The app is unpackaged: the Windows App SDK's app notifications serve it (the classic
            // toast notifier needs an app id) once the process is registered, before its first show.
            if (!_isRegistered)
            {
                AppNotificationManager.Default.Register();
                _isRegistered = true;
            }

            // Reusing the same tag and group replaces an earlier toast of that kind instead of
            // stacking a new one.
            var toast = new AppNotification(xml) { Tag = tag, Group = group };
            AppNotificationManager.Default.Show(toast);
        }
        catch (Exception)
        {
            // Toast delivery is best-effort across all Windows versions.
        }
    }

    /// <summary>On exit, as the Windows App SDK asks of a registered process.</summary>
    public static void Unregister()
    {
        try
        {
            if (_isRegistered) AppNotificationManager.Default.Unregister();
        }
        catch (Exception)
        {
            // Best-effort, like the shows.
        }
    }
}
