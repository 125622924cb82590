using System.Collections.ObjectModel;
using SyncMirror.Core.Models;

namespace SyncMirror.UI.ViewModels;

/// <summary>
/// The Hot List card: one row per watched remote file.
/// </summary>
public sealed class HotListViewModel
{
    public ObservableCollection<HotListRowViewModel> Rows { get; } = [];
}

/// <summary>
/// One Hot List file with its last check result.
/// </summary>
public sealed class HotListRowViewModel : ViewModelBase
{
    private string _statusText = "•";

    public HotListRowViewModel(HotListItem item, Action<HotListRowViewModel> refresh)
    {
        Item = item;
        RefreshCommand = new RelayCommand(() => refresh(this));
    }

    public HotListItem Item { get; }

    public string RelativePath => Item.RelativePath;

    public RelayCommand RefreshCommand { get; }

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public string LastPulledText => Item.LastCheckedUtc is { } checkedAt ? checkedAt.ToLocalTime().ToString("HH:mm") : "--:--";

    /// <summary>
    /// Shows the result of a check of this file.
    /// </summary>
    public void Update(bool success, bool transferred)
    {
        StatusText = !success ? "!" : transferred ? "↓" : "✓";
        OnPropertyChanged(nameof(LastPulledText));
    }
}
