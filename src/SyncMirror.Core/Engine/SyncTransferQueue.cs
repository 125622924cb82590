using System.Collections.Concurrent;

namespace SyncMirror.Core.Engine;

/// <summary>
/// Thread-safe asynchronous serialized execution queue.
/// Processes transfer events one file at a time on a background worker,
/// preventing overlapping sessions. Supports pause, stop, and dynamic priority reordering.
/// </summary>
public sealed class SyncTransferQueue : IDisposable
{
    /// <summary>
    /// Hard deadline applied per item. If an item's transfer function stalls
    /// without throwing, the item would block the worker forever and the
    /// engine would stop making progress. Force-cancel via a linked
    /// CancellationToken when the timeout elapses, then surface the timeout
    /// as a failed item so the normal error path handles it.
    /// </summary>
    private static readonly TimeSpan ItemTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Gate protecting _pending, _history, and _pendingIndex mutations.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Wake signal for the serialized worker.
    /// </summary>
    private readonly SemaphoreSlim _wakeSignal = new(0, 1);

    /// <summary>
    /// Ordered actionable transfer items awaiting sequential resolution.
    /// </summary>
    private readonly List<QueueItem> _pending = [];

    /// <summary>
    /// Retained successful items in chronological order with bounded memory.
    /// </summary>
    private readonly LinkedList<QueueItem> _history = new();

    /// <summary>
    /// Maps "(Operation, NormalizedPath)" → index in _pending.
    /// Maintained by every mutation; rebuilt on reorder. Provides fast lookup
    /// in Enqueue/EnqueueHead instead of a full LINQ scan of the pending list.
    /// </summary>
    private readonly Dictionary<string, int> _pendingIndex = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Maximum number of reconstructable successful transfer records retained.
    /// </summary>
    private const int MaxRetainedHistoricalItems = 256;

    private bool _isPaused;
    private bool _requestStop;
    private bool _isDisposed;

    /// <summary>
    /// Caller-supplied action that performs one item's actual network transfer.
    /// Must be set: when it is missing, every processed item fails instead of
    /// being reported as succeeded without any work done.
    /// </summary>
    public Func<QueueItem, CancellationToken, Task>? ItemProcessor { get; init; }

    /// <summary>
    /// Event emitted when an item is successfully added to the queue.
    /// </summary>
    public event Action<QueueItem>? ItemQueued;

    /// <summary>
    /// Event emitted when the queue executor begins processing an item.
    /// </summary>
    public event Action<QueueItem>? ItemStarted;

    /// <summary>
    /// Event emitted when an item has completed successfully.
    /// </summary>
    public event Action<QueueItem>? ItemSucceeded;

    /// <summary>
    /// Event emitted when a recoverable or non-recoverable execution anomaly occurred.
    /// </summary>
    public event Action<QueueItem, Exception>? ItemFailed;

    /// <summary>
    /// Background loop worker that delegates one queue item at a time to
    /// <see cref="ItemProcessor"/>. Exits when <paramref name="cancellationToken"/>
    /// is signalled or when <see cref="StopAsync"/> is called.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            // The semaphore holds at most one permit, so several enqueues before the worker wakes
            // collapse into a single wake-up. The worker then keeps draining by re-arming the
            // permit itself after each dequeue.
            try
            {
                await _wakeSignal.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                // Dispose ran while an item was being processed: the queue is stopped, not faulted.
                break;
            }

            QueueItem? item;
            lock (_gate)
            {
                // Stop is checked before pause, so a stop request ends the loop even while the
                // queue is paused.
                if (_requestStop)
                {
                    break;
                }

                // A permit taken while paused or empty is consumed with no work done. Resume and
                // later enqueues release a fresh permit, so no item stays stranded.
                if (_isPaused || _pending.Count == 0)
                {
                    item = null;
                }
                else
                {
                    item = DequeueUnderLock();
                    // Re-arm the permit so the next loop pass looks for the next pending item
                    // without waiting for another enqueue. If the list turns out empty, that pass
                    // just consumes the permit.
                    ReleaseWakePermit();
                }
            }

            if (item is not null)
            {
                // The outer token may be signalled after the item left the list. Putting it back
                // keeps the item from being lost when the loop exits.
                if (cancellationToken.IsCancellationRequested)
                {
                    // Caller cancelled between dequeue and processor invocation.
                    // Treat as an interruption: re-queue and exit quietly.
                    ReEnqueuePreserved(item);
                    return;
                }

                SafeInvoke(ItemStarted, item);

                try
                {
                    if (ItemProcessor is null)
                    {
                        throw new InvalidOperationException("SyncTransferQueue.ItemProcessor is not set.");
                    }

                    // Bound every item execution with a linked cancellation
                    // token. If the transfer function stalls without
                    // throwing, we cancel and let the timeout surface as a
                    // normal failed-item error.
                    using CancellationTokenSource itemCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    // The five-minute limit covers the whole processor call for one item,
                    // including any retries inside it.
                    itemCts.CancelAfter(ItemTimeout);

                    try
                    {
                        // The linked token fires on either the outer token or the per-item
                        // deadline. The filters below tell the two apart by checking only the
                        // outer token.
                        await ItemProcessor(item, itemCts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                    {
                        // The per-item timeout fired but the outer token did
                        // not. Convert into a normal failure exception so the
                        // catch below flows the same way as any other exec
                        // exception - including ItemFailed emission.
                        throw new TimeoutException(
                            $"Transfer of '{item.RelativePath}' timed out after {ItemTimeout.TotalMinutes:F0} minutes without completing.");
                    }

                    SafeInvoke(ItemSucceeded, item);
                    TrackSuccessful(item);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation of the outer token puts the item back at the head with
                    // RequiresCycle set, so it runs first on the next RunAsync.
                    ReEnqueuePreserved(item);
                    break;
                }
                catch (Exception ex)
                {
                    // Failed items, including timeouts, are reported and dropped. They are not
                    // re-queued and not added to history.
                    SafeInvoke(ItemFailed, item, ex);
                }
            }
        }
    }

