/*
 * Shows a notification-area icon whose image reflects whether sync is connected or paused, whose
 * tooltip names the project and state, and whose context menu is built from the provider
 * delegates. SetTip and SetIcon each rebuild the whole menu, so the menu follows the providers'
 * current answers. Mouse and menu clicks come in on the icon's message thread and run through the
 * window's DispatcherQueue. Icon handles are loaded once per file and freed on Dispose. The icon
 * appears only after Show.
 */
using System.Runtime.InteropServices;
using H.NotifyIcon.Core;
using Microsoft.UI.Xaml;
using SyncMirror.UI.ViewModels;

namespace SyncMirror.UI.Services;

/// <summary>
/// The notification-area icon: tooltip, state icon and context menu. Menu clicks and left clicks
/// arrive on the icon's message thread and are handed to the window's dispatcher.
/// </summary>
public sealed partial class TrayIconService : IDisposable
{
    private const uint ImageIcon = 1;
    private const uint LoadFromFile = 0x10;

    private readonly Window _window;
    private readonly TrayIconWithContextMenu _icon;
    /// <summary>
    /// Keyed by icon file name. A failed load returns 0, which is cached too, so a missing file is
    /// not loaded again and the icon is left unchanged.
    /// </summary>
    private readonly Dictionary<string, nint> _iconHandles = [];
    private TrayIconEventArgs _state = new(false, false);
    /// <summary>
    /// Lets Show create the shell icon only once.
    /// </summary>
    private bool _isShown;

    public TrayIconService(Window window)
    {
        _window = window;
        _icon = new TrayIconWithContextMenu("SyncMirror.Tray") { ToolTip = "Sync Mirror" };
        _icon.MessageWindow.MouseEventReceived += (_, e) =>
        {
            if (e.MouseEvent == MouseEvent.IconLeftMouseUp) OnUi(ShowWindowAction);
        };
        // Runs before any provider is assigned, so this first menu uses the fallback values until
        // it is rebuilt.
        SetIcon(false, false);
    }

    public Func<string>? ProjectNameProvider { get; set; }
    public Func<bool>? SyncActiveProvider { get; set; }
    public Func<bool>? SyncPausedProvider { get; set; }

    public Action? ShowWindowAction { get; set; }
    public Action? OpenDucksAction { get; set; }
    public Action? OpenServerSnagAction { get; set; }
    public Action? OpenSettingsAction { get; set; }
    public Action? ExitAppAction { get; set; }
    public Action? Pause5Action { get; set; }
    public Action? Pause15Action { get; set; }
    public Action? PauseIndefiniteAction { get; set; }
    public Action? ResumeAction { get; set; }

    public void Show()
    {
        if (_isShown) return;
        // Rebuilt before the icon is created, so providers assigned after construction already
        // show in the first menu.
        RebuildMenu();
        _icon.Create();
        _isShown = true;
    }

    /// <summary>
    /// Shows and activates the window hidden to the tray.
    /// </summary>
    public void RestoreWindow() => OnUi(() =>
    {
        _window.AppWindow.Show();
        _window.Activate();
    });

    public void SetTip(string projectName, string syncState)
    {
        var tip = new TrayTipEventArgs(projectName, syncState);
        // The shell cuts tooltips at 127 characters.
        var text = $"Sync Mirror — {tip.ProjectName}: {tip.SyncState}";
        // A 140-character text keeps only its first 127 characters.
        _icon.UpdateToolTip(text.Length > 127 ? text[..127] : text);
        RebuildMenu();
    }

    public void SetIcon(bool connected, bool paused)
    {
        _state = new TrayIconEventArgs(connected, paused);
        // Paused is checked first, so a connected but paused engine, (true, true), shows
        // tray-paused.ico.
        var name = _state.Paused ? "tray-paused.ico" : _state.Connected ? "tray-active.ico" : "tray-offline.ico";
        if (!_iconHandles.TryGetValue(name, out var handle))
        {
            // With LoadFromFile, the name is a file path. A width and height of 0 load the icon at
            // its own size.
            handle = LoadImage(0, Path.Combine(AppContext.BaseDirectory, "Assets", name), ImageIcon, 0, 0, LoadFromFile);
            _iconHandles[name] = handle;
        }

        if (handle != 0) _icon.UpdateIcon(handle);
        RebuildMenu();
    }

    public void Dispose()
    {
        // The tray icon goes first, so it is gone before the handles it may show are destroyed.
        _icon.Dispose();
        foreach (var handle in _iconHandles.Values)
        {
            if (handle != 0) DestroyIcon(handle);
        }

        _iconHandles.Clear();
    }

    private void RebuildMenu()
    {
        // Providers are called on whichever thread calls SetTip or SetIcon. With no providers, the
        // menu shows "No Project" and all pause and resume items are disabled.
        var menu = new TrayContextMenuEventArgs(
            ProjectNameProvider?.Invoke() ?? "No Project",
            SyncActiveProvider?.Invoke() ?? false,
            SyncPausedProvider?.Invoke() ?? false);
        // The menu object is created once, then emptied and refilled on every rebuild.
        var items = _icon.ContextMenu ??= new PopupMenu();
        items.Items.Clear();
        items.Items.Add(new PopupMenuItem(menu.ProjectName, (_, _) => OnUi(ShowWindowAction)));
        items.Items.Add(new PopupMenuSeparator());
        items.Items.Add(new PopupMenuItem("Open Sync Mirror", (_, _) => OnUi(ShowWindowAction)));
        items.Items.Add(new PopupMenuItem("Ducks in a Row", (_, _) => ShowThen(OpenDucksAction)));
        items.Items.Add(new PopupMenuItem("Server Snag", (_, _) => ShowThen(OpenServerSnagAction)));
        items.Items.Add(new PopupMenuItem("Settings", (_, _) => ShowThen(OpenSettingsAction)));
        items.Items.Add(new PopupMenuSeparator());
        // The pause items are enabled only while sync is active, and Resume only while it is
        // paused.
        items.Items.Add(new PopupMenuItem("Pause 5 minutes", (_, _) => OnUi(Pause5Action)) { Enabled = menu.SyncActive });
        items.Items.Add(new PopupMenuItem("Pause 15 minutes", (_, _) => OnUi(Pause15Action)) { Enabled = menu.SyncActive });
        items.Items.Add(new PopupMenuItem("Pause until resumed", (_, _) => OnUi(PauseIndefiniteAction)) { Enabled = menu.SyncActive });
        items.Items.Add(new PopupMenuItem("Resume", (_, _) => OnUi(ResumeAction)) { Enabled = menu.SyncPaused });
        items.Items.Add(new PopupMenuSeparator());
        items.Items.Add(new PopupMenuItem("Exit", (_, _) => OnUi(ExitAppAction)));
    }

    private void OnUi(Action? action)
    {
        // A null action does nothing, and the TryEnqueue result is ignored.
        if (action is not null) _window.DispatcherQueue.TryEnqueue(() => action());
    }

    /// <summary>
    /// For the items that open an overlay: the window hidden in the tray is shown first.
    /// </summary>
    private void ShowThen(Action? action)
    {
        // RestoreWindow queues its own work first, so the window is shown before the overlay
        // action runs.
        RestoreWindow();
        OnUi(action);
    }

    [LibraryImport("user32.dll", EntryPoint = "LoadImageW", StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint LoadImage(nint instance, string name, uint type, int width, int height, uint load);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool DestroyIcon(nint icon);
}
