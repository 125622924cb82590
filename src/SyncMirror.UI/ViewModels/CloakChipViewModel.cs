namespace SyncMirror.UI.ViewModels;

/// <summary>
/// One cloak pattern shown as a chip, in the local or the server bucket.
/// </summary>
public sealed class CloakChipViewModel
{
    public CloakChipViewModel(string pattern, Action<CloakChipViewModel> remove)
    {
        Pattern = pattern;
        RemoveCommand = new RelayCommand(() => remove(this));
    }

    public string Pattern { get; }

    public RelayCommand RemoveCommand { get; }
}