    /// <summary>
    /// Safely enqueues an actionable item, elevating out-of-cycle priority items to queue head.
    /// Uses an index lookup instead of a full LINQ scan.
    /// </summary>
    /// <param name="item">Normalized transfer action.</param>
    public void Enqueue(QueueItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // An empty path is ignored silently: no event is raised and nothing is queued.
        if (string.IsNullOrEmpty(item.RelativePath))
        {
            return;
        }

        lock (_gate)
        {
            // Leading and trailing slashes are trimmed, and the dictionary compares ordinally
            // ignoring case, so "/Dir/a.txt/" and "dir/a.txt" share one entry. An Upload and a
            // Delete of the same path are separate entries.
            string key = (item.Operation, item.RelativePath.Trim('/')).ToString();

            if (_pendingIndex.TryGetValue(key, out int existingIdx))
            {
                // A duplicate replaces the queued item in place and keeps its position. No wake
                // permit is released, because the path was already pending.
                _pending[existingIdx] = item;

                if (item.RequiresCycle && existingIdx > 0)
                {
                    // Move to head only when not already there.
                    _pending.Insert(0, _pending[existingIdx]);
                    _pending.RemoveAt(existingIdx + 1);
                    RebuildIndex();
                }

                // ItemQueued fires for a replacement too, so subscribers see one event per call,
                // not one per distinct path.
                SafeInvoke(ItemQueued, item);
                return;
            }

            if (item.RequiresCycle)
            {
                _pending.Insert(0, item);
                RebuildIndex();
            }
            else
            {
                _pending.Add(item);
            }

            // A head insert has index 0. An append is at the last slot, e.g. Count 5 gives index
            // 4. Appending shifts nothing, so no full rebuild is needed.
            _pendingIndex[key] = item.RequiresCycle
                ? 0
                : _pending.Count - 1;

            ReleaseWakePermit();
            SafeInvoke(ItemQueued, item);
        }
    }

    /// <summary>
    /// Forces an item to the absolute top of the queue for interactive priority (e.g. Hot List opens).
    /// </summary>
    /// <param name="item">Normalized transfer action.</param>
    public void EnqueueHead(QueueItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        if (string.IsNullOrEmpty(item.RelativePath))
        {
            return;
        }

        lock (_gate)
        {
            string key = Key(item.Operation, item.RelativePath);

            if (_pendingIndex.TryGetValue(key, out int existingIdx))
            {
                // Any existing entry for the same key is dropped first, so the path appears only
                // once. The rebuild then renumbers every entry shifted by the removal and the head
                // insert.
                _pending.RemoveAt(existingIdx);
            }

            _pending.Insert(0, item);
            RebuildIndex();
            ReleaseWakePermit();
            SafeInvoke(ItemQueued, item);
        }
    }

    /// <summary>
    /// Pauses queue item resolution. Currently processing task will complete.
    /// </summary>
    public void Pause()
    {
        lock (_gate)
        {
            if (_isPaused)
            {
                return;
            }

            _isPaused = true;
        }
    }

    /// <summary>
    /// Resumes queue item sequential resolution.
    /// </summary>
    public void Resume()
    {
        lock (_gate)
        {
            if (!_isPaused)
            {
                return;
            }

            _isPaused = false;
            ReleaseWakePermit();
        }
    }

