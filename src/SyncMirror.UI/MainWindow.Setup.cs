/*
 * Drives two project forms in the main window. The add-project setup overlay reads its controls
 * directly, can test a connection, and builds a new ProjectProfile on save. The per-project config
 * overlay writes each change straight into the view model's EditProject properties. Both forms
 * share one port rule: a port that is unparsable or one of the known defaults follows the
 * protocol, while a custom port stays. They also share one visibility rule: the auth choice shows
 * only under SFTP. The remaining handlers hand work to the view model or open the active project's
 * remote location through the shell.
 */
using System.ComponentModel;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SyncMirror.Core.Models;
using SyncMirror.Core.Transport;
using SyncMirror.UI.ViewModels;
using WinRT.Interop;

namespace SyncMirror.UI;

public sealed partial class MainWindow
{
    /// <summary>
    /// IsKnownDefaultPort checks against this list before a protocol change overwrites the port
    /// box.
    /// </summary>
    private static readonly int[] KnownDefaultPorts = { 21, 990, 22, 443, 2078 };

    /// <summary>
    /// Clears the add-project form each time the setup overlay opens.
    /// </summary>
    private void ResetSetupForm()
    {
        SetupNameBox.Text = string.Empty;
        SetupLocalPathBox.Text = string.Empty;
        // The protocol field only changes in OnSetupProtocolChecked. If the FTP radio was already
        // checked, the field already holds FTP; otherwise checking it raises the handler, which
        // sets FTP.
        SetupProtocolFtp.IsChecked = true;
        SetupHostBox.Text = string.Empty;
        SetupUserBox.Text = string.Empty;
        SetupPortBox.Text = "21";
        SetupPasswordBox.Password = string.Empty;
        SetupAuthBox.SelectedIndex = 0;
        SetupKeyPathBox.Text = string.Empty;
        SetupRemotePathBox.Text = string.Empty;
        SetupPermissionsBox.SelectedIndex = 0;
        SetupStatusText.Text = string.Empty;
        SetupStatusText.Visibility = Visibility.Collapsed;
        // Runs last so the auth panels match the reset protocol and the reset auth choice.
        UpdateSetupAuthVisibility();
    }

    /// <summary>
    /// Returns the field kept by OnSetupProtocolChecked; the radio buttons themselves are not
    /// queried.
    /// </summary>
    private ProtocolType SelectedSetupProtocol() => _selectedSetupProtocol;

    private AuthType SelectedSetupAuthType() =>
        SetupAuthBox.SelectedIndex == 1 ? AuthType.PrivateKey : AuthType.Password;

