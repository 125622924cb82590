/*
 * Defines the argument types for engine notifications and one hub class that exposes an event for
 * each kind of notification, paired with a Raise method. Code that produces a notification builds
 * the matching argument object and calls the Raise method. Subscribers attach to the event on the
 * shared hub instance. Each Raise method runs the attached handlers synchronously on the calling
 * thread, passes the hub as sender and does nothing when no handler is attached. An exception
 * thrown by a handler propagates back to whoever called Raise.
 */
using SyncMirror.Core.Models;
using SyncMirror.Core.Transport;

namespace SyncMirror.Core.Engine;

public sealed class StateChangedEventArgs : EventArgs
{
    public EngineState PreviousState { get; init; }
    public EngineState NewState { get; init; }
    public string? Message { get; init; }
}

public sealed class QueueEventArgs : EventArgs
{
    public required string RelativePath { get; init; }
    public required TransferOperation Operation { get; init; }
}

public sealed class TransferEventArgs : EventArgs
{
    public required string RelativePath { get; init; }
    public required TransferOperation Operation { get; init; }
    /// <summary>
    /// Shares its type with failure reports, so the same argument shape serves both ItemTransferred
    /// and ItemFailed; ErrorMessage is optional and may be null on either.
    /// </summary>
    public bool Inbound { get; init; }
    public string? ErrorMessage { get; init; }
}

public sealed class DeletedEventArgs : EventArgs
{
    public required string RelativePath { get; init; }
}

public sealed class TripwireEventArgs : EventArgs
{
    public bool Active { get; init; }
    public int DeleteCount { get; init; }
    /// <summary>
    /// Nullable, so handlers must cope with a trigger that carries only a count and no list of
    /// paths.
    /// </summary>
    public IReadOnlyList<string>? DeletedPaths { get; init; }
}

public sealed class ItemProgressEventArgs : EventArgs
{
    public required string RelativePath { get; init; }
    public required TransferOperation Operation { get; init; }
    public long BytesTransferred { get; init; }
    /// <summary>
    /// Handlers computing a percentage from BytesTransferred over TotalBytes must guard against a
    /// TotalBytes of zero, which is the default when it is not set.
    /// </summary>
    public long TotalBytes { get; init; }
    public double RateBytesPerSec { get; init; }
}

public sealed class EnvironmentDetectedEventArgs : EventArgs
{
    public required ServerOsType ServerOs { get; init; }
    public required int TimeOffsetSeconds { get; init; }
}

public sealed class HotListEventArgs : EventArgs
{
    public required string RelativePath { get; init; }
    public bool Success { get; init; }
    public bool Transferred { get; init; }
    public string? Message { get; init; }
}

public sealed class NoticeEventArgs : EventArgs
{
    public required string Message { get; init; }
    public bool IsError { get; init; }
}

/// <summary>
/// Holds no state other than the handler lists, so one instance can be shared by every producer and
/// subscriber.
/// </summary>
public sealed class EngineEvents
{
    public event EventHandler<StateChangedEventArgs>? StateChanged;
    public event EventHandler<QueueEventArgs>? ItemQueued;
    public event EventHandler<TransferEventArgs>? ItemTransferred;
    public event EventHandler<TransferEventArgs>? ItemFailed;
    public event EventHandler<DeletedEventArgs>? ItemDeleted;
    public event EventHandler<TripwireEventArgs>? TripwireTriggered;
    public event EventHandler<HotListEventArgs>? HotListFileUpdated;
    public event EventHandler<ItemProgressEventArgs>? ItemProgress;
    public event EventHandler<NoticeEventArgs>? Notice;
    public event EventHandler<EnvironmentDetectedEventArgs>? EnvironmentDetected;

    /// <summary>
    /// The null-conditional reads the delegate once, so a handler removed between the check and the
    /// call cannot cause a null reference.
    /// </summary>
    public void RaiseStateChanged(StateChangedEventArgs e) => StateChanged?.Invoke(this, e);
    public void RaiseItemQueued(QueueEventArgs e) => ItemQueued?.Invoke(this, e);
    public void RaiseItemTransferred(TransferEventArgs e) => ItemTransferred?.Invoke(this, e);
    public void RaiseItemFailed(TransferEventArgs e) => ItemFailed?.Invoke(this, e);
    public void RaiseItemDeleted(DeletedEventArgs e) => ItemDeleted?.Invoke(this, e);
    public void RaiseTripwire(TripwireEventArgs e) => TripwireTriggered?.Invoke(this, e);
    public void RaiseHotListUpdated(HotListEventArgs e) => HotListFileUpdated?.Invoke(this, e);
    public void RaiseItemProgress(ItemProgressEventArgs e) => ItemProgress?.Invoke(this, e);
    public void RaiseNotice(NoticeEventArgs e) => Notice?.Invoke(this, e);
    public void RaiseEnvironmentDetected(EnvironmentDetectedEventArgs e) => EnvironmentDetected?.Invoke(this, e);
}