    /// <summary>
    /// Clears all pending execution items from the queue.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            // The wake permit is left as is. A woken worker finds the list empty and goes back to
            // waiting.
            _pending.Clear();
            _pendingIndex.Clear();
        }
    }

    /// <summary>
    /// Removes every queued item whose Operation is Delete, preserving
    /// only the uploads. Used when queued deletions must not be allowed
    /// to drain, e.g. while a destructive-change warning awaits the user.
    /// </summary>
    public void ClearDeletions()
    {
        lock (_gate)
        {
            // Removal shifts the surviving uploads, so the index must be renumbered afterwards.
            _pending.RemoveAll(item => item.Operation == TransferOperation.Delete);
            RebuildIndex();
        }
    }

    /// <summary>
    /// Signals the processing loop to halt; the current item is allowed to conclude.
    /// </summary>
    public async Task StopAsync()
    {
        lock (_gate)
        {
            // Only a flag is set. An item already in the processor runs to completion or timeout
            // before the loop sees it.
            _requestStop = true;
            ReleaseWakePermit();
        }

        // The returned task does not wait for the worker loop to exit. It only makes the method
        // yield once.
        await Task.Yield();
    }

    /// <summary>
    /// Current count of actionable items in active resolution list.
    /// </summary>
    public int PendingCount
    {
        get
        {
            lock (_gate)
            {
                return _pending.Count;
            }
        }
    }

    /// <summary>
    /// True if sequential background resolution is paused.
    /// </summary>
    public bool IsPaused
    {
        get
        {
            lock (_gate)
            {
                return _isPaused;
            }
        }
    }

    /// <summary>
    /// Releases the wake signal permit so the worker loop unblocks.
    /// Must be called under <see cref="_gate"/>.
    /// </summary>
    private void ReleaseWakePermit()
    {
        try
        {
            // With a maximum count of one, releasing while a permit is outstanding would throw, so
            // that case is skipped up front.
            if (_wakeSignal.CurrentCount == 0)
            {
                _wakeSignal.Release();
            }
        }
        catch (SemaphoreFullException)
        {
            // Already saturated - nothing to do.
        }
        catch (ObjectDisposedException)
        {
            // The queue has been disposed; a late event arriving
            // after Dispose is not an error.
        }
    }

    /// <summary>
    /// Extracts one item for execution.
    /// Must be called under <see cref="_gate"/> after verifying available pending items.
    /// </summary>
    private QueueItem DequeueUnderLock()
    {
        QueueItem item = _pending[0];
        // Removing from the front shifts every remaining item down one place, so all indexes are
        // stale until rebuilt. This costs O(n) per dequeue.
        _pending.RemoveAt(0);
        RebuildIndex();
        return item;
    }

    /// <summary>
    /// Returns index key string. Format: "(Operation, RelativePath)".
    /// </summary>
    private static string Key(TransferOperation op, string normalizedPath) =>
        (op, normalizedPath.Trim('/')).ToString();

    /// <summary>
    /// Rebuilds the index dictionary after removals or prepend operations.
    /// O(n) - only called under gate when the list structure changes.
    /// </summary>
    private void RebuildIndex()
    {
        _pendingIndex.Clear();
        for (int i = 0; i < _pending.Count; i++)
        {
            // The key format must match Key() and the inline key in Enqueue exactly, or lookups
            // miss and duplicates slip in.
            _pendingIndex[(_pending[i].Operation, _pending[i].RelativePath.Trim('/')).ToString()] = i;
        }
    }

    /// <summary>
    /// Re-enqueues a preserved copy of the queue item, e.g. after cancellation.
    /// The copy is deliberately <see langword="new"/> so later mutations on the
    /// caller's instance cannot retroactively corrupt the queued one.
    /// </summary>
    internal void ReEnqueuePreserved(QueueItem original)
    {
        // The copy always carries RequiresCycle, so Enqueue moves it to the head, ahead of items
        // queued after it.
        Enqueue(new QueueItem
        {
            Operation = original.Operation,
            RelativePath = original.RelativePath,
            LocalFullPath = original.LocalFullPath,
            RequiresCycle = true,
        });
    }

    /// <summary>
    /// Bounds chronological history storage.
    /// </summary>
    private void TrackSuccessful(QueueItem item)
    {
        lock (_gate)
        {
            // History only grows here, on success. Each call appends one record and evicts at most
            // enough to hold the cap.
            _history.AddLast(item);

            // With the 256 cap, the 257th success evicts the oldest record.
            while (_history.Count > MaxRetainedHistoricalItems)
            {
                _history.RemoveFirst();
            }
        }
    }

    /// <summary>
    /// Signals the worker to stop and releases the wake signal.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_isDisposed)
            {
                return;
            }

            // The flag makes repeat calls no-ops, so the semaphore is disposed only once.
            _isDisposed = true;
            _requestStop = true;
            ReleaseWakePermit();
            // The permit is released before disposal so a waiting worker is not left blocked. Any
            // later release attempt hits the ObjectDisposedException handler.
            _wakeSignal.Dispose();
        }
    }

    // --- Safe event dispatch ---------------------------------------------

    private static void SafeInvoke<T>(Action<T>? action, T arg)
    {
        if (action is null)
        {
            return;
        }

        // Each handler runs in its own try block, so one throwing subscriber does not keep the
        // others from being called.
        foreach (Action<T> handler in action.GetInvocationList().Cast<Action<T>>())
        {
            try
            {
                handler(arg);
            }
            catch (Exception)
            {
                // Subscriber faults must never crash the queue worker.
            }
        }
    }

    private static void SafeInvoke<T1, T2>(Action<T1, T2>? action, T1 arg1, T2 arg2)
    {
        if (action is null)
        {
            return;
        }

        foreach (Action<T1, T2> handler in action.GetInvocationList().Cast<Action<T1, T2>>())
        {
            try
            {
                handler(arg1, arg2);
            }
            catch (Exception)
            {
                // Subscriber faults must never crash the queue worker.
            }
        }
    }
}
