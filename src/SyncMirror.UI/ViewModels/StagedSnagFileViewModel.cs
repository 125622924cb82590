namespace SyncMirror.UI.ViewModels;

/// <summary>
/// A remote file staged for retrieval by Server Snag.
/// </summary>
public sealed class StagedSnagFileViewModel
{
    public StagedSnagFileViewModel(string relativePath, Action<StagedSnagFileViewModel> remove)
    {
        RelativePath = relativePath;
        RemoveCommand = new RelayCommand(() => remove(this));
    }

    public string RelativePath { get; }

    public RelayCommand RemoveCommand { get; }
}