    private void OnSetupProtocolChecked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton radioButton)
        {
            // The protocol comes from the sender's Name, so these strings must match the radio
            // names in the layout. Any other name, the FTP radio's included, maps to FTP.
            _selectedSetupProtocol = radioButton.Name switch
            {
                "SetupProtocolSftp" => ProtocolType.Sftp,
                "SetupProtocolWebDav" => ProtocolType.WebDav,
                "SetupProtocolFtps" => ProtocolType.Ftps,
                _ => ProtocolType.Ftp
            };
        }

        // Swap the port only when it still holds one of the known protocol
        // defaults — a user-typed custom port survives protocol changes.
        var protocol = SelectedSetupProtocol();
        // The pattern match skips the port step when the port box field is still null.
        if (SetupPortBox is { } portBox)
        {
            // For example, port 22 followed by a switch to WebDAV gives 443, and empty or
            // non-numeric text gives the new default. A port of 2222 stays. Switching from 990 to
            // FTPS gives 21, the value DefaultPortFor returns for FTPS.
            if (!int.TryParse(portBox.Text, out var currentPort) || IsKnownDefaultPort(currentPort))
            {
                portBox.Text = DefaultPortFor(protocol).ToString();
            }
        }
        UpdateSetupAuthVisibility();
    }

    private void OnSetupAuthChanged(object sender, SelectionChangedEventArgs e) =>
        UpdateSetupAuthVisibility();

    /// <summary>
    /// The authentication choice exists only under SFTP; the key file row and
    /// the passphrase label appear only when SFTP uses a private key.
    /// </summary>
    private void UpdateSetupAuthVisibility()
    {
        // Calls made before these three controls exist do nothing.
        if (SetupAuthPanel is null || SetupKeyPanel is null || SetupSecretLabel is null)
        {
            return;
        }
        var isSftp = SelectedSetupProtocol() == ProtocolType.Sftp;
        // Key auth needs both SFTP and the key choice. This affects only the panels:
        // SelectedSetupAuthType still reports the key choice under other protocols.
        var keyAuth = isSftp && SelectedSetupAuthType() == AuthType.PrivateKey;
        SetupAuthPanel.Visibility = isSftp ? Visibility.Visible : Visibility.Collapsed;
        SetupKeyPanel.Visibility = keyAuth ? Visibility.Visible : Visibility.Collapsed;
        SetupSecretLabel.Text = keyAuth ? "Key Passphrase (blank if none)" : "Password";
    }

    private async void OnBrowseKeyFileClick(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker();
        // In a desktop WinUI app a picker has to be associated with the window handle before it is
        // shown.
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        // The picker requires at least one type filter; "*" accepts any file.
        picker.FileTypeFilter.Add("*");

        StorageFile? file = await picker.PickSingleFileAsync();
        if (file is not null)
        {
            SetupKeyPathBox.Text = file.Path;
        }
    }

    private async void OnBrowseLocalPathClick(object sender, RoutedEventArgs e)
    {
        // The folder picker likewise needs a filter entry.
        var picker = new FolderPicker
        {
            SuggestedStartLocation = PickerLocationId.ComputerFolder,
            FileTypeFilter = { "*" },
        };
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        StorageFolder? folder = await picker.PickSingleFolderAsync();
        if (folder is not null)
        {
            SetupLocalPathBox.Text = folder.Path;
        }
    }

    private async void OnTestConnectionClick(object sender, RoutedEventArgs e)
    {
        // A click while a test is already running does nothing, so tests never overlap.
        if (ViewModel.IsTesting)
        {
            return;
        }

        var host = SetupHostBox.Text?.Trim() ?? string.Empty;
        var remotePath = SetupRemotePathBox.Text?.Trim() ?? string.Empty;
        var user = SetupUserBox.Text?.Trim() ?? string.Empty;
        var password = SetupPasswordBox.Password ?? string.Empty;
        var protocol = SelectedSetupProtocol();
        var authType = SelectedSetupAuthType();
        var keyPath = SetupKeyPathBox.Text?.Trim() ?? string.Empty;
        // A port of zero or below, or non-numeric text, falls back to the protocol default. For
        // example, "abc" under SFTP tests port 22.
        var port = SetupPortBox is { } portBox && int.TryParse(portBox.Text, out var parsedPort) && parsedPort > 0
            ? parsedPort
            : DefaultPortFor(protocol);

        // Only the host and the remote path are required for a test; user and password may be
        // empty.
        if (host.Length == 0 || remotePath.Length == 0)
        {
            ShowSetupStatus("Provide a host and a remote path before testing.", true);
            return;
        }

        ShowSetupStatus("Testing connection…", false, true);

        // Mirror the view model's stage text into the status line while the test runs.
        PropertyChangedEventHandler stageWatcher = (_, args) =>
        {
            if (args.PropertyName == nameof(MainViewModel.TestStageText))
            {
                SetupStatusText.Text = ViewModel.TestStageText;
            }
        };
        ViewModel.PropertyChanged += stageWatcher;

        ConnectionTestOutcome outcome;
        try
        {
            outcome = await ViewModel.TestConnectionAsync(
                host, port, user, password, remotePath, protocol, authType, keyPath, CancellationToken.None);
        }
        finally
        {
            // Detaching in finally removes the watcher even when the test throws, so later stage
            // changes no longer write into the form.
            ViewModel.PropertyChanged -= stageWatcher;
        }

        // A success shows its header and detail joined by two spaces. A failure without a message
        // gets a generic line.
        if (outcome.Succeeded)
        {
            ShowSetupStatus(outcome.SuccessHeader + "  " + outcome.SuccessDetail, false);
        }
        else
        {
            ShowSetupStatus(outcome.FailureMessage ?? "The connection test failed.", true);
        }
    }

    private async void OnSetupSaveClick(object sender, RoutedEventArgs e)
    {
        var name = SetupNameBox.Text?.Trim() ?? string.Empty;
        var localPath = SetupLocalPathBox.Text?.Trim() ?? string.Empty;
        var host = SetupHostBox.Text?.Trim() ?? string.Empty;
        var remotePath = SetupRemotePathBox.Text?.Trim() ?? string.Empty;
        var user = SetupUserBox.Text?.Trim() ?? string.Empty;
        var password = SetupPasswordBox.Password ?? string.Empty;
        var keyPath = SetupKeyPathBox.Text?.Trim() ?? string.Empty;
        var protocol = SelectedSetupProtocol();
        var authType = SelectedSetupAuthType();
        var port = SetupPortBox is { } portBox && int.TryParse(portBox.Text, out var parsedPort) && parsedPort > 0
            ? parsedPort
            : DefaultPortFor(protocol);

        // The local path is not checked here because Directory.Exists below is false for an empty
        // path.
        if (name.Length == 0 || host.Length == 0 || remotePath.Length == 0)
        {
            ShowSetupStatus("Project name, host, and remote path are required.", true);
            return;
        }

        if (!Directory.Exists(localPath))
        {
            ShowSetupStatus("The local path does not exist — create or pick a valid folder first.", true);
            return;
        }

        // Clears and hides any earlier message before saving.
        ShowSetupStatus(string.Empty, false);
        try
        {
            // The password is kept out of the profile and passed to SaveNewProjectAsync
            // separately. Every new project starts with syncing and deletion mirroring turned on.
            var profile = new ProjectProfile
            {
                Name = name,
                LocalRoot = localPath,
                RemoteRoot = remotePath,
                Connection = new ConnectionSettings
                {
                    Protocol = protocol,
                    Host = host,
                    Port = port,
                    Username = user,
                    AuthType = authType,
                    PrivateKeyPath = keyPath,
                },
                SyncSettings = new SyncSettings
                {
                    IsSyncEnabled = true,
                    MirrorDeletions = true,
                },
                ServerEnvironment = BuildServerEnvironment(SetupPermissionsBox),
            };
            await ViewModel.SaveNewProjectAsync(profile, password, CancellationToken.None);
        }
        catch (Exception ex)
        {
            // An exception from building or saving the profile is shown in the status line instead
            // of leaving the handler.
            ShowSetupStatus("Save failed — " + ex.Message, true);
        }
    }

    private void ShowSetupStatus(string text, bool error, bool accent = false)
    {
        SetupStatusText.Text = text;
        SetupStatusText.Visibility = text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // error takes precedence over accent; with neither set, the third brush is used.
        SetupStatusText.Foreground = error
            ? new SolidColorBrush(FromArgb(255, 0xF5, 0x9E, 0x0B))
            : accent
                ? new SolidColorBrush(FromArgb(255, 0x3B, 0x82, 0xF6))
                : new SolidColorBrush(FromArgb(255, 0x10, 0xB9, 0x81));
    }

    /// <summary>
    /// Indexes 1 and 2 pick their own permission pairs; 0, no selection (-1) or any other index
    /// gives the 0644/0755 pair.
    /// </summary>
    private static ServerEnvironmentSettings BuildServerEnvironment(ComboBox combo) =>
        combo.SelectedIndex switch
        {
            1 => new ServerEnvironmentSettings { DefaultFilePermissions = "0600", DefaultDirPermissions = "0700" },
            2 => new ServerEnvironmentSettings { DefaultFilePermissions = "0664", DefaultDirPermissions = "0775" },
            _ => new ServerEnvironmentSettings { DefaultFilePermissions = "0644", DefaultDirPermissions = "0755" },
        };

    private void InitializeProjectConfigOverlay()
    {
        // Fills the config controls from the view model's edit state each time the overlay opens.
        ConfigPasswordBox.Password = ViewModel.EditProjectPassword;
        // The positions Ftp 0, Ftps 1, Sftp 2 and WebDav 3 must match both the combo items and the
        // reverse mapping in OnConfigProtocolChanged.
        ConfigProtocolBox.SelectedIndex = ViewModel.EditProjectProtocol switch
        {
            ProtocolType.Ftps => 1,
            ProtocolType.Sftp => 2,
            ProtocolType.WebDav => 3,
            _ => 0
        };
        ConfigAuthBox.SelectedIndex = ViewModel.EditProjectAuthType == AuthType.PrivateKey ? 1 : 0;
        UpdateConfigAuthVisibility();
        // The string is compared with the item text that OnConfigPermissionsChanged stores,
        // spacing included. A string that matches neither case selects the first item.
        ConfigPermissionsBox.SelectedIndex = ViewModel.EditProjectPermissions switch
        {
            "Files: 0600  /  Dirs: 0700" => 1,
            "Files: 0664  /  Dirs: 0775" => 2,
            _ => 0
        };
    }

    private void OnConfigProtocolChanged(object sender, SelectionChangedEventArgs e)
    {
        ViewModel.EditProjectProtocol = ConfigProtocolBox.SelectedIndex switch
        {
            1 => ProtocolType.Ftps,
            2 => ProtocolType.Sftp,
            3 => ProtocolType.WebDav,
            _ => ProtocolType.Ftp
        };

        // Same rule as the setup form: only a default port follows the protocol.
        if (!int.TryParse(ConfigPortBox.Text, out var currentPort) || IsKnownDefaultPort(currentPort))
        {
            // Updates the view model property, not the text box. For example, text "22" followed
            // by a switch to FTPS sets 21.
            ViewModel.EditProjectPort = DefaultPortFor(ViewModel.EditProjectProtocol);
        }
        UpdateConfigAuthVisibility();
    }

    private void OnConfigAuthChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only position 1 means a private key; every other position, including none, means a
        // password.
        ViewModel.EditProjectAuthType = ConfigAuthBox.SelectedIndex == 1 ? AuthType.PrivateKey : AuthType.Password;
        UpdateConfigAuthVisibility();
    }

    private void UpdateConfigAuthVisibility()
    {
        // Reads the view model rather than the controls, so the edit properties must be set before
        // this is called.
        var isSftp = ViewModel.EditProjectProtocol == ProtocolType.Sftp;
        var keyAuth = isSftp && ViewModel.EditProjectAuthType == AuthType.PrivateKey;
        ConfigAuthPanel.Visibility = isSftp ? Visibility.Visible : Visibility.Collapsed;
        ConfigKeyPanel.Visibility = keyAuth ? Visibility.Visible : Visibility.Collapsed;
        ConfigSecretLabel.Text = keyAuth ? "Key Passphrase (blank if none)" : "Password";
    }

    private async void OnConfigBrowseKeyFileClick(object sender, RoutedEventArgs e)
    {
        var picker = new FileOpenPicker();
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        picker.FileTypeFilter.Add("*");

        StorageFile? file = await picker.PickSingleFileAsync();
        if (file is not null)
        {
            ConfigKeyPathBox.Text = file.Path;
        }
    }

    private static bool IsKnownDefaultPort(int port) => Array.IndexOf(KnownDefaultPorts, port) >= 0;

    /// <summary>
    /// FTPS gets 21 like FTP, so 990 counts as a known default but is never produced here.
    /// </summary>
    private static int DefaultPortFor(ProtocolType protocol) => protocol switch
    {
        ProtocolType.Sftp => 22,
        ProtocolType.WebDav => 443,
        _ => 21
    };

    private void OnConfigPermissionsChanged(object sender, SelectionChangedEventArgs e)
    {
        // Stores the selected item's text only when its Content is a string.
        if (ConfigPermissionsBox.SelectedItem is ComboBoxItem { Content: string permissions })
        {
            ViewModel.EditProjectPermissions = permissions;
        }
    }

    private void OnConfigPasswordChanged(object sender, RoutedEventArgs e)
    {
        // Copies the password on every change, so the view model always holds the current text.
        ViewModel.EditProjectPassword = ConfigPasswordBox.Password;
    }

    private async void OnConfigBrowseLocalPathClick(object sender, RoutedEventArgs e)
    {
        var picker = new FolderPicker
        {
            SuggestedStartLocation = PickerLocationId.ComputerFolder,
            FileTypeFilter = { "*" },
        };
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        StorageFolder? folder = await picker.PickSingleFolderAsync();
        if (folder is not null)
        {
            ConfigLocalPathBox.Text = folder.Path;
        }
    }

    /// <summary>Maps a ComboBox SelectedIndex onto a lookup array, falling back when out of range.</summary>
    private static int PickOption(int[] options, int index, int fallback) =>
        index < 0 || index >= options.Length ? fallback : options[index];

    private void OnCloseSetupClick(object sender, RoutedEventArgs e) =>
        ViewModel.IsSetupOverlayOpen = false;

    private void OnAddProjectClick(object sender, RoutedEventArgs e) =>
        ViewModel.IsSetupOverlayOpen = true;

    private void OnProjectConfigClick(object sender, RoutedEventArgs e) =>
        ViewModel.OpenProjectConfigDirect();

    private void OnMasterSyncResumeClick(object sender, RoutedEventArgs e) => ViewModel.OnResumeSync();

    private void OnMasterSyncPause5Click(object sender, RoutedEventArgs e) => ViewModel.OnPause(TimeSpan.FromMinutes(5));

    private void OnMasterSyncPause15Click(object sender, RoutedEventArgs e) => ViewModel.OnPause(TimeSpan.FromMinutes(15));

    private void OnMasterSyncPauseOffClick(object sender, RoutedEventArgs e) => ViewModel.OnPauseIndefinite();

    /// <summary>
    /// The reconnect task is discarded; the handler neither waits for it nor sees its errors.
    /// </summary>
    private void OnMasterSyncReconnectClick(object sender, RoutedEventArgs e) => _ = ViewModel.TriggerReconnectNowAsync();

    private void OnDucksInARowClick(object sender, RoutedEventArgs e) => ViewModel.BaselineSync.Open();

    private void OnServerSnagClick(object sender, RoutedEventArgs e) => ViewModel.ServerSnag.Open();

    private void OnMinimizeToTrayClick(object sender, RoutedEventArgs e) => HideWindowToTray();

    private void OnSettingsClick(object sender, RoutedEventArgs e) => ViewModel.IsSettingsOverlayOpen = true;

    private void OnOpenRemoteClick(object sender, RoutedEventArgs e) => OpenRemoteWorkspace();

    private void OpenRemoteWorkspace()
    {
        var project = ViewModel.ActiveProject;
        if (project is null)
        {
            return;
        }

        // A network URL is preferred. The local root is used only when no URL can be built and the
        // folder exists; with neither, nothing opens.
        var url = BuildRemoteUrl(project);
        if (url is null && Directory.Exists(project.LocalRoot))
        {
            // No network target to open — reveal the local sync root instead.
            url = project.LocalRoot;
        }

        if (url is null)
        {
            return;
        }

        try
        {
            // UseShellExecute hands the URL or folder path to the shell, which chooses the
            // registered handler. A failure is swallowed below.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true,
            });
        }
        catch
        {
            // No handler for the scheme / nothing to reveal — ignore.
        }
    }

    private static string? BuildRemoteUrl(ProjectProfile project)
    {
        // FTP and FTPS open as ftp://, WebDAV as https://; SFTP has no URL.
        var host = (project.Connection.Host?.Trim() ?? string.Empty);
        if (host.Length == 0)
        {
            return null;
        }

        var scheme = project.Connection.Protocol switch
        {
            ProtocolType.Ftp or ProtocolType.Ftps => "ftp",
            ProtocolType.WebDav => "https",
            _ => string.Empty
        };
        if (scheme.Length == 0)
        {
            return null;
        }

        // Backslashes become slashes and a leading slash is added, so an empty remote root becomes
        // "/".
        var remotePath = (project.RemoteRoot ?? string.Empty).Trim().Replace('\\', '/');
        if (!remotePath.StartsWith('/'))
        {
            remotePath = "/" + remotePath;
        }

        var port = project.Connection.Port;
        // FTP/FTPS have a fixed default port the bare host already implies;
        // the same goes for HTTPS/443. Append the port only for a custom one.
        var portSegment = (scheme == "ftp" && (port == 21 || port == 990))
                          || (scheme == "https" && port == 443)
                          || port <= 0 ? host : $"{host}:{port}";
        return scheme + "://" + portSegment + remotePath;
    }
}
