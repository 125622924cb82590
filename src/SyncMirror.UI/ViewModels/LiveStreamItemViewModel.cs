/*
 * Holds the bindable state of one Live Stream row: its kind, text, error, transfer progress and
 * size, plus a glyph and brush derived from the kind and a size and age formatted for display. The
 * owner creates each row with optional dismiss, retry and cloak callbacks, and each command hands
 * the row itself back to its callback. Changing Kind or SizeBytes also raises change notices for
 * the values derived from them. The relative age is re-read only when the owner calls
 * RefreshTimestamp.
 */
using Microsoft.UI.Xaml.Media;

namespace SyncMirror.UI.ViewModels;

/// <summary>
/// One Live Stream row. The key identifies the row (the relative path for engine rows), so a later
/// event for the same path updates or removes it.
/// </summary>
public sealed class LiveStreamItemViewModel : ViewModelBase
{
    private StreamKind _kind;
    private string _pathOrMessage;
    private string _errorMessage = string.Empty;
    private double _progress;
    private bool _isProgressVisible;
    private long? _sizeBytes;

    public LiveStreamItemViewModel(
        string key,
        StreamKind kind,
        string pathOrMessage,
        long? sizeBytes = null,
        Action<LiveStreamItemViewModel>? onDismiss = null,
        Action<LiveStreamItemViewModel>? onRetry = null,
        Action<LiveStreamItemViewModel>? onCloak = null)
    {
        Key = key;
        _kind = kind;
        _pathOrMessage = pathOrMessage;
        _sizeBytes = sizeBytes;
        // Each command's can-execute check is false when its callback is null, so a row made
        // without a callback offers that action as unavailable.
        DismissCommand = new RelayCommand(() => onDismiss?.Invoke(this), () => onDismiss is not null);
        RetryCommand = new RelayCommand(() => onRetry?.Invoke(this), () => onRetry is not null);
        CloakCommand = new RelayCommand(() => onCloak?.Invoke(this), () => onCloak is not null);
    }

    public string Key { get; }

    /// <summary>
    /// Set once at construction, so a row that later events update keeps its original age.
    /// </summary>
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.Now;

    public RelayCommand DismissCommand { get; }
    public RelayCommand RetryCommand { get; }
    public RelayCommand CloakCommand { get; }

    public StreamKind Kind
    {
        get => _kind;
        set
        {
            // Glyph and the brush are computed from Kind, so they need their own notices, raised
            // only when SetProperty reports that Kind actually changed.
            if (SetProperty(ref _kind, value))
            {
                OnPropertyChanged(nameof(Glyph));
                OnPropertyChanged(nameof(GlyphForegroundBrush));
            }
        }
    }

    public string Glyph => Kind switch
    {
        StreamKind.Pull => "↓",
        StreamKind.Push => "↑",
        StreamKind.Delete => "✕",
        StreamKind.Error => "!",
        _ => "•",
    };

    /// <summary>
    /// A new brush is built on every read; any kind not listed falls through to the default colour.
    /// </summary>
    public Brush GlyphForegroundBrush => new SolidColorBrush(Kind switch
    {
        StreamKind.Pull => Windows.UI.Color.FromArgb(255, 0x3B, 0x82, 0xF6),
        StreamKind.Push => Windows.UI.Color.FromArgb(255, 0x10, 0xB9, 0x81),
        StreamKind.Delete => Windows.UI.Color.FromArgb(255, 0xF8, 0x71, 0x71),
        StreamKind.Error => Windows.UI.Color.FromArgb(255, 0xF5, 0x9E, 0x0B),
        _ => Windows.UI.Color.FromArgb(255, 0xA3, 0xA3, 0xA3),
    });

    public string PathOrMessage
    {
        get => _pathOrMessage;
        set => SetProperty(ref _pathOrMessage, value);
    }

    public string ErrorMessage
    {
        get => _errorMessage;
        set => SetProperty(ref _errorMessage, value);
    }

    /// <summary>
    /// Percent done, 0 to 100.
    /// </summary>
    public double Progress
    {
        get => _progress;
        set => SetProperty(ref _progress, value);
    }

    public bool IsProgressVisible
    {
        get => _isProgressVisible;
        set => SetProperty(ref _isProgressVisible, value);
    }

    public long? SizeBytes
    {
        get => _sizeBytes;
        set
        {
            // FormattedSize reads SizeBytes, so it is re-announced only when the size really
            // changes.
            if (SetProperty(ref _sizeBytes, value)) OnPropertyChanged(nameof(FormattedSize));
        }
    }

    public string FormattedSize => SizeBytes is { } size ? FormatBytes(size) : string.Empty;

    public string RelativeTimestampText
    {
        get
        {
            var age = DateTimeOffset.Now - CreatedAt;
            // Thresholds are checked from smallest up: an age of 90 s gives "1m", 3 h 20 min gives
            // "3h", and a day or more shows the creation date instead.
            return age.TotalMinutes < 1 ? "now"
                : age.TotalHours < 1 ? $"{(int)age.TotalMinutes}m"
                : age.TotalDays < 1 ? $"{(int)age.TotalHours}h"
                : CreatedAt.ToString("d MMM");
        }
    }

    /// <summary>
    /// Raised by the owner's timer so the relative time stays current.
    /// </summary>
    public void RefreshTimestamp() => OnPropertyChanged(nameof(RelativeTimestampText));

    public static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unit = 0;
        // Divides by 1024 until the value is under 1024 or the last unit is reached, so very large
        // sizes stay in TB.
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        // Under 1024 the exact integer is printed; otherwise one optional decimal: 1536 gives "1.5
        // KB" and 1048576 gives "1 MB". A negative count never enters the loop and prints in B.
        return unit == 0 ? $"{bytes} B" : $"{value:0.#} {units[unit]}";
    }
}
