namespace SyncMirror.UI.ViewModels;

/// <summary>
/// One row of the Server Snag listing: a folder to open (or "..") or a file to stage.
/// </summary>
public sealed class ServerSnagEntryViewModel
{
    public ServerSnagEntryViewModel(
        string name,
        string relativePath,
        string glyph,
        bool isDirectory,
        bool isUp,
        bool isProtected,
        string sizeLabel,
        Action<ServerSnagEntryViewModel>? navigate,
        Action<ServerSnagEntryViewModel>? stage)
    {
        // The path and the three flags are part of the call's shape; the row shows only its name,
        // glyph and size, and what it does is carried by the two actions.
        Name = name;
        Glyph = glyph;
        SizeLabel = sizeLabel;
        NavigateCommand = navigate is null ? null : new RelayCommand(() => navigate(this));
        StageCommand = stage is null ? null : new RelayCommand(() => stage(this));
    }

    public string Name { get; }
    public string Glyph { get; }
    public string SizeLabel { get; }

    /// <summary>
    /// Null for files.
    /// </summary>
    public RelayCommand? NavigateCommand { get; }

    /// <summary>
    /// Null for folders.
    /// </summary>
    public RelayCommand? StageCommand { get; }
}
