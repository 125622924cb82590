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
        Name = name;
        RelativePath = relativePath;
        Glyph = glyph;
        IsDirectory = isDirectory;
        IsUp = isUp;
        IsProtected = isProtected;
        SizeLabel = sizeLabel;
        NavigateCommand = navigate is null ? null : new RelayCommand(() => navigate(this));
        StageCommand = stage is null ? null : new RelayCommand(() => stage(this));
    }

    public string Name { get; }
    public string RelativePath { get; }
    public string Glyph { get; }
    public bool IsDirectory { get; }
    public bool IsUp { get; }
    public bool IsProtected { get; }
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
